// Stand-in for the game's online service (not the real service): the world server's combat.
// Creatures of the goblin trial ground fight whoever attacks them and respawn; weapon attacks with chase or hold,
// class spells with mana, cooldowns and range; a kill leaves a corpse with loot and awards experience and levels;
// a defeated hero recovers at the temple. Everything is computed under Gate from the players' requests.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    public const int CorpseMs = 120_000, RespawnMs = 20_000, SpellRoundMs = 1000, MonsterStepMs = 500, EventKeepMs = 3000, ManaRegenMs = 1000;

    /// <summary>A player's fight: the target, chase or hold, the weapon and spell deadlines.</summary>
    sealed class Fighter
    {
        public string TargetId, TargetKind;
        public bool Chase;
        public int AttackRevision;
        public long BasicReadyAt, OffensiveReadyAt, NextManaAt;
        public readonly Dictionary<string, long> Cooldowns = new(StringComparer.Ordinal);
    }

    sealed class Monster
    {
        public string Id, Name, Code, TargetId, DeathEventId;
        public int Level, Hp, MaxHp, X, Z, HomeX, HomeZ, MinDamage, MaxDamage, AttackMs, Life, AttackRevision, HitRevision;
        public float Facing;
        public long NextAttackAt, NextStepAt, RespawnAt;
        public bool Dead => Hp <= 0;
        public int Xp => 30 * Level;
    }

    sealed class Corpse
    {
        public string EventId, CreatureId, Code, Name, OwnerId;
        public int X, Z, Level, Xp, Gold, MoveRevision;
        public long DiedAt, ExpiresAt;
        public readonly List<(string Code, string Name, int Quantity)> Items = new();
    }

    sealed record Spell(string Code, string Name, int Min, int Max, int CooldownMs, int Range);
    sealed record Hit(int Id, long At, string Type, string SourceId, string TargetId, string AbilityCode, int Amount, int X, int Z, int SourceX, int SourceZ);

    // The class spells the client's art knows; the mana cost is the class list's.
    static readonly Dictionary<string, Spell> Spells = new(StringComparer.Ordinal)
    {
        ["firebolt"] = new("firebolt", "Firebolt", 14, 20, 1500, 6), ["frost_shard"] = new("frost_shard", "Frost Shard", 12, 18, 2000, 6),
        ["cleave"] = new("cleave", "Cleave", 10, 16, 2500, 1), ["shield_bash"] = new("shield_bash", "Shield Bash", 8, 12, 4000, 1),
        ["aimed_shot"] = new("aimed_shot", "Aimed Shot", 12, 18, 2500, 6), ["evade"] = new("evade", "Evade", 0, 0, 6000, 0),
    };

    // Creatures of this world; read and written under Gate.
    readonly List<Monster> Monsters = new()
    {
        NewMonster("goblin-scout", "Goblin Scout", "goblin", 1, 40, 3, 6, 2000, 3, -1),
        NewMonster("goblin-lookout", "Goblin Lookout", "goblin", 2, 55, 4, 7, 2000, 5, -3),
        NewMonster("goblin-brute", "Goblin Brute", "goblin", 4, 160, 14, 20, 2000, 5, 1),
    };
    readonly List<Corpse> Corpses = new();
    readonly List<Hit> Hits = new();
    int hitCount;

    static Monster NewMonster(string id, string name, string code, int level, int hp, int min, int max, int attackMs, int x, int z) => new()
    {
        Id = id, Name = name, Code = code, Level = level, Hp = hp, MaxHp = hp, MinDamage = min, MaxDamage = max, AttackMs = attackMs, X = x, Z = z, HomeX = x, HomeZ = z,
    };

    static ClassInfo ClassOf(Player p) => Store.Classes.FirstOrDefault(c => c.Name == p.ClassName || c.Id == p.ClassName);
    static int WeaponRange(Player p) => ClassOf(p)?.Id switch { "mage" => 3, "ranger" => 4, _ => 1 };
    static (int Min, int Max) WeaponDamage(Player p) => (5 + p.Level, 9 + 2 * p.Level);
    /// <summary>The experience a level starts at: 0, 50, 150, 300, …</summary>
    static int XpForLevel(int level) => 25 * level * (level - 1);
    static int Reach(int x1, int z1, int x2, int z2) => Math.Max(Math.Abs(x1 - x2), Math.Abs(z1 - z2));

    static bool InSafeZone(int x, int z) =>
        Town.Packet.TryGetValue("safe_zones", out var zones) && zones is JsonElement list && list.ValueKind == JsonValueKind.Array &&
        list.EnumerateArray().Any(s => x >= s.GetProperty("min_x").GetInt32() && x <= s.GetProperty("max_x").GetInt32() && z >= s.GetProperty("min_z").GetInt32() && z <= s.GetProperty("max_z").GetInt32());

    static object Abilities(Player p) => (ClassOf(p)?.Abilities ?? Array.Empty<Ability>()).Where(a => Spells.ContainsKey(a.Code)).Select(a =>
    {
        var s = Spells[a.Code];
        return new
        {
            code = a.Code, name = a.Name, effect = s.Max > 0 ? "damage" : "buff", target_mode = s.Max > 0 ? "enemy" : "self", resource_cost = a.ManaCost,
            damage_min = s.Min, damage_max = s.Max, cooldown_seconds = s.CooldownMs / 1000f, range_m = (float)s.Range, rank = 1,
            description = s.Max > 0 ? $"Deals {s.Min}–{s.Max} damage to an enemy." : "Steps out of harm's way.",
        };
    }).ToArray();

    static object Stats(Player p) => new { max_health = p.MaxHp, max_resource = p.MaxMana, resource_code = "mana", attack_bonus = p.Level, armor = 0 };

    static object[] Cooldowns(Player p) => p.Fight.Cooldowns.Select(c => (object)new { code = c.Key, ready_at_ms = (double)c.Value }).ToArray();

    // Caller holds Gate.
    object[] MonsterStates(long now) => Monsters.Select(m => (object)new
    {
        id = m.Id, name = m.Name, creature_code = m.Code, level = m.Level, xp = m.Xp, hp = Math.Max(0, m.Hp), max_hp = m.MaxHp, x = (float)m.X, z = (float)m.Z,
        has_cell = true, cell_x = m.X, cell_z = m.Z, facing = m.Facing, moving = false, dead = m.Dead, target_id = m.TargetId ?? "",
        death_event_id = m.DeathEventId ?? "", life_id = m.Id + ":" + m.Life, spawn_revision = m.Life, attack_revision = m.AttackRevision,
        hit_revision = m.HitRevision, attack_range = 1f, attack_name = "Club swing", behavior = m.TargetId != null ? "hunting" : "idle",
        respawn_at_ms = (double)m.RespawnAt,
    }).ToArray();

    // Caller holds Gate.
    object[] CorpseStates() => Corpses.Select(c => (object)new
    {
        event_id = c.EventId, creature_id = c.CreatureId, creature_code = c.Code, name = c.Name, map_id = Town.Id, x = c.X, z = c.Z, level = c.Level, xp = c.Xp,
        move_revision = c.MoveRevision, died_at_ms = (double)c.DiedAt, expires_at_ms = (double)c.ExpiresAt,
    }).ToArray();

    // Caller holds Gate.
    object[] EventStates() => Hits.Select(h => (object)new
    {
        id = h.Id, type = h.Type, source_id = h.SourceId, target_id = h.TargetId, ability_code = h.AbilityCode ?? "", amount = h.Amount,
        x = (float)h.X, z = (float)h.Z, source_x = (float)h.SourceX, source_z = (float)h.SourceZ,
    }).ToArray();

    // Caller holds Gate. The rewards a player may loot: the bodies of the creatures it killed.
    object[] Rewards(Player p) => Corpses.Where(c => c.OwnerId == p.Id).Select(c => (object)new
    {
        event_id = c.EventId, creature_code = c.Code, creature_id = c.CreatureId, map_id = Town.Id, x = c.X, z = c.Z, gold = c.Gold, move_revision = c.MoveRevision,
        level = c.Level, xp = c.Xp, expires_at_ms = (double)c.ExpiresAt, items = c.Items.Where(i => i.Quantity > 0).Select(i => new { item_code = i.Code, name = i.Name, quantity = i.Quantity }).ToArray(),
    }).ToArray();

    void Record(long now, string type, string source, string target, string ability, int amount, (int X, int Z) at, (int X, int Z) from) =>
        Hits.Add(new Hit(++hitCount, now, type, source, target, ability, amount, at.X, at.Z, from.X, from.Z));

    /// <summary>Combat messages; false when the type is not one of them.</summary>
    async Task<bool> Combat(Player player, string type, JsonElement m, int seq)
    {
        string code = null, message = null;
        switch (type)
        {
            case "attack":
                lock (Gate)
                {
                    string kind = string.IsNullOrEmpty(Text(m, "target_kind")) ? "monster" : Text(m, "target_kind");
                    if (m.TryGetProperty("chase_enabled", out var chase) && chase.ValueKind is JsonValueKind.True or JsonValueKind.False) player.Fight.Chase = chase.GetBoolean();
                    (code, message) = CanAttack(player, Text(m, "target_id"), kind);
                    if (code != null) break;
                    player.Fight.TargetId = Text(m, "target_id"); player.Fight.TargetKind = kind;
                    // The creature turns on whoever sets on it.
                    var prey = Monsters.FirstOrDefault(x => x.Id == player.Fight.TargetId);
                    if (prey != null) prey.TargetId ??= player.Id;
                }
                break;
            case "cancel_attack":
                lock (Gate) player.Fight.TargetId = player.Fight.TargetKind = null;
                break;
            case "combat_mode":
                lock (Gate) player.Fight.Chase = m.TryGetProperty("chase_enabled", out var mode) && mode.ValueKind == JsonValueKind.True;
                break;
            case "cast":
                lock (Gate) (code, message) = Cast(player, Text(m, "ability_code"), Text(m, "target_id"), string.IsNullOrEmpty(Text(m, "target_kind")) ? "monster" : Text(m, "target_kind"));
                break;
            case "recover":
                lock (Gate)
                {
                    if (player.Hp > 0) { code = "invalid_target"; message = "You are not defeated."; break; }
                    player.Hp = player.MaxHp; player.Mana = player.MaxMana; player.Route.Clear();
                    var temple = TempleOf(player);
                    (player.X, player.Z) = NearestFree(temple?.GetProperty("respawn_x").GetInt32() ?? Town.SpawnX, temple?.GetProperty("respawn_z").GetInt32() ?? Town.SpawnZ);
                    player.Goal = (player.X, player.Z);
                }
                break;
            default:
                return false;
        }
        if (code != null) await Error(player, code, message, seq);
        return true;
    }

    // Caller holds Gate. Null when the player may fight the target, else the error.
    (string, string) CanAttack(Player player, string targetId, string kind)
    {
        if (player.Hp <= 0) return ("invalid_target", "Recover before fighting.");
        if (kind == "monster")
            return Monsters.Any(x => x.Id == targetId && !x.Dead) ? (null, null) : ("invalid_target", "That creature cannot be attacked.");
        return ("pvp_unavailable", "PvP is unavailable on this server.");
    }

    // Caller holds Gate.
    (string, string) Cast(Player player, string abilityCode, string targetId, string kind)
    {
        long now = Now();
        var known = ClassOf(player)?.Abilities.FirstOrDefault(a => a.Code == abilityCode);
        if (known == null || !Spells.TryGetValue(abilityCode, out var spell)) return ("invalid_target", "You do not know that spell.");
        if (player.Hp <= 0) return ("invalid_target", "Recover before casting.");
        if (player.Fight.Cooldowns.TryGetValue(spell.Code, out long ready) && ready > now || spell.Max > 0 && player.Fight.OffensiveReadyAt > now) return ("cooldown", "That spell is still recovering.");
        if (player.Mana < known.ManaCost) return ("not_enough_mana", "Not enough mana.");
        Monster target = null;
        if (spell.Max > 0)
        {
            if (string.IsNullOrEmpty(targetId)) targetId = player.Fight.TargetId;
            (string c, string msg) = CanAttack(player, targetId, kind);
            if (c != null) return (c, msg);
            target = Monsters.First(x => x.Id == targetId);
            if (Reach(player.X, player.Z, target.X, target.Z) > spell.Range) return ("out_of_range", "Target is out of range.");
        }
        player.Mana -= known.ManaCost;
        player.Fight.Cooldowns[spell.Code] = now + spell.CooldownMs;
        if (spell.Max > 0) player.Fight.OffensiveReadyAt = now + SpellRoundMs;
        player.Fight.AttackRevision++;
        int amount = target == null ? 0 : Random.Shared.Next(spell.Min, spell.Max + 1);
        Record(now, "spell", player.Id, target?.Id ?? player.Id, spell.Code, amount, target == null ? (player.X, player.Z) : (target.X, target.Z), (player.X, player.Z));
        if (target != null) Wound(target, player, amount, now);
        return (null, null);
    }

    // Caller holds Gate. A wounded creature turns on its attacker; at zero it dies and leaves a corpse.
    void Wound(Monster target, Player attacker, int amount, long now)
    {
        target.Hp -= amount; target.HitRevision++;
        target.TargetId ??= attacker.Id;
        if (target.NextAttackAt < now) target.NextAttackAt = now + target.AttackMs / 2;
        if (!target.Dead) return;
        target.Hp = 0; target.TargetId = null; target.RespawnAt = now + RespawnMs;
        var corpse = new Corpse
        {
            EventId = "death_" + Guid.NewGuid().ToString("N")[..12], CreatureId = target.Id, Code = target.Code, Name = target.Name, OwnerId = attacker.Id,
            X = target.X, Z = target.Z, Level = target.Level, Xp = target.Xp, Gold = Random.Shared.Next(2, 6) * target.Level, DiedAt = now, ExpiresAt = now + CorpseMs,
        };
        corpse.Items.Add(("health_potion", "Health Potion", 1));
        if (Random.Shared.Next(2) == 0 || target.Level > 1) corpse.Items.Add(("goblin_ear", "Goblin Ear", target.Level));
        target.DeathEventId = corpse.EventId;
        Corpses.Add(corpse);
        foreach (var p in Players.Values) if (p.Fight.TargetId == target.Id) p.Fight.TargetId = p.Fight.TargetKind = null;
        Award(attacker, target);
    }

    // Caller holds Gate. Experience for a kill; the thresholds raise the level, health and mana. The store keeps the character's progress.
    void Award(Player p, Monster killed)
    {
        p.Xp += killed.Xp;
        while (p.Xp >= XpForLevel(p.Level + 1)) { p.Level++; p.MaxHp += 10; p.MaxMana += 5; p.Hp = p.MaxHp; p.Mana = p.MaxMana; }
        Store.WithCharacter(p.AccountId, p.Id, ch => { ch.Level = p.Level; ch.Xp = p.Xp; ch.Gold = p.Gold; return ch; });
        _ = p.Link?.Send(new
        {
            type = "xp_awarded", award_id = "xp_" + killed.DeathEventId, character_id = p.Id, amount = killed.Xp, reason = "creature_kill",
            creature_name = killed.Name, creature_level = killed.Level,
        });
        _ = p.Link?.Send(new { type = "profile", profile = Profile(p), rewards = Rewards(p) });
    }

    // Caller holds Gate. One pass of the fights up to now: weapon swings, chase, creatures' steps and blows, respawns, expiries.
    void CombatStep(long now)
    {
        Hits.RemoveAll(h => now - h.At > EventKeepMs);
        Corpses.RemoveAll(c => c.ExpiresAt <= now);
        foreach (var p in Players.Values)
        {
            // Mana returns only out of combat: no target and no creature after the player.
            bool fighting = p.Fight.TargetId != null || Monsters.Any(x => x.TargetId == p.Id);
            if (p.Hp > 0 && p.Mana < p.MaxMana && !fighting && p.Fight.NextManaAt <= now) { p.Mana++; p.Fight.NextManaAt = now + ManaRegenMs; }
            var target = p.Fight.TargetId == null ? null : Monsters.FirstOrDefault(x => x.Id == p.Fight.TargetId && !x.Dead);
            if (p.Hp <= 0 || target == null) { p.Fight.TargetId = p.Fight.TargetKind = null; continue; }
            int range = WeaponRange(p), reach = Reach(p.X, p.Z, target.X, target.Z);
            if (reach > range)
            {
                if (p.Fight.Chase && p.Route.Count == 0) Approach(p, target.X, target.Z, now);
                continue;
            }
            if (p.Fight.BasicReadyAt > now || p.Route.Count > 0 && !p.Fight.Chase) continue;
            if (p.Route.Count > 0) p.Route = new Queue<(int X, int Z)>(new[] { p.Route.Peek() });
            var (min, max) = WeaponDamage(p);
            int amount = Random.Shared.Next(min, max + 1);
            p.Fight.BasicReadyAt = now + 1500; p.Fight.AttackRevision++;
            p.Facing = (float)(Math.Atan2(target.X - p.X, target.Z - p.Z) * 180 / Math.PI);
            Record(now, "damage", p.Id, target.Id, null, amount, (target.X, target.Z), (p.X, p.Z));
            Wound(target, p, amount, now);
        }
        foreach (var m in Monsters)
        {
            if (m.Dead)
            {
                if (m.RespawnAt > now) continue;
                m.Hp = m.MaxHp; m.Life++; m.X = m.HomeX; m.Z = m.HomeZ; m.DeathEventId = null; m.TargetId = null;
                continue;
            }
            Players.TryGetValue(m.TargetId ?? "", out var prey);
            if (prey == null || prey.Hp <= 0 || InSafeZone(prey.X, prey.Z) || Reach(m.X, m.Z, m.HomeX, m.HomeZ) > 10) { m.TargetId = null; prey = null; }
            if (prey == null)
            {
                if ((m.X, m.Z) != (m.HomeX, m.HomeZ) && m.NextStepAt <= now) StepMonster(m, m.HomeX, m.HomeZ, now);
                continue;
            }
            if (Reach(m.X, m.Z, prey.X, prey.Z) > 1) { if (m.NextStepAt <= now) StepMonster(m, prey.X, prey.Z, now); continue; }
            if (m.NextAttackAt > now) continue;
            m.NextAttackAt = now + m.AttackMs; m.AttackRevision++;
            m.Facing = (float)(Math.Atan2(prey.X - m.X, prey.Z - m.Z) * 180 / Math.PI);
            int amount = Math.Min(prey.Hp, Random.Shared.Next(m.MinDamage, m.MaxDamage + 1));
            prey.Hp -= amount;
            Record(now, "creature_attack", m.Id, prey.Id, null, amount, (prey.X, prey.Z), (m.X, m.Z));
            if (prey.Hp <= 0) { prey.Hp = 0; prey.Route.Clear(); prey.Fight.TargetId = prey.Fight.TargetKind = null; m.TargetId = null; }
        }
    }

    // Caller holds Gate. A walk to the free tile beside the target that is cheapest to reach.
    void Approach(Player p, int x, int z, long now)
    {
        List<(int X, int Z)> best = null;
        foreach (var (dx, dz) in Steps)
        {
            int tx = x + dx, tz = z + dz;
            if (!Town.Walkable(tx, tz) || Occupied(tx, tz, p) || Monsters.Any(o => !o.Dead && o.X == tx && o.Z == tz)) continue;
            var route = FindRoute((p.X, p.Z), (tx, tz));
            if (route != null && (best == null || route.Count < best.Count)) best = route;
        }
        if (best == null || best.Count == 0) return;
        p.Route = new Queue<(int X, int Z)>(best);
        p.Goal = best[^1];
        p.NextStepAt = now + StepTime((p.X, p.Z), best[0]);
    }

    // Caller holds Gate. One step toward the tile, onto the free neighbour nearest to it.
    void StepMonster(Monster m, int x, int z, long now)
    {
        m.NextStepAt = now + MonsterStepMs;
        (int X, int Z)? next = null;
        int best = Reach(m.X, m.Z, x, z) * 100 + Math.Abs(m.X - x) + Math.Abs(m.Z - z);
        foreach (var (dx, dz) in Steps)
        {
            var to = (X: m.X + dx, Z: m.Z + dz);
            if (!CanStep((m.X, m.Z), to) || InSafeZone(to.X, to.Z) || Occupied(to.X, to.Z, null) || Monsters.Any(o => o != m && !o.Dead && o.X == to.X && o.Z == to.Z)) continue;
            int score = Reach(to.X, to.Z, x, z) * 100 + Math.Abs(to.X - x) + Math.Abs(to.Z - z);
            if (score < best) { best = score; next = to; }
        }
        if (next is not { } step) return;
        m.Facing = (float)(Math.Atan2(step.X - m.X, step.Z - m.Z) * 180 / Math.PI);
        (m.X, m.Z) = step;
    }
}

// Stand-in for the game's online service (not the real service): the world server's combat.
// Creatures of the goblin trial ground fight whoever attacks them and respawn; weapon attacks with chase or hold,
// class spells with mana, cooldowns and range; runes and potions from the bags; player combat outside the safe zones;
// a kill leaves a corpse with loot (taken into the bag, or the body dragged a tile) and awards experience and levels,
// shared with the party; a defeated hero recovers at the temple. Everything is computed under Gate from the players' requests.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    public const int CorpseMs = 120_000, RespawnMs = 20_000, SpellRoundMs = 1000, MonsterStepMs = 500, EventKeepMs = 3000, ManaRegenMs = 1000, FedMs = 30_000, FedRegenMs = 500;

    /// <summary>A player's fight: the target, chase or hold, the weapon and spell deadlines.</summary>
    sealed class Fighter
    {
        public string TargetId, TargetKind;
        public bool Chase;
        public int AttackRevision;
        public long BasicReadyAt, OffensiveReadyAt, NextManaAt, FedUntil, NextMealAt;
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
    sealed record Rune(string Code, string Name, string Effect, int Min, int Max, float Range, int CooldownMs);
    sealed record Potion(string Code, string Resource, int Restore, string Group, int CooldownMs);
    sealed record Hit(int Id, long At, string Type, string SourceId, string TargetId, string AbilityCode, int Amount, int X, int Z, int SourceX, int SourceZ);

    // The class spells the client's art knows; the mana cost is the class list's.
    static readonly Dictionary<string, Spell> Spells = new(StringComparer.Ordinal)
    {
        ["firebolt"] = new("firebolt", "Firebolt", 14, 20, 1500, 6), ["frost_shard"] = new("frost_shard", "Frost Shard", 12, 18, 2000, 6),
        ["cleave"] = new("cleave", "Cleave", 10, 16, 2500, 1), ["shield_bash"] = new("shield_bash", "Shield Bash", 8, 12, 4000, 1),
        ["aimed_shot"] = new("aimed_shot", "Aimed Shot", 12, 18, 2500, 6), ["evade"] = new("evade", "Evade", 0, 0, 6000, 0),
    };

    // The runes the town's bag can aim: the mending rune heals the hero or an ally, an attack rune hits the tile it is fired at.
    static readonly Dictionary<string, Rune> Runes = new(StringComparer.Ordinal)
    {
        ["mending_rune"] = new("mending_rune", "Mending Rune", "heal", 25, 35, 4.2f, 2000),
        ["light_magic_missile_rune"] = new("light_magic_missile_rune", "Light Magic Missile Rune", "damage", 10, 16, 6f, 2000),
    };

    // The potions the town's supplies know: healing potions restore 50 HP (5 s apart), mana potions 40 / 80 / 120 MP (2 s apart).
    static readonly Dictionary<string, Potion> Potions = new[]
    {
        new Potion("health_potion", "health", 50, "healing_potion", 5000), new Potion("healing_potion", "health", 50, "healing_potion", 5000),
        new Potion("mana_potion", "mana", 40, "mana_potion", 2000), new Potion("great_mana_potion", "mana", 80, "mana_potion", 2000),
        new Potion("supreme_mana_potion", "mana", 120, "mana_potion", 2000),
    }.ToDictionary(x => x.Code, StringComparer.Ordinal);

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
    /// <summary>A level's maximums: 100 health and 50 mana at level 1, 10 and 5 more a level.</summary>
    static int MaxHpAt(int level) => 90 + 10 * level;
    static int MaxManaAt(int level) => 45 + 5 * level;
    /// <summary>Each level the experience reaches raises the maximums and fills health and mana.</summary>
    static void GainLevels(Player p) { while (p.Xp >= XpForLevel(p.Level + 1)) { p.Level++; p.Hp = p.MaxHp = MaxHpAt(p.Level); p.Mana = p.MaxMana = MaxManaAt(p.Level); } }
    static int Reach(int x1, int z1, int x2, int z2) => Math.Max(Math.Abs(x1 - x2), Math.Abs(z1 - z2));

    static bool InSafeZone(int x, int z) =>
        Town.Packet.TryGetValue("safe_zones", out var zones) && zones is JsonElement list && list.ValueKind == JsonValueKind.Array &&
        list.EnumerateArray().Any(s => x >= s.GetProperty("min_x").GetInt32() && x <= s.GetProperty("max_x").GetInt32() && z >= s.GetProperty("min_z").GetInt32() && z <= s.GetProperty("max_z").GetInt32());
    // Only the main town has creatures and fights; every other region counts as a safe zone.
    static bool Safe(Player p) => p.Region != Town || InSafeZone(p.X, p.Z);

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

    /// <summary>The profile's runes by code (TownRuneCatalog) and potions (TownPotion).</summary>
    static object RuneCatalog() => Runes.Values.ToDictionary(r => r.Code, r => (object)new
    {
        code = r.Code, name = r.Name, effect = r.Effect, is_rune = true, target_mode = r.Effect == "heal" ? "ally" : "ground", shape = "single",
        damage_min = r.Effect == "damage" ? r.Min : 0, damage_max = r.Effect == "damage" ? r.Max : 0, healing_min = r.Effect == "heal" ? r.Min : 0,
        healing_max = r.Effect == "heal" ? r.Max : 0, damage_type = r.Effect == "damage" ? "energy" : null, range_m = r.Range, cooldown_seconds = r.CooldownMs / 1000f,
    });

    static object[] PotionCatalog() => Potions.Values.Select(x => (object)new
    {
        code = x.Code, resource = x.Resource, restore_amount = x.Restore, cooldown_group = x.Group, cooldown_seconds = x.CooldownMs / 1000f,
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
    object[] CorpseStates() => Corpses.Select(CorpseState).ToArray();

    static object CorpseState(Corpse c) => new
    {
        event_id = c.EventId, creature_id = c.CreatureId, creature_code = c.Code, name = c.Name, map_id = Town.Id, x = c.X, z = c.Z, level = c.Level, xp = c.Xp,
        move_revision = c.MoveRevision, died_at_ms = (double)c.DiedAt, expires_at_ms = (double)c.ExpiresAt,
    };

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
            case "use_rune":
            case "loot_take":
            case "loot_all":
            case "corpse_move":
            case "adventure" when Text(m, "operation") == "consume":
                await ItemAction(player, type, m, seq);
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
        if (player.Region != Town) return ("safe_zone", "Attacker and target must both be outside safe zones.");
        if (kind == "monster")
            return Monsters.Any(x => x.Id == targetId && !x.Dead) ? (null, null) : ("invalid_target", "That creature cannot be attacked.");
        if (kind != "player" || !Players.TryGetValue(targetId ?? "", out var rival) || rival == player || rival.Hp <= 0) return ("invalid_target", "That player cannot be attacked.");
        return Safe(player) || Safe(rival) ? ("safe_zone", "Attacker and target must both be outside safe zones.") : (null, null);
    }

    // Caller holds Gate. The player a hero fights while both stand outside the safe zones (open PvP), else null.
    Player Rival(Player player, string id) =>
        Players.TryGetValue(id ?? "", out var rival) && rival != player && rival.Hp > 0 && !Safe(player) && !Safe(rival) ? rival : null;

    // Caller holds Gate. Damage to a hero, none in godmode; at zero health the hero is defeated and stops. Returns the damage dealt.
    static int Hurt(Player prey, int amount)
    {
        amount = prey.Godmode ? 0 : Math.Min(prey.Hp, amount);
        prey.Hp -= amount;
        if (prey.Hp <= 0) { prey.Hp = 0; prey.Route.Clear(); prey.Fight.TargetId = prey.Fight.TargetKind = null; }
        return amount;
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
        Player rival = null;
        if (spell.Max > 0)
        {
            if (string.IsNullOrEmpty(targetId)) (targetId, kind) = (player.Fight.TargetId, player.Fight.TargetKind ?? kind);
            (string c, string msg) = CanAttack(player, targetId, kind);
            if (c != null) return (c, msg);
            if (kind == "player") rival = Players[targetId]; else target = Monsters.First(x => x.Id == targetId);
            if (Reach(player.X, player.Z, target?.X ?? rival.X, target?.Z ?? rival.Z) > spell.Range) return ("out_of_range", "Target is out of range.");
        }
        player.Mana -= known.ManaCost;
        player.Fight.Cooldowns[spell.Code] = now + spell.CooldownMs;
        if (spell.Max > 0) player.Fight.OffensiveReadyAt = now + SpellRoundMs;
        player.Fight.AttackRevision++;
        int amount = spell.Max == 0 ? 0 : Random.Shared.Next(spell.Min, spell.Max + 1);
        if (rival != null) amount = Hurt(rival, amount);
        Record(now, "spell", player.Id, target?.Id ?? rival?.Id ?? player.Id, spell.Code, amount, target != null ? (target.X, target.Z) : rival != null ? (rival.X, rival.Z) : (player.X, player.Z), (player.X, player.Z));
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
        corpse.Items.Add(("light_magic_missile_rune", "Light Magic Missile Rune", 2));
        corpse.Items.Add(("mending_rune", "Mending Rune", 1));
        if (Random.Shared.Next(2) == 0 || target.Level > 1) corpse.Items.Add(("goblin_ear", "Goblin Ear", target.Level));
        target.DeathEventId = corpse.EventId;
        Corpses.Add(corpse);
        foreach (var p in Players.Values) if (p.Fight.TargetId == target.Id) p.Fight.TargetId = p.Fight.TargetKind = null;
        Award(attacker, target);
    }

    // Caller holds Gate. Experience for a kill, shared with the party; the thresholds raise the level, health and mana. The store keeps the character's progress.
    void Award(Player killer, Monster killed)
    {
        foreach (var (p, share) in Shares(killer, killed.Xp))
        {
            p.Xp += share;
            GainLevels(p);
            Store.WithCharacter(p.AccountId, p.Id, ch => { ch.Level = p.Level; ch.Xp = p.Xp; ch.Gold = p.Gold; return ch; });
            _ = p.Link?.Send(new
            {
                type = "xp_awarded", award_id = "xp_" + killed.DeathEventId, character_id = p.Id, amount = share, reason = "creature_kill",
                creature_name = killed.Name, creature_level = killed.Level,
            });
            _ = p.Link?.Send(new { type = "profile", profile = Profile(p), rewards = Rewards(p) });
        }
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
            // After a meal health returns too, while the hero rests out of combat.
            if (p.Hp > 0 && p.Hp < p.MaxHp && !fighting && p.Fight.FedUntil > now && p.Fight.NextMealAt <= now) { p.Hp++; p.Fight.NextMealAt = now + FedRegenMs; }
            var target = p.Fight.TargetId == null || p.Fight.TargetKind == "player" ? null : Monsters.FirstOrDefault(x => x.Id == p.Fight.TargetId && !x.Dead);
            var rival = p.Fight.TargetKind == "player" ? Rival(p, p.Fight.TargetId) : null;
            if (p.Hp <= 0 || target == null && rival == null) { p.Fight.TargetId = p.Fight.TargetKind = null; continue; }
            int tx = target?.X ?? rival.X, tz = target?.Z ?? rival.Z;
            int range = WeaponRange(p), reach = Reach(p.X, p.Z, tx, tz);
            if (reach > range)
            {
                if (p.Fight.Chase && p.Route.Count == 0) Approach(p, tx, tz, now);
                continue;
            }
            if (p.Fight.BasicReadyAt > now || p.Route.Count > 0 && !p.Fight.Chase) continue;
            if (p.Route.Count > 0) p.Route = new Queue<(int X, int Z)>(new[] { p.Route.Peek() });
            var (min, max) = WeaponDamage(p);
            int amount = Random.Shared.Next(min, max + 1);
            p.Fight.BasicReadyAt = now + 1500; p.Fight.AttackRevision++;
            p.Facing = (float)(Math.Atan2(tx - p.X, tz - p.Z) * 180 / Math.PI);
            if (rival != null) amount = Hurt(rival, amount);
            Record(now, "damage", p.Id, target?.Id ?? rival.Id, null, amount, (tx, tz), (p.X, p.Z));
            if (target != null) Wound(target, p, amount, now);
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
            if (prey == null || prey.Hp <= 0 || Safe(prey) || Reach(m.X, m.Z, m.HomeX, m.HomeZ) > 10) { m.TargetId = null; prey = null; }
            if (prey == null)
            {
                if ((m.X, m.Z) != (m.HomeX, m.HomeZ) && m.NextStepAt <= now) StepMonster(m, m.HomeX, m.HomeZ, now);
                continue;
            }
            if (Reach(m.X, m.Z, prey.X, prey.Z) > 1) { if (m.NextStepAt <= now) StepMonster(m, prey.X, prey.Z, now); continue; }
            if (m.NextAttackAt > now) continue;
            m.NextAttackAt = now + m.AttackMs; m.AttackRevision++;
            m.Facing = (float)(Math.Atan2(prey.X - m.X, prey.Z - m.Z) * 180 / Math.PI);
            int amount = Hurt(prey, Random.Shared.Next(m.MinDamage, m.MaxDamage + 1));
            Record(now, "creature_attack", m.Id, prey.Id, null, amount, (prey.X, prey.Z), (m.X, m.Z));
            if (prey.Hp <= 0) m.TargetId = null;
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

    /// <summary>use_rune, adventure consume, loot_take, loot_all and corpse_move: answered with the profile (corpse_moved for a move) or an error,
    /// both carrying the action id; a retry of the same action id gets the first answer again.</summary>
    async Task ItemAction(Player player, string type, JsonElement m, int seq)
    {
        string actionId = Text(m, "action_id") ?? "", done = player.Id + "/" + actionId, code, message;
        if (actionId.Length > 0 && AlphaDone.TryGetValue(done, out var first)) { await player.Link.Send(first); return; }
        object reply, receipt = null;
        Corpse moved = null;
        var changed = new HashSet<Player>();
        lock (Gate)
        {
            long now = Now();
            (code, message) = type switch
            {
                "use_rune" => UseRune(player, m, now),
                "adventure" => Drink(player, Text(m, "item_id"), now),
                "corpse_move" => MoveCorpse(player, Text(m, "event_id"), Number(m, "x"), Number(m, "z"), out moved),
                _ => Loot(player, Text(m, "event_id"), type == "loot_all" ? null : Text(m, "item_code"), Number(m, "quantity"), changed, out receipt),
            };
            reply = code != null ? new { type = "error", code, message, seq, action_id = actionId, operation = Text(m, "operation") }
                : type == "corpse_move" ? new { type = "corpse_moved", corpse = CorpseState(moved), action_id = actionId }
                : (object)new { type = "profile", profile = Profile(player), rewards = Rewards(player), action_id = actionId, loot_all = receipt };
        }
        if (actionId.Length > 0) AlphaDone[done] = reply;
        await player.Link.Send(reply);
        foreach (var p in changed) if (p != player && p.Link != null) await p.Link.Send(new { type = "profile", profile = Profile(p) });
    }

    // Caller holds Gate. use_rune {item_id, item_code, target_id, x, z}: one carried rune heals the hero or an ally (mending) or strikes the tile it is fired at.
    (string, string) UseRune(Player p, JsonElement m, long now)
    {
        string itemId = Text(m, "item_id");
        if (Loadouts.CarriedItem(p.Id, itemId, unlocked: true)?.Code is not string code || code != Text(m, "item_code") || !Runes.TryGetValue(code, out var rune)) return ("item_unavailable", "That rune is not in your bags.");
        if (p.Hp <= 0) return ("invalid_target", "Recover before using a rune.");
        if (p.Fight.Cooldowns.TryGetValue(code, out long ready) && ready > now) return ("cooldown", rune.Name + " is recharging.");
        int x = Number(m, "x"), z = Number(m, "z");
        Player ally = null;
        if (rune.Effect == "heal")
        {
            ally = Players.GetValueOrDefault(Text(m, "target_id") ?? "");
            if (ally == null || ally.Hp <= 0 || ally.Region != p.Region) return ("invalid_target", "No valid target.");
            if (ally.Hp >= ally.MaxHp) return ("health_full", "That target is already at full health.");
            (x, z) = (ally.X, ally.Z);
        }
        else if (Safe(p) || InSafeZone(x, z)) return ("safe_zone", "Runes cannot be fired in or into a safe zone.");
        if (Math.Sqrt((x - p.X) * (x - p.X) + (z - p.Z) * (z - p.Z)) > rune.Range || !p.Region.Walkable(x, z)) return ("out_of_range", "Target is out of range or blocked.");
        if (Loadouts.Take(p.Id, itemId, 1) == null) return ("item_unavailable", "That rune is not in your bags.");
        p.Fight.Cooldowns[code] = now + rune.CooldownMs;
        int amount = Random.Shared.Next(rune.Min, rune.Max + 1);
        if (ally != null)
        {
            amount = Math.Min(amount, ally.MaxHp - ally.Hp);
            ally.Hp += amount;
            Record(now, "spell", p.Id, ally.Id, code, 0, (x, z), (p.X, p.Z));
            Record(now, "player_heal", p.Id, ally.Id, code, amount, (x, z), (p.X, p.Z));
            return (null, null);
        }
        // An attack rune fires at its tile even when it is empty.
        var monster = Monsters.FirstOrDefault(o => !o.Dead && o.X == x && o.Z == z);
        var rival = monster == null ? Players.Values.FirstOrDefault(o => o != p && o.Hp > 0 && o.X == x && o.Z == z) : null;
        if (rival != null) amount = Hurt(rival, amount);
        Record(now, "spell", p.Id, monster?.Id ?? rival?.Id ?? p.Id, code, monster != null || rival != null ? amount : 0, (x, z), (p.X, p.Z));
        if (monster != null) Wound(monster, p, amount, now);
        return (null, null);
    }

    // Caller holds Gate. adventure consume {item_id}: one potion of a carried stack restores health or mana; potions of a group share their recovery.
    (string, string) Drink(Player p, string itemId, long now)
    {
        if (!Potions.TryGetValue(Loadouts.CarriedItem(p.Id, itemId, unlocked: true)?.Code ?? "", out var potion)) return ("item_unavailable", "That potion is not in your bags.");
        if (p.Hp <= 0) return ("invalid_target", "Recover before using supplies.");
        if (p.Fight.Cooldowns.TryGetValue(potion.Group, out long ready) && ready > now) return ("cooldown", "That potion is recovering.");
        bool health = potion.Resource == "health";
        if (health ? p.Hp >= p.MaxHp : p.Mana >= p.MaxMana) return health ? ("health_full", "You are already at full health.") : ("mana_full", "Your mana is already full.");
        if (Loadouts.Take(p.Id, itemId, 1) == null) return ("item_unavailable", "That potion is not in your bags.");
        p.Fight.Cooldowns[potion.Group] = now + potion.CooldownMs;
        int amount = Math.Min(potion.Restore, health ? p.MaxHp - p.Hp : p.MaxMana - p.Mana);
        if (!health) { p.Mana += amount; return (null, null); }
        p.Hp += amount;
        Record(now, "player_heal", p.Id, p.Id, potion.Code, amount, (p.X, p.Z), (p.X, p.Z));
        return (null, null);
    }

    // Caller holds Gate. alpha food_eat {item_id}: one food of a carried stack is eaten, and health returns for a while out of combat.
    bool Food(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        if (type != "alpha" || operation != "food_eat") return false;
        string itemId = Text(payload, "item_id");
        if (Loadouts.CarriedItem(p.Id, itemId, unlocked: true) is not { Kind: "food" }) return o.Refuse("item_unavailable", "That food is not in your bags.");
        if (p.Hp <= 0) return o.Refuse("invalid_target", "Recover before using supplies.");
        if (p.Hp >= p.MaxHp) return o.Refuse("health_full", "You are already at full health.");
        Loadouts.Take(p.Id, itemId, 1);
        p.Fight.FedUntil = Now() + FedMs;
        return true;
    }

    // Caller holds Gate. loot_take {event_id, item_code, quantity} ("gold" takes it all) or loot_all {event_id}: from the hero's own kill within a tile,
    // items into the bag while they fit, gold shared with the party.
    (string, string) Loot(Player p, string eventId, string code, int quantity, HashSet<Player> changed, out object receipt)
    {
        receipt = null;
        var corpse = Corpses.FirstOrDefault(c => c.EventId == eventId && c.OwnerId == p.Id);
        if (corpse == null) return ("loot_unavailable", "That body is no longer available.");
        if (p.Hp <= 0) return ("invalid_target", "Recover before looting.");
        if (Reach(p.X, p.Z, corpse.X, corpse.Z) > 1) return ("out_of_range", "Move within 1 tile to loot.");
        bool all = code == null, full = false;
        if (!all && (code == "gold" ? corpse.Gold == 0 : !corpse.Items.Any(i => i.Code == code && i.Quantity > 0))) return ("loot_unavailable", "That item is no longer on the body.");
        if ((all || code == "gold") && corpse.Gold > 0)
        {
            foreach (var (mate, share) in Shares(p, corpse.Gold)) { AddGold(mate, share); changed.Add(mate); }
            corpse.Gold = 0;
        }
        for (int i = 0; i < corpse.Items.Count; i++)
        {
            var (itemCode, name, left) = corpse.Items[i];
            if (left <= 0 || !all && itemCode != code) continue;
            int taken = all ? left : Math.Clamp(quantity, 1, left);
            var gear = new Gear
            {
                Code = itemCode, Name = name, Quantity = taken, Kind = itemCode.EndsWith("_rune") || itemCode.EndsWith("_potion") ? "consumable" : "material",
                MaxStack = itemCode.EndsWith("_potion") ? 10 : 20,
            };
            if (!Loadouts.Give(p.Id, gear)) { full = true; continue; }
            corpse.Items[i] = (itemCode, name, left - taken);
        }
        if (full && !all) return ("backpack_full", "Your backpack is full. Make room first.");
        if (all) receipt = new { status = full ? "partial" : "complete", notice = full ? "Your backpack is full; the rest stays on the body." : "Loot collected." };
        return (null, null);
    }

    // Caller holds Gate. corpse_move {event_id, x, z}: a hero beside a body drags it one step onto a walkable tile beside the hero.
    (string, string) MoveCorpse(Player p, string eventId, int x, int z, out Corpse corpse)
    {
        corpse = Corpses.FirstOrDefault(c => c.EventId == eventId);
        if (corpse == null) return ("corpse_unavailable", "That body has disappeared.");
        if (p.Hp <= 0) return ("invalid_target", "Recover before moving a body.");
        if (Reach(p.X, p.Z, corpse.X, corpse.Z) > 1 || Reach(p.X, p.Z, x, z) > 1) return ("out_of_range", "Stand beside the body and its destination.");
        if (Reach(corpse.X, corpse.Z, x, z) != 1 || !CanStep((corpse.X, corpse.Z), (x, z))) return ("invalid_move", "That tile is blocked.");
        (corpse.X, corpse.Z) = (x, z);
        corpse.MoveRevision++;
        return (null, null);
    }
}

// Stand-in for the game's online service (not the real service): online fights with the world map's creatures.
// A fight starts from a spawn the character stands near, runs on the service's clock (mana comes back, the creature
// attacks every few seconds while the player is there), takes the player's spells and potions, and pays its rewards
// into the character on victory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaradorService;

public static class Encounters
{
    /// <summary>Battle reach in metres, as the map's BattleRadius.</summary>
    public const double Range = 10;
    const int MaxMana = 60, PotionHeal = 45, Window = 20;
    const double ManaPerSecond = 5, AttackEvery = 3, FrostSlow = 4, Away = 5;
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>What each ability does: damage before the level bonus, seconds until it can be used again.</summary>
    static readonly Dictionary<string, (int Damage, double Cooldown)> Effects = new()
    {
        ["firebolt"] = (25, .8), ["frost_shard"] = (40, 1.5), ["cleave"] = (22, 1.2),
        ["shield_bash"] = (15, 1), ["aimed_shot"] = (30, 1.2), ["evade"] = (0, 4),
    };
    static readonly Dictionary<string, (string Code, string Name)> Trophies = new()
    {
        ["goblin"] = ("goblin_tooth", "Goblin Tooth"), ["skeleton"] = ("bone_shard", "Bone Shard"),
        ["ghoul"] = ("ghoul_claw", "Ghoul Claw"), ["giant_spider"] = ("spider_silk", "Spider Silk"),
    };

    sealed class Event { public int Id, Amount; public DateTime At; public string Kind, Ability, Text; }
    sealed class Fight
    {
        public string Id = "enc_" + RandomNumberGenerator.GetHexString(12, true), CharacterId, SpawnId, Code, Name, State = "active";
        public int Level, Health, MaxHealth, PlayerHealth, PlayerMax, Damage, RewardGold, RewardXp;
        public double Mana = MaxMana, Latitude, Longitude, SpawnLatitude, SpawnLongitude;
        public DateTime Clock, NextAttack, SlowedUntil;
        public bool Dodge;
        public string Trophy;
        public readonly Dictionary<string, DateTime> ReadyAt = new();
        public readonly List<Event> Events = new();
        public void Log(DateTime at, string kind, string text, int amount = 0, string ability = null) =>
            Events.Add(new Event { Id = Events.Count + 1, At = at, Kind = kind, Text = text, Amount = amount, Ability = ability });
    }

    // Read and written only inside Store.WithCharacter callbacks, so under the store's lock.
    static readonly Dictionary<string, Fight> Fights = new(StringComparer.Ordinal);
    static readonly HashSet<(string Character, string Spawn)> Beaten = new();

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/characters/{id}/encounters", async (HttpContext c, string id) =>
        {
            var body = await Body(c);
            return body == null ? Fail(400, "bad_request", "The request body must be a JSON object.") : Handle(c, id, ch => Start(ch, body.Value));
        });
        api.MapGet("/characters/{id}/encounters/current", (HttpContext c, string id) => Handle(c, id, ch =>
            Open(ch) is Fight f ? Reply(ch, f) : Fail(404, "no_encounter", "No fight is open.")));
        api.MapGet("/characters/{id}/encounters/{fight}", (HttpContext c, string id, string fight) => Handle(c, id, ch =>
            Find(ch, fight) is Fight f ? Reply(ch, f) : Fail(404, "not_found", "That encounter was not found.")));
        api.MapPost("/characters/{id}/encounters/{fight}/{action}", async (HttpContext c, string id, string fight, string action) =>
        {
            var body = await Body(c);
            if (body == null) return Fail(400, "bad_request", "The request body must be a JSON object.");
            return Handle(c, id, ch =>
            {
                if (Find(ch, fight) is not Fight f) return Fail(404, "not_found", "That encounter was not found.");
                if (f.State != "active") return Fail(409, "encounter_over", "This fight is already over.");
                var now = DateTime.UtcNow;
                return action switch
                {
                    "cast" => Cast(ch, f, Text(body.Value, "ability"), now),
                    "potion" => Potion(ch, f, now),
                    "retreat" => Retreat(ch, f, now),
                    _ => Fail(404, "not_found", "No such endpoint."),
                };
            });
        });
    }

    static IResult Handle(HttpContext c, string id, Func<Character, IResult> act)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        if (Store.AccountFor(token) is not string account) return Fail(401, "unauthenticated", "Your session has expired. Please sign in again.");
        return Store.WithCharacter(account, id, act) ?? Fail(404, "not_found", "That character was not found.");
    }

    static IResult Start(Character ch, JsonElement body)
    {
        var now = DateTime.UtcNow;
        if (Open(ch) is Fight open) return Fail(409, "encounter_open", $"You are still fighting {open.Name}.");
        double latitude = Number(body, "latitude"), longitude = Number(body, "longitude"), accuracy = Number(body, "accuracy_m");
        if (double.IsNaN(latitude) || double.IsNaN(longitude) || !(accuracy > 0 && accuracy <= 25))
            return Fail(422, "location_inaccurate", "Your location is not accurate enough to fight. Wait for a better GPS fix.");
        // The spawn is looked for among the map's creatures around where the character says it stands.
        string spawnId = Text(body, "spawn_id");
        var spawn = WorldMapService.Spawns(latitude, longitude, 2000, now).FirstOrDefault(s => s.Id == spawnId);
        if (spawn == null || spawn.ExpiresAt <= now || Beaten.Contains((ch.Id, spawn.Id))) return Fail(404, "spawn_gone", "That creature is no longer here.");
        // The fix must be fresh: at most 30 s old, allowing 5 s of clock offset the other way.
        if (!DateTime.TryParse(Text(body, "observed_at"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var observed)
            || (now - observed).TotalSeconds > 30 || (observed - now).TotalSeconds > 5)
            return Fail(422, "location_stale", "Your location is out of date. Wait for a fresh GPS fix.");
        double distance = WorldMapService.Distance(latitude, longitude, spawn.Latitude, spawn.Longitude);
        if (distance > Range) return Fail(422, "out_of_range", $"{spawn.Name} is {distance:0} m away. Come within {Range:0} m to fight.");
        int level = Math.Max(1, spawn.Level);
        var f = new Fight
        {
            CharacterId = ch.Id, SpawnId = spawn.Id, Code = spawn.Code, Name = spawn.Name, Level = level,
            Health = Math.Max(1, spawn.Health), MaxHealth = Math.Max(1, spawn.Health), PlayerMax = 100 + (ch.Level - 1) * 10,
            Damage = 6 + 2 * level, RewardGold = 5 + 3 * level, RewardXp = 20 + 10 * level,
            Trophy = Trophies.TryGetValue(spawn.Code ?? "", out var t) ? t.Name : null,
            Latitude = latitude, Longitude = longitude, SpawnLatitude = spawn.Latitude, SpawnLongitude = spawn.Longitude,
            Clock = now, NextAttack = now.AddSeconds(AttackEvery),
        };
        f.PlayerHealth = f.PlayerMax;
        f.Log(now, "engage", $"{f.Name} blocks your path!");
        Fights[f.Id] = f;
        return Reply(ch, f, 201);
    }

    static IResult Cast(Character ch, Fight f, string code, DateTime now)
    {
        var ability = Store.FindClass(ch.ClassId)?.Abilities.FirstOrDefault(a => a.Code == code);
        if (ability == null || !Effects.TryGetValue(code, out var effect)) return Fail(422, "invalid_ability", "You do not know that ability.");
        if (f.ReadyAt.TryGetValue(code, out var ready) && ready > now) return Fail(422, "cooldown", $"{ability.Name} is not ready yet.");
        if (f.Mana < ability.ManaCost) return Fail(422, "not_enough_mana", $"Not enough mana for {ability.Name}.");
        f.Mana -= ability.ManaCost;
        f.ReadyAt[code] = now.AddSeconds(effect.Cooldown);
        if (effect.Damage == 0)
        {
            f.Dodge = true;
            f.Log(now, "cast", $"{ability.Name}: you will slip the next attack.", 0, code);
            return Reply(ch, f);
        }
        int damage = Math.Min(f.Health, effect.Damage + (ch.Level - 1) * 2);
        f.Health -= damage;
        if (code == "frost_shard") f.SlowedUntil = now.AddSeconds(FrostSlow);
        f.Log(now, "cast", $"{ability.Name} hits {f.Name} for {damage} damage.", damage, code);
        if (f.Health == 0) Win(ch, f, now);
        return Reply(ch, f);
    }

    static IResult Potion(Character ch, Fight f, DateTime now)
    {
        var potion = ch.Inventory.FirstOrDefault(i => i.Code == "health_potion" && i.Quantity > 0);
        if (potion == null) return Fail(422, "item_unavailable", "You have no potions left.");
        if (f.PlayerHealth >= f.PlayerMax) return Fail(422, "health_full", "Your health is already full.");
        int healed = Math.Min(PotionHeal, f.PlayerMax - f.PlayerHealth);
        f.PlayerHealth += healed;
        if (--potion.Quantity == 0) ch.Inventory.Remove(potion);
        f.Log(now, "potion", $"The potion restores {healed} health.", healed);
        return Reply(ch, f);
    }

    static IResult Retreat(Character ch, Fight f, DateTime now)
    {
        f.State = "retreated";
        f.Log(now, "retreat", $"You retreat from {f.Name}.");
        return Reply(ch, f);
    }

    static void Win(Character ch, Fight f, DateTime now)
    {
        f.State = "victory";
        ch.Gold += f.RewardGold; Loadouts.Revise(ch);
        ch.Xp += f.RewardXp;
        ch.Level = Math.Max(ch.Level, 1 + ch.Xp / 100);
        if (f.Trophy != null)
        {
            var (code, name) = Trophies[f.Code];
            var held = ch.Inventory.FirstOrDefault(i => i.Code == code);
            if (held != null) held.Quantity++;
            else ch.Inventory.Add(new Item { Code = code, Name = name, Kind = "material", Quantity = 1 });
        }
        Beaten.Add((ch.Id, f.SpawnId));
        WorldMapService.MarkDefeated(ch.Id, f.SpawnId);
        f.Log(now, "victory", $"{f.Name} is defeated! +{f.RewardGold} gold, +{f.RewardXp} XP.", f.RewardGold);
    }

    /// <summary>Brings the fight up to now: mana comes back and the creature attacks on its clock. A player who has
    /// not been heard from for a while (the game closed) is not attacked while away; the fight waits for them.</summary>
    static void Advance(Fight f, DateTime now)
    {
        if (f.State != "active") return;
        double gap = (now - f.Clock).TotalSeconds;
        if (gap > Away) { f.NextAttack = f.NextAttack.AddSeconds(gap); f.SlowedUntil = f.SlowedUntil.AddSeconds(gap); f.Clock = now; return; }
        f.Mana = Math.Min(MaxMana, f.Mana + gap * ManaPerSecond);
        f.Clock = now;
        while (f.State == "active" && f.NextAttack <= now)
        {
            var at = f.NextAttack;
            if (f.Dodge) { f.Dodge = false; f.Log(at, "dodge", $"You evade {f.Name}'s attack."); }
            else
            {
                int damage = Math.Min(f.PlayerHealth, f.Damage);
                f.PlayerHealth -= damage;
                f.Log(at, "creature_attack", $"{f.Name} hits you for {damage} damage!", damage);
                if (f.PlayerHealth == 0) { f.State = "defeat"; f.Log(at, "defeat", $"{f.Name} has defeated you."); }
            }
            // Frost slows the creature: its next attack comes half again later.
            f.NextAttack = at.AddSeconds(at < f.SlowedUntil ? AttackEvery * 1.5 : AttackEvery);
        }
    }

    static Fight Open(Character ch)
    {
        var f = Fights.Values.FirstOrDefault(x => x.CharacterId == ch.Id && x.State == "active");
        if (f != null) Advance(f, DateTime.UtcNow);
        return f != null && f.State == "active" ? f : null;
    }

    static Fight Find(Character ch, string id)
    {
        if (!Fights.TryGetValue(id ?? "", out var f) || f.CharacterId != ch.Id) return null;
        Advance(f, DateTime.UtcNow);
        return f;
    }

    static IResult Reply(Character ch, Fight f, int status = 200)
    {
        var cls = Store.FindClass(ch.ClassId);
        var data = new
        {
            id = f.Id, state = f.State, spawn_id = f.SpawnId, creature_code = f.Code, creature_name = f.Name,
            creature_level = f.Level, creature_health = f.Health, creature_max_health = f.MaxHealth,
            player_health = f.PlayerHealth, player_max_health = f.PlayerMax, player_mana = Math.Round(f.Mana, 1), player_max_mana = MaxMana,
            potions = ch.Inventory.Where(i => i.Code == "health_potion").Sum(i => i.Quantity),
            latitude = f.Latitude, longitude = f.Longitude, spawn_latitude = f.SpawnLatitude, spawn_longitude = f.SpawnLongitude,
            abilities = (cls?.Abilities ?? Array.Empty<Ability>()).Where(a => Effects.ContainsKey(a.Code))
                .Select(a => new { code = a.Code, name = a.Name, mana_cost = a.ManaCost }).ToArray(),
            rewards = f.State == "victory" ? new { gold = f.RewardGold, xp = f.RewardXp, items = f.Trophy == null ? Array.Empty<string>() : new[] { f.Trophy } } : null,
            gold = ch.Gold, xp = ch.Xp, level = ch.Level,
            events = f.Events.Skip(Math.Max(0, f.Events.Count - Window))
                .Select(e => new { id = e.Id, at = e.At.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture), kind = e.Kind, ability = e.Ability, text = e.Text, amount = e.Amount }).ToArray(),
        };
        return Results.Json(new { data }, Json, statusCode: status);
    }

    static async Task<JsonElement?> Body(HttpContext c)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    static string Text(JsonElement body, string key) =>
        body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static double Number(JsonElement body, string key) =>
        body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    static IResult Fail(int status, string code, string message) => Results.Json(new { error = new { code, message } }, Json, statusCode: status);
}


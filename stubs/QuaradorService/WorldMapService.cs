// Stand-in for the game's online service (not the real service): the location-based mode's creatures around a point,
// the character's quests near where it stands, and vector map tiles made from the tile coordinates.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaradorService;

/// <summary>A creature standing somewhere for a while: the rows of GET /characters/{id}/spawns.</summary>
public sealed record WildSpawn(string Id, string Code, string Name, string Difficulty, int Level, int Health, double Latitude, double Longitude, DateTime ExpiresAt);

public static class WorldMapService
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    const double MetresPerDegree = 111195, EarthRadius = 6371000;
    /// <summary>One creature per cell of this many degrees, for a window of this many seconds.</summary>
    const double CellLat = 0.003, CellLon = 0.004;
    const int Lifetime = 900;
    static readonly (string Code, string Name, int Health)[] Creatures = { ("goblin", "Goblin Scout", 40), ("skeleton", "Skeleton Warrior", 50), ("ghoul", "Grave Ghoul", 60), ("giant_spider", "Giant Spider", 45) };
    // Quests by character id, used under Store's lock (inside WithCharacter) as the characters are; defeated spawns under their own.
    static readonly Dictionary<string, List<Quest>> Quests = new();
    static readonly Dictionary<string, HashSet<string>> Defeated = new();

    /// <summary>Maps the routes: the character's spawns and quests under the API group, the tiles at the root.</summary>
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("/characters/{id}/spawns", (HttpContext c, string id) =>
        {
            if (!Coordinates(c.Request.Query["latitude"], c.Request.Query["longitude"], out double lat, out double lon))
                return Fail(422, "validation_failed", "latitude and longitude must be degrees.");
            double radius = double.TryParse(c.Request.Query["radius_m"], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 2000;
            if (!(radius > 0 && radius <= 5000)) return Fail(422, "validation_failed", "radius_m must be between 1 and 5000.");
            bool supported = Supported(lat, lon);
            HashSet<string> defeated;
            lock (Defeated) defeated = Defeated.TryGetValue(id, out var d) ? new(d) : new();
            return Own(c, id, ch =>
            {
                var rows = supported ? Spawns(lat, lon, radius, DateTime.UtcNow).Where(s => !defeated.Contains(s.Id)).Select(s => (object)new
                {
                    id = s.Id, creature_code = s.Code, expires_at = Store.Iso(s.ExpiresAt), name = s.Name, difficulty = s.Difficulty,
                    placement = "procedural_unverified", level = s.Level, health = s.Health, latitude = s.Latitude, longitude = s.Longitude
                }).ToArray() : new object[0];
                return new { data = rows, meta = new { population_status = supported ? "supported" : "outside_supported_region" } };
            });
        });
        api.MapGet("/characters/{id}/quests", (HttpContext c, string id) =>
        {
            var q = c.Request.Query;
            bool located = Coordinates(q["latitude"], q["longitude"], out double lat, out double lon);
            string problem = located ? Fresh(q["accuracy_m"], q["observed_at"]) : null;
            if (q.ContainsKey("latitude") && (!located || problem != null)) return Fail(422, "location_invalid", problem ?? "latitude and longitude must be degrees.");
            return Own(c, id, ch =>
            {
                var list = QuestsOf(ch);
                if (located && !list.Any(x => x.State != "completed" && Distance(lat, lon, x.BoardLat, x.BoardLon) <= 2000)) list.Add(Post(list.Count + 1, lat, lon));
                return Reply(ch, list.Where(x => !located || Distance(lat, lon, x.BoardLat, x.BoardLon) <= 5000));
            });
        });
        api.MapPost("/characters/{id}/quests/{code}/{action}", async (HttpContext c, string id, string code, string action) =>
        {
            if (action != "interact" && action != "claim") return Fail(404, "not_found", "No such endpoint.");
            JsonElement body;
            try { using var doc = await JsonDocument.ParseAsync(c.Request.Body); body = doc.RootElement.Clone(); }
            catch (JsonException) { return Fail(400, "bad_request", "The request body must be a JSON object."); }
            if (body.ValueKind != JsonValueKind.Object || !Number(body, "latitude", out double lat) || !Number(body, "longitude", out double lon) || !Coordinates(lat, lon))
                return Fail(422, "location_invalid", "A location with latitude and longitude is needed.");
            string problem = Fresh(Number(body, "accuracy_m", out double acc) ? acc.ToString(CultureInfo.InvariantCulture) : null, Text(body, "observed_at"));
            if (problem != null) return Fail(422, "location_invalid", problem);
            string objectiveId = Text(body, "objective_id");
            return Own(c, id, ch =>
            {
                var list = QuestsOf(ch);
                var quest = list.FirstOrDefault(x => x.Code == code);
                if (quest == null) return Fail(404, "not_found", "That quest was not found.");
                if (action == "claim")
                {
                    // A repeated turn-in answers as the first did, without a second reward.
                    if (quest.State == "completed") return Reply(ch, list);
                    if (quest.State != "ready_to_turn_in") return Fail(409, "not_ready", "Finish the objectives before turning in.");
                    if (Distance(lat, lon, quest.BoardLat, quest.BoardLon) > quest.BoardRadius) return Fail(422, "out_of_range", string.Format("Walk {0:0} m closer to the notice board.", Math.Ceiling(Distance(lat, lon, quest.BoardLat, quest.BoardLon) - quest.BoardRadius)));
                    quest.State = "completed"; ch.Gold += quest.RewardGold; Loadouts.Revise(ch); ch.Xp += quest.RewardXp;
                    return Reply(ch, list);
                }
                var objective = quest.Objectives.FirstOrDefault(o => o.Id == objectiveId);
                if (objective == null) return Fail(404, "not_found", "That objective was not found.");
                if (objective.Completed) return Reply(ch, list);
                if (quest.State != "active" || !Actionable(quest, objective)) return Fail(409, "not_ready", "That objective is not open yet.");
                double away = Distance(lat, lon, objective.Lat, objective.Lon);
                if (away > objective.Radius) return Fail(422, "out_of_range", string.Format("Walk {0:0} m closer to the objective.", Math.Ceiling(away - objective.Radius)));
                objective.Completed = true;
                if (quest.Objectives.All(o => o.Completed)) quest.State = "ready_to_turn_in";
                return Reply(ch, list);
            });
        });
        app.MapGet("/tiles/{z:int}/{x:int}/{y:int}.pbf", (int z, int x, int y) =>
            z < 0 || z > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z ? Results.NotFound() : Results.Bytes(Tile(z, x, y), "application/vnd.mapbox-vector-tile"));
    }

    /// <summary>Marks a spawn beaten by a character, so its spawns no longer list it.</summary>
    public static void MarkDefeated(string characterId, string spawnId)
    {
        lock (Defeated) { if (!Defeated.TryGetValue(characterId, out var set)) Defeated[characterId] = set = new(); set.Add(spawnId); }
    }

    // ---- creatures ----

    /// <summary>The creatures standing within radius metres of a point at a moment, nearest first: one per cell of the grid, each for 15 minutes from a time of its own.</summary>
    public static List<WildSpawn> Spawns(double lat, double lon, double radius, DateTime now)
    {
        var found = new List<WildSpawn>();
        double dLat = radius / MetresPerDegree, dLon = radius / (MetresPerDegree * Math.Max(.01, Math.Cos(lat * Math.PI / 180)));
        long seconds = (long)(now - DateTime.UnixEpoch).TotalSeconds;
        for (long i = (long)Math.Floor((lat - dLat) / CellLat); i <= (long)Math.Floor((lat + dLat) / CellLat); i++)
            for (long j = (long)Math.Floor((lon - dLon) / CellLon); j <= (long)Math.Floor((lon + dLon) / CellLon); j++)
            {
                long phase = (long)(Hash(i, j, 0) % Lifetime), slot = (seconds + phase) / Lifetime;
                ulong h = Hash(i, j, slot);
                double sLat = (i + (h % 1000) / 1000.0) * CellLat, sLon = (j + (h / 1000 % 1000) / 1000.0) * CellLon;
                if (Math.Abs(sLat) > 85 || Math.Abs(sLon) > 180 || Distance(lat, lon, sLat, sLon) > radius) continue;
                var kind = Creatures[h / 1000000 % (ulong)Creatures.Length];
                int level = 1 + (int)(h / 10000000 % 5);
                string difficulty = level == 1 ? "easy" : level <= 3 ? "standard" : level == 4 ? "hard" : "elite";
                found.Add(new WildSpawn($"spawn_{i}_{j}_{slot}", kind.Code, kind.Name, difficulty, level, kind.Health + 10 * (level - 1), sLat, sLon,
                    DateTime.UnixEpoch.AddSeconds((slot + 1) * Lifetime - phase)));
            }
        return found.OrderBy(s => Distance(lat, lon, s.Latitude, s.Longitude)).ToList();
    }

    /// <summary>Creatures are placed in the United States only: the lower 48, Alaska and Hawaii, by their boxes.</summary>
    static bool Supported(double lat, double lon) =>
        lat >= 24.5 && lat <= 49.5 && lon >= -125 && lon <= -66.9 || lat >= 51 && lat <= 71.5 && lon >= -180 && lon <= -129.9 || lat >= 18.9 && lat <= 22.3 && lon >= -160.3 && lon <= -154.8;

    // ---- quests ----

    sealed class Objective { public string Id, Title, Kind, Art; public double Lat, Lon; public float Radius = 20; public bool Completed; }
    sealed class Quest
    {
        public string Code, Title, Summary, State = "active"; public int RewardGold = 25, RewardXp = 40;
        public List<Objective> Objectives; public double BoardLat, BoardLon; public float BoardRadius = 25;
    }
    static readonly (string Title, string Summary, string Gather, string GatherArt, string Explore, string ExploreArt)[] Postings =
    {
        ("Herbs for the Healer", "The healer needs moonleaf and word from the old waystone.", "Gather moonleaf", "moonleaf", "Scout the old waystone", "waystone"),
        ("The Lost Satchel", "A courier dropped a satchel on the way out of town.", "Search the hedgerow", "satchel", "Check the watchtower ruins", "watchtower"),
        ("Signs of the Goblins", "Goblin tracks were seen near the lanes. Find where they lead.", "Collect goblin arrows", "goblin_arrow", "Find the goblin lookout", "lookout"),
    };

    static List<Quest> QuestsOf(Character ch) { if (!Quests.TryGetValue(ch.Id, out var list)) Quests[ch.Id] = list = new(); return list; }

    /// <summary>A quest posted on a notice board where the character stands: gather something 60 m away, then explore a place 120 m away, then come back.</summary>
    static Quest Post(int number, double lat, double lon)
    {
        ulong h = Hash((long)Math.Round(lat * 1e4), (long)Math.Round(lon * 1e4), number);
        var p = Postings[h % (ulong)Postings.Length];
        double bearing = h / 8 % 360;
        var (gLat, gLon) = Offset(lat, lon, 60, bearing);
        var (eLat, eLon) = Offset(lat, lon, 120, bearing + 90);
        return new Quest
        {
            Code = "q" + number, Title = p.Title, Summary = p.Summary, BoardLat = lat, BoardLon = lon,
            Objectives = new()
            {
                new Objective { Id = "q" + number + "-1", Title = p.Gather, Kind = "gather", Art = p.GatherArt, Lat = gLat, Lon = gLon },
                new Objective { Id = "q" + number + "-2", Title = p.Explore, Kind = "explore", Art = p.ExploreArt, Lat = eLat, Lon = eLon },
            },
        };
    }

    /// <summary>Objectives are done in order: only the first open one can be acted on.</summary>
    static bool Actionable(Quest q, Objective o) => !o.Completed && q.Objectives.First(x => !x.Completed) == o;

    static IResult Reply(Character ch, IEnumerable<Quest> quests) => Results.Json(new
    {
        data = quests.Select(q => new
        {
            code = q.Code, title = q.Title, summary = q.Summary, state = q.State, reward_gold = q.RewardGold, reward_xp = q.RewardXp,
            objectives = q.Objectives.Select(o => new
            {
                id = o.Id, title = o.Title, kind = o.Kind, asset_key = o.Art, actionable = q.State == "active" && Actionable(q, o), completed = o.Completed,
                target = new { latitude = o.Lat, longitude = o.Lon, radius_m = o.Radius }
            }).ToArray(),
            turn_in = new { id = q.Code + "-board", asset_key = "notice_board", target = new { latitude = q.BoardLat, longitude = q.BoardLon, radius_m = q.BoardRadius } }
        }).ToArray(),
        meta = new { gold = ch.Gold, xp = ch.Xp }
    }, Json);

    /// <summary>Why a reported fix cannot be used (accuracy within 25 m, observed within the last minute), or null.</summary>
    static string Fresh(string accuracy, string observedAt)
    {
        if (!double.TryParse(accuracy, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) || !(a > 0 && a <= 25)) return "Location accuracy must be within 25 m.";
        if (!DateTimeOffset.TryParse(observedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) return "observed_at must be a time.";
        double age = (DateTimeOffset.UtcNow - at).TotalSeconds;
        return age < -5 || age > 60 ? "The location is out of date. Try again." : null;
    }

    // ---- map tiles ----

    static readonly string[] Prefixes = { "Ash", "Bram", "Cold", "Elder", "Fern", "Glen", "Hart", "Iron", "Kings", "Mill", "North", "Oak", "Raven", "Stone", "Thorn", "Wil" };
    static readonly string[] Suffixes = { "ford", "wick", "stead", "brook", "field", "haven", "moor", "ton", "bury", "wood" };
    static readonly string[] Trees = { "Elm", "Birch", "Cedar", "Maple", "Willow", "Alder", "Hazel", "Linden", "Rowan", "Yew" };

    /// <summary>The place a tile's label point names: one name for each 4×4 block of tiles.</summary>
    public static string PlaceName(int x, int y) { ulong h = Hash(x >> 2, y >> 2, 7); return Prefixes[h % 16] + Suffixes[h / 16 % 10]; }

    /// <summary>
    /// A Mapbox Vector Tile (extent 4096) laid out from the tile coordinates: a street every 512 units each way (every fourth
    /// a secondary road), and in each block houses, a park with a footpath, a pond or a wood; a canal through some tiles;
    /// the town as residential land; and one place point naming it.
    /// </summary>
    public static byte[] Tile(int z, int x, int y)
    {
        var roads = new Layer("transportation"); var water = new Layer("water"); var waterway = new Layer("waterway"); var buildings = new Layer("building");
        var parks = new Layer("park"); var landuse = new Layer("landuse"); var landcover = new Layer("landcover"); var place = new Layer("place");
        landuse.Add(3, new() { ["class"] = "residential" }, Box(0, 0, 4096, 4096));
        for (int k = 0; k < 8; k++)
        {
            long gx = (long)x * 8 + k, gy = (long)y * 8 + k;
            roads.Add(2, Street(gx, "Avenue"), new[] { (512 * k, -64), (512 * k, 4160) });
            roads.Add(2, Street(gy, "Street"), new[] { (-64, 512 * k), (4160, 512 * k) });
        }
        for (int i = 0; i < 8; i++)
            for (int j = 0; j < 8; j++)
            {
                ulong h = Hash((long)x * 8 + i, (long)y * 8 + j, z);
                int left = 512 * i, top = 512 * j;
                if (h % 9 == 0)
                {
                    parks.Add(3, new() { ["class"] = "park", ["name"] = Trees[h / 9 % 10] + " Green" }, Box(left + 40, top + 40, left + 472, top + 472));
                    roads.Add(2, new() { ["class"] = "path", ["subclass"] = "footway" }, new[] { (left + 40, top + 40), (left + 256, top + 300), (left + 472, top + 472) });
                }
                else if (h % 13 == 1) water.Add(3, new() { ["class"] = "lake" }, Box(left + 120, top + 120, left + 392, top + 392));
                else if (h % 11 == 2) landcover.Add(3, new() { ["class"] = "wood", ["subclass"] = "forest" }, Box(left + 40, top + 40, left + 472, top + 472));
                else
                    for (int lot = 0; lot < 4; lot++)
                    {
                        ulong b = h >> (8 * lot + 8);
                        if (b % 5 == 0) continue;
                        int lx = left + 48 + lot % 2 * 216, ly = top + 48 + lot / 2 * 216, inset = (int)(b / 5 % 40);
                        buildings.Add(3, new() { ["class"] = "building" }, Box(lx + inset, ly + inset, lx + 184 - inset / 2, ly + 184 - inset / 2));
                    }
            }
        if (Hash(x, y, 3) % 3 == 0) waterway.Add(2, new() { ["class"] = "canal" }, new[] { (-64, 1792), (4160, 1792) });
        ulong c = Hash(x, y, 5);
        place.Add(1, new() { ["class"] = "town", ["name"] = PlaceName(x, y) }, new[] { (512 * (int)(c % 8) + 256, 512 * (int)(c / 8 % 8) + 256) });
        var tile = new Pbf();
        foreach (var layer in new[] { landuse, landcover, parks, water, waterway, buildings, roads, place }) if (layer.Count > 0) tile.Bytes(3, layer.Encode());
        return tile.ToArray();
    }

    static Dictionary<string, string> Street(long index, string kind) => new()
    {
        ["class"] = index % 4 == 0 ? "secondary" : "minor", ["subclass"] = index % 4 == 0 ? "" : "residential",
        ["name"] = Trees[(int)(((index % 10) + 10) % 10)] + " " + kind,
    };

    /// <summary>A rectangle as an exterior ring: clockwise on the tile (y down), which is a positive area in tile coordinates.</summary>
    static (int, int)[] Box(int x0, int y0, int x1, int y1) => new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };

    /// <summary>One layer of a vector tile: its features and the key and value tables their tags index.</summary>
    sealed class Layer
    {
        readonly string name; readonly List<string> keys = new(), values = new(); readonly List<byte[]> features = new();
        public Layer(string name) { this.name = name; }
        public int Count => features.Count;
        /// <summary>type 1 point, 2 line, 3 polygon; the points are tile coordinates.</summary>
        public void Add(int type, Dictionary<string, string> tags, (int X, int Y)[] points)
        {
            var tagIndexes = new List<ulong>();
            foreach (var t in tags.Where(t => t.Value != ""))
            {
                int k = keys.IndexOf(t.Key); if (k < 0) { k = keys.Count; keys.Add(t.Key); }
                int v = values.IndexOf(t.Value); if (v < 0) { v = values.Count; values.Add(t.Value); }
                tagIndexes.Add((ulong)k); tagIndexes.Add((ulong)v);
            }
            // Commands: MoveTo (1) once, LineTo (2) for the rest, ClosePath (7) for a ring; points are zigzag deltas.
            var geometry = new List<ulong> { 1 | 1 << 3 }; int px = 0, py = 0;
            for (int i = 0; i < points.Length; i++)
            {
                if (i == 1) geometry.Add(2 | (ulong)(points.Length - 1) << 3);
                geometry.Add(ZigZag(points[i].X - px)); geometry.Add(ZigZag(points[i].Y - py)); px = points[i].X; py = points[i].Y;
            }
            if (type == 3) geometry.Add(7 | 1 << 3);
            features.Add(new Pbf().Packed(2, tagIndexes).UInt(3, (ulong)type).Packed(4, geometry).ToArray());
        }
        public byte[] Encode()
        {
            var layer = new Pbf().UInt(15, 2).Text(1, name);
            foreach (var f in features) layer.Bytes(2, f);
            foreach (var k in keys) layer.Text(3, k);
            foreach (var v in values) layer.Bytes(4, new Pbf().Text(1, v).ToArray());
            return layer.UInt(5, 4096).ToArray();
        }
        static ulong ZigZag(int n) => (ulong)(uint)((n << 1) ^ (n >> 31));
    }

    /// <summary>The few protobuf writes a vector tile needs: varints, length-delimited fields and packed varints.</summary>
    sealed class Pbf
    {
        readonly MemoryStream bytes = new();
        Pbf Var(ulong v) { while (v >= 0x80) { bytes.WriteByte((byte)(v | 0x80)); v >>= 7; } bytes.WriteByte((byte)v); return this; }
        Pbf Key(int field, int wire) => Var((ulong)(field << 3 | wire));
        public Pbf UInt(int field, ulong v) => Key(field, 0).Var(v);
        public Pbf Bytes(int field, byte[] data) { Key(field, 2).Var((ulong)data.Length); bytes.Write(data); return this; }
        public Pbf Text(int field, string s) => Bytes(field, Encoding.UTF8.GetBytes(s));
        public Pbf Packed(int field, IEnumerable<ulong> values) { var inner = new Pbf(); foreach (var v in values) inner.Var(v); return Bytes(field, inner.ToArray()); }
        public byte[] ToArray() => bytes.ToArray();
    }

    // ---- shared ----

    static IResult Own(HttpContext c, string id, Func<Character, object> read)
    {
        var header = c.Request.Headers.Authorization.ToString();
        string account = Store.AccountFor(header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null);
        if (account == null) return Fail(401, "unauthenticated", "Your session has expired. Please sign in again.");
        var result = Store.WithCharacter(account, id, read);
        return result == null ? Fail(404, "not_found", "That character was not found.") : result as IResult ?? Results.Json(result, Json);
    }

    static IResult Fail(int status, string code, string message) => Results.Json(new { error = new { code, message } }, Json, statusCode: status);

    static bool Coordinates(string lat, string lon, out double latitude, out double longitude)
    {
        longitude = 0;
        return double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) && double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude) && Coordinates(latitude, longitude);
    }
    static bool Coordinates(double lat, double lon) => double.IsFinite(lat) && double.IsFinite(lon) && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
    static bool Number(JsonElement e, string name, out double value) { value = 0; return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out value); }
    static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    public static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        const double k = Math.PI / 180;
        double dLat = (lat2 - lat1) * k / 2, dLon = (lon2 - lon1) * k / 2;
        return EarthRadius * 2 * Math.Asin(Math.Sqrt(Math.Min(1, Math.Sin(dLat) * Math.Sin(dLat) + Math.Cos(lat1 * k) * Math.Cos(lat2 * k) * Math.Sin(dLon) * Math.Sin(dLon))));
    }

    /// <summary>The point metres away from a point along a bearing (degrees clockwise from north), on the local flat approximation.</summary>
    public static (double, double) Offset(double lat, double lon, double metres, double bearing)
    {
        double b = bearing * Math.PI / 180;
        return (lat + metres * Math.Cos(b) / MetresPerDegree, lon + metres * Math.Sin(b) / (MetresPerDegree * Math.Cos(lat * Math.PI / 180)));
    }

    /// <summary>SplitMix64 over three numbers: the same inputs always give the same layout.</summary>
    static ulong Hash(long a, long b, long c)
    {
        ulong h = 0x9E3779B97F4A7C15;
        foreach (long v in new[] { a, b, c })
        {
            h += (ulong)v + 0x9E3779B97F4A7C15;
            h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9; h = (h ^ (h >> 27)) * 0x94D049BB133111EB; h ^= h >> 31;
        }
        return h;
    }
}

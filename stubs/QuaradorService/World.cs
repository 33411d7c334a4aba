// Stand-in for the game's world server (not the real service): the town ticket and the /town world socket.
// Regions read from the client's own world files; players walk their region's grid a tile at a time; state in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaradorService;

/// <summary>The region the world serves: the packet the client checks against its world file and the walkable grid.</summary>
public sealed class Region
{
    public string Id, Name;
    public int MinX, MaxX, MinZ, MaxZ, SpawnX, SpawnZ;
    public readonly HashSet<(int X, int Z)> Blocked = new();
    public readonly Dictionary<string, object> Packet = new();

    /// <summary>Reads an authored world file (schema 1); NPCs stand on their tiles, so those are blocked too.</summary>
    public static Region Load(string path, string kind)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement.Clone();
        JsonElement bounds = root.GetProperty("bounds"), spawn = root.GetProperty("spawn");
        var region = new Region
        {
            Id = root.GetProperty("id").GetString(), Name = root.GetProperty("name").GetString(),
            MinX = bounds.GetProperty("min_x").GetInt32(), MaxX = bounds.GetProperty("max_x").GetInt32(),
            MinZ = bounds.GetProperty("min_z").GetInt32(), MaxZ = bounds.GetProperty("max_z").GetInt32(),
            SpawnX = spawn.GetProperty("x").GetInt32(), SpawnZ = spawn.GetProperty("z").GetInt32(),
        };
        foreach (var key in new[] { "blocked", "npcs" })
            if (root.TryGetProperty(key, out var points))
                foreach (var p in points.EnumerateArray()) region.Blocked.Add((p.GetProperty("x").GetInt32(), p.GetProperty("z").GetInt32()));
        region.Packet["id"] = region.Id; region.Packet["name"] = region.Name; region.Packet["kind"] = kind;
        region.Packet["map_revision"] = root.GetProperty("revision").GetString();
        foreach (var key in new[] { "floor", "bounds", "safe_zones", "blocked", "portals", "temples", "npcs", "objects", "areas" })
            if (root.TryGetProperty(key, out var value)) region.Packet[key] = value;
        return region;
    }

    public bool Walkable(int x, int z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ && !Blocked.Contains((x, z));
}

/// <summary>One world server: each service host has its own players; tickets and where characters last stood outlive it, as the store does.</summary>
public sealed partial class World
{
    public const int Protocol = 1, TickMs = 100, StepMs = 300, DiagonalStepMs = 420, MoveSpacingMs = 100, TicketSeconds = 60;
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string ResourceRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
    public static readonly Region Town = Region.Load(Path.Combine(ResourceRoot, "World", "quarador-main.json"), "town");
    static readonly JsonElement Release = JsonDocument.Parse(File.ReadAllText(Path.Combine(ResourceRoot, "QuaradorClientRelease.json"))).RootElement.Clone();
    static readonly (int X, int Z)[] Steps = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

    sealed record Ticket(string AccountId, string CharacterId, DateTime ExpiresAt);
    static readonly ConcurrentDictionary<string, Ticket> Tickets = new(StringComparer.Ordinal);

    // Where each character last stood (region and tile) and its health and mana then, kept across hosts like the store's characters.
    static readonly ConcurrentDictionary<string, (Region Region, int X, int Z, int Hp, int Mana)> LastPlace = new(StringComparer.Ordinal);
    // The players in this world; read and written under Gate.
    readonly object Gate = new();
    readonly Dictionary<string, Player> Players = new(StringComparer.Ordinal);
    long tick;

    sealed class Player
    {
        public string Id, Name, ClassName, AccountId;
        public int Level, Xp, Gold, Hp = 100, MaxHp = 100, Mana = 50, MaxMana = 50, X, Z, LastSeq;
        public float Facing;
        public Queue<(int X, int Z)> Route = new();
        public (int X, int Z) Goal;
        public long NextStepAt, LastMoveAt;
        public Link Link;
        public Fighter Fight = new();
        public bool Godmode;
        public Region Region = Town;
    }

    /// <summary>One accepted socket; sends are serialised because a WebSocket takes one at a time.</summary>
    sealed class Link
    {
        public readonly WebSocket Socket;
        public readonly string Id = "conn_" + RandomNumberGenerator.GetHexString(12, true);
        readonly SemaphoreSlim sending = new(1, 1);
        public Link(WebSocket socket) { Socket = socket; }

        public async Task Send(object message)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
            await sending.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(body, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
            finally { sending.Release(); }
        }

        public async Task Close(int code, string reason)
        {
            await sending.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
            finally { sending.Release(); }
        }

        /// <summary>The next text message, or null when the peer closed, sent binary or more than 64 KiB.</summary>
        public async Task<string> Receive()
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 64 * 1024) return null;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { return null; }
            return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>POST /characters/{id}/town-ticket: a one-time ticket for the world socket when the client release matches.</summary>
    public static void MapTicket(RouteGroupBuilder api)
    {
        api.MapPost("/characters/{id}/town-ticket", async (HttpContext c, string id) =>
        {
            if (Store.AccountFor(ServiceHost.Bearer(c)) is not string account) return ServiceHost.Unauthenticated();
            if (Store.WithCharacter(account, id, ch => ch.Id) == null) return ServiceHost.Fail(404, "not_found", "That character was not found.");
            string version; int sequence;
            try
            {
                using var body = await JsonDocument.ParseAsync(c.Request.Body);
                version = body.RootElement.GetProperty("client_version").GetString();
                sequence = body.RootElement.GetProperty("release_sequence").GetInt32();
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return ServiceHost.BadBody(); }
            if (version != Release.GetProperty("client_version").GetString() || sequence != Release.GetProperty("release_sequence").GetInt32())
                return ServiceHost.Fail(426, "update_required", "This client release does not match the world server.");
            string ticket = RandomNumberGenerator.GetHexString(48, true);
            Tickets[ticket] = new Ticket(account, id, DateTime.UtcNow.AddSeconds(TicketSeconds));
            return ServiceHost.Ok(new { ticket, websocket_url = "ws://" + c.Request.Host + "/town" });
        });
    }

    /// <summary>GET /town (WebSocket): join with a ticket, then welcome, region, profile and a snapshot every tick until the socket ends.</summary>
    public async Task Serve(HttpContext c)
    {
        if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        using var socket = await c.WebSockets.AcceptWebSocketAsync();
        var link = new Link(socket);
        Player player = Join(await link.Receive(), out int refusal);
        if (player == null) { await link.Close(refusal, refusal == 4004 ? "update_required" : "invalid_ticket"); return; }
        player.Link = link;
        Player replaced = Enter(player);
        if (replaced != null) _ = replaced.Link.Close(4002, "session_replaced");
        var stopping = c.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        using var restart = stopping.Register(() => _ = link.Close(1001, "Town restarting"));
        using var ended = new CancellationTokenSource();
        try
        {
            await link.Send(new { type = "welcome", connection_id = link.Id, self_id = player.Id, online_players = Online(), online_count_available = true, pvp_policy = "open_pvp" });
            await link.Send(new { type = "region", region = player.Region.Packet });
            await link.Send(new { type = "profile", profile = Profile(player) });
            await Arrived(player);
            var ticking = Tick(player, ended.Token);
            for (string text = await link.Receive(); text != null; text = await link.Receive())
                await Handle(player, text);
            ended.Cancel();
            await ticking;
        }
        finally { ended.Cancel(); Leave(player); await Departed(player); }
    }

    /// <summary>The player a join message's ticket admits, or null with the close code: 4001 bad ticket, 4004 other protocol.</summary>
    static Player Join(string text, out int refusal)
    {
        refusal = 4001;
        string ticketId = null; int protocol = 0;
        try
        {
            using var doc = JsonDocument.Parse(text ?? "");
            if (doc.RootElement.GetProperty("type").GetString() != "join") return null;
            ticketId = doc.RootElement.GetProperty("ticket").GetString();
            protocol = doc.RootElement.TryGetProperty("protocol", out var p) ? p.GetInt32() : 0;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
        if (ticketId == null || !Tickets.TryRemove(ticketId, out var ticket) || ticket.ExpiresAt < DateTime.UtcNow) return null;
        if (protocol != Protocol) { refusal = 4004; return null; }
        return Store.WithCharacter(ticket.AccountId, ticket.CharacterId, ch => new Player
        {
            Id = ch.Id, AccountId = ch.AccountId, Name = ch.Name, ClassName = Store.FindClass(ch.ClassId)?.Name ?? ch.ClassId,
            Level = ch.Level, Xp = ch.Xp, Gold = ch.Gold, MaxHp = MaxHpAt(ch.Level), MaxMana = MaxManaAt(ch.Level),
        });
    }

    /// <summary>Places the player where the character last stood (or the spawn) on the nearest free tile, with the health and mana it left with; returns a connection it replaces.</summary>
    Player Enter(Player player)
    {
        lock (Gate)
        {
            Players.TryGetValue(player.Id, out var replaced);
            Players.Remove(player.Id);
            var (region, x, z, hp, mana) = LastPlace.TryGetValue(player.Id, out var last) ? last : (Town, Town.SpawnX, Town.SpawnZ, player.MaxHp, player.MaxMana);
            player.Region = region; player.Hp = hp; player.Mana = mana;
            (player.X, player.Z) = NearestFree(x, z, region);
            player.Goal = (player.X, player.Z);
            Players[player.Id] = player;
            return replaced;
        }
    }

    void Leave(Player player)
    {
        lock (Gate)
        {
            if (Players.TryGetValue(player.Id, out var current) && current == player) Players.Remove(player.Id);
            LastPlace[player.Id] = (player.Region, player.X, player.Z, player.Hp, player.Mana);
        }
    }

    int Online() { lock (Gate) return Players.Count; }

    // Caller holds Gate. A living player on the tile of the region (by default the one `except` stands in, else the town).
    bool Occupied(int x, int z, Player except, Region region = null)
    {
        region ??= except?.Region ?? Town;
        return Players.Values.Any(p => p != except && p.Hp > 0 && p.X == x && p.Z == z && p.Region == region);
    }

    // Caller holds Gate. Breadth-first over walkable tiles of the region (the town by default), so the first free one is among the nearest.
    (int X, int Z) NearestFree(int x, int z, Region region = null)
    {
        region ??= Town;
        var seen = new HashSet<(int, int)> { (x, z) };
        var open = new Queue<(int X, int Z)>(); open.Enqueue((x, z));
        while (open.Count > 0)
        {
            var cell = open.Dequeue();
            if (region.Walkable(cell.X, cell.Z) && !Occupied(cell.X, cell.Z, null, region)) return cell;
            foreach (var (dx, dz) in Steps)
            {
                var next = (cell.X + dx, cell.Z + dz);
                if (next.Item1 >= region.MinX && next.Item1 <= region.MaxX && next.Item2 >= region.MinZ && next.Item2 <= region.MaxZ && seen.Add(next)) open.Enqueue(next);
            }
        }
        return (region.SpawnX, region.SpawnZ);
    }

    /// <summary>A step onto a walkable tile of the region (the town by default); a diagonal one only with an open side, so no corner is cut (the client's rule).</summary>
    static bool CanStep((int X, int Z) from, (int X, int Z) to, Region region = null)
    {
        region ??= Town;
        return region.Walkable(to.X, to.Z) && (from.X == to.X || from.Z == to.Z || region.Walkable(to.X, from.Z) || region.Walkable(from.X, to.Z));
    }

    /// <summary>The cheapest route (straight 10, diagonal 14) on the region's grid (the town by default) without the start, or null when none exists.</summary>
    static List<(int X, int Z)> FindRoute((int X, int Z) start, (int X, int Z) goal, Region region = null)
    {
        var cost = new Dictionary<(int, int), int> { [start] = 0 };
        var from = new Dictionary<(int X, int Z), (int X, int Z)>();
        var open = new PriorityQueue<(int X, int Z), int>();
        open.Enqueue(start, 0);
        while (open.TryDequeue(out var cell, out int spent))
        {
            if (cell == goal)
            {
                var route = new List<(int X, int Z)>();
                for (var at = goal; at != start; at = from[at]) route.Add(at);
                route.Reverse();
                return route;
            }
            if (spent > cost[cell]) continue;
            foreach (var (dx, dz) in Steps)
            {
                var next = (cell.X + dx, cell.Z + dz);
                int price = spent + (dx != 0 && dz != 0 ? 14 : 10);
                if (!CanStep(cell, next, region) || (cost.TryGetValue(next, out int known) && known <= price)) continue;
                cost[next] = price; from[next] = cell; open.Enqueue(next, price);
            }
        }
        return null;
    }

    static int StepTime((int X, int Z) from, (int X, int Z) to) => from.X != to.X && from.Z != to.Z ? DiagonalStepMs : StepMs;

    // Caller holds Gate. Each due step lands the player on its next tile; a tile another player took stops the walk there.
    void Advance(long now)
    {
        foreach (var p in Players.Values)
            while (p.Route.Count > 0 && p.NextStepAt <= now)
            {
                var next = p.Route.Peek();
                if (Occupied(next.X, next.Z, p)) { p.Route.Clear(); break; }
                p.Facing = (float)(Math.Atan2(next.X - p.X, next.Z - p.Z) * 180 / Math.PI);
                (p.X, p.Z) = p.Route.Dequeue();
                if (p.Route.Count > 0) p.NextStepAt += StepTime((p.X, p.Z), p.Route.Peek());
            }
    }

    async Task Tick(Player player, CancellationToken ended)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
        try { while (await timer.WaitForNextTickAsync(ended)) { await player.Link.Send(Snapshot(player)); await PartyPulse(player); } }
        catch (OperationCanceledException) { }
    }

    /// <summary>The viewer's region as it stands: its players, and the creatures, remains and fight events of the town, where they live.</summary>
    object Snapshot(Player viewer)
    {
        lock (Gate)
        {
            long now = Now();
            Advance(now);
            CombatStep(now);
            bool town = viewer.Region == Town;
            return new
            {
                type = "snapshot", tick = Interlocked.Increment(ref tick), server_time_ms = (double)now, map_id = viewer.Region.Id,
                online_players = Players.Count, online_count_available = true,
                players = Players.Values.Where(p => p.Region == viewer.Region).Select(State).ToArray(),
                monsters = town ? MonsterStates(now) : [], corpses = town ? CorpseStates() : [], events = town ? EventStates() : [],
                objects = town ? ObjectStates() : [], ground_items = town ? GroundStates() : [],
            };
        }
    }

    static object State(Player p) => new
    {
        id = p.Id, name = p.Name, @class = p.ClassName, level = p.Level, hp = p.Hp, max_hp = p.MaxHp, mana = p.Mana, max_mana = p.MaxMana,
        x = (float)p.X, z = (float)p.Z, facing = p.Facing, moving = p.Route.Count > 0, has_cell = true, cell_x = p.X, cell_z = p.Z,
        has_goal = p.Route.Count > 0, goal_x = p.Goal.X, goal_z = p.Goal.Z, last_seq = p.LastSeq,
        target_id = p.Fight.TargetId ?? "", target_kind = p.Fight.TargetKind ?? "", chase_enabled = p.Fight.Chase, attack_revision = p.Fight.AttackRevision,
        basic_ready_at_ms = (double)p.Fight.BasicReadyAt, offensive_ready_at_ms = (double)p.Fight.OffensiveReadyAt, cooldowns = Cooldowns(p),
    };

    static object Profile(Player p)
    {
        return new
        {
            character_id = p.Id, level = p.Level, xp = p.Xp, gold = p.Gold, abilities = Abilities(p), stats = Stats(p), friends = Friends(p.Id),
            loadout = Loadouts.View(p.Id), alpha = AlphaState(p),
            runes = RuneCatalog(), potions = PotionCatalog(),
            respawn = Respawn(p), outfit_code = OutfitOf(p), outfits_available = true,
        };
    }

    static Task Error(Player player, string code, string message, int seq) => player.Link.Send(new { type = "error", code, message, seq });

    /// <summary>One client message. Each type is a case of the switch; commands carry a rising seq, echoed as last_seq.</summary>
    async Task Handle(Player player, string text)
    {
        JsonElement m;
        try { using var doc = JsonDocument.Parse(text); m = doc.RootElement.Clone(); }
        catch (JsonException) { await Error(player, "bad_request", "The message could not be read.", 0); return; }
        if (m.ValueKind != JsonValueKind.Object) { await Error(player, "bad_request", "The message could not be read.", 0); return; }
        string type = Text(m, "type");
        int seq = Number(m, "seq");
        lock (Gate) player.LastSeq = Math.Max(player.LastSeq, seq);
        switch (type)
        {
            case "ping":
                await player.Link.Send(new { type = "pong", client_time = m.TryGetProperty("client_time", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : 0 });
                break;
            case "move":
                if (Move(player, Number(m, "x"), Number(m, "z"), out string code, out string message)) break;
                await Error(player, code, message, seq);
                break;
            case "stop":
            case "stop_movement":
                // The step under way still lands; the rest of the walk is dropped.
                lock (Gate)
                {
                    Advance(Now());
                    if (player.Route.Count > 1) player.Route = new Queue<(int X, int Z)>(new[] { player.Route.Peek() });
                    if (player.Route.Count > 0) player.Goal = player.Route.Peek();
                }
                break;
            case "travel":
                await Travel(player, Text(m, "target_id"), seq);
                break;
            case "logout":
                lock (Gate) player.Route.Clear();
                await player.Link.Send(new { type = "logout_result", seq, approved = true });
                break;
            default:
                if (await Combat(player, type, m, seq) || await Social(player, type, m, seq) || await Alpha(player, type, m, seq)) break;
                await Error(player, "unsupported", "The world server does not handle that yet.", seq);
                break;
        }
    }

    /// <summary>Starts a walk to the tile, or gives the error: busy (moves too close together) or a route error.</summary>
    bool Move(Player player, int x, int z, out string code, out string message)
    {
        lock (Gate)
        {
            long now = Now();
            Advance(now);
            code = message = null;
            if (now - player.LastMoveAt < MoveSpacingMs) { code = "busy"; message = "Too many moves at once."; return false; }
            player.LastMoveAt = now;
            if (player.Hp <= 0) { code = "invalid_destination"; message = "Recover before walking."; return false; }
            if (!player.Region.Walkable(x, z) || Occupied(x, z, player)) { code = "invalid_destination"; message = "That tile is blocked."; return false; }
            var route = FindRoute((player.X, player.Z), (x, z), player.Region);
            if (route == null) { code = "invalid_destination"; message = "There is no way to that tile."; return false; }
            // A walk already under way keeps its step timing; an idle player sets off now.
            if (player.Route.Count == 0 && route.Count > 0) player.NextStepAt = now + StepTime((player.X, player.Z), route[0]);
            player.Route = new Queue<(int X, int Z)>(route);
            player.Goal = (x, z);
            return true;
        }
    }

    static string Text(JsonElement m, string key) => m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static int Number(JsonElement m, string key) => m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
}

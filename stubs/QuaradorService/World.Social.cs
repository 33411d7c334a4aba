// Stand-in for the game's online service (not the real service): the world server's chat, friends, parties and admin console.
using System.Collections.Concurrent;
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    public const int ChatLimit = 240, ChatSpacingMs = 1000, LocalChatTiles = 12, PartySize = 4, InviteSeconds = 60;
    const string RewardRule = "Rewards are shared evenly among members on the same floor.";

    sealed class Party { public string Id = "party_" + Guid.NewGuid().ToString("N")[..12], Leader; public readonly List<(string Id, string Name)> Members = new(); }
    sealed class FriendLink { public string Name, Status; public bool Incoming; }

    // Parties and open invitations of this world (under Gate): member id -> party, (inviter, invitee) -> expiry.
    readonly Dictionary<string, Party> Parties = new(StringComparer.Ordinal);
    readonly Dictionary<(string From, string To), long> Invites = new();
    readonly Dictionary<string, long> LastChatAt = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> PartySeen = new(StringComparer.Ordinal);
    string Operator;
    // Friendships outlive a world as the store's characters do (under FriendGate); who is connected anywhere.
    static readonly object FriendGate = new();
    static readonly Dictionary<string, Dictionary<string, FriendLink>> Friendships = new(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<string, Player> Connected = new(StringComparer.Ordinal);

    /// <summary>Social messages; false when the type is not one of them.</summary>
    async Task<bool> Social(Player player, string type, JsonElement m, int seq)
    {
        var outbox = new List<(Player To, object Message)>();
        string refusal = null, message = null;
        switch (type)
        {
            case "chat": (refusal, message) = Chat(player, Text(m, "channel"), Text(m, "target_id"), Text(m, "text"), outbox); break;
            case "social": (refusal, message) = PartyAction(player, Text(m, "operation"), Text(m, "target_id"), outbox); break;
            case "adventure" when Text(m, "operation") is "friend-request" or "friend-accept" or "friend-remove":
                (refusal, message) = FriendAction(player, Text(m, "operation"), Text(m, "target_id"), Text(m, "action_id"), outbox); break;
            case "refresh": outbox.Add((player, new { type = "profile", profile = Profile(player) })); break;
            case "admin_command": outbox.Add((player, Admin(player, Text(m, "text"), Text(m, "action_id")))); break;
            default: return false;
        }
        if (refusal != null) await player.Link.Send(new { type = "error", code = refusal, message, seq, action_id = type == "adventure" ? Text(m, "action_id") : null });
        foreach (var (to, packet) in outbox) await to.Link.Send(packet);
        return true;
    }

    /// <summary>A chat line to its channel's players: local within LocalChatTiles, party to the party, private to the target (and back to the sender).</summary>
    (string, string) Chat(Player player, string channel, string target, string text, List<(Player, object)> outbox)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > ChatLimit || text.Any(char.IsControl)) return ("invalid_message", $"Chat lines are 1 to {ChatLimit} characters.");
        lock (Gate)
        {
            long now = Now();
            if (LastChatAt.TryGetValue(player.Id, out long last) && now - last < ChatSpacingMs) return ("chat_rate_limited", "You are sending messages too quickly.");
            IEnumerable<Player> hearers;
            if (channel == "local") hearers = Players.Values.Where(p => p.Region == player.Region && Math.Max(Math.Abs(p.X - player.X), Math.Abs(p.Z - player.Z)) <= LocalChatTiles);
            else if (channel == "party")
            {
                if (!Parties.TryGetValue(player.Id, out var party)) return ("not_in_party", "You are not in a party.");
                hearers = party.Members.Select(member => Players.GetValueOrDefault(member.Id)).Where(p => p != null);
            }
            else if (channel is "private" or "whisper")
            {
                if (target == null || !Players.TryGetValue(target, out var to) || to == player) return ("player_offline", "That player is not online.");
                hearers = new[] { to, player };
            }
            else return ("invalid_channel", "There is no such chat channel.");
            LastChatAt[player.Id] = now;
            var line = new { type = "chat", channel = channel == "whisper" ? "private" : channel, source_id = player.Id, target_id = target ?? "", name = player.Name, text };
            foreach (var p in hearers.ToList()) outbox.Add((p, line));
        }
        return (null, null);
    }

    // Caller holds Gate.
    object PartyPacket(Party party) => party == null ? new { type = "party" } : new
    {
        type = "party",
        party = new
        {
            id = party.Id, leader = party.Leader, reward_rule = RewardRule,
            members = party.Members.Select(member => Players.TryGetValue(member.Id, out var p)
                ? (object)new { id = p.Id, name = p.Name, map_id = p.Region.Id, hp = p.Hp, max_hp = p.MaxHp, mana = p.Mana, max_mana = p.MaxMana, x = (float)p.X, z = (float)p.Z, online = true, dead = p.Hp <= 0, out_of_floor = false, has_position = true }
                : new { id = member.Id, name = member.Name, online = false }).ToArray(),
        },
    };

    // Caller holds Gate. The party's packet to each of its online members, and an empty one to those named in gone.
    void SendParty(Party party, List<(Player, object)> outbox, params string[] gone)
    {
        if (party != null) foreach (var member in party.Members) if (Players.TryGetValue(member.Id, out var p)) outbox.Add((p, PartyPacket(party)));
        foreach (var id in gone) if (Players.TryGetValue(id, out var p)) outbox.Add((p, PartyPacket(null)));
    }

    /// <summary>The party the player's world id is in, for sharing rewards; null alone. Caller holds Gate.</summary>
    IEnumerable<Player> PartyMates(Player player) => Parties.TryGetValue(player.Id, out var party)
        ? party.Members.Select(member => Players.GetValueOrDefault(member.Id)).Where(p => p != null && p.Region == player.Region) : new[] { player };

    /// <summary>An amount shared evenly among the party members on this floor (the player alone without a party); what does not divide stays with the player. Caller holds Gate.</summary>
    List<(Player Member, int Share)> Shares(Player player, int amount)
    {
        var mates = PartyMates(player).ToList();
        return mates.Select(p => (p, amount / mates.Count + (p == player ? amount % mates.Count : 0))).ToList();
    }

    /// <summary>social {operation, target_id}: invite, accept or decline an invitation (target: the inviter), cancel one (target: the invitee), leave.</summary>
    (string, string) PartyAction(Player player, string operation, string target, List<(Player, object)> outbox)
    {
        lock (Gate)
        {
            long now = Now();
            foreach (var key in Invites.Where(i => i.Value <= now).Select(i => i.Key).ToList()) Invites.Remove(key);
            Parties.TryGetValue(player.Id, out var mine);
            Player other = target == null ? null : Players.GetValueOrDefault(target);
            switch (operation)
            {
                case "invite":
                    if (other == null || other == player) return ("invalid_target", "That player cannot be invited.");
                    if (Parties.ContainsKey(other.Id)) return ("invalid_target", other.Name + " is already in a party.");
                    if (mine != null && mine.Members.Count >= PartySize) return ("party_full", "Your party is full.");
                    long expires = now + InviteSeconds * 1000L;
                    Invites[(player.Id, other.Id)] = expires;
                    outbox.Add((player, new { type = "party_invite_sent", target_id = other.Id, name = other.Name, expires_at_ms = (double)expires }));
                    outbox.Add((other, new { type = "party_invite", source_id = player.Id, name = player.Name }));
                    return (null, null);
                case "accept":
                    if (target == null || !Invites.Remove((target, player.Id))) return ("invite_expired", "That invitation is no longer open.");
                    if (mine != null) return ("invalid_target", "Leave your party first.");
                    if (!Parties.TryGetValue(target, out var party))
                    {
                        if (other == null) return ("player_offline", "That player is not online.");
                        party = new Party { Leader = other.Id }; party.Members.Add((other.Id, other.Name)); Parties[other.Id] = party;
                    }
                    if (party.Members.Count >= PartySize) return ("party_full", "That party is full.");
                    party.Members.Add((player.Id, player.Name)); Parties[player.Id] = party;
                    if (other != null) outbox.Add((other, new { type = "party_invite_closed", target_id = player.Id, source_id = target }));
                    SendParty(party, outbox);
                    return (null, null);
                case "decline":
                case "cancel":
                    var key = operation == "decline" ? (target, player.Id) : (player.Id, target);
                    if (target == null || !Invites.Remove(key)) return (null, null);
                    foreach (var p in new[] { player, other }) if (p != null) outbox.Add((p, new { type = "party_invite_closed", target_id = key.Item2, source_id = key.Item1 }));
                    return (null, null);
                case "leave":
                    if (mine == null) return ("not_in_party", "You are not in a party.");
                    LeaveParty(mine, player.Id, outbox);
                    return (null, null);
                default: return ("invalid_operation", "That is not a party action.");
            }
        }
    }

    // Caller holds Gate. One member out; a party of one is no party, and a leader hands over to the next member.
    void LeaveParty(Party party, string id, List<(Player, object)> outbox)
    {
        party.Members.RemoveAll(member => member.Id == id); Parties.Remove(id);
        if (party.Leader == id && party.Members.Count > 0) party.Leader = party.Members[0].Id;
        if (party.Members.Count > 1) { SendParty(party, outbox, id); return; }
        foreach (var member in party.Members) Parties.Remove(member.Id);
        SendParty(null, outbox, party.Members.Select(member => member.Id).Append(id).ToArray());
    }

    /// <summary>The character's friends for its profile: {id, name, status pending|accepted, incoming, online}.</summary>
    static object[] Friends(string id)
    {
        lock (FriendGate)
            return Friendships.TryGetValue(id, out var links)
                ? links.Select(l => (object)new { id = l.Key, name = l.Value.Name, status = l.Value.Status, incoming = l.Value.Incoming, online = Connected.ContainsKey(l.Key) }).ToArray()
                : Array.Empty<object>();
    }

    /// <summary>adventure friend-request / friend-accept / friend-remove with target_id the other character; both get their profile.</summary>
    (string, string) FriendAction(Player player, string operation, string target, string actionId, List<(Player, object)> outbox)
    {
        string name = target == null ? null : Store.WithCharacter(target, ch => ch.Name);
        if (name == null || target == player.Id) return ("invalid_target", "That character cannot be a friend.");
        lock (FriendGate)
        {
            var mine = Friendships.TryGetValue(player.Id, out var a) ? a : Friendships[player.Id] = new(StringComparer.Ordinal);
            var theirs = Friendships.TryGetValue(target, out var b) ? b : Friendships[target] = new(StringComparer.Ordinal);
            mine.TryGetValue(target, out var link);
            if (operation == "friend-remove") { mine.Remove(target); theirs.Remove(player.Id); }
            else if (link?.Status == "accepted") return ("already_friends", name + " is already your friend.");
            else if (link is { Incoming: true }) { mine[target] = new FriendLink { Name = name, Status = "accepted" }; theirs[player.Id] = new FriendLink { Name = player.Name, Status = "accepted" }; }
            else if (operation == "friend-accept") return ("invalid_target", "There is no request from " + name + ".");
            else
            {
                mine[target] = new FriendLink { Name = name, Status = "pending" };
                theirs[player.Id] = new FriendLink { Name = player.Name, Status = "pending", Incoming = true };
            }
        }
        outbox.Add((player, new { type = "profile", profile = Profile(player), action_id = actionId }));
        if (Connected.TryGetValue(target, out var other) && other.Link != null)
        {
            if (operation != "friend-remove") outbox.Add((other, new { type = "friend_request", name = player.Name }));
            outbox.Add((other, new { type = "profile", profile = Profile(other) }));
        }
        return (null, null);
    }

    /// <summary>admin_command {text, action_id}: the world's operator (its first character in) runs /help, /who and /godmode [on|off].</summary>
    object Admin(Player player, string text, string actionId)
    {
        string[] words = (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (Gate)
        {
            object Result(bool approved, string code, string message, params string[] lines) =>
                new { type = "admin_result", action_id = actionId, approved, code, message, lines, godmode = player.Godmode };
            if (Operator != player.Id) return Result(false, "forbidden", "The console is not available to this character.");
            switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
            {
                case "/help": return Result(true, null, "Console commands:", "/who — players in this world", "/godmode [on|off] — invulnerability for testing");
                case "/who": return Result(true, null, Players.Count + " in " + Town.Name + ":", Players.Values.Select(p => $"{p.Name} · level {p.Level} · ({p.X}, {p.Z})").ToArray());
                case "/godmode":
                    string mode = words.Length > 1 ? words[1].ToLowerInvariant() : player.Godmode ? "off" : "on";
                    if (mode is not ("on" or "off")) return Result(false, "invalid_command", "Use /godmode on or /godmode off.");
                    player.Godmode = mode == "on";
                    return Result(true, null, "Godmode " + mode + ".");
                default: return Result(false, "invalid_command", "Unknown command " + (words.Length > 0 ? words[0] : "") + ". Try /help.");
            }
        }
    }

    /// <summary>Each tick: the player's party packet again when a member's health, mana or presence changed since the last one it got.</summary>
    async Task PartyPulse(Player player)
    {
        object packet = null;
        lock (Gate)
        {
            if (!Parties.TryGetValue(player.Id, out var party)) return;
            string seen = string.Join(";", party.Members.Select(member => Players.TryGetValue(member.Id, out var p) ? $"{p.Id}:{p.Hp}:{p.MaxHp}:{p.Mana}" : member.Id));
            if (PartySeen.GetValueOrDefault(player.Id) == seen) return;
            PartySeen[player.Id] = seen; packet = PartyPacket(party);
        }
        await player.Link.Send(packet);
    }

    /// <summary>A player now connected: the first in this world is its operator; the friends who see it online get their profile, and its party (if any) its packet.</summary>
    async Task Arrived(Player player)
    {
        Connected[player.Id] = player;
        var outbox = new List<(Player To, object Message)>();
        lock (Gate)
        {
            Operator ??= player.Id;
            if (Parties.TryGetValue(player.Id, out var party)) SendParty(party, outbox);
        }
        foreach (var (to, packet) in outbox) await to.Link.Send(packet);
        await FriendsSeeChange(player.Id);
    }

    /// <summary>A connection that ended (and was not replaced): offline for friends and its party.</summary>
    async Task Departed(Player player)
    {
        if (!Connected.TryRemove(new KeyValuePair<string, Player>(player.Id, player))) return;
        var outbox = new List<(Player To, object Message)>();
        lock (Gate)
        {
            foreach (var key in Invites.Keys.Where(k => k.From == player.Id || k.To == player.Id).ToList())
            {
                Invites.Remove(key);
                foreach (var id in new[] { key.From, key.To }) if (Players.TryGetValue(id, out var p)) outbox.Add((p, new { type = "party_invite_closed", target_id = key.To, source_id = key.From }));
            }
            if (Parties.TryGetValue(player.Id, out var party)) SendParty(party, outbox);
        }
        foreach (var (to, packet) in outbox) await to.Link.Send(packet);
        await FriendsSeeChange(player.Id);
    }

    static async Task FriendsSeeChange(string id)
    {
        string[] friends;
        lock (FriendGate) friends = Friendships.TryGetValue(id, out var links) ? links.Keys.ToArray() : Array.Empty<string>();
        foreach (var friend in friends)
            if (Connected.TryGetValue(friend, out var p) && p.Link != null) await p.Link.Send(new { type = "profile", profile = Profile(p) });
    }
}

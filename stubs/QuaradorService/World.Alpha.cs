// Stand-in for the game's online service (not the real service): the town's `alpha` service requests and the older `adventure` ones.
// Each part (quests, commerce, trades, objects, containers, food) takes the operations it knows; a change is answered by alpha_result,
// then the fresh state and profile go to the player and to every other player it changed.
using System.Collections.Concurrent;
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    /// <summary>What an operation did: its refusal (code and message), extra data for its result, and the other players it changed.</summary>
    sealed class AlphaOutcome
    {
        public string Code, Message;
        public readonly Dictionary<string, object> Data = new(StringComparer.Ordinal);
        public readonly HashSet<Player> Changed = new();
        public bool Refuse(string code, string message) { Code = code; Message = message; return true; }
    }

    static readonly JsonElement NoPayload = JsonDocument.Parse("{}").RootElement.Clone();
    // The answer already given to a character's action id, replayed when the client retries that change.
    static readonly ConcurrentDictionary<string, object> AlphaDone = new(StringComparer.Ordinal);

    /// <summary>alpha {action_id, operation, payload} and adventure {operation, target_id, item_id, item_code, quantity, action_id}; false for other types.</summary>
    async Task<bool> Alpha(Player player, string type, JsonElement m, int seq)
    {
        if (type is not ("alpha" or "adventure")) return false;
        string operation = Text(m, "operation") ?? "", actionId = Text(m, "action_id") ?? "";
        JsonElement payload = type == "adventure" ? m : m.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p : NoPayload;
        string done = player.Id + "/" + actionId;
        if (actionId.Length > 0 && AlphaDone.TryGetValue(done, out var first)) { await player.Link.Send(first); return true; }
        var outcome = new AlphaOutcome();
        lock (Gate)
        {
            bool handled = type == "alpha" && operation == "state" || Quests(player, type, operation, payload, outcome) || Commerce(player, type, operation, payload, outcome)
                || Trades(player, type, operation, payload, outcome) || Objects(player, type, operation, payload, outcome) || Containers(player, type, operation, payload, outcome)
                || Food(player, type, operation, payload, outcome);
            if (!handled) outcome.Refuse("unsupported", "The town does not offer that yet.");
        }
        object reply;
        if (outcome.Code != null) reply = new { type = "error", code = outcome.Code, message = outcome.Message, seq, action_id = actionId, operation };
        else if (type == "adventure") reply = new { type = "profile", profile = Profile(player), action_id = actionId };
        else
        {
            var data = AlphaState(player);
            foreach (var (key, value) in outcome.Data) data[key] = value;
            reply = new { type = "alpha_result", action_id = actionId, operation, data };
        }
        if (actionId.Length > 0 && !(outcome.Code is "busy" or "temporarily_unavailable")) AlphaDone[done] = reply;
        await player.Link.Send(reply);
        if (outcome.Code != null || operation == "state") return true;
        outcome.Changed.Add(player);
        foreach (var changed in outcome.Changed) await SendTownState(changed);
        return true;
    }

    /// <summary>The state the town pages read, then the profile, as they stand now.</summary>
    static async Task SendTownState(Player p)
    {
        if (p.Link == null) return;
        await p.Link.Send(new { type = "alpha_result", operation = "state", data = AlphaState(p) });
        await p.Link.Send(new { type = "profile", profile = Profile(p) });
    }

    /// <summary>TownAlphaState: each part adds the fields its pages read.</summary>
    static Dictionary<string, object> AlphaState(Player p)
    {
        var state = new Dictionary<string, object>(StringComparer.Ordinal);
        QuestState(p, state); CommerceState(p, state); TradeState(p, state); ObjectState(p, state);
        TravelState(p, state);
        return state;
    }

    /// <summary>Gold changes go to the player and to the stored character together, with a new loadout revision as an item change has.</summary>
    static void AddGold(Player p, int amount)
    {
        p.Gold += amount;
        Store.WithCharacter(p.AccountId, p.Id, ch => { ch.Gold = p.Gold; Loadouts.Revise(ch); return ch; });
    }

    // Caller holds Gate. container_move / container_split / container_merge change the loadout the profile carries.
    bool Containers(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        if (type != "alpha" || !operation.StartsWith("container_", StringComparison.Ordinal)) return false;
        var (ok, message) = Loadouts.Container(p.Id, operation, payload.GetRawText());
        if (!ok) o.Refuse("invalid_item", message);
        return true;
    }
}

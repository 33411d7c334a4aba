// Stand-in for the game's online service (not the real service): the town's Trades operations.
// trade_invite opens a session between two players in the world; trade_offer replaces one side's offer (gold and carried items),
// raising the revision and clearing both acceptances; trade_accept names the revision it accepts, and once both sides accepted the
// same revision the items and gold change hands together; trade_cancel ends the session.
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    sealed class Offer { public int Gold; public (string ItemId, int Quantity)[] Items = Array.Empty<(string, int)>(); }
    sealed class Trade
    {
        public readonly string Id = "trade_" + RandomNumberGenerator.GetHexString(12, true);
        public readonly string[] Ids = new string[2], Names = new string[2];
        public readonly Offer[] Offers = { new(), new() };
        public readonly bool[] Accepted = new bool[2];
        public int Revision = 1;
        public int Side(string id) => Ids[0] == id ? 0 : Ids[1] == id ? 1 : -1;
    }

    // Open trades of every world (under TradeGate, taken inside Gate).
    static readonly object TradeGate = new();
    static readonly List<Trade> OpenTrades = new();

    // Caller holds Gate. The operations this part takes; false for others.
    bool Trades(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        if (type != "alpha" || !operation.StartsWith("trade_", StringComparison.Ordinal)) return false;
        lock (TradeGate)
        {
            if (operation == "trade_invite")
            {
                string target = Text(payload, "target_id");
                if (target == null || target == p.Id || !Players.TryGetValue(target, out var partner)) return o.Refuse("player_offline", "That player is not in the world.");
                if (OpenTrades.Any(t => t.Side(p.Id) >= 0 && t.Side(target) >= 0)) return o.Refuse("trade_open", "You already have a trade open with that player.");
                var trade = new Trade();
                (trade.Ids[0], trade.Names[0], trade.Ids[1], trade.Names[1]) = (p.Id, p.Name, partner.Id, partner.Name);
                OpenTrades.Add(trade);
                o.Data["trade_id"] = trade.Id;
                o.Changed.Add(partner);
                return true;
            }
            var open = OpenTrades.FirstOrDefault(t => t.Id == Text(payload, "trade_id") && t.Side(p.Id) >= 0);
            if (open == null) return o.Refuse("trade_not_found", "That trade is no longer open.");
            int side = open.Side(p.Id);
            if (!Players.TryGetValue(open.Ids[1 - side], out var other)) { OpenTrades.Remove(open); return o.Refuse("player_offline", "Your trade partner has left the world."); }
            switch (operation)
            {
                case "trade_offer":
                {
                    int gold = Number(payload, "gold");
                    if (gold < 0 || gold > p.Gold) return o.Refuse("not_enough_gold", "You do not have that much gold.");
                    var items = new List<(string, int)>();
                    if (payload.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
                        foreach (var entry in list.EnumerateArray())
                        {
                            string itemId = entry.ValueKind == JsonValueKind.Object ? Text(entry, "item_id") : null;
                            int quantity = entry.ValueKind == JsonValueKind.Object ? Number(entry, "quantity") : 0;
                            if (itemId == null || items.Any(i => i.Item1 == itemId) || Loadouts.Offerable(p.Id, itemId, quantity) == null)
                                return o.Refuse("invalid_item", "Offer only unlocked items you carry, up to the amount you have.");
                            items.Add((itemId, quantity));
                        }
                    open.Offers[side] = new Offer { Gold = gold, Items = items.ToArray() };
                    open.Revision++;
                    open.Accepted[0] = open.Accepted[1] = false;
                    break;
                }
                case "trade_accept":
                {
                    if (Number(payload, "revision") != open.Revision) return o.Refuse("revision_changed", $"The offers changed. Review revision {open.Revision} and accept again.");
                    if (open.Accepted[1 - side])
                    {
                        // Both accepted this revision: the items and the gold change hands together, or nothing does.
                        var first = side == 0 ? p : other; var second = side == 0 ? other : p;
                        if (open.Offers[0].Gold > first.Gold || open.Offers[1].Gold > second.Gold) return o.Refuse("not_enough_gold", "An offer has more gold than its owner holds.");
                        if (!Loadouts.Exchange(first.Id, open.Offers[0].Items, second.Id, open.Offers[1].Items))
                            return o.Refuse("trade_failed", "The items could not change hands: one is gone or a backpack is full. Nothing was traded.");
                        int net = open.Offers[1].Gold - open.Offers[0].Gold;
                        if (net != 0) { AddGold(first, net); AddGold(second, -net); }
                        OpenTrades.Remove(open);
                        o.Data["trade_status"] = "completed";
                        break;
                    }
                    open.Accepted[side] = true;
                    break;
                }
                case "trade_cancel":
                    OpenTrades.Remove(open);
                    o.Data["trade_status"] = "cancelled";
                    break;
                default:
                    return false;
            }
            o.Data["trade_id"] = open.Id;
            o.Changed.Add(other);
            return true;
        }
    }

    static void TradeState(Player p, Dictionary<string, object> state)
    {
        lock (TradeGate)
            state["trades"] = OpenTrades.Where(t => t.Side(p.Id) >= 0).Select(t =>
            {
                int side = t.Side(p.Id);
                return new
                {
                    id = t.Id, status = "open", partner_id = t.Ids[1 - side], partner_name = t.Names[1 - side], revision = t.Revision,
                    your_offer = OfferView(p.Id, t.Offers[side]), their_offer = OfferView(t.Ids[1 - side], t.Offers[1 - side]),
                    your_accepted = t.Accepted[side], their_accepted = t.Accepted[1 - side],
                };
            }).ToArray();
    }

    static object OfferView(string owner, Offer offer) => new
    {
        gold = offer.Gold,
        items = offer.Items.Select(i => Loadouts.Offerable(owner, i.ItemId, i.Quantity) is { } g
            ? new { item_id = i.ItemId, item_code = g.Code, name = g.Name, quantity = i.Quantity }
            : new { item_id = i.ItemId, item_code = "", name = "", quantity = i.Quantity }).ToArray(),
    };
}

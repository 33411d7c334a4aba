// Stand-in for the game's online service (not the real service): the town's Commerce operations. The merchant sells his stock and
// buys back what a player carries; the depot clerk keeps stored stacks, gold in the bank and the mail between characters.
// Bank balances and mailboxes are kept per character across connections and hosts, as the store keeps characters.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    const int ShopQuantityMax = 20, MailDays = 30;
    /// <summary>How far (in tiles) a player may stand from a merchant or depot clerk, as the client's own windows allow.</summary>
    const double ServiceReach = 2.101;

    // The merchant's stock at the prices of the town's older merchant page; he buys gear back for 8 gold and anything else for 2 each.
    static readonly (Gear Item, int Price)[] Stock =
    {
        (new Gear { Code = "healing_potion", Name = "Healing Potion", Kind = "consumable", MaxStack = 10 }, 10),
        (new Gear { Code = "mana_potion", Name = "Mana Potion", Kind = "consumable", MaxStack = 10 }, 15),
        (new Gear { Code = "copper_band", Name = "Copper Band", Kind = "gear", Rarity = "uncommon", Slots = new[] { "ring_1", "ring_2" }, Armor = 1, Health = 5 }, 50),
        (new Gear { Code = "mending_rune", Name = "Mending Rune", Kind = "rune", MaxStack = 20 }, 5),
        (new Gear { Code = "ember_rune", Name = "Ember Rune", Kind = "rune", MaxStack = 20 }, 4),
        (new Gear { Code = "frostburst_rune", Name = "Frostburst Rune", Kind = "rune", MaxStack = 20 }, 6),
        (new Gear { Code = "fireburst_rune", Name = "Fireburst Rune", Kind = "rune", MaxStack = 20 }, 6),
        (new Gear { Code = "arrow", Name = "Arrow", Kind = "ammunition", MaxStack = 100 }, 1),
    };
    static int SellPrice(string kind) => kind == "gear" ? 8 : 2;

    sealed class Letter
    {
        public string Id = "mail_" + RandomNumberGenerator.GetHexString(12, true), SenderId, SenderName, Subject, Body, Status = "unread";
        public int Gold;
        public long ExpiresAt;
        public List<Gear> Items = new();
    }

    static readonly ConcurrentDictionary<string, int> Banked = new(StringComparer.Ordinal);
    // Each character's inbox; a list is read and written under its own lock.
    static readonly ConcurrentDictionary<string, List<Letter>> Mailboxes = new(StringComparer.Ordinal);
    static List<Letter> Inbox(string characterId) => Mailboxes.GetOrAdd(characterId, _ => new List<Letter>());

    // Caller holds Gate. The operations this part takes; false for others.
    bool Commerce(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        string npc = type == "adventure" ? Text(payload, "target_id") : null, itemId = Text(payload, "item_id");
        switch (type == "adventure" ? "adventure " + operation : operation)
        {
            case "shop_buy": case "adventure buy": return Buy(p, Text(payload, "item_code"), Number(payload, "quantity"), npc, o);
            case "shop_sell": case "adventure sell": return Sell(p, itemId, Number(payload, "quantity"), npc, o);
            case "adventure deposit": return Keep(p, itemId, Loadouts.Depot, o);
            case "adventure withdraw": return Keep(p, itemId, Loadouts.Backpack, o);
            case "container_move" or "container_merge" when Text(payload, "container_id") == Loadouts.Depot
                || Loadouts.Locate(p.Id, itemId).Place == Loadouts.Depot || Loadouts.Locate(p.Id, Text(payload, "target_item_id")).Place == Loadouts.Depot:
                if (!AtDepot(p)) return o.Refuse("out_of_range", "Walk closer to the depot clerk.");
                var (ok, message) = operation == "container_move"
                    ? Loadouts.DepotMove(p.Id, itemId, Text(payload, "container_id"), Number(payload, "quantity"), Number(payload, "slot"))
                    : Loadouts.DepotMerge(p.Id, itemId, Text(payload, "target_item_id"));
                if (!ok) o.Refuse("invalid_item", message);
                return true;
            case "bank_deposit": return Bank(p, Number(payload, "amount"), o);
            case "bank_withdraw": return Bank(p, -Number(payload, "amount"), o);
            case "mail_send": return Send(p, payload, o);
            case "mail_claim": return Claim(p, Text(payload, "mail_id"), o);
            default: return false;
        }
    }

    /// <summary>A resident of the town with this role (and id, when one is named) stands within reach of the player.</summary>
    bool Near(Player p, string role, string npcId = null)
    {
        Advance(Now());
        return p.Region == Town && ((JsonElement)Town.Packet["npcs"]).EnumerateArray().Any(n => Text(n, "role") == role && (string.IsNullOrEmpty(npcId) || Text(n, "id") == npcId)
            && Math.Sqrt(Math.Pow(Number(n, "x") - p.X, 2) + Math.Pow(Number(n, "z") - p.Z, 2)) <= ServiceReach);
    }

    // Storage, deposits and withdrawals of gold and mail need the depot clerk nearby.
    bool AtDepot(Player p) => Near(p, "depot");

    bool Buy(Player p, string code, int quantity, string npc, AlphaOutcome o)
    {
        var (item, price) = Stock.FirstOrDefault(s => s.Item.Code == code);
        if (item == null) return o.Refuse("invalid_item", "The merchant does not sell that.");
        if (quantity < 1 || quantity > ShopQuantityMax) return o.Refuse("invalid_quantity", $"Choose up to {ShopQuantityMax} per purchase.");
        if (!Near(p, "merchant", npc)) return o.Refuse("out_of_range", "Walk closer to the merchant to trade.");
        if (price * quantity > p.Gold) return o.Refuse("not_enough_gold", "Not enough gold.");
        if (!Loadouts.Give(p.Id, item.Copy(quantity))) return o.Refuse("backpack_full", "Your backpack is full.");
        AddGold(p, -price * quantity);
        return true;
    }

    bool Sell(Player p, string itemId, int quantity, string npc, AlphaOutcome o)
    {
        if (!Near(p, "merchant", npc)) return o.Refuse("out_of_range", "Walk closer to the merchant to trade.");
        var sold = Loadouts.Take(p.Id, itemId, quantity);
        if (sold == null) return o.Refuse("item_unavailable", "That stack is empty, protected or no longer in your backpack.");
        AddGold(p, SellPrice(sold.Kind) * quantity);
        return true;
    }

    /// <summary>The older depot page: a deposit moves a whole carried stack into the depot, a withdrawal a stored one into a free backpack cell.</summary>
    bool Keep(Player p, string itemId, string place, AlphaOutcome o)
    {
        if (!AtDepot(p)) return o.Refuse("out_of_range", "Walk closer to the depot clerk.");
        var (at, quantity) = Loadouts.Locate(p.Id, itemId);
        if (at == null || (at == Loadouts.Depot) != (place == Loadouts.Backpack)) return o.Refuse("item_unavailable", "That stack is empty, protected or no longer in your backpack.");
        var (ok, message) = Loadouts.DepotMove(p.Id, itemId, place, quantity, -1);
        if (!ok) o.Refuse("invalid_item", message);
        return true;
    }

    /// <summary>A positive amount moves gold from hand into the bank, a negative one back out.</summary>
    bool Bank(Player p, int amount, AlphaOutcome o)
    {
        if (!AtDepot(p)) return o.Refuse("out_of_range", "Walk closer to the depot clerk.");
        if (amount == 0) return o.Refuse("invalid_amount", "Enter a whole number greater than zero.");
        int balance = Banked.GetValueOrDefault(p.Id);
        if (amount > p.Gold) return o.Refuse("not_enough_gold", "Not enough gold.");
        if (-amount > balance) return o.Refuse("not_enough_gold", "Your bank balance is too low.");
        Banked[p.Id] = balance + amount;
        AddGold(p, -amount);
        return true;
    }

    /// <summary>mail_send: gold and items leave the sender at once and wait in the recipient's inbox, online or not.</summary>
    bool Send(Player p, JsonElement payload, AlphaOutcome o)
    {
        string target = Text(payload, "target_id"), subject = Text(payload, "subject")?.Trim() ?? "";
        int gold = Number(payload, "gold");
        if (!AtDepot(p)) return o.Refuse("out_of_range", "Walk closer to the depot clerk.");
        string name = string.IsNullOrEmpty(target) || target == p.Id ? null : Store.WithCharacter(target, ch => ch.Name);
        if (name == null) return o.Refuse("invalid_recipient", "Choose a real recipient.");
        if (subject.Length == 0) return o.Refuse("invalid_mail", "Subject is required.");
        if (gold < 0) return o.Refuse("invalid_amount", "Enter zero or a positive whole number.");
        if (gold > p.Gold) return o.Refuse("not_enough_gold", "Not enough gold.");
        var letter = new Letter { SenderId = p.Id, SenderName = p.Name, Subject = subject, Body = Text(payload, "body") ?? "", Gold = gold, ExpiresAt = Now() + MailDays * 86_400_000L };
        if (payload.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var attachment in items.EnumerateArray())
            {
                var taken = Loadouts.Take(p.Id, Text(attachment, "item_id"), Number(attachment, "quantity"));
                if (taken != null) { letter.Items.Add(taken); continue; }
                Loadouts.GiveAll(p.Id, letter.Items);
                return o.Refuse("item_unavailable", "That stack is empty, protected or no longer in your backpack.");
            }
        AddGold(p, -gold);
        var inbox = Inbox(target);
        lock (inbox) inbox.Add(letter);
        if (Players.TryGetValue(target, out var recipient)) o.Changed.Add(recipient);
        return true;
    }

    /// <summary>mail_claim: the attachments go into the backpack (all or none) and the gold into hand.</summary>
    bool Claim(Player p, string mailId, AlphaOutcome o)
    {
        var inbox = Inbox(p.Id);
        Letter letter;
        lock (inbox) letter = inbox.FirstOrDefault(l => l.Id == mailId && l.Status != "claimed");
        if (letter == null) return o.Refuse("mail_unavailable", "That mail is no longer waiting.");
        if (!AtDepot(p)) return o.Refuse("out_of_range", "Walk closer to the depot clerk.");
        if (!Loadouts.GiveAll(p.Id, letter.Items)) return o.Refuse("backpack_full", "Your backpack is full. Make room first.");
        AddGold(p, letter.Gold);
        letter.Status = "claimed";
        return true;
    }

    static void CommerceState(Player p, Dictionary<string, object> state)
    {
        static object Listing(Gear g, int buy) => new
        {
            item_code = g.Code, name = g.Name, kind = g.Kind, rarity = g.Rarity, equip_slots = g.Slots, classes = g.Classes, two_handed = g.TwoHanded,
            stats = new { health = g.Health, mana = g.Mana, attack = g.Attack, armor = g.Armor }, max_stack = g.MaxStack, buy_price = buy, sell_price = SellPrice(g.Kind),
        };
        // The stock, then what the player carries that the merchant only buys.
        state["shop_quantity_max"] = ShopQuantityMax;
        state["shop"] = Stock.Select(s => Listing(s.Item, s.Price))
            .Concat(Loadouts.CarriedItems(p.Id).Where(g => Stock.All(s => s.Item.Code != g.Code)).DistinctBy(g => g.Code).Select(g => Listing(g, 0))).ToArray();
        int balance = Banked.GetValueOrDefault(p.Id);
        state["bank"] = new { balance, gold = balance };
        var inbox = Inbox(p.Id);
        lock (inbox)
            state["mail"] = inbox.Select(l => new
            {
                id = l.Id, sender_id = l.SenderId, sender_name = l.SenderName, subject = l.Subject, body = l.Body, status = l.Status, gold = l.Gold,
                expires_at_ms = (double)l.ExpiresAt, items = l.Items.Select(g => new { item_code = g.Code, name = g.Name, quantity = g.Quantity }).ToArray(),
            }).ToArray();
    }
}

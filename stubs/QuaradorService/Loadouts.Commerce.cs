// Stand-in for the game's online service (not the real service): the loadout calls of the town's merchant, depot and mail.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>Copies of what the character carries in its bags (for the merchant's buy-back list).</summary>
    public static List<Gear> CarriedItems(string characterId) =>
        Store.WithCharacter(characterId, ch => { var s = For(ch); return s.Items.Where(g => Carried(s, g.Place)).Select(g => g.Copy(g.Quantity)).ToList(); }) ?? new();

    /// <summary>Where an item of the character lies and how many it holds; (null, 0) when it has none such.</summary>
    public static (string Place, int Quantity) Locate(string characterId, string itemId) =>
        Store.WithCharacter(characterId, ch => Find(For(ch), itemId) is { } g ? Tuple.Create(g.Place, g.Quantity) : null)?.ToValueTuple() ?? (null, 0);

    /// <summary>Several new items into the backpack, all or none (a claimed mail's attachments).</summary>
    public static bool GiveAll(string characterId, IReadOnlyList<Gear> items) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var before = s.Items.Select(g => (g, g.Quantity)).ToList();
        int revision = s.Revision;
        if (items.All(item => Give(characterId, item))) return (object)true;
        s.Items.Clear();
        foreach (var (g, quantity) in before) { g.Quantity = quantity; s.Items.Add(g); }
        s.Revision = revision;
        return false;
    }) is true;

    /// <summary>container_move into, out of or within the depot: as Move, with the depot as one more place beside the carried bags.</summary>
    public static (bool Ok, string Message) DepotMove(string characterId, string itemId, string containerId, int quantity, int slot) => Run(characterId, null, s =>
    {
        var item = Find(s, itemId);
        if (Reachable(s, item) is { } refused) return refused;
        if (containerId != Depot && !Carried(s, containerId)) return new(404, "container_not_found", "That container is not available.");
        if (item.Capacity > 0 && (containerId != Backpack && containerId != Depot || s.Items.Any(g => g.Place == item.Id))) return new(422, "bag_in_bag", "Empty this bag and keep it in your backpack or depot.");
        if (quantity < 1 || quantity > item.Quantity) return new(422, "invalid_quantity", $"Choose between 1 and {item.Quantity}.");
        if (slot < 0 || slot >= CapacityOf(s, containerId)) slot = FreeSlot(s, containerId, item);
        if (slot < 0) return new(409, "container_full", "That container is full.");
        var occupant = At(s, containerId, slot);
        if (occupant == item) return null;
        if (occupant != null)
        {
            if (quantity < item.Quantity) return new(409, "slot_taken", "Drop part of a stack onto an empty cell.");
            if (occupant.Locked) return new(409, "item_locked", "Unlock the item in that cell first.");
            if (occupant.Capacity > 0 && item.Place != Backpack && item.Place != Depot) return new(422, "bag_in_bag", "Bags can only be carried in your backpack.");
            occupant.Place = item.Place; occupant.Slot = item.Slot;
        }
        if (quantity < item.Quantity) { item.Quantity -= quantity; item = Add(s, item.Copy(quantity), containerId, slot); }
        item.Place = containerId; item.Slot = slot;
        return null;
    });

    /// <summary>container_merge where either stack lies in the depot.</summary>
    public static (bool Ok, string Message) DepotMerge(string characterId, string itemId, string targetId) => Run(characterId, null, s =>
    {
        Gear item = Find(s, itemId), target = Find(s, targetId);
        if ((Reachable(s, item) ?? Reachable(s, target)) is { } refused) return refused;
        if (item == target || item.Code != target.Code || item.MaxStack < 2) return new(422, "not_stackable", "Those items do not stack.");
        int moved = Math.Min(target.MaxStack - target.Quantity, item.Quantity);
        if (moved <= 0) return new(409, "stack_full", "That stack is already full.");
        target.Quantity += moved; item.Quantity -= moved;
        if (item.Quantity == 0) s.Items.Remove(item);
        return null;
    });

    static Refusal Reachable(State s, Gear item)
    {
        if (item == null || item.Place != Depot && !Carried(s, item.Place)) return Missing();
        return item.Locked ? new(409, "item_locked", "Unlock this item before moving it.") : null;
    }
}

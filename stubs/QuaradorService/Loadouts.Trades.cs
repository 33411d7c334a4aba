// Stand-in for the game's online service (not the real service): the loadout calls the town's player trades make.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>A copy of quantity of an unlocked carried item (a bag only when empty), or null when the character can't offer that much of it.</summary>
    public static Gear Offerable(string characterId, string itemId, int quantity) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var item = Find(s, itemId);
        if (item == null || item.Locked || quantity < 1 || quantity > item.Quantity || !Carried(s, item.Place)) return null;
        return item.Capacity > 0 && s.Items.Any(g => g.Place == item.Id) ? null : item.Copy(quantity);
    });

    /// <summary>Two offers change hands together: each side's items (id, quantity) leave its bags for the other's backpack; false, with nothing changed, when one is gone or doesn't fit.</summary>
    public static bool Exchange(string firstId, (string ItemId, int Quantity)[] first, string secondId, (string ItemId, int Quantity)[] second) =>
        Store.WithCharacter(firstId, a => Store.WithCharacter(secondId, b =>
        {
            // The store's lock is held throughout, so the saved items put both loadouts back as they were when a step fails.
            var saved = new[] { For(a), For(b) }.Select(s => (s, s.Revision, Items: s.Items.Select(g => (g, g.Place, g.Slot, g.Quantity)).ToList())).ToList();
            var toSecond = first.Select(o => Take(firstId, o.ItemId, o.Quantity)).ToList();
            var toFirst = second.Select(o => Take(secondId, o.ItemId, o.Quantity)).ToList();
            bool done = !toSecond.Contains(null) && !toFirst.Contains(null) && toSecond.All(g => Give(secondId, g)) && toFirst.All(g => Give(firstId, g));
            if (!done)
                foreach (var (s, revision, items) in saved)
                {
                    s.Items.Clear(); s.Revision = revision;
                    foreach (var (g, place, slot, quantity) in items) { g.Place = place; g.Slot = slot; g.Quantity = quantity; s.Items.Add(g); }
                }
            return (object)done;
        })) is true;
}

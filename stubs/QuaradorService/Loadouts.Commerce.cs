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
    public static (bool Ok, string Message) DepotMove(string characterId, string itemId, string containerId, int quantity, int slot) =>
        Run(characterId, null, s => Move(s, itemId, containerId, quantity, slot, depot: true));

    /// <summary>container_merge where either stack lies in the depot.</summary>
    public static (bool Ok, string Message) DepotMerge(string characterId, string itemId, string targetId) =>
        Run(characterId, null, s => Merge(s, itemId, targetId, depot: true));
}

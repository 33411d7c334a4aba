// Stand-in for the game's online service (not the real service): the loadout side of quest deliveries.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>How many of an item code the character carries unlocked and not favourited, as a delivery takes them.</summary>
    public static int Deliverable(string characterId, string code) =>
        Store.WithCharacter(characterId, ch => (object)Deliveries(For(ch), code).Sum(g => g.Quantity)) as int? ?? 0;

    /// <summary>Takes quantity of an item code from those stacks; false, with nothing changed, when there are not that many.</summary>
    public static bool Deliver(string characterId, string code, int quantity) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var stacks = Deliveries(s, code);
        if (stacks.Sum(g => g.Quantity) < quantity) return (object)false;
        foreach (var g in stacks)
        {
            int take = Math.Min(g.Quantity, quantity);
            g.Quantity -= take; quantity -= take;
            if (g.Quantity == 0) s.Items.Remove(g);
        }
        s.Revision++;
        return true;
    }) is true;

    static List<Gear> Deliveries(State s, string code) => s.Items.Where(g => g.Code == code && !g.Locked && !g.Favorite && Carried(s, g.Place)).ToList();
}

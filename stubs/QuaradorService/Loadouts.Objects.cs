// Stand-in for the game's online service (not the real service): the loadout look-up the town's objects need.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>A copy of an item the character carries in its bags, or null: what a key used with a lock is checked by.</summary>
    public static Gear CarriedItem(string characterId, string itemId) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var item = Find(s, itemId);
        return item != null && Carried(s, item.Place) ? item.Copy(item.Quantity) : null;
    });
}

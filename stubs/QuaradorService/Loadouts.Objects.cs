// Stand-in for the game's online service (not the real service): the look-up of a carried item that the town's objects and combat need.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>
    /// A copy of an item the character carries in its bags, or null: what a key used with a lock is checked by; with unlocked,
    /// only an item that isn't locked (a rune or potion to spend).
    /// </summary>
    public static Gear CarriedItem(string characterId, string itemId, bool unlocked = false) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var item = Find(s, itemId);
        return item != null && Carried(s, item.Place) && !(unlocked && item.Locked) ? item.Copy(item.Quantity) : null;
    });
}

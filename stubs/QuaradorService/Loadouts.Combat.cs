// Stand-in for the game's online service (not the real service): what the world server's combat asks of a loadout.
namespace QuaradorService;

public static partial class Loadouts
{
    /// <summary>The item code of a carried, unlocked item (a rune or potion to spend), or null.</summary>
    public static string CarriedCode(string characterId, string itemId) => Store.WithCharacter(characterId, ch =>
        Find(For(ch), itemId) is { Locked: false } item && Carried(For(ch), item.Place) ? item.Code : null);
}

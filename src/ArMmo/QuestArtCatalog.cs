using UnityEngine;

namespace ArMmo
{
    /// Quest art by the asset key the service names: a sprite under QuestArt/{key}, else the item
    /// icon of that code; null when neither exists.
    public static class QuestArtCatalog
    {
        public static Sprite Icon(string artKey)
        {
            if (string.IsNullOrEmpty(artKey)) return null;
            var art = Resources.Load<Sprite>("QuestArt/" + artKey);
            return art ? art : InventoryIconCatalog.Resolve(artKey);
        }
    }
}

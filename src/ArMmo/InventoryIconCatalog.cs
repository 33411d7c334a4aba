using UnityEngine;

namespace ArMmo
{
    /// Item icon registry: catalog rows map item codes to sprites. A per-item sprite under
    /// Resources takes precedence; item codes without art fall back to the generic kind tile.
    public sealed class InventoryIconCatalog : ScriptableObject
    {
        [System.Serializable] public class Entry { public string itemCode; public Sprite sprite; }
        public Entry[] entries;

        public static Sprite Resolve(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // A loose sprite at Inventory/Icons/{code} wins over the catalog asset; both loads run
            // on every call.
            var file = Resources.Load<Sprite>("Inventory/Icons/" + code);
            // A missing catalog asset resolves to null rather than throwing.
            return file ? file : Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find(code);
        }

        public Sprite Find(string code)
        {
            // The first matching row wins if a code appears twice.
            if (entries != null)
                foreach (var e in entries) if (e.itemCode == code) return e.sprite;
            return null;
        }
    }
}

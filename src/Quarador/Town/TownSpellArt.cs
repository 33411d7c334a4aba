/*
 * Resolves a spell code to a sprite by trying, in order: the inventory icon catalog for codes
 * ending in _rune, the cache, two Resources folders, two named special cases, and finally a cell
 * cut from a 4x6 texture atlas by the code's index in codes. Loaded and cut sprites are stored in
 * the shared dictionary, so later lookups return the same instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ArMmo;

namespace Quarador.Town {
/// <summary>Shared spell art source. Loaded sprites are cached so every view shows the same art.</summary>
public static class TownSpellArt {
    static Texture2D atlas;
    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    static readonly string[] codes = {
        "firebolt","frost_shard","ward","chain_lightning","light_heal","flame_wave",
        "frost_nova","renew","cleave","guard","shield_bash","hamstring","aimed_shot",
        "poison_arrow","piercing_shot","smite","backstab","evade","kick","cleanse",
        "staff_strike","sword_strike","fist_strike","heal"
    };

    public static Sprite Find(string code) {
        if (!string.IsNullOrEmpty(code) && code.EndsWith("_rune", StringComparison.Ordinal)) {
            return InventoryIconCatalog.Resolve(code);
        }
        // The Sprite itself is also tested, so a destroyed cached sprite falls through and is
        // loaded again.
        if (!string.IsNullOrEmpty(code) && sprites.TryGetValue(code, out Sprite cached) && cached) return cached;
        if (!string.IsNullOrEmpty(code)) {
            Sprite cr = Resources.Load<Sprite>("SpellArt/Hunting/" + code) ?? Resources.Load<Sprite>("Inventory/Icons/" + code);
            if (cr) { sprites[code] = cr; return cr; }
        }
        if (string.IsNullOrEmpty(code)) return null;
        if (code == "throw") return Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find("iron_dagger");
        if (code == "energy_beam") return Resources.Load<Sprite>("SpellArt/EnergyBeam");
        if (sprites.TryGetValue(code, out Sprite s)) return s;
        int i = Array.IndexOf(codes, code);
        if (i < 0) return null;
        if (!atlas) atlas = Resources.Load<Texture2D>("UI/SpellAtlas");
        if (!atlas) return null;
        float cell = atlas.width / 4f, cellH = atlas.height / 6f;
        // Index 5 gives column 1 and row 1 from the top, because rows count down from the atlas
        // top; a 2-pixel inset trims each side.
        var rect = new Rect(i % 4 * cell + 2, atlas.height - (i / 4 + 1) * cellH + 2, cell - 4, cellH - 4);
        s = Sprite.Create(atlas, rect, new Vector2(.5f, .5f), 100f);
        s.name = "Quarador painted · " + code;
        sprites[code] = s;
        return s;
    }
}
}

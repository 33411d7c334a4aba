/*
 * Builds procedural oak trees, swaps the player placeholder for an animated hero model, and runs
 * the per-character action bar and HUD pieces: the hover tile marker, framed panels, buttons,
 * health and mana orbs, and the battle list's filter and sort chips. Hotbar bindings and
 * battle-list choices are stored per character id in LocalPreferences. They are reloaded lazily
 * whenever that id differs from the one last loaded, which is why accessors call LoadHotbar or
 * LoadBattleListPrefs before touching the state. Slots hold ability codes, resolved against
 * HotbarActions, a list cached until the profile's ability array or rune catalog object changes.
 * The tick methods read live state each call and return early until their animator or HUD objects
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ArMmo;
using Quarador.Local;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Unless a test tree is placed instead, grows an oak from noise seeded by the cell: one
        /// trunk to a fork at 43% of the height, three roots 120° apart, and five boughs 72° apart,
        /// each capped by foliage at three detail levels. Every child renderer using oakBark is
        /// then merged into one mesh, and the foliage is driven by a LODGroup. Branches join the
        /// merge only if OrganicBranch gave them the oakBark material.
        /// </summary>
        void ModernOak(int x, int z, int seed)
        {
            if (PlaceMeshyTestTree(x, z)) return;
            // Falls back to this component's own transform when no environment parent is set.
            Transform t = new GameObject("World tree · Quarador oak").transform; t.SetParent(environmentParent ? environmentParent : transform, false);
            float h = 4.8f + VisualNoise(x, z, 4) * 1.4f;
            float yaw = VisualNoise(x, z, 0) * Mathf.PI * 2f;
            Vector3 bottom = new Vector3(x, 0, z);
            Vector3 fork = new Vector3(x + 0.24f, h * 0.43f, z - 0.1f);
            OrganicBranch("Gnarled oak trunk", bottom, fork, 0.24f, 0.16f, t);
            for (int r = 0; r < 3; r++)
            {
                float rootYaw = yaw + r * Mathf.PI * 2f / 3f;
                Vector3 rootEnd = bottom + new Vector3(Mathf.Cos(rootYaw) * 0.42f, 0.025f, Mathf.Sin(rootYaw) * 0.42f);
                OrganicBranch("Oak root", bottom + Vector3.up * 0.12f, rootEnd, 0.085f, 0.014f, t);
            }
            List<Renderer> high = new List<Renderer>();
            List<Renderer> medium = new List<Renderer>();
            List<Renderer> low = new List<Renderer>();
            for (int i = 0; i < 5; i++)
            {
            // Reach is 0.95 plus up to 0.55 of noise, so a noise value of 0.5 puts the bough top
            // 1.225 units out from the trunk.
            float a = yaw + i * Mathf.PI * 2f / 5f; float reach = 0.95f + VisualNoise(i, seed, 8) * 0.55f;
            Vector3 nodeTop = new Vector3(x + Mathf.Cos(a) * reach, h - 0.75f + VisualNoise(i, seed, 0) * 0.9f, z + Mathf.Sin(a) * reach);
                Vector3 scale = new Vector3(0.82f + VisualNoise(i, seed, 9) * 0.4f, 0.75f + VisualNoise(i, seed, 10) * 0.48f, 0.86f + VisualNoise(i, seed, 11) * 0.36f);
                // Each bough starts 0.12 lower than the one before, so bough 4 leaves the trunk
                // 0.48 below the fork.
                OrganicBranch("Oak bough", fork - Vector3.up * i * 0.12f, nodeTop, 0.14f, 0.045f, t);
                // The three clusters share position, scale and seed so the detail levels line up,
                // and differ only in the count argument: 1400, 550 and 140.
                high.Add(LeafCluster("Dense oak foliage", nodeTop + Vector3.up * 0.23f, scale, 1400, seed + i * 91, false, t));
                medium.Add(LeafCluster("Oak foliage LOD1", nodeTop + Vector3.up * 0.23f, scale, 550, seed + i * 91, false, t));
                low.Add(LeafCluster("Oak foliage LOD2", nodeTop + Vector3.up * 0.23f, scale, 140, seed + i * 91, false, t));
            }
            // The list is taken before the merged object exists, so the destroy loop below cannot
            // remove the new bark.
            MeshRenderer[] woodwork = t.GetComponentsInChildren<MeshRenderer>().Where(r => r.sharedMaterial == oakBark).ToArray();
            Mesh combined = new Mesh { name = "Combined gnarled oak woodwork" };
            // worldToLocal of the tree times each branch's localToWorld expresses the vertices in
            // tree space, which matches because the merged object sits at the tree's origin with
            // an identity local transform.
            combined.CombineMeshes(woodwork.Select(r => new CombineInstance { mesh = r.GetComponent<MeshFilter>().sharedMesh, transform = t.worldToLocalMatrix * r.transform.localToWorldMatrix }).ToArray(), true, true);
            combined.RecalculateBounds(); architectureMeshes.Add(combined);
            GameObject bark = new GameObject("Gnarled oak woodwork", typeof(MeshFilter), typeof(MeshRenderer));
            bark.transform.SetParent(t, false); bark.GetComponent<MeshFilter>().sharedMesh = combined;
            bark.GetComponent<MeshRenderer>().sharedMaterial = oakBark;
            foreach (MeshRenderer branch in woodwork)
            {
                // Each source mesh is dropped from architectureMeshes and destroyed with its
                // branch, so only the merged woodwork remains.
                Mesh old = branch.GetComponent<MeshFilter>().sharedMesh; architectureMeshes.Remove(old); Destroy(old); Destroy(branch.gameObject);
            }
            LODGroup group = t.gameObject.AddComponent<LODGroup>();
            // Foliage shows at full detail above 10% of screen height, at medium down to 4.5%, and
            // at low down to 1%, then is culled. The merged bark is in no LOD, so the group leaves
            // it visible.
            group.SetLODs(new[] { new LOD(0.1f, high.ToArray()), new LOD(0.045f, medium.ToArray()), new LOD(0.01f, low.ToArray()) });
            group.RecalculateBounds();
        }

        /// <summary>
        /// Replaces the placeholder body with an instance of playerPrefab under the player root,
        /// scaled 1.15. The colliders are stripped so the instance adds none to the root.
        /// </summary>
        void BuildHeroVisual()
        {
            if (!playerPrefab) return;
            // The boot shadow is hidden only when the hero model is actually spawned.
            Transform shadow = player.Find("Boot shadow"); if (shadow) shadow.gameObject.SetActive(false);
            GameObject hero = Instantiate(playerPrefab, player);
            hero.name = "Quarador Adventurer"; hero.transform.localPosition = Vector3.zero; hero.transform.localRotation = Quaternion.identity;
            foreach (Collider c in hero.GetComponentsInChildren<Collider>()) Destroy(c);
            hero.transform.localScale = Vector3.one * 1.15f;
            hero.transform.localPosition = Vector3.zero;
            heroAnimator = hero.GetComponentInChildren<Animator>();
            // Movement belongs only to the authoritative player root.
            if (heroAnimator) heroAnimator.applyRootMotion = false;
            body.gameObject.SetActive(false);
        }

        /// <summary>
        /// heroWasDead holds the previous call's death state, so Rebind runs once on the call where
        /// health goes from 0 or below back above 0.
        /// </summary>
        void AnimateHero()
        {
            if (!heroAnimator) return;
            TickEquippedVisuals();
            // Reset the animator the moment you are back above 0 HP, so the death pose
            // does not keep you lying on the ground.
            if (heroWasDead && PlayerHealth > 0) heroAnimator.Rebind();
            heroAnimator.SetBool("Dead", PlayerHealth <= 0);
            // Speed is either 0 or 1. A missing own state counts as not moving, and a dead hero
            // never runs.
            heroAnimator.SetFloat("Speed", PlayerHealth <= 0 || ownState?.moving != true ? 0f : 1f);
            heroWasDead = PlayerHealth <= 0;
        }

        /// <summary>
        /// Prefers the online character id, then the town profile's id; an empty owner means the
        /// bindings are never loaded from or saved to disk.
        /// </summary>
        string HotbarOwner => ArMmo.OnlineSession.Character?.id ?? townProfile?.character_id ?? "";
        string HotbarKey(string owner) => "quarador.hotbar.v1." + owner;
        /// <summary>
        /// Reloads only when the owner changes, starting from fresh default bindings each time, so
        /// a character switch never inherits the previous character's slots. Malformed JSON that
        /// raises ArgumentException leaves the defaults in place.
        /// </summary>
        void LoadHotbar()
        {
            string owner = HotbarOwner;
            if (hotbarOwner == owner) return;
            hotbarOwner = owner;
            hotbarBindings = new HotbarBindings();
            if (string.IsNullOrEmpty(owner)) return;
            try
            {
                HotbarBindings loaded = JsonUtility.FromJson<HotbarBindings>(LocalPreferences.GetString(HotbarKey(owner), ""));
                if (loaded?.slots != null)
                {
                    // Slots beyond MaxSpellSlots are dropped; if the saved array is shorter, the
                    // remaining slots keep their defaults.
                    Array.Copy(loaded.slots, hotbarBindings.slots, Math.Min(loaded.slots.Length, MaxSpellSlots));
                    // A stored count of 0 is read as 3, and the result is clamped to
                    // 3..MaxSpellSlots, so a saved 99 becomes MaxSpellSlots.
                    hotbarBindings.visibleSlots = Mathf.Clamp(loaded.visibleSlots == 0 ? 3 : loaded.visibleSlots, 3, MaxSpellSlots);
                }
            }
            catch (ArgumentException) { }
        }
        /// <summary>
        /// Class abilities come first, then every rune in the catalog, then potions. The list is
        /// rebuilt only when the ability array or rune catalog reference changes, not when their
        /// contents change.
        /// </summary>
        TownAbility[] HotbarActions
        {
            get
            {
                TownAbility[] selection = townProfile?.abilities;
                TownRuneCatalog crystals = townProfile?.runes;
                if (cachedHotbarActions == null || cachedAbilities != selection || !ReferenceEquals(cachedRunes, crystals))
                {
                    cachedAbilities = selection; cachedRunes = crystals;
                    List<TownAbility> values = new List<TownAbility>(ClassAbilities);
                    values.AddRange(crystals?.All ?? Array.Empty<TownAbility>());
                    values.AddRange(PotionActions());
                    cachedHotbarActions = values.ToArray();
                }
                return cachedHotbarActions;
            }
        }
        TownAbility BoundAbility(int slot)
        {
            LoadHotbar();
            // Returns null for an out-of-range slot, an empty slot, or a stored code that no
            // longer matches any current action. With duplicate codes, Array.Find returns the
            // earliest entry.
            return slot >= 0 && slot < MaxSpellSlots && !string.IsNullOrEmpty(hotbarBindings.slots[slot]) ? Array.Find(HotbarActions, a => a.code == hotbarBindings.slots[slot]) : null;
        }
        bool AssignHotbar(int slot, string code)
        {
            LoadHotbar();
            // A null or empty code clears the slot. A code that is not in HotbarActions is
            // rejected without saving.
            if (slot < 0 || slot >= MaxSpellSlots || (!string.IsNullOrEmpty(code) && Array.Find(HotbarActions, a => a.code == code) == null)) return false;
            hotbarBindings.slots[slot] = code; SaveHotbar(); return true;
        }
        /// <summary>
        /// Without an owner, changes live only in memory until the next owner change discards them.
        /// </summary>
        void SaveHotbar() { if (!string.IsNullOrEmpty(hotbarOwner)) { LocalPreferences.SetString(HotbarKey(hotbarOwner), JsonUtility.ToJson(hotbarBindings)); LocalPreferences.Save(); } }
        int VisibleSpellSlots { get { LoadHotbar(); return hotbarBindings.visibleSlots; } }
        /// <summary>
        /// Rebuilds the slot widgets because the visible count changes the bar layout.
        /// </summary>
        void SetVisibleSpellSlots(int count) { LoadHotbar(); hotbarBindings.visibleSlots = Mathf.Clamp(count, 3, MaxSpellSlots); SaveHotbar(); BuildModernSlots(); }
        void ResetHotbarAssignments() { LoadHotbar(); Array.Clear(hotbarBindings.slots, 0, MaxSpellSlots); SaveHotbar(); BuildModernSlots(); }
        void ClickHotbar(int slot)
        {
            // Ignores clicks up to and including frame hotbarDragSuppress, so releasing a drag is
            // not also taken as a click.
            if (Time.frameCount <= hotbarDragSuppress) return;
            // An empty slot opens its assign page instead of casting.
            if (BoundAbility(slot) == null) OpenMmo("Hotkey " + (slot + 1));
            else CastShortcut(slot);
        }
        /// <summary>
        /// Returns true when it filled the given menu page and false when the page belongs
        /// elsewhere. Hotkey pages are 1-based, so "Hotkey 3" edits slot index 2, while "Hotkey 0"
        /// or a non-number returns false.
        /// </summary>
        bool PopulateHotbar(string page)
        {
            if (page == "Hotbar settings")
            {
                Card("ACTION BAR", "Drag learned spells, runes or potions onto slots. Drag between slots to swap. Right-click a slot to assign, clear or change its shortcut. Weapon attack always uses your equipped weapon.");
                Setting("Known spells", () => OpenMmo("Spellbook"));
                Setting("Keyboard shortcuts", () => OpenMmo("Key bindings"));
                // The label shows the count the click would produce, capped at MaxSpellSlots; with
                // 3 visible it reads "Show 5 total slots".
                Setting("Show " + Math.Min(MaxSpellSlots, VisibleSpellSlots + 2) + " total slots", () => { SetVisibleSpellSlots(VisibleSpellSlots + 2); OpenMmo("Hotbar settings"); });
                Setting("Show fewer slots", () => { SetVisibleSpellSlots(VisibleSpellSlots - 2); OpenMmo("Hotbar settings"); });
                Setting("Restore default assignments (empty spell slots)", () => { ResetHotbarAssignments(); OpenMmo("Hotbar settings"); });
                return true;
            }
            if (page == "Spellbook") { PopulateSpellBrowser(-1); return true; }
            if (!page.StartsWith("Hotkey ") || !int.TryParse(page.Substring(7), out int key) || key < 1 || key > MaxSpellSlots) return false;
            int i = key - 1;
            Card("ASSIGN HOTKEY " + key, "Current: " + (BoundAbility(i)?.name ?? "Empty") + "\nChoose a spell or rune below, or leave this slot empty.");
            // The shortcut id is "spell" plus the 1-based key, matching the page number rather
            // than the slot index.
            Setting("Change shortcut · " + BindingLabel("spell" + key), () => { OpenMmo("Key bindings"); BeginBindingCapture("spell" + key); });
            Setting("Clear slot", () => { AssignHotbar(i, null); OpenMmo("Spellbook"); });
            PopulateSpellBrowser(i);
            Setting("Back to Spellbook", () => OpenMmo("Spellbook"));
            return true;
        }

        /// <summary>
        /// A preference that was never set counts as enabled.
        /// </summary>
        bool AutoHighlightTile => LocalPreferences.GetInt(HoverTilePreference, 1) == 1;
        void TickHoverTile()
        {
            Mouse mouse = Mouse.current;
            bool interactive = AutoHighlightTile && Application.isFocused && mouse != null && View && player && PlayerHealth > 0;
            // Hover is suppressed while the pointer is over UI, while a rune is being aimed, and
            // while a rune is being dragged.
            if (interactive) interactive = !PointerOverUi(mouse.position.ReadValue()) && aimedRune == null && !runeDragActive;
            Vector2Int cell = default;
            if (interactive)
            {
                Ray ray = View.ScreenPointToRay(mouse.position.ReadValue());
                // Projects the pointer onto the ground plane at y = 0. If the ray is parallel to
                // the plane or points away from it, the marker is hidden.
                if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float entry))
                {
                    Vector3 point = ray.GetPoint(entry);
                    // Rounds to the nearest whole cell, so a hit at (2.4, -1.6) highlights cell
                    // (2, -2).
                    cell = new Vector2Int(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z));
                }
                else interactive = false;
            }
            if (!interactive) { if (hoverTile) hoverTile.enabled = false; return; }
            // The marker is created lazily as a closed four-point line of constant width.
            if (!hoverTile) { hoverTile = WeaponLine("Mouse hover tile", 4, 0.025f); hoverTile.loop = true; hoverTile.widthCurve = AnimationCurve.Constant(0, 1, 1); }
            hoverTile.enabled = true;
            // Draws a 0.94-wide square just above the ground so it does not z-fight with the
            // tiles.
            Vector3 p = new Vector3(cell.x, 0.075f, cell.y);
            hoverTile.SetPosition(0, p + new Vector3(-.47f, 0, -.47f));
            hoverTile.SetPosition(1, p + new Vector3(-.47f, 0, .47f));
            hoverTile.SetPosition(2, p + new Vector3(.47f, 0, .47f));
            hoverTile.SetPosition(3, p + new Vector3(.47f, 0, -.47f));
            Color color = new Color(0.4f, 0.78f, 0.73f, 0.7f);
            hoverTile.startColor = hoverTile.endColor = color;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Emission is set at 30% of the base color so the outline glows faintly.
            block.SetColor("_Color", color); block.SetColor("_EmissionColor", color * 0.3f);
            hoverTile.SetPropertyBlock(block);
        }
        /// <summary>
        /// Button tints multiply the image color, so values above 1 brighten the face on hover and
        /// press instead of darkening it.
        /// </summary>
        static void HudButtonPalette(Button b, Color normal)
        {
            ColorBlock c = b.colors;
            c.normalColor = Color.white; c.highlightedColor = new Color(1.8f, 1.8f, 1.8f, 1);
            c.pressedColor = new Color(2.4f, 2.4f, 2.4f, 1); c.selectedColor = new Color(1.4f, 1.4f, 1.4f, 1);
            c.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.55f); c.fadeDuration = 0.07f; b.colors = c;
        }

        /// <summary>
        /// Hides the panel's own image and puts a centered rim of the panel's current size behind
        /// every sibling. The hover component on the panel gets a reference to that rim's frame.
        /// </summary>
        void ForgeFrame(RectTransform parent)
        {
            Image panel = parent.GetComponent<Image>();
            if (panel) panel.color = Color.clear;
            RectTransform rim = UIRect(parent, "Forged metal rim", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, parent.sizeDelta);
            rim.SetAsFirstSibling();
            TownHudFrame frame = rim.gameObject.AddComponent<TownHudFrame>(); frame.raycastTarget = false;
            parent.gameObject.AddComponent<TownHotbarHover>().frame = frame;
        }

        bool DesktopDrawer => DesktopCombat && menuVisible;
        /// <summary>
        /// True only while the selected UI object has a focused legacy InputField.
        /// </summary>
        bool TypingInUi => EventSystem.current && EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>()?.isFocused == true;
        /// <summary>
        /// The stone rim stretches over the whole parent and is drawn behind its contents. The
        /// modern style applies to a few named windows, to container panels, and to slim chrome.
        /// Container panels get a 46-pixel header and all others 82.
        /// </summary>
        void Stone(RectTransform parent, bool slim = false)
        {
            RectTransform rim = UIRect(parent, "Carved stone", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            rim.anchorMax = Vector2.one; rim.offsetMax = Vector2.zero; rim.SetAsFirstSibling();
            TownStoneFrame frame = rim.gameObject.AddComponent<TownStoneFrame>(); frame.raycastTarget = false; frame.modern = parent.name == "Window" || parent.name == "Inventory side dock" || parent.name.StartsWith("Container · ") || parent.name == "Merchant window" || slim; frame.slim = slim; frame.HeaderHeight = parent.name.StartsWith("Container · ") ? 46 : 82;
        }
        void SlimHudChrome(RectTransform panel)
        {
            Image image = panel.GetComponent<Image>();
            if (image)
            {
                image.color = new Color(0.02f, 0.026f, 0.034f, 0.86f);
                Outline outline = panel.GetComponent<Outline>();
                if (outline) { outline.effectColor = new Color(0.44f, 0.38f, 0.26f, 0.7f); outline.effectDistance = new Vector2(0, -1); }
            }
            Stone(panel, true);
        }
        /// <summary>
        /// The button gets an empty text child that callers fill in later.
        /// </summary>
        Button HudRowButton(Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, Action click)
        {
            RectTransform row = UIRect(parent, "Battle row", anchor, pivot, position, size);
            Image image = row.gameObject.AddComponent<Image>(); image.color = HudFace;
            Button b = row.gameObject.AddComponent<Button>(); HudButtonPalette(b, image.color);
            UIText(row, "", 12);
            b.onClick.AddListener(() => click());
            return b;
        }
        Button HudNavButton(Transform parent, string title, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, Action click)
        {
            RectTransform row = UIRect(parent, title, anchor, pivot, position, size);
            Image image = row.gameObject.AddComponent<Image>(); image.color = HudFace;
            Button b = row.gameObject.AddComponent<Button>(); HudButtonPalette(b, image.color);
            Text label = UIText(row, title, 12); label.alignment = TextAnchor.MiddleLeft;
            label.rectTransform.offsetMin = new Vector2(10, 0); label.rectTransform.offsetMax = new Vector2(-6, 0);
            b.onClick.AddListener(() => click());
            return b;
        }
        /// <summary>
        /// Uses the first carried stack with this code that has a positive quantity and is neither
        /// locked nor a favorite. The checks run in order: alive and connected, stack found,
        /// cooldown clear. Any code other than healing_potion is reported as mana in the notice.
        /// </summary>
        void UseQuickPotion(string code)
        {
            ArMmo.InventoryView.Item potion = Array.Find(CarriedItems(), i => i.item_code == code && i.quantity > 0 && !i.locked && !i.favorite);
            if (!networkReady || PlayerHealth <= 0) ShowCastNotice("Enter the world alive to use supplies.", true);
            else if (potion == null) ShowCastNotice("No " + (code == "healing_potion" ? "healing" : "mana") + " potions in your backpack.", true);
            else if (AbilityCooldown(code) > 0) ShowCastNotice("That potion is recovering.", true);
            else { FlashAbility(code); AdventureAction("consume", null, potion.id, null, 1); }
        }
        /// <summary>
        /// Places a 106-pixel orb 230 pixels left of bottom center for health or right of it for
        /// mana, 22 pixels up. The canvas is made to emit the TexCoord1 channel before the orb is
        /// added. The iron surround is added only if its sprite loads.
        /// </summary>
        void BuildResourceBar(bool mana)
        {
            RectTransform root = UIRect(mmoRoot, mana ? "Mana resource bar" : "Health resource bar", new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(mana ? 230 : -230, 22), new Vector2(106, 106));
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;
            TownResourceBar bar = root.gameObject.AddComponent<TownResourceBar>(); bar.Mana = mana; bar.Orb = true; bar.material = Resources.Load<Material>("UI/ResourceOrb"); bar.raycastTarget = false;
            Sprite framing = Resources.Load<Sprite>("UI/ResourceFrame");
            if (framing)
            {
                RectTransform frame = UIRect(root, "Sculpted iron surround", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(120, 120));
                Image art = frame.gameObject.AddComponent<Image>(); art.sprite = framing; art.preserveAspect = true; art.raycastTarget = false;
            }
            Text label = UIText(UIRect(root, "Resource value", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -10), new Vector2(78, 22)), "", 10);
            label.alignment = TextAnchor.MiddleCenter; label.color = Color.white; label.fontStyle = FontStyle.Bold; label.raycastTarget = false;
            Shadow halo = label.gameObject.AddComponent<Shadow>(); halo.effectColor = new Color(0, 0, 0, 0.9f); halo.effectDistance = new Vector2(0, -1);
            // The mana flag decides which pair of fields the new bar and label fill.
            if (mana) { manaBar = bar; manaBarText = label; } else { healthBar = bar; healthBarText = label; }
        }
        void TickResourceBars()
        {
            // Only healthBar is checked, since both orbs are expected to be built together.
            if (!healthBar) return;
            // With no own state, health is shown out of 100 and mana out of 0.
            int maximum = ownState?.max_hp ?? 100;
            int maxMana = ownState?.max_mana ?? 0;
            healthBar.SetValue(PlayerHealth, maximum);
            manaBar.SetValue(ownState?.mana ?? 0, maxMana);
            // The fill animates on real time, so it keeps moving in a cutscene or menu.
            healthBar.Advance(Time.unscaledDeltaTime);
            manaBar.Advance(Time.unscaledDeltaTime);
            // Resource orbs are gameplay data, not menu chrome: prediction/regen may
            // change them without a self-state message. Do not rewrite the label every
            // frame, though; that would allocate and force unnecessary text rebuilds.
            string healthText = PlayerHealth + " / " + maximum;
            string manaText = (ownState?.mana ?? 0) + " / " + maxMana;
            if (healthBarText.text != healthText) healthBarText.text = healthText;
            if (manaBarText.text != manaText) manaBarText.text = manaText;
        }

        void ToggleInventoryDock()
        {
            if (inventoryDock) CloseContainerWindow("backpack");
            else OpenContainerWindow("backpack");
        }

        string BattlePrefsKey => "quarador.battle.v1." + ArMmo.OnlineSession.Character?.id;
        /// <summary>
        /// Reloads only when the character id changes. The filter defaults to 1 and the sort to 0,
        /// and stored values are clamped to 0..2 so an out-of-range int cannot become an undefined
        /// enum value.
        /// </summary>
        void LoadBattleListPrefs()
        {
            string owner = ArMmo.OnlineSession.Character?.id ?? "";
            if (owner == battlePrefsOwner) return;
            battlePrefsOwner = owner;
            // Default to only hostile threats.
            battleFilter = (BattleListFilter)Mathf.Clamp(LocalPreferences.GetInt(BattlePrefsKey + ".filter", 1), 0, 2);
            battleSort = (BattleListSort)Mathf.Clamp(LocalPreferences.GetInt(BattlePrefsKey + ".sort", 0), 0, 2);
            RefreshBattleFilterButtons(); RefreshBattleSortButtons();
        }
        void SetBattleFilter(BattleListFilter value)
        {
            battleFilter = value;
            // Stored only when a character is known, so choices made before login last only for
            // the session.
            if (!string.IsNullOrEmpty(battlePrefsOwner)) LocalPreferences.SetInt(BattlePrefsKey + ".filter", (int)value);
            RefreshBattleFilterButtons();
        }
        void SetBattleSort(BattleListSort value)
        {
            battleSort = value;
            if (!string.IsNullOrEmpty(battlePrefsOwner)) LocalPreferences.SetInt(BattlePrefsKey + ".sort", (int)value);
            RefreshBattleSortButtons();
        }
        Button BattleChip(Transform parent, string label, Vector2 position, Action action)
        {
            return HudNavButton(parent, label, new Vector2(0, 1), new Vector2(0, 1), position, new Vector2(34, 16), action);
        }
        void RefreshBattleFilterButtons()
        {
            Button[] buttons = { battleFilterAll, battleFilterHostile, battleFilterTargeted };
            // The array order maps filter values 0, 1 and 2 to All, Hostile and Targeted; buttons
            // not yet built are skipped.
            for (int i = 0; i < buttons.Length; i++) if (buttons[i]) buttons[i].GetComponent<Image>().color = i == (int)battleFilter ? BattleRowSelected : HudFace;
        }
        void RefreshBattleSortButtons()
        {
            Button[] buttons = { battleSortDistance, battleSortHealth, battleSortName };
            // The array order maps sort values 0, 1 and 2 to distance, health and name.
            for (int i = 0; i < buttons.Length; i++) if (buttons[i]) buttons[i].GetComponent<Image>().color = i == (int)battleSort ? BattleRowSelected : HudFace;
        }
    }
}

/*
 * Builds and refreshes the nearby-creature battle dock, and runs page navigation, window closing,
 * titles, the Settings and More pages and the window layout reset for the partial TownPrototype.
 * BuildBattleDock creates the header, the filter and sort chips and six fixed rows once. Each
 * TickBattleDock call refills those rows from allMonsters using the current filter and sort, and
 * writes battleIds so each row's click handler can tell which creature it shows. Page history is a
 * stack: RememberInterfacePage pushes onto it, and BackInterface pops it with interfaceGoingBack
 * set so the reopened page is not pushed again. Window geometry is saved under LocalPreferences
 * keys, which ResetInterfaceLayouts deletes before resizing any open windows to their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArMmo;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.XR.ARFoundation;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Creates the dock, its chips and its rows once, then hands position, size and visibility
        /// to a TownDesktopWindow. LoadBattleListPrefs runs before the two chip refresh calls
        /// further down.
        /// </summary>
        private void BuildBattleDock()
        {
            LoadBattleListPrefs();
            // The 268×326 size here must stay equal to DefaultSize below and to the size
            // ResetInterfaceLayouts restores.
            battleDock = UIRect(mmoRoot, "Nearby battle dock", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(268f, 326f)); SlimHudChrome(battleDock);
            Text title = UIText(UIRect(battleDock, "Battle heading", Vector2.up, Vector2.up, new Vector2(12f, -4f), new Vector2(180f, 26f)), "BATTLE", 12);
            title.color = Paper;
            title.fontStyle = FontStyle.Bold;
            UIButton(battleDock, "×", Vector2.one, Vector2.one, new Vector2(-8f, -5f), new Vector2(24f, 24f), () => SetBattleVisible(false));
            // The chips sit in two rows of three, 56 pixels apart horizontally (10, 66, 122). The
            // loop below shrinks each to 52×18, which leaves a 4-pixel gap beside each chip and a
            // 2-pixel gap between the rows at -35 and -55.
            battleFilterAll = BattleChip(battleDock, "All", new Vector2(10, -35), () => SetBattleFilter(BattleListFilter.All));
            battleFilterHostile = BattleChip(battleDock, "Hostile", new Vector2(66, -35), () => SetBattleFilter(BattleListFilter.Hostile));
            battleFilterTargeted = BattleChip(battleDock, "Target", new Vector2(122, -35), () => SetBattleFilter(BattleListFilter.Targeted));
            battleSortDistance = BattleChip(battleDock, "Near", new Vector2(10, -55), () => SetBattleSort(BattleListSort.Distance));
            battleSortHealth = BattleChip(battleDock, "Health", new Vector2(66, -55), () => SetBattleSort(BattleListSort.Health));
            battleSortName = BattleChip(battleDock, "Name", new Vector2(122, -55), () => SetBattleSort(BattleListSort.Name));
            foreach (Button chip in new[] { battleFilterAll, battleFilterHostile, battleFilterTargeted, battleSortDistance, battleSortHealth, battleSortName })
            {
                chip.GetComponent<RectTransform>().sizeDelta = new Vector2(52, 18);
                chip.GetComponentInChildren<Text>().fontSize = 10;
            }
            RefreshBattleFilterButtons();
            RefreshBattleSortButtons();
            // Six rows must match the length of battleIds, battleChoices, battleRows and
            // battleRowFaces, and the 6 limits in TickBattleDock.
            for (int i = 0; i < 6; i++)
            {
                // In C# a for-loop variable is shared across iterations, so the closure needs its
                // own copy. Without it, every row would read index 6 at click time and go out of
                // range.
                int slot = i;
                Button button = HudRowButton(battleDock, Vector2.up, Vector2.up, new Vector2(8f, -80f - i * 24f), new Vector2(252f, 23f), () =>
                {
                    // The handler reads battleIds[slot] when clicked, so it follows whatever
                    // creature TickBattleDock last put in that row. A living creature becomes the
                    // combat target; if only a dead one matches, its corpse loot opens instead.
                    TownGoblinState monster = Array.Find(allMonsters, m => m.id == battleIds[slot] && !m.dead);
                    if (monster != null) SelectCombatTarget(monster);
                    else
                    {
                        TownGoblinState body = Array.Find(allMonsters, m => m.id == battleIds[slot]);
                        if (body != null && body.dead) OpenCorpseLoot(body.id);
                    }
                    // Sets suppressWorldUntil two frames ahead, the same value the window callback
                    // below sets.
                    suppressWorldUntil = Time.frameCount + 2;
                });
                // Row i spans from -80 - 24i down to -103 - 24i, so it is 23 pixels tall with a
                // 1-pixel gap. For example, row 2 spans -128 to -151.
                RectTransform buttonRect = button.transform as RectTransform;
                // Span the dock's width while keeping the 8-pixel edge insets.
                buttonRect.anchorMax = Vector2.one; buttonRect.offsetMin = new Vector2(8f, -103f - i * 24f); buttonRect.offsetMax = new Vector2(-8f, -80f - i * 24f);
                // The four arrays are parallel and indexed by row, so TickBattleDock can restyle a
                // row without searching the hierarchy.
                battleChoices[i] = button;
                battleRowFaces[i] = button.GetComponent<Image>();
                battleRows[i] = button.GetComponentInChildren<Text>();
                battleRows[i].fontSize = 11;
                battleRows[i].alignment = TextAnchor.MiddleLeft;
                // Keep the body text inside the intentionally compressed 24-pixel
                // data rows.
                battleRows[i].rectTransform.offsetMin = new Vector2(8, 0);
                battleRows[i].rectTransform.offsetMax = new Vector2(-6, 0);
            }
            TownDesktopWindow window = battleDock.gameObject.AddComponent<TownDesktopWindow>();
            // Only the header strip drags the window; clicking a row still
            // selects its target.
            window.TitleDragHeight = 30f;
            window.Minimum = new Vector2(248f, 306f);
            window.DefaultSize = new Vector2(268f, 326f);
            // The default x puts the dock's 268-pixel width plus a 10-pixel margin against the
            // right edge: a 1920-wide root gives 1642. The default y is height minus 548. The x
            // never goes below 10 and the y never below 120.
            window.DefaultPosition = new Vector2(Mathf.Max(10f, mmoRoot.rect.width - 278f), Mathf.Max(120f, mmoRoot.rect.height - 548f));
            // ResetInterfaceLayouts deletes this same key, so the two strings must change
            // together.
            window.Initialize("quarador.window.battle.v2", () => suppressWorldUntil = Time.frameCount + 2);
            // The preference defaults to 1, so the dock is shown until it has been hidden once.
            battleVisible = LocalPreferences.GetInt("quarador.battle.visible", 1) == 1;
            battleDock.gameObject.SetActive(battleVisible);
        }

        /// <summary>
        /// Adds one "Weak:" line per affinity, with the factor shown as a percentage above 1. For
        /// example, a factor of 1.25 gives "+25%". When weaknesses is null the result is empty.
        /// </summary>
        private static string CreatureWeaknessText(TownGoblinState creature)
        {
            string text = "";
            foreach (TownDamageAffinity weakness in creature.weaknesses ?? System.Array.Empty<TownDamageAffinity>())
                text += "\nWeak: " + weakness.type + " +" + Mathf.RoundToInt((weakness.factor - 1f) * 100f) + "%";
            return text;
        }
        /// <summary>
        /// Distance is measured on the ground plane from x and z only, so height differences do not
        /// affect range.
        /// </summary>
        private static float BattleDistance(TownGoblinState creature, Vector3 playerPos) { return Vector2.Distance(new Vector2(playerPos.x, playerPos.z), new Vector2(creature.x, creature.z)); }
        /// <summary>
        /// Runs every refresh. It reloads the list preferences each time, then rebuilds the six
        /// rows and the tactics text from scratch. A missing player is treated as standing at the
        /// origin.
        /// </summary>
        private void TickBattleDock()
        {
            if (!battleDock) return;
            LoadBattleListPrefs();
            Vector3 playerPos = player != null ? player.position : Vector3.zero;
            var nearby = new List<TownGoblinState>();
            foreach (TownGoblinState creature in allMonsters)
            {
                // Only creatures within 18 units are listed, whatever the filter.
                if (BattleDistance(creature, playerPos) > 18f) continue;
                // Hostile hides anything dead or at zero health. All keeps corpses, so they remain
                // clickable for loot.
                if (battleFilter == BattleListFilter.Hostile && (creature.dead || creature.hp <= 0)) continue;
                // Targeted lists at most the chosen creature. With no target chosen, the list is
                // empty.
                if (battleFilter == BattleListFilter.Targeted && (string.IsNullOrEmpty(chosenMonsterId) || creature.id != chosenMonsterId)) continue;
                nearby.Add(creature);
            }
            // List.Sort is not stable, so ties fall back to an ordinal id comparison. This keeps
            // rows from swapping places between ticks.
            nearby.Sort((a, b) =>
            {
                int order;
                switch (battleSort)
                {
                    // Health sorts in ascending order, so the weakest creature comes first.
                    case BattleListSort.Health:   order = a.hp.CompareTo(b.hp); break;
                    case BattleListSort.Name:     order = string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase); break;
                    default:                      order = BattleDistance(a, playerPos).CompareTo(BattleDistance(b, playerPos)); break;
                }
                return order != 0 ? order : string.Compare(a.id, b.id, StringComparison.Ordinal);
            });
            int visibleRows = 0;
            // Fills at most six rows. When the loop ends, visibleRows equals the smaller of the
            // match count and 6.
            for (int i = 0; i < nearby.Count && visibleRows < 6; visibleRows++, i++)
            {
                TownGoblinState creature = nearby[i]; battleIds[visibleRows] = creature.id; battleChoices[visibleRows].gameObject.SetActive(true);
                // A creature counts as fallen if it is flagged dead or its health is at zero or
                // below, even without the flag.
                bool selected = chosenMonsterId == creature.id, fallen = creature.dead || creature.hp <= 0;
                int distance = Mathf.RoundToInt(BattleDistance(creature, playerPos));
                string rangeText = distance + "m";
                // For example, a selected creature at 12 of 30 health, 4.6 units away, reads "› "
                // plus its level label, then "  12/30  5m". A corpse shows "☠ " and "fallen"
                // instead of health.
                battleRows[visibleRows].text = (selected ? "› " : "  ") + (fallen ? "☠ " : "") + CreatureLevelLabel(creature) + "  " + (fallen ? "fallen" : creature.hp + "/" + creature.max_hp) + "  " + rangeText;
                battleRows[visibleRows].color = selected ? BattleTeal : fallen ? Muted : Paper;
                battleRowFaces[visibleRows].color = selected ? BattleRowSelected : HudFace;
                battleChoices[visibleRows].interactable = true;
            }
            // Tactics text appears only for a living chosen creature that has a non-empty behavior
            // string.
            TownGoblinState selectedMonster = Array.Find(allMonsters, m => m.id == chosenMonsterId && !m.dead);
            bool hasDescription = selectedMonster != null && !string.IsNullOrEmpty(selectedMonster.behavior);
            // The details text is created on the first tick, not in BuildBattleDock. Rich text is
            // off, so creature strings are shown literally.
            if (!creatureDetails)
            {
                creatureDetails = UIText(UIRect(battleDock, "Creature tactics", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(244f, 66f)), "", 10);
                creatureDetails.color = Muted; creatureDetails.raycastTarget = false; creatureDetails.supportRichText = false;
            }
            creatureDetails.gameObject.SetActive(hasDescription);
            if (hasDescription)
            {
                // Moves the details' parent rect just below the last filled row: with 3 rows, y =
                // -84 - 72 = -156. Max(1, …) keeps it below the "No creatures in range" row when
                // nothing is listed.
                creatureDetails.rectTransform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(8f, -84f - Mathf.Max(1, visibleRows) * 24f);
                // The "0.#" format shows 2.5 as "2.5" and 3 as "3".
                creatureDetails.text = selectedMonster.behavior + " · " + selectedMonster.attack_name + "\nReach " + selectedMonster.attack_range.ToString("0.#") + " tiles" + CreatureWeaknessText(selectedMonster);
            }
            // Clears the rows that were not filled and makes them non-interactable. Row 0 stays
            // visible as a placeholder when nothing matched, so the dock never looks blank.
            for (int empty = visibleRows; empty < 6; empty++) { battleIds[empty] = null; battleChoices[empty].gameObject.SetActive(empty == 0); battleRows[empty].text = empty == 0 ? "No creatures in range" : " "; battleRows[empty].color = Muted; battleRowFaces[empty].color = HudFace; battleChoices[empty].interactable = false; }
        }
        /// <summary>
        /// Rebuilds open pages whose source data has changed by calling OpenMmo again. It never
        /// does this while the player is typing in the UI, so the input is not lost.
        /// </summary>
        private void TickInterfaceExperience()
        {
            TickOutfitPending();
            // The Spellbook and Hotkey pages are reopened when the profile's abilities differ from
            // interfaceKnownAbilities, or its runes are a different object from
            // interfaceKnownRunes.
            if (menuVisible && (townPage == "Spellbook" || townPage.StartsWith("Hotkey ")) && TypingInUi == false && (interfaceKnownAbilities != townProfile?.abilities || !ReferenceEquals(interfaceKnownRunes, townProfile?.runes))) OpenMmo(townPage);
            // An NPC page is refreshed whenever npcConversationState is a different object from
            // AlphaSnapshot.
            if (menuVisible && townPage != null && townPage.StartsWith("NPC: ") && TypingInUi == false && npcConversationState != null && !ReferenceEquals(npcConversationState, AlphaSnapshot)) OpenMmo(townPage);
            // The map only marks its vertices dirty when the player's cell changes, which avoids
            // rebuilding the mesh every frame.
            if (explorationGraphic && menuVisible && townPage == "Map" && mapUiPlayerCell != Cell) { mapUiPlayerCell = Cell; explorationGraphic.SetVerticesDirty(); }
            TickUtilityToolbar();
        }
        /// <summary>
        /// Saves the current page's scroll position before a switch. A closed menu clears the whole
        /// history. The current page is pushed only when this is not a back navigation and the page
        /// actually changes.
        /// </summary>
        private void RememberInterfacePage(string page)
        {
            if (menuVisible && interfaceScroller) interfaceScroll[townPage] = interfaceScroller.verticalNormalizedPosition;
            if (!menuVisible) { interfaceHistory.Clear(); return; }
            if (!interfaceGoingBack && townPage != page && townPage != null) interfaceHistory.Push(townPage);
        }
        /// <summary>
        /// The flag stops RememberInterfacePage from pushing the page being left. The finally block
        /// resets the flag even if OpenMmo throws.
        /// </summary>
        private void BackInterface()
        {
            if (interfaceHistory.Count == 0) return;
            string page = interfaceHistory.Pop(); interfaceGoingBack = true; try { OpenMmo(page); } finally { interfaceGoingBack = false; }
        }
        private void ToggleInterface(string page)
        {
            if (menuVisible && townPage == page) CloseMmo(); else OpenMmo(page);
        }
        /// <summary>
        /// Scans the children of safe from last to first (the topmost drawn in uGUI) and closes the
        /// first active window it recognizes. It returns false when none is found, so the caller
        /// can handle the key another way. Unrecognized active children are skipped.
        /// </summary>
        private bool CloseTopInterface()
        {
            if (!safe) return false;
            for (int i = safe.childCount - 1; i >= 0; i--)
            {
                Transform child = safe.GetChild(i);
                if (!child.gameObject.activeInHierarchy) continue;
                if (child == outfitWindow) { CloseOutfits(); return true; }
                if (child == inspectWindow) { ClosePlayerInspection(); return true; }
                if (child == merchantWindow) { CloseMerchant(); return true; }
                // The modal is closed here only while the menu is flagged visible.
                if (child == mmoModal && menuVisible) { CloseMmo(); return true; }
                foreach (var entry in containerWindows) if (child == entry.Value) { CloseContainerWindow(entry.Key); return true; }
            }
            return false;
        }
        /// <summary>
        /// Known pages map to display names, and anything else passes through unchanged. "Hotkey 3"
        /// becomes "Assign Ability · Slot 3", since Substring(7) skips "Hotkey ".
        /// </summary>
        private string InterfaceTitle(string page)
        {
            switch (page) { case "More": return "Game Menu"; case "Inventory": return "Backpack"; case "Battle": return "Battle"; case "Equipment": return "Character & Equipment"; case "Hotbar settings": return "Action Bar"; case "Key bindings": return "Keyboard Shortcuts"; case "Quests": return "Available Quests"; case "Safety": return "Safety & Reports"; }
            return page.StartsWith("Hotkey ") ? "Assign Ability · Slot " + page.Substring(7) : page;
        }
        /// <summary>
        /// Pages with no entry get the generic move-and-resize hint, except NPC pages, which get
        /// the conversation prompt.
        /// </summary>
        private string InterfaceSubtitle(string page)
        {
            switch (page) { case "More": return "Your adventure, character and world services"; case "Settings": return "Preferences saved on this computer"; case "Spellbook": return "Drag an icon onto your action bar to assign it"; case "Skills": return "Practice, progression and character attributes"; case "Equipment": return "Drag equipment into the matching slot"; case "Loot": return "Click an item to collect it"; case "Journal": return "Objectives, progress and rewards"; case "Social": return "Friends, parties and player interactions"; case "Trade": return "Both players must confirm before items transfer"; case "Bank": return "Gold storage · visit the town vault to transact"; case "Mail": return "Messages and attachments from other players"; case "Map": return "Exploration, places and saved markers"; case "Key bindings": return "Click a shortcut, then press its replacement"; }
            return page.StartsWith("NPC: ") ? "Choose a topic to continue the conversation" : "Drag the header to move · resize from an edge";
        }
        /// <summary>
        /// Returns true when it has filled the page (More, the two visit pages or Settings) and
        /// false for every other page.
        /// </summary>
        private bool PopulateInterfaceExperience(string page)
        {
            if (page == "More")
            {
                // Each MenuPair tuple is (title, subtitle, page key). The page key is what OpenMmo
                // receives when the card is clicked.
                InterfaceSection("CHARACTER"); MenuPair(("Backpack", "Items & containers", "Inventory"), ("Character", "Equipment & stats", "Equipment")); MenuPair(("Spellbook", "Spells, runes & assignments", "Spellbook"), ("Skills", "Practice & advancement", "Skills")); MenuPair(("Journal", "Quests & rewards", "Journal"), ("World Map", "Exploration & markers", "Map")); Setting("Appearance · preview and choose an outfit", () => { CloseMmo(); OpenOutfits(); });
                InterfaceSection("WORLD & PEOPLE"); MenuPair(("Social", "Friends & parties", "Social"), ("Player Trade", "Two-sided secure trading", "Trade")); MenuPair(("Town Vault", "Storage, banking & mail", "Visit vault"), ("Merchant", "Buy supplies, sell valuables", "Visit merchant")); MenuPair(("Rewards", "Unclaimed items", "Unclaimed"), ("Equipment Guide", "Upgrades for your class", "Equipment guide"));
                InterfaceSection("CLIENT"); MenuPair(("Settings", "Sound, camera & controls", "Settings"), ("Action Bar", "Slots & shortcuts", "Hotbar settings")); MenuPair(("Help", "Controls & game rules", "Help"), ("Account", "Character selection", "Account")); Link("Credits", "Credits");
                return true;
            }
            if (page == "Visit vault" || page == "Visit merchant")
            {
                // The page key picks the service role: "depot" for the vault and "merchant"
                // otherwise.
                string role = page == "Visit vault" ? "depot" : "merchant"; TownNpc npc = FindLocalService(role);
                // The vault opens through OpenDepotService. The merchant is reached by walking to
                // its tile; the approach is valid while that NPC is still in currentRegion, and
                // the NPC page opens on arrival.
                if (npc == null) Card("NO SERVICE NEARBY", "Find a settlement with this service. Check the world map for places you have explored."); else { Card(npc.name, role == "depot" ? "Your personal storage, banking and mail are available at the town vault." : "Browse equipment and supplies, or sell the valuables from your hunt."); Setting("Walk to " + npc.name, () => { CloseMmo(); if (role == "depot") OpenDepotService(npc); else ApproachInteraction(new Vector2Int(npc.x, npc.z), () => currentRegion != null && Array.Exists(currentRegion.npcs, n => n.id == npc.id), () => OpenMmo("NPC: " + npc.id)); }); }
                return true;
            }
            if (page != "Settings") return false;
            // The hover-tile toggle also disables an existing highlight immediately when switched
            // off, rather than waiting for the next hover.
            InterfaceSection("DISPLAY"); Setting("Toggle fullscreen · F11", LocalWindowControls.ToggleFullscreen); PreferenceToggle("Show FPS", showPerformanceFps, SetPerformanceFps); PreferenceToggle("Show latency", showPerformanceLatency, SetPerformanceLatency); InterfaceSection("CONTROLS"); MenuPair(("Keyboard", "Rebind shortcuts", "Key bindings"), ("Action Bar", "Configure ability slots", "Hotbar settings")); PreferenceToggle("Highlight tile under mouse", AutoHighlightTile, v => { LocalPreferences.SetInt(HoverTilePreference, v ? 1 : 0); if (!v && hoverTile) hoverTile.enabled = false; });
            // Decides whether walking manually releases the chase lock on a target.
            PreferenceToggle("Manual walking turns Chase off", ManualWalkDisablesChase, v => { LocalPreferences.SetInt("quarador.combat.manualWalkStopsChase", v ? 1 : 0); LocalPreferences.Save(); });
            (Slider cameraZoomControl, Text cameraZoomText) = PreferenceSlider("Camera distance", CameraZoomMultiplier, MinCameraZoomMultiplier, MaxCameraZoomMultiplier, SetCameraZoomMultiplier, v => v.ToString("0.0") + "×"); cameraZoomSlider = cameraZoomControl; cameraZoomValue = cameraZoomText;
            // Volume is applied to AudioListener at once and stored as a float from 0 to 1. The
            // label shows it as a whole percentage.
            PreferenceSlider("Sound volume", AudioListener.volume, 0f, 1f, v => { AudioListener.volume = v; LocalPreferences.SetFloat("quarador.town.sound", v); }, v => Mathf.RoundToInt(v * 100f) + "%");
            PreferenceToggle("Reduced spell effects", LocalPreferences.GetInt("quarador.spellEffects.reduced", 0) == 1, v => LocalPreferences.SetInt("quarador.spellEffects.reduced", v ? 1 : 0));
            PreferenceToggle("Floating damage numbers", LocalPreferences.GetInt("quarador.damageNumbers", 1) == 1, v => LocalPreferences.SetInt("quarador.damageNumbers", v ? 1 : 0));
            // Low power sets a 30 FPS target and shadow distance 0. Turning it off restores 60 FPS
            // and a shadow distance of 35.
            PreferenceToggle("Reduced performance mode · 30 FPS", LocalPreferences.GetInt("quarador.lowPower", 0) == 1, v => { LocalPreferences.SetInt("quarador.lowPower", v ? 1 : 0); Application.targetFrameRate = v ? 30 : 60; QualitySettings.shadowDistance = v ? 0 : 35; });
            Card("WINDOWS", "Move windows by their headers and resize from their edges. Positions are remembered. Escape opens the Game Menu; press it again to close. F11 toggles fullscreen. Ctrl + numpad + / − adjusts camera distance by 0.1×. Hold for 0.5 seconds to repeat faster. These windows do not pause online combat.");
            Card("HUD LAYOUT", "Drag the grip above the Bag / Skills bar to move it; drag its corner to scale between 50% and 100%. Padlocks freeze window position and size. Chat has a gear for background opacity. Enter opens chat; Enter with an empty message minimizes it.");
            Setting("Reset open window positions", ResetInterfaceLayouts);
            return true;
        }
        private void InterfaceSection(string name)
        {
            // Section headers are transparent 26-pixel rows with a bold label inset 4 pixels on
            // each side.
            RectTransform row = SpellRow("Section " + name, 26); row.GetComponent<Image>().color = Color.clear; Text label = UIText(row, name, 11); label.fontStyle = FontStyle.Bold; label.color = Trim; label.rectTransform.offsetMin = new Vector2(4f, 0f); label.rectTransform.offsetMax = new Vector2(-4f, 0f);
        }
        /// <summary>
        /// Splits a transparent 62-pixel row into two anchored halves, with 5-pixel insets on the
        /// inner edges that leave a 10-pixel gap between them.
        /// </summary>
        private void MenuPair((string title, string subtitle, string page) first, (string title, string subtitle, string page) second)
        {
            RectTransform row = SpellRow("Navigation", 62); row.GetComponent<Image>().color = Color.clear;
            (string, string, string)[] pair = { first, second };
            for (int i = 0; i < 2; i++)
            {
                (string title, string subtitle, string page) item = pair[i]; RectTransform button = ArMmo.InventoryWidgets.Rect(row, "Open " + item.page, new Vector2(i * 0.5f, 0f), new Vector2((i + 1) * 0.5f, 1f), new Vector2(i == 0 ? 0f : 5f, 0f), new Vector2(i == 0 ? -5f : 0f, 0f));
                Image face = button.gameObject.AddComponent<Image>(); face.color = new Color(.065f, .076f, .093f); Outline depth = button.gameObject.AddComponent<Outline>(); depth.effectColor = new Color(.22f, .24f, .27f, .6f); depth.effectDistance = new Vector2(1, -1); Button clicker = button.gameObject.AddComponent<Button>(); clicker.targetGraphic = face; HudButtonPalette(clicker, face.color); clicker.onClick.AddListener(() => OpenMmo(item.page));
                Text title = MerchantText(button, "Title", item.title, 15, Vector2.zero, Vector2.one, new Vector2(12f, 28f), new Vector2(-8f, -6f)); title.fontStyle = FontStyle.Bold; MerchantText(button, "Description", item.subtitle, 11, Vector2.zero, Vector2.one, new Vector2(12f, 4f), new Vector2(-8f, -32f)).color = Muted;
            }
        }
        /// <summary>
        /// Deletes the saved geometry keys first, then resizes windows that already exist to their
        /// defaults. Windows not yet built fall back to their defaults when created.
        /// </summary>
        private void ResetInterfaceLayouts()
        {
            LocalPreferences.DeleteKey("quarador.window.merchant.v1");
            LocalPreferences.DeleteKey("quarador.window.bag.v2");
            LocalPreferences.DeleteKey("quarador.window.player-inspection");
            foreach (string container in containerWindows.Keys) LocalPreferences.DeleteKey("quarador.window.container." + container);
            LocalPreferences.DeleteKey("quarador.window.battle.v2");
            foreach (string panelPage in new[] { "Loot", "Skills", "Journal", "Social", "Friends", "Party" }) LocalPreferences.DeleteKey("quarador.window.panel.compact.v2." + panelPage);
            // The battle dock gets the same default position formula and size as in
            // BuildBattleDock.
            if (battleDock) battleDock.GetComponent<TownDesktopWindow>()?.SetGeometry(new Vector2(Mathf.Max(10f, mmoRoot.rect.width - 278f), Mathf.Max(120f, mmoRoot.rect.height - 548f)), new Vector2(268f, 326f));
            foreach (string pagePref in new[] { "More", "Settings", "Spellbook", "Skills", "Equipment", "Journal", "Social", "Map", "Trade", "Mail", "Bank", "Key bindings", "Hotbar settings", "Friends", "Party", "Account", "Unclaimed", "Help", "Credits" }) LocalPreferences.DeleteKey("quarador.window.panel." + pagePref);
            // The toolbar is centered horizontally 140 pixels up, with its x never below 0.
            if (utilityToolbarWindow) utilityToolbarWindow.SetGeometry(new Vector2(Mathf.Max(0f, (mmoRoot.rect.width - 428f) / 2f), 140f), new Vector2(428f, 48f));
            // Container windows cascade 24 pixels left and 20 up per window. The x uses i before
            // the post-increment in the y, so both use the same index: the first opens at (width -
            // 336, 120), the second at (width - 360, 140).
            int i = 0; foreach (var entry in containerWindows) if (entry.Value) entry.Value.GetComponent<TownDesktopWindow>()?.SetGeometry(new Vector2(Mathf.Max(0f, safe.rect.width - 336f - i * 24f), 120f + i++ * 20f), new Vector2(320f, 400f));
            if (merchantWindow) merchantWindow.GetComponent<TownDesktopWindow>()?.SetGeometry(new Vector2(292f, 100f), new Vector2(690f, 600f)); if (inspectWindow) inspectWindow.GetComponent<TownDesktopWindow>()?.SetGeometry(new Vector2(32f, 150f), new Vector2(360f, 352f)); if (mmoModal) mmoModal.GetComponentInChildren<TownDesktopWindow>()?.SetGeometry(new Vector2(Mathf.Max(0f, safe.rect.width - 480f), 100f), new Vector2(460f, 560f));
            // Saves the deletions before showing the notice.
            LocalPreferences.Save(); ShowCastNotice("Open window positions reset. Your items and shortcuts are unchanged.", false);
        }
    }
}

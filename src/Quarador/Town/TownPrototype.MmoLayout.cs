/*
 * Builds and updates the town's MMO-style screen overlay, and handles opening and closing its menu
 * pages. BuildMmoUI hides older panels and creates a player plate, a minimap, a target button,
 * tabs or a toolbar, and a notice banner under one new root. The DesktopCombat flag picks between
 * a compact desktop layout and a larger touch layout. TickMmo does nothing until that root exists;
 * after that it runs the other per-frame updates and rewrites the identity, health, mana, target
 * and notice text from session and network state. ReadDesktopShortcuts and CloseMmo share
 * suppressWorldUntil, which both set two frames ahead after acting on input.
 */
using ArMmo;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        void BuildMmoUI()
        {
            // Older panels are looked up by name and hidden rather than destroyed; a name that
            // Find does not match is skipped.
            foreach (var name in new[] { "Location backdrop", "Location", "Prototype", "Guide", "Return", "Pad hint" })
            {
                var old = safe.Find(name);
                if (old) old.gameObject.SetActive(false);
            }
            fightStatus.gameObject.SetActive(false);
            // Setting anchorMax to one and offsetMax to zero after creation stretches the root
            // toward the parent's top-right corner.
            mmoRoot = UIRect(safe, "MMO interface", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            mmoRoot.anchorMax = Vector2.one;
            mmoRoot.offsetMax = Vector2.zero;
            var plate = UIRect(mmoRoot, "Player status", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -16), new Vector2(280, 82));
            var plateImage = plate.gameObject.AddComponent<Image>();
            plateImage.color = new Color(.025f, .040f, .045f, .78f); plateImage.raycastTarget = false;
            mmoIdentity = UIText(UIRect(plate, "Identity", new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, -2), new Vector2(276, 25)), "ADVENTURER", 15);
            mmoIdentity.resizeTextForBestFit = true; mmoIdentity.resizeTextMinSize = 11; mmoIdentity.resizeTextMaxSize = 15;
            var hpTrack = UIRect(plate, "Health track", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -30), new Vector2(260, 19));
            Plate(hpTrack, new Color(.055f, .10f, .075f, 1)); hpTrack.GetComponent<Image>().raycastTarget = false;
            // The fill starts stretched across its track; TickMmo then narrows anchorMax.x to the
            // health fraction, so 42 of 84 HP gives 0.5 and half the track is filled.
            hpFill = UIRect(hpTrack, "Health fill", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            hpFill.anchorMax = Vector2.one; hpFill.offsetMax = Vector2.zero;
            var healthMaterial = hpFill.gameObject.AddComponent<Image>();
            healthMaterial.color = new Color(.20f, .52f, .29f, 1); healthMaterial.raycastTarget = false;
            // This placeholder is replaced on every tick by TickMmo.
            mmoHp = UIText(hpTrack, "HP   100 / 100", 12);
            mmoHp.alignment = TextAnchor.MiddleCenter;
            var manaTrack = UIRect(plate, "Mana track", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -56), new Vector2(260, 17));
            Plate(manaTrack, new Color(.055f, .12f, .20f, 1)); manaTrack.GetComponent<Image>().raycastTarget = false;
            // This text stays as written unless network mode has an ownState, which is the only
            // case in which TickMmo overwrites it.
            mmoMana = UIText(manaTrack, "MP   —   Unavailable in town", 11); mmoMana.color = new Color(.64f, .77f, .91f, 1); mmoMana.alignment = TextAnchor.MiddleCenter;
            // The desktop layout uses a 204 square box, while the touch layout uses a 198 by 144
            // box.
            var mapSize = DesktopCombat ? 204f : 198f;
            var mapBoxHeight = DesktopCombat ? 204f : 144f;
            var map = UIRect(mmoRoot, "Minimap", new Vector2(1, 1), new Vector2(1, 1), new Vector2(DesktopCombat ? -10 : -18, DesktopCombat ? -10 : -16), new Vector2(mapSize, mapBoxHeight));
            Plate(map, Ink);
            // The 65 by 65 texture uses point filtering, so each texel is drawn as a sharp square
            // rather than blended with its neighbours.
            townMap = new Texture2D(65, 65, TextureFormat.RGB24, false) { filterMode = FilterMode.Point };
            var map3D = UIRect(map, "Town tiles", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, DesktopCombat ? -5 : -7), new Vector2(DesktopCombat ? 140f : 172, DesktopCombat ? 140f : 110));
            map3D.gameObject.AddComponent<RawImage>().texture = townMap; map3D.GetComponent<RawImage>().raycastTarget = false;
            // On desktop the tiles are moved under a mask that uses the disc sprite, which crops
            // them to a circle without drawing the disc. The frame is added only if its sprite
            // loads. The panel colour and any outline are then removed, so the round surround is
            // the only visible frame.
            if (DesktopCombat)
            {
                var mapViewport = UIRect(map, "Circular map viewport", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(140, 140));
                mapViewport.gameObject.AddComponent<Image>().sprite = ActionDisc();
                mapViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                map3D.SetParent(mapViewport, false); map3D.anchoredPosition = Vector2.zero;
                var mapBezel = Resources.Load<Sprite>("UI/ResourceFrame");
                if (mapBezel) { var bezel = UIRect(map, "Sculpted map surround", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(208, 208)).gameObject.AddComponent<Image>(); bezel.sprite = mapBezel; bezel.raycastTarget = false; }
                map.GetComponent<Image>().color = Color.clear;
                var oldMapPanel = map.GetComponent<Outline>(); if (oldMapPanel) Destroy(oldMapPanel);
            }
            // The markers are children of the tiles, so they follow the tiles when those are moved
            // under the circular mask.
            mapPlayer = UIRect(map3D, "Player marker", Vector2.zero, new Vector2(.5f, .5f), Vector2.zero, new Vector2(8, 8)); mapPlayer.gameObject.AddComponent<Image>().color = new Color(.3f, 1, .85f); mapPlayer.GetComponent<Image>().raycastTarget = false;
            mapEnemy = UIRect(map3D, "Creature marker", Vector2.zero, new Vector2(.5f, .5f), Vector2.zero, new Vector2(7, 7)); mapEnemy.gameObject.AddComponent<Image>().color = new Color(1, .33f, .2f); mapEnemy.GetComponent<Image>().raycastTarget = false;
            minimapTitle = UIText(UIRect(map, "Map heading", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, DesktopCombat ? new Vector2(mapSize, 16f) : new Vector2(mapSize, 24)), DesktopCombat ? "N ↑" : "LANTERN TOWN     N ↑", DesktopCombat ? 10 : 12); minimapTitle.alignment = TextAnchor.MiddleCenter;
            BuildMinimapControls(map, map3D);
            BuildPerformanceHud(map);
            // The click opens the Battle page online or selects the goblin offline, then pushes
            // suppressWorldUntil two frames ahead. On desktop the button is hidden, but mmoTarget
            // keeps a reference and TickMmo still updates its text.
            var create = UIButton(mmoRoot, "Goblin Scout", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-18, DesktopCombat ? -168 : -168), new Vector2(198, 52), () => { if (networkMode) OpenMmo("Battle"); else SelectGoblin(); suppressWorldUntil = Time.frameCount + 2; });
            mmoTarget = create.GetComponentInChildren<Text>();
            if (DesktopCombat) create.gameObject.SetActive(false);
            BuildActionCluster();
            BuildPlayerVitals();
            BuildChaseControl();
            BuildPartyHud();
            if (DesktopCombat) BuildBattleDock();
            if (!DesktopCombat) Stone(map, false);
            // The desktop layout reduces the plate to a single identity line: both bars are
            // hidden, the plate shrinks to 248 by 30, and the identity frame fills it with 8
            // pixels of padding on each side.
            if (DesktopCombat)
            {
                stick.gameObject.SetActive(false);
                hpTrack.gameObject.SetActive(false);
                manaTrack.gameObject.SetActive(false);
                plate.anchoredPosition = new Vector2(10, -10);
                plate.sizeDelta = new Vector2(248, 30);
                plateImage.color = new Color(.020f, .028f, .034f, .72f);
                var identityFrame = (RectTransform)mmoIdentity.transform.parent;
                identityFrame.anchorMin = Vector2.zero; identityFrame.anchorMax = Vector2.one; identityFrame.offsetMin = new Vector2(8, 0); identityFrame.offsetMax = new Vector2(-8, 0);
                mmoIdentity.fontSize = 13; mmoIdentity.alignment = TextAnchor.MiddleLeft;
            }
            if (DesktopCombat) BuildUtilityToolbar();
            else
            {
                // The first five tabs are centred along the bottom edge at x = (index − 2) × 90,
                // so index 0 sits at −180 and index 4 at +180. Chat goes at the lower left
                // instead. Because tab is declared inside the loop body, each button's lambda
                // captures its own page name.
                var tabs = new[] { "Inventory", "Skills", "Journal", "Social", "More", "Chat" };
                for (var index = 0; index < tabs.Length; index++)
                {
                    var tab = tabs[index];
                    if (index < 5) UIButton(mmoRoot, tab, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2((index - 2f) * 90f, 20), new Vector2(84, 45), () => OpenMmo(tab));
                    else UIButton(mmoRoot, tab, new Vector2(0, 0), new Vector2(0, 0), new Vector2(198, 80), new Vector2(150, 45), () => OpenMmo(tab));
                }
            }
            var bannerSize = DesktopCombat ? new Vector2(320, 28) : new Vector2(300, 64);
            var bannerPosition = DesktopCombat ? new Vector2(0, -10) : new Vector2(0, -16);
            var notice = UIRect(mmoRoot, "Adventure tracker", new Vector2(.5f, 1), new Vector2(.5f, 1), bannerPosition, bannerSize);
            if (DesktopCombat) { var tracker = notice.gameObject.AddComponent<Image>(); tracker.color = new Color(.025f,.030f,.038f,.86f); tracker.raycastTarget = false; var line = notice.gameObject.AddComponent<Outline>(); line.effectColor = new Color(.44f,.38f,.26f,.55f); line.effectDistance = new Vector2(0, -1); }
            else Plate(notice, Ink);
            mmoNotice = UIText(notice, DesktopCombat ? "Exploring Quarador" : "EXPLORE LANTERN TOWN\nJournal objectives: preview", DesktopCombat ? 13 : 15);
            // Rich text is turned off, so network messages are shown exactly as received.
            mmoNotice.alignment = TextAnchor.MiddleCenter; mmoNotice.supportRichText = false;
            if (DesktopCombat)
            {
                var townFace = Resources.Load<Font>("UI/Cinzel");
                if (townFace) mmoNotice.font = townFace;
                mmoNotice.fontSize = 14;
            }
            if (DesktopCombat) { BuildChatDock(); AttachInterfaceHints(); }
            // Reopening Town restores the player's preferred viewing range
            // rather than resetting to the default field of view.
            View.orthographicSize = Mathf.Clamp(LocalPreferences.GetFloat("quarador.town.zoom", ClosestCameraSize), ClosestCameraSize, FurthestCameraSize);
            // The saved sound level falls back to full volume when no preference is stored.
            AudioListener.volume = LocalPreferences.GetFloat("quarador.town.sound", 1f);
        }

        /// <summary>
        /// Nothing happens unless the desktop layout is active, bindings are not blocked, and the
        /// suppression window has passed. The bindings are tested in a fixed order, so if several
        /// are pressed in the same frame the first one wins (bag over skills). Pressing the key for
        /// the page that is already open closes it. Opening Chat also focuses its input field.
        /// </summary>
        void ReadDesktopShortcuts()
        {
            if (!DesktopCombat || BlocksBindingActions || Time.frameCount <= suppressWorldUntil) return;
            var page = DownAction("bag") ? "Bag" : DownAction("skills") ? "Skills" : DownAction("journal") ? "Journal" : DownAction("social") ? "Social" : DownAction("chat") ? "Chat" : DownAction("map") ? "Map" : DownAction("equipment") ? "Equipment" : null;
            if (page == null) return;
            if (menuVisible && townPage == page) CloseMmo();
            else { OpenMmo(page); if (page == "Chat" && chatInput) { chatInput.Select(); chatInput.ActivateInputField(); } }
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// The catalog is loaded again on each call. When the catalog or the sprite for the code is
        /// missing, no image object is created.
        /// </summary>
        void AddIcon(Transform parent, string code, Vector2 size)
        {
            var sprite = Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find(code);
            if (!sprite) return;
            var image = UIRect(parent, "Item artwork", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, size).gameObject.AddComponent<Image>();
            image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
        }

        /// <summary>
        /// Each sub-system is ticked first, and desktop bindings are ticked before shortcuts are
        /// read; the shared labels are written afterwards.
        /// </summary>
        void TickMmo()
        {
            if (!mmoRoot) return;
            TickStarterGuide();
            TickChatDock();
            TickPvpControl();
            TickDesktopBindings();
            ReadDesktopShortcuts();
            TickActionCluster();
            TickResourceBars();
            TickBattleDock();
            TickPartyHud();
            TickRecoveryNotice();
            TickInterfaceExperience();
            ArMmo.QuaradorAccount.Character c = ArMmo.OnlineSession.Character;
            mmoIdentity.text = c != null ? string.Format("{0}  ·  Lv {1} {2}", c.name, c.level, c.@class) : "Adventurer  ·  town trial";
            // Offline, the maximum is fixed at 100. Max(1, …) prevents a division by zero, and
            // Clamp01 keeps the fill within range, so 120 of 100 fills fully and a negative value
            // empties it.
            int maximum = networkMode && ownState != null ? ownState.max_hp : 100;
            mmoHp.text = string.Format("HP   {0} / {1}", PlayerHealth, maximum);
            hpFill.anchorMax = new Vector2(Mathf.Clamp01(PlayerHealth / (float)Mathf.Max(1, maximum)), 1);
            if (networkMode && ownState != null) mmoMana.text = ownState.max_mana > 0 ? string.Format("MP   {0} / {1}", ownState.mana, ownState.max_mana) : "NO MANA REQUIRED";
            UpdateMinimapMarkers();
            if (DesktopCombat && minimapTitle) minimapTitle.text = "N ↑";
            // The label is chosen in priority order: a PvP opponent first, then a living goblin or
            // monster, then the battle list. Offline, the goblin's maximum is shown as 84.
            if (mmoTarget) mmoTarget.text = CombatPlayer != null
                ? string.Format("PvP · {0}\n{1} / {2} HP", CombatPlayer.name, CombatPlayer.hp, CombatPlayer.max_hp)
                : GoblinHealth > 0 ? string.Format("{0} · {1}\n{2} / {3} HP", selected ? "TARGET" : "BATTLE", networkMode ? monsterState?.name : "GOBLIN", GoblinHealth, networkMode ? monsterState?.max_hp : 84)
                : "BATTLE LIST\n" + (networkMode ? allMonsters.Length == 0 ? "Safe town" : "Choose a creature" : "Goblin defeated");
            // In network mode the first matching case wins: still connecting, a recent error,
            // defeated, then the impact warning, route notice or area. The touch layout also
            // reports waiting loot. The offline branch treats any positive enemyImpactAt as an
            // incoming swing, with no time comparison.
            if (networkMode) mmoNotice.text = !networkReady ? (DesktopCombat ? "Connecting — " + networkMessage : "CONNECTING TO WORLD\n" + networkMessage)
                    : Time.unscaledTime < networkErrorUntil ? networkMessage
                    : PlayerHealth <= 0 ? (DesktopCombat ? "Defeated — recover to return to town" : "YOU WERE DEFEATED\nTap Recover to return to town")
                    : DesktopCombat ? (RoutePlanning ? RoutePlanningNotice : enemyImpactAt > Time.time ? "Heavy swing incoming — step away" : WorldArea)
                    : enemyImpactAt > Time.time ? "HEAVY SWING INCOMING\nStep out of reach!" : HasAvailableCorpseLoot ? "LOOT WAITING\nClick a nearby fallen creature" : WorldArea + "\nJournal · your current assignments";
            else mmoNotice.text = DesktopCombat ? PlayerHealth <= 0 ? "Defeated — use Recover"
                    : enemyImpactAt > 0 ? "Heavy swing incoming" : "Lantern Town trial — no XP or loot"
                : PlayerHealth <= 0 ? "YOU WERE DEFEATED\nRecover using the lower-right button"
                : enemyImpactAt > 0 ? "HEAVY SWING INCOMING\nStep out of reach!" : "LANTERN TOWN\nCombat trial · no XP or loot";
        }


        /// <summary>
        /// Returns true when any inventory view in the modal, including inactive ones, shows the
        /// current character and the profile has no loadout or an older revision. For example, a
        /// view at revision 7 against a loadout at 6 returns true.
        /// </summary>
        bool ModalInventoryNeedsRefresh()
        {
            if (!mmoModal) return false;
            foreach (var view in mmoModal.GetComponentsInChildren<InventoryView>(true))
                if (view.Current != null && view.Current.character_id == OnlineSession.Character?.id
                    && (townProfile?.loadout == null || view.Current.revision > townProfile.loadout.revision)) return true;
            return false;
        }

        public void CloseMmo()
        {
            if (!menuVisible) return;
            // Equipping an item also mutates the inventory. Keep newly visible
            // item state correct if the player left that panel open and used
            // another interface before returning to the world.
            if (networkMode && networkReady && !selected && ModalInventoryNeedsRefresh())
                SendWorld(new TownCommand { type = "refresh" });
            // Suspend world activity while an interface is open, then resume
            // from that exact moment on close. Preserve an in-progress swing's
            // remaining visual time too, avoiding an unfair hit immediately
            // after returning from an inventory or map menu.
            var pausedFor = networkMode ? 0f : Time.time - menuBegan;
            // pausedFor is zero in network mode, so timers are left alone online. Offline, a menu
            // opened at 10 s and closed at 14 s moves every timer 4 s later.
            playerAttackAt += pausedFor; enemyAttackAt += pausedFor;
            // Impact times are shifted only when they are positive, so a zero value, meaning no
            // pending impact, stays zero.
            if (enemyImpactAt > 0) enemyImpactAt += pausedFor;
            if (playerImpactAt > 0) playerImpactAt += pausedFor;
            respawnAt += pausedFor; flashUntil += pausedFor; playerSwingUntil += pausedFor;
            menuVisible = false;
            if (mmoModal) Destroy(mmoModal.gameObject);
            suppressWorldUntil = Time.frameCount + 2;
            // Clearing the stick axis stops input held before the menu opened from carrying over
            // into movement.
            stick.Axis = Vector2.zero;
        }
    }
}

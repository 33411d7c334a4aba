/*
 * Builds the key-binding settings page, keeps the hero's class tint and held weapon props in step
 * with the loadout, and shows creature-kill experience awards as chat lines and floating numbers.
 * It also keeps a per-character record of explored ground and map markers. That record is an
 * ExplorationBundle read lazily from local preferences under the character id. Each query first
 * calls LoadExploration, which reloads only when the owner changes. Recording turns world cells
 * into chunk keys held in a hash set, mirrors the set into an int array for JSON, and saves and
 * redraws the map only when a new chunk was added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;
using ArMmo;
using Image = UnityEngine.UI.Image;
using Outline = UnityEngine.UI.Outline;
using Text = UnityEngine.UI.Text;
namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Redraws every row that BindingSettingRow stored. A title falls back to the raw action
        /// name when BindingTitles has no entry for it. The banner switches between instructions
        /// and the listening title on the same bindingCaptureAction test.
        /// </summary>
        void RefreshBindingRows()
        {
            foreach (var row in bindingRows)
            {
                if (row.label)
                {
                    row.label.text = BindingTitles.TryGetValue(row.action, out string title) ? title : row.action;
                }
                if (row.button)
                {
                    var label = row.button.GetComponentInChildren<Text>();
                    if (label)
                    {
                        // Only one row at a time can read "Press a key…", because each row is
                        // compared against the single captured action.
                        label.text = row.action == bindingCaptureAction ? "Press a key…" : BindingLabel(row.action);
                    }
                }
            }
            if (bindingCaptureBanner)
            {
                bindingCaptureBanner.text = bindingCaptureAction == null ? "Click a control, then press a key (Shift/Ctrl/Alt supported). Escape cancels. Conflicting shortcuts are rejected." : "Listening for “" + (BindingTitles.TryGetValue(bindingCaptureAction, out string listeningTitle) ? listeningTitle : bindingCaptureAction) + "” — Escape to cancel.";
            }
        }
        /// <summary>
        /// Any page other than "Key bindings" returns false with nothing built. Clearing
        /// bindingRows and the capture action first keeps rows from an earlier build out of later
        /// refreshes, and the page opens with no capture pending.
        /// </summary>
        public bool PopulateBindings(string page)
        {
            if (page != "Key bindings") return false;
            bindingRows.Clear();
            bindingCaptureAction = null;
            Card("KEYBOARD & MOUSE", "Hold Ctrl + movement keys to turn in place and aim directional spells. Ctrl + numpad + / − is reserved for camera distance (0.1× steps; hold to accelerate). Bindings are saved per character. Game actions are ignored while typing.");
            // This placeholder text is overwritten by the RefreshBindingRows call at the end.
            bindingCaptureBanner = UIText(mmoContent, "Click a control, then press a key.", 12);
            bindingCaptureBanner.color = Muted;
            bindingCaptureBanner.gameObject.AddComponent<LayoutElement>().minHeight = 28f;
            // One row is made per entry in BindingActions, in that order, and the reset setting
            // follows the last row.
            foreach (string action in BindingActions) BindingSettingRow(action);
            Setting("Reset all bindings to defaults", ResetBindingDefaults);
            RefreshBindingRows();
            return true;
        }
        /// <summary>
        /// Builds one horizontal row under mmoContent. The label takes the flexible width and the
        /// button prefers 150 wide. The row is recorded in bindingRows so that later refreshes can
        /// rewrite both texts.
        /// </summary>
        void BindingSettingRow(string action)
        {
            var row = new GameObject("Binding " + action, typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup)).GetComponent<RectTransform>();
            row.SetParent(mmoContent, false);
            row.GetComponent<LayoutElement>().preferredHeight = 46;
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 8;
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            row.gameObject.AddComponent<Image>().color = new Color(.055f, .065f, .079f);
            var label = UIText(row, BindingTitles.TryGetValue(action, out string title) ? title : action, 13);
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            // The lambda captures this call's action, so each button starts capture for its own
            // row.
            var button = UIButton(row, BindingLabel(action), Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(140, 34), () => BeginBindingCapture(action));
            button.gameObject.AddComponent<LayoutElement>().preferredWidth = 150;
            bindingRows.Add(new BindingRowUi { action = action, label = label, button = button });
        }

        /// <summary>
        /// Includes the root and inactive children, and returns the first transform with a matching
        /// name in the order GetComponentsInChildren yields them, or null.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
        // Items are separate from the hand bones; stale clones are removed.
        static void StripClonedEquipment(Transform root)
        {
            // The names matched here are the ones TickEquippedVisuals gives the props it spawns.
            // Deactivating first hides the clone in the current frame, because Destroy only takes
            // effect at the end of the frame.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "Equipped main hand" || t.name == "Equipped off hand")
                {
                    t.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(t.gameObject);
                }
        }
        // Per-role garments are toggled through TownClassOutfit.
        static void TintClassCloth(Transform root, string code)
        {
            // The outfit search includes inactive children. Any code other than the four listed,
            // including "mage" or null, gets the blue default tint.
            var outfit = root.GetComponentInChildren<TownClassOutfit>(true);
            if (outfit) outfit.ApplyClass(code);
            // The class hue is one material vector on the adventurer PBR shader.
            Color tint = code switch
            {
                "warrior" => new Color(.43f, .24f, .16f),
                "rogue" => new Color(.22f, .27f, .30f),
                "ranger" => new Color(.29f, .40f, .19f),
                "cleric" => new Color(.60f, .53f, .35f),
                _ => new Color(.23f, .37f, .53f)
            };
            // Only renderers using the adventurer shader are tinted, and inactive renderers are
            // skipped. Reading the existing block first keeps other per-renderer overrides, and a
            // property block leaves the shared materials unchanged for other renderers.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (Array.Exists(r.sharedMaterials, m => m && m.shader.name == "Quarador/Adventurer PBR"))
                {
                    var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
                    block.SetColor("_ClassTint", tint); r.SetPropertyBlock(block);
                }
            }
        }
        /// <summary>
        /// The tint is reapplied only when the class differs from shownClass. A hand's prop is
        /// rebuilt only when its item code differs from shownMain or shownOff, so an unchanged
        /// loadout costs only lookups.
        /// </summary>
        void TickEquippedVisuals()
        {
            TickOwnOutfit();
            if (!heroAnimator || heldVisuals == null) return;
            // With no character the class falls back to "mage", which gets the default tint.
            string cls = OnlineSession.Character?.@class ?? "mage";
            if (shownClass != cls)
            {
                shownClass = cls;
                TintClassCloth(player, cls);
            }
            // A model with embedded equipment gets no separate props. Resetting shownMain and
            // shownOff to null means any equipped item is spawned again if that component later
            // goes away.
            if (player.GetComponentInChildren<TownEmbeddedEquipment>())
            {
                if (mainHandVisual) Destroy(mainHandVisual.gameObject);
                if (offHandVisual) Destroy(offHandVisual.gameObject);
                mainHandVisual = offHandVisual = null; shownMain = shownOff = null;
                return;
            }
            var equipment = townProfile?.loadout?.equipment;
            var main = equipment?.main_hand;
            var off = equipment?.off_hand;
            // A main-hand item counts as two-handed when it is flagged so, when it lists
            // "off_hand" among the slots it occupies, or when both slots hold the same non-empty
            // id. In that case the off hand shows nothing.
            bool two = main != null && (main.two_handed || Array.Exists(main.occupies ?? Array.Empty<string>(), s => s == "off_hand") || (!string.IsNullOrEmpty(main.id) && main.id == off?.id));
            // Removes the old prop for the side, then spawns the held visual whose code matches
            // under the hand bone. Humanoid rigs use the animator's bone and other rigs search for
            // "hand.L" or "hand.R". A null code, or a missing spec, prefab or bone, leaves that
            // hand empty.
            void Change(string code, bool left)
            {
                var old = left ? offHandVisual : mainHandVisual;
                if (old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
                if (left) offHandVisual = null; else mainHandVisual = null;
                var spec = Array.Find(heldVisuals, o => o.code == code);
                var bone = heroAnimator.isHuman
                    ? heroAnimator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand)
                    : FindBone(heroAnimator.transform, left ? "hand.L" : "hand.R");
                if (spec == null || !spec.prefab || !bone) return;
                Transform inst = Instantiate(spec.prefab, bone).transform;
                inst.name = left ? "Equipped off hand" : "Equipped main hand";
                inst.localPosition = heroAnimator.isHuman ? Vector3.zero : new Vector3(0, .045f, 0);
                // Dividing by the bone's lossy scale makes the prop about 1.15 in world scale on
                // any rig. For example, a bone lossyScale of 0.01 gives a local scale of 115.
                inst.localScale = heroAnimator.isHuman ? new Vector3(1.15f / bone.lossyScale.x, 1.15f / bone.lossyScale.y, 1.15f / bone.lossyScale.z) : Vector3.one;
                // On humanoids the prop is lifted 0.045 along the player's up axis in world space,
                // and both hands use the same offset.
                if (heroAnimator.isHuman)
                    inst.position = bone.position + player.up * (left ? 0.045f : 0.045f);
                // A staff runs along the forearm pointing ahead; a bow stands on
                // its edge with the string line vertical.
                inst.localRotation = code.Contains("bow")
                    ? Quaternion.Euler(0, 90, 0)
                    : left ? Quaternion.Euler(0, 0, 15) : Quaternion.identity;
                // Staffs shrink to 82% and take the player's world rotation, which overrides the
                // local rotation set just above. TickHeldStaffPose keeps that alignment
                // afterwards.
                if (code.Contains("staff")) { inst.localScale *= 0.82f; inst.rotation = player.rotation; }
                // Props are decorative; no collider may snag the player.
                foreach (var col in inst.GetComponentsInChildren<Collider>()) Destroy(col);
                if (left) offHandVisual = inst; else mainHandVisual = inst;
            }
            // The shown codes are updated before Change runs, so a spawn that fails on a missing
            // prefab or bone is not retried on each tick.
            string mainCode = main?.item_code, offCode = two ? null : off?.item_code;
            if (shownMain != mainCode) { shownMain = mainCode; Change(mainCode, false); }
            if (shownOff != offCode) { shownOff = offCode; Change(offCode, true); }
        }
        /// <summary>
        /// The hand bone moves with the animation, so the staff's world rotation is reset to the
        /// player's facing and its position to the hand plus 0.045 up. This keeps the staff
        /// pointing ahead.
        /// </summary>
        void TickHeldStaffPose()
        {
            if (!mainHandVisual || string.IsNullOrEmpty(shownMain) || !shownMain.Contains("staff")) return;
            var hand = mainHandVisual.parent;
            mainHandVisual.rotation = player.rotation;
            mainHandVisual.position = hand.position + player.up * .045f;
        }
        /// <summary>
        /// Only creature-kill awards for the active session's character are accepted, with a
        /// positive amount and an award id of 1 to 512 characters. Anything else, including an id
        /// already seen, returns false and shows nothing.
        /// </summary>
        bool ReceiveXpAward(TownPacket packet)
        {
            string ownerId = OnlineSession.Character?.id;
            if (!OnlineSession.Active || string.IsNullOrEmpty(ownerId) || packet.character_id != ownerId || packet.amount <= 0 || string.IsNullOrEmpty(packet.award_id) || packet.award_id.Length > 512 || packet.reason != "creature_kill") return false;
            // Switching characters clears the duplicate history.
            if (xpNoticeOwner != ownerId) { xpNoticeOwner = ownerId; xpNotices.Clear(); xpNoticeOrder.Clear(); }
            // The set and the queue form a bounded history. Ids are checked against the accepted
            // ones, and once the queue passes 512 the oldest is removed from both.
            if (!xpNotices.Add(packet.award_id)) return false;
            xpNoticeOrder.Enqueue(packet.award_id);
            while (xpNoticeOrder.Count > 512) xpNotices.Remove(xpNoticeOrder.Dequeue());
            // The "Defeated" prefix appears only with a positive level and a name. N0 adds group
            // separators for the current culture, so 1250 reads "1,250" under an English culture.
            AddChatLine("combat", "", (packet.creature_level > 0 && !string.IsNullOrEmpty(packet.creature_name) ? "Defeated " + packet.creature_name + " [Lv " + packet.creature_level + "]. " : "") + "You gained " + packet.amount.ToString("N0") + " experience.");
            // The floating number is shown only when both the safe rect and the player exist.
            if (safe && player) StartCoroutine(ExperienceNumber(packet.amount, ownerId));
            return true;
        }
        IEnumerator ExperienceNumber(int amount, string owner)
        {
            // The shared counter picks lane 0 to 3, and each lane starts 0.25 higher, so up to
            // four numbers at once are staggered. The counter goes up here and down when the
            // coroutine ends.
            int lane = activeXpNotices++ % 4;
            var rect = UIRect(safe, "Experience gained", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(230, 40));
            var label = UIText(rect, "+" + amount.ToString("N0") + " exp", 22);
            label.alignment = TextAnchor.MiddleCenter; label.fontStyle = FontStyle.Bold; label.raycastTarget = false;
            label.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, .9f);
            float life = 1.6f;
            // Runs for 1.6 unscaled seconds, so it keeps moving when timeScale is 0. It stops
            // early if the player is destroyed or the character id changes.
            for (float elapsed = 0f; elapsed < life && player && OnlineSession.Character?.id == owner; elapsed += Time.unscaledDeltaTime)
            {
                // The number starts 2.1 above the player and rises 0.6 units per second.
                Vector3 world = player.position + Vector3.up * (2.1f + elapsed * .6f + lane * .25f);
                Vector3 screen = View.WorldToScreenPoint(world);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, screen, View, out var local);
                rect.anchoredPosition = local;
                // Half a sine over the first 0.2 s gives a pop from 1 up to 1.14 and back to 1.
                // After that the clamp holds the scale at 1.
                rect.localScale = Vector3.one * (1f + .14f * Mathf.Sin(Mathf.Clamp01(elapsed / .2f) * Mathf.PI));
                // Alpha fades linearly over the last 0.45 s; at elapsed 1.375 it is (1.6 − 1.375)
                // / 0.45 = 0.5. It is zero while the point lies behind the camera (screen.z ≤ 0).
                label.color = new Color(1f, .84f, .4f, screen.z > 0f ? Mathf.Min(1f, (life - elapsed) / .45f) : 0f);
                yield return null;
            }
            if (rect) Destroy(rect.gameObject);
            // Max keeps the counter from going negative.
            activeXpNotices = Mathf.Max(0, activeXpNotices - 1);
        }

        public TownRegion ExplorationRegion => currentRegion;
        public Transform ExplorationPlayer => player;
        public bool ExplorationRoad(int x, int z) => authoredRoads.Contains(new Vector2Int(x, z));
        /// <summary>
        /// Reports the current starter step's objective area only when that quest is accepted and
        /// no longer needs contact with its giver.
        /// </summary>
        public bool ExplorationQuestLead(out TownArea area)
        {
            area = null;
            if (currentRegion == null) return false;
            var step = ChooseStarterStep(AlphaSnapshot?.quests, AlphaSnapshot?.quest_catalog, currentRegion.npcs);
            if (step.quest?.state != "accepted" || GuideNeedsContact(step.quest))
                return false;
            area = GuideObjectiveArea(step.quest, currentRegion.areas, worldObjects);
            return area != null;
        }
        // Objective the explorer draws onto the map; only reported once the
        // local explored record covers it.
        public bool ExplorationFocus(out Vector2 point, out string caption)
        {
            point = default; caption = null;
            if (currentRegion == null) return false;
            // The target is chosen in this order: the exit door, then the quest's objective
            // object, then the giver while contact is needed, and otherwise the centre of the
            // objective area. For example, an area spanning x 10 to 20 centres at 15.
            StarterStep step = CurrentStarterStep();
            TownWorldObject destination = step.exitDoor ?? GuideObjectiveObject(step.quest, worldObjects);
            if (destination != null) { point = new Vector2(destination.x, destination.z); caption = destination.name; }
            else if (step.giver != null && GuideNeedsContact(step.quest)) { point = new Vector2(step.giver.x, step.giver.z); caption = step.giver.name; }
            else
            {
                var area = GuideObjectiveArea(step.quest, currentRegion.areas, worldObjects);
                if (area == null) return false;
                point = new Vector2((area.min_x + area.max_x) * .5f, (area.min_z + area.max_z) * .5f);
                caption = area.name;
            }
            // The point is rounded to a cell and checked against this floor's explored record.
            if (IsExplored(currentRegion.id, currentRegion.floor, Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y)))
                return true;
            // A quest giver inside a safe zone is shown even before it is explored.
            if (step.giver != null && GuideNeedsContact(step.quest))
            {
                // Zone bounds are inclusive on every side. A null zone list means no zone applies.
                foreach (var zone in currentRegion.safe_zones ?? Array.Empty<TownBounds>())
                {
                    if (point.x >= zone.min_x && point.x <= zone.max_x && point.y >= zone.min_z && point.y <= zone.max_z)
                        return true;
                }
            }
            return false;
        }

        // Local-first exploration save: chunk masks and the pins record exactly
        // what the local client has observed.
        string ExplorationPrefsKey(string owner) => string.IsNullOrEmpty(owner) ? null : ExplorationVersion + owner;
        /// <summary>
        /// Does nothing while the character id equals explorationOwner, so repeated calls are
        /// cheap. Otherwise it starts from an empty bundle. An empty owner keeps that empty bundle,
        /// and an ArgumentException while reading or parsing also falls back to it.
        /// </summary>
        void LoadExploration()
        {
            string owner = BindingsCharacterId;
            if (explorationOwner == owner) return;
            explorationOwner = owner;
            explorationBundle = new ExplorationBundle();
            if (string.IsNullOrEmpty(owner)) return;
            try
            {
                string json = LocalPreferences.GetString(ExplorationPrefsKey(owner), "");
                if (json.Length > 0)
                    explorationBundle = JsonUtility.FromJson<ExplorationBundle>(json) ?? new ExplorationBundle();
            }
            catch (ArgumentException) { explorationBundle = new ExplorationBundle(); }
        }
        /// <summary>
        /// Writes the whole bundle and flushes it. Nothing is written without an owner.
        /// </summary>
        void SaveExploration()
        {
            if (string.IsNullOrEmpty(explorationOwner)) return;
            LocalPreferences.SetString(ExplorationPrefsKey(explorationOwner), JsonUtility.ToJson(explorationBundle));
            LocalPreferences.Save();
        }
        /// <summary>
        /// Searches linearly for the map and floor. When no record is found, a new empty one is
        /// appended to the bundle, so callers always receive a record the next save will include.
        /// </summary>
        ExplorationSave FloorRecord(string mapId, int floor)
        {
            LoadExploration();
            foreach (var record in explorationBundle.floors)
                if (record.map == mapId && record.floor == floor) return record;
            var created = new ExplorationSave { map = mapId, floor = floor, chunks = Array.Empty<int>(), waypoints = Array.Empty<WaypointSave>() };
            var records = new List<ExplorationSave>(explorationBundle.floors) { created };
            explorationBundle.floors = records.ToArray();
            return created;
        }
        /// <summary>
        /// Integer division truncates toward zero, so cells from −(ExploreChunk−1) to
        /// ExploreChunk−1 share chunk index 0. Keys stay distinct only while the z chunk index
        /// stays below 100000 in magnitude. With a chunk size of 4, the cell (9, 13) would give
        /// 2·100000 + 3 = 200003.
        /// </summary>
        static int ChunkKey(int x, int z) => (x / ExploreChunk) * 100000 + (z / ExploreChunk);
        public void RecordExploration(string mapId, float x, float z)
        {
            if (string.IsNullOrEmpty(mapId)) return;
            int floor = currentRegion?.floor ?? 0;
            var record = FloorRecord(mapId, floor);
            // The set is the working copy built from the saved chunks array; chunks is rebuilt
            // from it before each save.
            record.explored ??= new HashSet<int>(record.chunks ?? Array.Empty<int>());
            bool changed = record.explored.Add(ChunkKey(Mathf.RoundToInt(x), Mathf.RoundToInt(z)));
            // The visible plane is a trapezoid, not a rectangle around the avatar.
            // Record the four screen corners cast onto the walked ground so cells
            // are cleared exactly where the player is shown to stand. The
            // centre-based square is kept as the fallback for a camera that
            // cannot cast all four corners.
            Vector2[] footprint = VisibleGroundFootprint(x, z);
            float lo = x, hi = x, loZ = z, hiZ = z;
            foreach (var corner in footprint)
            {
                lo = Mathf.Min(lo, corner.x); hi = Mathf.Max(hi, corner.x);
                loZ = Mathf.Min(loZ, corner.y); hiZ = Mathf.Max(hiZ, corner.y);
            }
            // The box is capped at 64 cells each way around the rounded position, however far the
            // cast corners land. For example, at x = 100 a corner at 300 still caps maxX at 164.
            int minX = Mathf.Max(Mathf.FloorToInt(lo), Mathf.RoundToInt(x) - 64);
            int maxX = Mathf.Min(Mathf.CeilToInt(hi), Mathf.RoundToInt(x) + 64);
            int minZ = Mathf.Max(Mathf.FloorToInt(loZ), Mathf.RoundToInt(z) - 64);
            int maxZ = Mathf.Min(Mathf.CeilToInt(hiZ), Mathf.RoundToInt(z) + 64);
            // No cell outside the authored city is ever recorded, however wide
            // the ground cast spreads.
            var extent = currentRegion?.bounds;
            if (extent != null)
            {
                minX = Mathf.Max(minX, extent.min_x); maxX = Mathf.Min(maxX, extent.max_x);
                minZ = Mathf.Max(minZ, extent.min_z); maxZ = Mathf.Min(maxZ, extent.max_z);
            }
            // Each integer cell in the box is tested against the polygon. Many cells share a
            // chunk, so only a chunk key not yet present sets changed.
            for (int wz = minZ; wz <= maxZ; wz++)
                for (int wx = minX; wx <= maxX; wx++)
                    if (InGroundFootprint(new Vector2(wx, wz), footprint))
                        changed |= record.explored.Add(ChunkKey(wx, wz));
            // With no new chunk, nothing is saved or redrawn.
            if (!changed) return;
            record.chunks = new int[record.explored.Count];
            record.explored.CopyTo(record.chunks);
            SaveExploration();
            if (explorationGraphic) explorationGraphic.SetVerticesDirty();
        }
        // World-space ground footprint of the map view: the four viewport
        // corners cast onto the walked plane and re-centred on the avatar.
        Vector2[] VisibleGroundFootprint(float x, float z)
        {
            // The corners run bottom-left, bottom-right, top-right, top-left, so the result is a
            // polygon in edge order for InGroundFootprint.
            var viewport = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            var world = new Vector2[4];
            if (View && player)
            {
                // The plane is horizontal at the player's height. The offset moves the cast so it
                // is centred on (x, z) rather than on the player's position when the two differ.
                var ground = new Plane(Vector3.up, new Vector3(0, player.position.y, 0));
                var offset = new Vector2(x - player.position.x, z - player.position.z);
                bool hit = true;
                for (int i = 0; i < 4; i++)
                {
                    var ray = View.ViewportPointToRay(viewport[i]);
                    // If any corner ray misses the plane, for example a ray aimed above the
                    // horizon, the 16 × 16 square around (x, z) is used instead.
                    if (!ground.Raycast(ray, out float distance)) { hit = false; break; }
                    Vector3 point = ray.GetPoint(distance);
                    world[i] = new Vector2(point.x, point.z) + offset;
                }
                if (hit) return world;
            }
            return new[] { new Vector2(x - 8, z - 8), new Vector2(x + 8, z - 8), new Vector2(x + 8, z + 8), new Vector2(x - 8, z + 8) };
        }
        // Ray-casting containment test against the recorded ground footprint.
        static bool InGroundFootprint(Vector2 point, Vector2[] polygon)
        {
            // Applies the even-odd rule: each edge crossed by a ray from the point toward +x flips
            // inside. The first condition skips horizontal edges, so b.y − a.y is never zero in
            // the division.
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i]; var b = polygon[j];
                if ((a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
        // Records the cell under the player's current position.
        public void RecordExplorationFromSnapshot()
        {
            // The floor is taken from currentRegion inside RecordExploration.
            if (player == null || currentRegion == null) return;
            RecordExploration(currentRegion.id, player.position.x, player.position.z);
        }
        /// <summary>
        /// Returns false when the map and floor have no record.
        /// </summary>
        public bool IsExplored(string mapId, int floor, int x, int z)
        {
            LoadExploration();
            foreach (var record in explorationBundle.floors)
                if (record.map == mapId && record.floor == floor)
                {
                    record.explored ??= new HashSet<int>(record.chunks ?? Array.Empty<int>());
                    return record.explored.Contains(ChunkKey(x, z));
                }
            return false;
        }
        /// <summary>
        /// True as soon as any chunk overlapping the bounds is explored. x·100000 + z rebuilds the
        /// same key ChunkKey makes.
        /// </summary>
        public bool IsAreaExplored(string mapId, int floor, int minX, int minZ, int maxX, int maxZ)
        {
            LoadExploration();
            foreach (var record in explorationBundle.floors)
                if (record.map == mapId && record.floor == floor)
                {
                    record.explored ??= new HashSet<int>(record.chunks ?? Array.Empty<int>());
                    for (int z = minZ / ExploreChunk; z <= maxZ / ExploreChunk; z++)
                        for (int x = minX / ExploreChunk; x <= maxX / ExploreChunk; x++)
                            if (record.explored.Contains(x * 100000 + z)) return true;
                    return false;
                }
            return false;
        }
        /// <summary>
        /// Needs every overlapping chunk. With no record it returns false, but min above max makes
        /// the loops empty and returns true for an existing record.
        /// </summary>
        public bool IsAreaFullyExplored(string mapId, int floor, int minX, int minZ, int maxX, int maxZ)
        {
            LoadExploration();
            foreach (var record in explorationBundle.floors)
                if (record.map == mapId && record.floor == floor)
                {
                    record.explored ??= new HashSet<int>(record.chunks ?? Array.Empty<int>());
                    for (int z = minZ / ExploreChunk; z <= maxZ / ExploreChunk; z++)
                        for (int x = minX / ExploreChunk; x <= maxX / ExploreChunk; x++)
                            if (!record.explored.Contains(x * 100000 + z)) return false;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Returns the record's own array, not a copy, or an empty array when there is none.
        /// </summary>
        public WaypointSave[] WaypointsForMap(string mapId, int floor)
        {
            LoadExploration();
            foreach (var record in explorationBundle.floors)
                if (record.map == mapId && record.floor == floor) return record.waypoints ?? Array.Empty<WaypointSave>();
            return Array.Empty<WaypointSave>();
        }
        /// <summary>
        /// A marker at the same integer cell is removed, and otherwise a new one is added. The
        /// result is then saved, the map is redrawn and the list is refreshed.
        /// </summary>
        void ToggleExplorationWaypoint(int x, int z)
        {
            if (currentRegion == null) return;
            var record = FloorRecord(currentRegion.id, currentRegion.floor);
            var waypoints = new List<WaypointSave>(record.waypoints ?? Array.Empty<WaypointSave>());
            int existing = waypoints.FindIndex(waypoint => waypoint.x == x && waypoint.z == z);
            if (existing >= 0) waypoints.RemoveAt(existing);
            else waypoints.Add(new WaypointSave { x = x, z = z });
            record.waypoints = waypoints.ToArray();
            SaveExploration();
            if (explorationGraphic) explorationGraphic.SetVerticesDirty();
            RefreshWaypointList();
        }
        /// <summary>
        /// Lists one "· x, z" line per marker in stored order, which is the order they were placed.
        /// </summary>
        void RefreshWaypointList()
        {
            if (!waypointListText || currentRegion == null) return;
            var waypoints = WaypointsForMap(currentRegion.id, currentRegion.floor);
            if (waypoints.Length == 0) { waypointListText.text = "No markers yet. Right-click the map to place one."; return; }
            var lines = new string[waypoints.Length];
            for (int i = 0; i < waypoints.Length; i++)
                lines[i] = "· " + waypoints[i].x + ", " + waypoints[i].z;
            waypointListText.text = string.Join("\n", lines);
        }
    }
}

/*
 * Spawns timed particle bursts for authored spell effects, mirrors server-reported magic walls as
 * stone barriers, and builds and opens the merchant trade window. Wall states arrive as arrays and
 * are matched by id in magicWalls: new ids get art, known ids only get fresh state, and missing
 * ids are destroyed. Each tick shrinks and removes walls against MagicWallNow, an estimate of
 * server time. The merchant window is built once on first open. Opening binds it to one merchant
 * NPC, marks the listings dirty and refreshes them, and merchant button clicks push
 * suppressWorldUntil two frames ahead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that plays one library effect at a position after an optional delay. All waits
        /// use real time, so a zero or slowed time scale does not stretch the burst. The effect
        /// emits for 1.8 seconds for the "renew" key and 0.8 seconds otherwise. It then stops
        /// emitting, and the instance is destroyed three seconds later so live particles can fade
        /// out.
        /// </summary>
        IEnumerator AuthoredBurst(TownMagicLibrary.Entry entry, Vector3 position, float delay, Quaternion rotation)
        {
            // The revision is captured before the delay. If floorPresentationRevision changes
            // while waiting, the burst is dropped and never spawned.
            var revision = floorPresentationRevision;
            if (delay > 0) yield return new WaitForSecondsRealtime(delay);
            if (revision != floorPresentationRevision) yield break;

            var instance = Instantiate(entry.prefab, position, rotation, transform);
            instance.name = "Hovl · " + entry.key;
            instance.transform.localScale = Vector3.one * entry.scale;
            // Overbright particle colours are scaled down to a peak channel value of 1.5.
            foreach (var renderer in instance.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // The colour is changed through a MaterialPropertyBlock, so the shared material
                // and other renderers using it keep their values. For example, _Color (3, 1.5,
                // 0.6) has peak 3 and scale 0.5, which gives (1.5, 0.75, 0.3) with alpha
                // unchanged. Peaks of 1.5 or below are left alone.
                var material = renderer.sharedMaterial;
                if (!material || !material.HasProperty("_Color")) continue;
                var color = material.GetColor("_Color");
                var peak = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                if (peak <= 1.5f) continue;
                var scale = 1.5f / peak;
                var properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                properties.SetColor("_Color", new Color(color.r * scale, color.g * scale, color.b * scale, color.a));
                renderer.SetPropertyBlock(properties);
            }
            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var system in systems)
            {
                // Stopping with StopEmittingAndClear removes any particles emitted since
                // instantiation, so emission restarts from empty under the settings below.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = system.main;
                // Hierarchy scaling lets the entry.scale set on the instance scale the particles
                // too.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.useUnscaledTime = true;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                system.Play(false);
            }
            yield return new WaitForSecondsRealtime(entry.key == "renew" ? 1.8f : 0.8f);
            // The instance may have been destroyed during the wait, for example along with its
            // parent. Unity's null check ends the coroutine in that case.
            if (!instance) yield break;
            // StopEmitting, unlike the earlier clear, leaves particles already alive to finish
            // before the final destroy.
            foreach (var system in systems) if (system) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            yield return new WaitForSecondsRealtime(3f);
            if (instance) Destroy(instance);
        }
        /// <summary>
        /// Server time in milliseconds, extrapolated from the last snapshot. With worldServerTime
        /// 50000 and 2.5 real seconds since lastSnapshot, this gives 52500.
        /// </summary>
        double MagicWallNow => worldServerTime + (Time.realtimeSinceStartup - lastSnapshot) * 1000;
        /// <summary>
        /// The grid y coordinate is compared with the wall's z field. A wall that has expired but
        /// has not yet been removed by TickMagicWalls no longer blocks.
        /// </summary>
        bool MagicWallBlocked(Vector2Int tile)
        {
            foreach (var wall in magicWalls.Values)
                if (wall.state.x == tile.x && wall.state.z == tile.y && wall.state.expires_at_ms > MagicWallNow) return true;
            return false;
        }
        void ClearMagicWalls()
        {
            foreach (var wall in magicWalls.Values) if (wall.root) Destroy(wall.root.gameObject);
            magicWalls.Clear();
        }
        /// <summary>
        /// Reconciles the walls with a server list. A null array leaves every existing wall in
        /// place, while an empty array removes all of them. Entries that are null, have no id, have
        /// already expired, or belong to another map are skipped and count as gone.
        /// </summary>
        void ApplyMagicWalls(TownMagicWall[] states)
        {
            if (states == null) return;
            var live = new HashSet<string>();
            foreach (var state in states)
            {
                if (state == null || string.IsNullOrEmpty(state.id) || state.expires_at_ms <= MagicWallNow) continue;
                // An empty map_id is treated as belonging to the current region.
                if (!string.IsNullOrEmpty(state.map_id) && state.map_id != currentRegion?.id) continue;
                live.Add(state.id);
                // Existing art is not rebuilt or moved. Only its state, and with it the expiry and
                // blocked tile, is replaced.
                if (magicWalls.TryGetValue(state.id, out var wall)) { wall.state = state; continue; }
                var root = new GameObject("Magic Wall · " + state.id).transform;
                // The parent is regionEnvironment when it exists, otherwise this component's
                // transform.
                root.SetParent(regionEnvironment ? regionEnvironment : transform, false);
                root.position = new Vector3(state.x, 0f, state.z);
                // The basalt material is created lazily once and then shared by every wall.
                if (!magicWallStone) { magicWallStone = Mat("Arcane basalt", new Color(0.160f, 0.210f, 0.250f)); magicWallStone.EnableKeyword("_EMISSION"); magicWallStone.SetColor("_EmissionColor", new Color(0.012f, 0.040f, 0.065f)); }
                for (var column = 0; column < 5; column++)
                {
                    // Columns 0 to 4 sit at x = -0.38, -0.19, 0, 0.19 and 0.38, with heights 1.25,
                    // 1.6, 1.7, 1.6 and 1.25. Even columns are pushed to z +0.06 and odd columns
                    // to -0.06.
                    var x = (column - 2)*.19f; var height = 1.25f + (column % 2)*.35f + (column == 2 ? .45f : 0f);
                    var stone = Shape("Basalt barrier", PrimitiveType.Cube, new Vector3(x, height / 2f, column % 2 == 0 ? .06f : -.06f), new Vector3(.205f, height, .76f), magicWallStone, root);
                    // Each column is yawed by (column - 2) * 4 degrees, fanning from -8 to +8.
                    stone.transform.localRotation = Quaternion.Euler(0, (column - 2) * 4, 0);
                    var stroke = SpellStroke("Magic Wall fissure", 5, new Color(.080f, .600f, .900f), .022f); stroke.transform.SetParent(root, true);
                    // Five fissure points climb from y 0.1 to the column top in quarters of its
                    // height, alternating ±0.035 in x. They are computed as offsets from
                    // root.position.
                    for (var point = 0; point < 5; point++) stroke.SetPosition(point, root.position + new Vector3(x + (point % 2 == 0 ? -.035f : .035f), .1f + point * height / 4, -.405f));
                }
                var seal = SpellStroke("Magic Wall tile seal", 5, new Color(.150f, .700f, 1f), .055f);
                seal.transform.SetParent(root, true); seal.loop = false;
                // The corners sit at ±0.47 around the wall's tile at height 0.06. With looping
                // off, the fifth point repeats the first to close the square.
                seal.SetPosition(0, root.position + new Vector3(-.470f, .060f, -.470f)); seal.SetPosition(1, root.position + new Vector3(.470f, .060f, -.470f)); seal.SetPosition(2, root.position + new Vector3(.470f, .060f, .470f)); seal.SetPosition(3, root.position + new Vector3(-.470f, .060f, .470f)); seal.SetPosition(4, seal.GetPosition(0));
                magicWalls[state.id] = new MagicWallArt { state = state, root = root, seal = seal };
            }
            // Keys are copied to a list first because removing from a Dictionary while enumerating
            // it throws.
            foreach (var identifier in new List<string>(magicWalls.Keys))
                if (!live.Contains(identifier)) { if (magicWalls[identifier].root) Destroy(magicWalls[identifier].root.gameObject); magicWalls.Remove(identifier); }
        }
        /// <summary>
        /// Each call computes the remaining seconds per wall and removes walls that have expired.
        /// In the last 0.35 s a wall's height scales down linearly, so 0.175 s left gives a y scale
        /// of 0.5. The seal width pulses between 0.033 and 0.057.
        /// </summary>
        void TickMagicWalls()
        {
            // The keys are copied again here because expired entries are removed inside the loop.
            foreach (var identifier in new List<string>(magicWalls.Keys))
            {
                var wall = magicWalls[identifier];
                var remaining = (wall.state.expires_at_ms - MagicWallNow) / 1000.0;
                if (remaining <= 0) { if (wall.root) Destroy(wall.root.gameObject); magicWalls.Remove(identifier); continue; }
                if (wall.root) wall.root.localScale = new Vector3(1f, Mathf.Clamp01((float)remaining / .35f), 1f);
                if (wall.seal) wall.seal.widthMultiplier = .045f + .012f * Mathf.Sin(Time.unscaledTime * 4f);
            }
        }
        /// <summary>
        /// This is false both when the window has never been built and when it is hidden.
        /// </summary>
        bool MerchantOpen => merchantWindow
            && merchantWindow.gameObject.activeSelf;
        bool OpenMerchantPage(string page) => OpenMerchantWindow(page, false);
        /// <summary>
        /// A page of the form "NPC: &lt;id&gt;" selects that NPC, but only if its role is merchant;
        /// "NPC: smith" looks up id "smith". The pages "Economy", "Market" and "Shop" pick the
        /// merchant nearest to the player on the x/z plane. Any other page returns false without
        /// touching the window.
        /// </summary>
        bool OpenMerchantWindow(string page, bool force)
        {
            TownNpc merchant = null;
            if (page.StartsWith("NPC: "))
                merchant = Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(), n => n.id == page.Substring(5) && n.role == "merchant");
            else if (page == "Economy" || page == "Market" || page == "Shop")
                merchant = (currentRegion?.npcs ?? Array.Empty<TownNpc>()).Where(n => n.role == "merchant")
                    .OrderBy(n => Vector2.Distance(new Vector2(n.x, n.z), new Vector2(player.position.x, player.position.z))).FirstOrDefault();
            else return false;
            if (merchant == null) return false;
            // Without force, an NPC-targeted page for a merchant that has assignments is refused,
            // so the caller can handle it another way.
            if (!force && page.StartsWith("NPC: ") && NpcHasAssignments(merchant)) return false;
            CloseMmo();
            if (!merchantWindow) BuildMerchantWindow();
            // Search, selection, mode and quantity are reset only when the merchant changes, so
            // reopening the same merchant keeps the player's place.
            var changed = merchantNpcId != merchant.id;
            merchantNpcId = merchant.id; merchantSource = NpcWindowSource(merchant);
            merchantTitle.text = merchant.name; merchantGreeting.text = "Supplies for the road. What can I help you with?";
            // SetAsLastSibling draws the window above its siblings.
            merchantWindow.gameObject.SetActive(true); merchantWindow.transform.SetAsLastSibling();
            if (changed) { merchantSelected = null; merchantSearch.SetTextWithoutNotify(""); merchantSelling = false; merchantQuantity.SetTextWithoutNotify("1"); }
            merchantDirty = true; RefreshMerchant();
            // With no AlphaSnapshot yet, the request time is recorded in merchantCatalogSentAt and
            // a state refresh is started.
            if (AlphaSnapshot == null) { merchantCatalogSentAt = Time.realtimeSinceStartup; RefreshAlphaState(); }
            // This uses the same two-frame suppressWorldUntil window that every merchant button
            // click sets.
            suppressWorldUntil = Time.frameCount + 2;
            return true;
        }
        void CloseMerchant() { if (merchantWindow) merchantWindow.gameObject.SetActive(false); suppressWorldUntil = Time.frameCount + 2; }
        RectTransform MerchantRect(Transform parent, string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        { return ArMmo.InventoryWidgets.Rect(parent, name, min, max, low, high); }
        /// <summary>
        /// Raycasts are off so labels never take clicks from the buttons under them. Rich text is
        /// off so item text shows angle brackets literally.
        /// </summary>
        Text MerchantText(Transform parent, string name, string value, int size, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var text = MerchantRect(parent, name, min, max, low, high).gameObject.AddComponent<Text>();
            text.font = BodyFont; text.fontSize = size; text.color = Paper; text.text = value;
            text.alignment = TextAnchor.MiddleLeft; text.raycastTarget = false; text.supportRichText = false; return text;
        }
        /// <summary>
        /// The label also serves as the GameObject name. suppressWorldUntil is set before the click
        /// action runs.
        /// </summary>
        Button MerchantButton(Transform parent, string label, Vector2 min, Vector2 max, Vector2 low, Vector2 high, Action click)
        {
            var rect = MerchantRect(parent, label, min, max, low, high);
            var image = rect.gameObject.AddComponent<Image>(); image.color = HudFace;
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            HudButtonPalette(button, image.color);
            button.onClick.AddListener(() => { suppressWorldUntil = Time.frameCount + 2; click(); });
            MerchantText(rect, "Label", label, 14, Vector2.zero, Vector2.one, new Vector2(6,0), new Vector2(-6,0)).alignment = TextAnchor.MiddleCenter;
            return button;
        }
        InputField MerchantInput(Transform parent, string name, string placeholder, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var rect = MerchantRect(parent, name, min, max, low, high); Plate(rect, new Color(.055f,.068f,.076f));
            var field = rect.gameObject.AddComponent<InputField>();
            field.textComponent = MerchantText(rect, "Text", "", 14, Vector2.zero, Vector2.one, new Vector2(10,0), new Vector2(-10,0));
            var hint = MerchantText(rect, "Placeholder", placeholder, 13, Vector2.zero, Vector2.one, new Vector2(10,0), new Vector2(-10,0)); hint.color = Muted; field.placeholder = hint;
            field.lineType = InputField.LineType.SingleLine; return field;
        }
        /// <summary>
        /// Builds the window once under safe. The left 58 percent holds the search field and a
        /// scrolling item list, and the right side holds the selected item's details and quantity
        /// controls. The created widgets are kept in fields that RefreshMerchant and
        /// UpdateMerchantDetail then fill.
        /// </summary>
        void BuildMerchantWindow()
        {
            merchantWindow = UIRect(safe, "Merchant window", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(690,600));
            Plate(merchantWindow, Ink); Stone(merchantWindow, true);
            MerchantText(merchantWindow, "Heading", "MERCHANT", 10, Vector2.up, Vector2.one, new Vector2(20,-24), new Vector2(-100,-6)).color = Trim;
            merchantTitle = MerchantText(merchantWindow, "NPC name", "", 24, Vector2.up, Vector2.one, new Vector2(20,-62), new Vector2(-100,-28)); merchantTitle.verticalOverflow = VerticalWrapMode.Overflow;
            MerchantButton(merchantWindow, "×", Vector2.one, Vector2.one, new Vector2(-44,-38), new Vector2(-12,-10), CloseMerchant);
            merchantGreeting = MerchantText(merchantWindow, "Greeting", "", 13, Vector2.up, Vector2.one, new Vector2(20,-86), new Vector2(-20,-62)); merchantGreeting.color = Muted;
            var desktop = merchantWindow.gameObject.AddComponent<TownDesktopWindow>();
            desktop.Minimum = new Vector2(620,540); desktop.DefaultSize = new Vector2(690,600); desktop.DefaultPosition = new Vector2(292,100); desktop.TitleDragHeight = 56f;
            desktop.Initialize("quarador.window.merchant.v1", () => { suppressWorldUntil = Time.frameCount + 2; });
            merchantBuyTab = MerchantButton(merchantWindow, "Buy", Vector2.up, Vector2.up, new Vector2(20,-128), new Vector2(115,-94), () => MerchantMode(false));
            merchantSellTab = MerchantButton(merchantWindow, "Sell", Vector2.up, Vector2.up, new Vector2(121,-128), new Vector2(216,-94), () => MerchantMode(true));
            merchantWallet = MerchantText(merchantWindow, "Wallet", "", 14, new Vector2(.50f,1), Vector2.one, new Vector2(4,-128), new Vector2(-20,-94)); merchantWallet.alignment = TextAnchor.MiddleRight; merchantWallet.color = Trim;

            var listPanel = MerchantRect(merchantWindow, "Item browser", Vector2.zero, new Vector2(.58f,1), new Vector2(20,88), new Vector2(-8,-140)); Plate(listPanel, new Color(.026f,.034f,.042f));
            merchantSearch = MerchantInput(listPanel, "Search", "Search items…", Vector2.up, Vector2.one, new Vector2(6,-38), new Vector2(-6,-6)); merchantSearch.characterLimit = 60;
            // Each keystroke in the search field rebuilds the list.
            merchantSearch.onValueChanged.AddListener(_ => { merchantDirty = true; RefreshMerchant(); });
            var viewport = MerchantRect(listPanel, "Item viewport", Vector2.zero, Vector2.one, new Vector2(6,6), new Vector2(-6,-44));
            viewport.gameObject.AddComponent<Image>().color = new Color(.025f,.030f,.037f); viewport.gameObject.AddComponent<RectMask2D>();
            merchantScroll = viewport.gameObject.AddComponent<ScrollRect>(); merchantScroll.horizontal = false; merchantScroll.viewport = viewport;
            merchantScroll.movementType = ScrollRect.MovementType.Clamped; merchantScroll.scrollSensitivity = 24;
            // A top pivot and top anchors make the listings grow downward from the top of the
            // viewport.
            merchantRows = MerchantRect(viewport, "Listings", Vector2.up, Vector2.one, Vector2.zero, Vector2.zero); merchantRows.pivot = Vector2.up; merchantScroll.content = merchantRows;
            ArMmo.InventoryWidgets.AddScrollbar(merchantScroll, viewport);
            // The empty-state text sits in the viewport rather than in merchantRows, so rebuilding
            // the rows does not touch it.
            merchantEmpty = MerchantText(viewport, "Empty state", "", 14, Vector2.zero, Vector2.one, new Vector2(12,12), new Vector2(-20,-12)); merchantEmpty.alignment = TextAnchor.MiddleCenter; merchantEmpty.color = Muted;

            var detail = MerchantRect(merchantWindow, "Item details", new Vector2(.58f,0), Vector2.one, new Vector2(8,88), new Vector2(-20,-140)); Plate(detail, new Color(.042f,.051f,.061f));
            merchantDetailIcon = MerchantRect(detail, "Selected icon", Vector2.up, Vector2.up, new Vector2(12,-76), new Vector2(76,-12));
            merchantName = MerchantText(detail, "Selected item", "Choose an item", 18, Vector2.up, Vector2.one, new Vector2(86,-78), new Vector2(-12,-12)); merchantName.verticalOverflow = VerticalWrapMode.Overflow;
            merchantUnit = MerchantText(detail, "Unit price", "", 13, Vector2.up, Vector2.one, new Vector2(12,-108), new Vector2(-12,-84)); merchantUnit.color = Trim;
            var descriptionPort = MerchantRect(detail, "Description viewport", Vector2.zero, Vector2.one, new Vector2(12,116), new Vector2(-12,-116));
            descriptionPort.gameObject.AddComponent<RectMask2D>();
            var detailScroll = descriptionPort.gameObject.AddComponent<ScrollRect>(); detailScroll.horizontal = false; detailScroll.viewport = descriptionPort;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            merchantInfo = MerchantText(descriptionPort, "Item description", "", 13, Vector2.up, Vector2.one, new Vector2(6,0), new Vector2(-16,0));
            merchantInfo.alignment = TextAnchor.UpperLeft; merchantInfo.rectTransform.pivot = Vector2.up;
            // The fitter sizes the description to its preferred height, which is what lets the
            // description viewport scroll long text.
            merchantInfo.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            detailScroll.content = merchantInfo.rectTransform;
            ArMmo.InventoryWidgets.AddScrollbar(detailScroll, descriptionPort);
            MerchantText(detail, "Quantity label", "QUANTITY", 10, Vector2.zero, Vector2.right, new Vector2(12,84), new Vector2(-12,108)).color = Muted;
            merchantMinus = MerchantButton(detail, "−", Vector2.zero, Vector2.zero, new Vector2(12,46), new Vector2(44,80), () => MerchantStep(-1));
            merchantQuantity = MerchantInput(detail, "Quantity", "1", Vector2.zero, Vector2.zero, new Vector2(50,46), new Vector2(112,80)); merchantQuantity.text = "1";
            // Capping entry at nine characters keeps every typed value, signed or not, inside int
            // range.
            merchantQuantity.contentType = InputField.ContentType.IntegerNumber; merchantQuantity.characterLimit = 9;
            // Typing only redraws the details. Clamping waits for end of edit.
            merchantQuantity.onValueChanged.AddListener(_ => UpdateMerchantDetail(false));
            // The value is clamped to [1, max(1, limit)]. Typing 500 with a limit of 12 gives 12,
            // and empty or unparsable text (parsed as 0) gives 1.
            merchantQuantity.onEndEdit.AddListener(_ => { merchantQuantity.SetTextWithoutNotify(Mathf.Clamp(MerchantParsedQuantity(), 1, Mathf.Max(1, MerchantLimit())).ToString()); UpdateMerchantDetail(false); });
            merchantPlus = MerchantButton(detail, "+", Vector2.zero, Vector2.zero, new Vector2(118,46), new Vector2(150,80), () => MerchantStep(1));
            merchantMax = MerchantButton(detail, "Max", Vector2.zero, Vector2.right, new Vector2(156,46), new Vector2(-12,80), () => { merchantQuantity.SetTextWithoutNotify(Mathf.Max(1, MerchantLimit()).ToString()); UpdateMerchantDetail(false); });
            merchantTotal = MerchantText(detail, "Total", "", 17, Vector2.zero, Vector2.right, new Vector2(12,8), new Vector2(-12,36)); merchantTotal.color = Paper;

            merchantAfter = MerchantText(merchantWindow, "Balance after", "", 11, new Vector2(.58f,0), Vector2.right, new Vector2(8,62), new Vector2(-20,84)); merchantAfter.color = Muted;
            merchantCommit = MerchantButton(merchantWindow, "Buy item", new Vector2(.58f,0), Vector2.right, new Vector2(8,20), new Vector2(-20,58), SubmitMerchant);
            merchantStatus = MerchantText(merchantWindow, "Trade status", "", 12, Vector2.zero, new Vector2(.58f,0), new Vector2(20,20), new Vector2(-8,78)); merchantStatus.verticalOverflow = VerticalWrapMode.Overflow; merchantStatus.color = Muted;
            // Retry and Return share the bottom-left area and start hidden.
            merchantRetry = MerchantButton(merchantWindow, "Retry safely", Vector2.zero, Vector2.zero, new Vector2(20,22), new Vector2(132,54), RetryMerchant); merchantRetry.gameObject.SetActive(false);
            // Walks the player back to the bound merchant while it still exists in the region. On
            // arrival it clears the notice and refreshes.
            merchantReturn = MerchantButton(merchantWindow, "Return to merchant", Vector2.zero, Vector2.zero, new Vector2(20,22), new Vector2(184,54), () => { var n = MerchantNpc(); if (n != null) ApproachInteraction(new Vector2Int(n.x, n.z), () => MerchantNpc() != null, () => { merchantNotice = ""; RefreshMerchant(); }); }); merchantReturn.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns null when the region no longer contains the bound id as a merchant.
        /// </summary>
        TownNpc MerchantNpc() => Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(), n => n.id == merchantNpcId && n.role == "merchant");
        bool MerchantNearby()
        {
            var n = MerchantNpc();
            // The merchant counts as nearby only if the player is alive, within 2.1 units on the
            // x/z plane, and has a clear grid line to it.
            return n != null && player && PlayerHealth > 0 && Vector2.Distance(new Vector2(player.position.x, player.position.z), new Vector2(n.x, n.z)) <= 2.1f
                && ClearLineBetween(Cell, new Vector2Int(n.x, n.z));
        }
        /// <summary>
        /// Samples the cells along a to b at Chebyshev-distance steps with rounding. Every sampled
        /// cell except a must be walkable. A diagonal step also needs both orthogonal neighbours
        /// walkable, so the line cannot slip between two blocked corners. For a (0,0) to b (2,1)
        /// the samples are (1,0), then (2,1), and the second step also checks (2,0) and (1,1). When
        /// a equals b there are no steps and the result is true.
        /// </summary>
        bool ClearLineBetween(Vector2Int a, Vector2Int b)
        {
            var steps = Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)); var previous = a;
            for (var i = 1; i <= steps; i++)
            {
                var point = new Vector2Int(Mathf.RoundToInt(Mathf.Lerp(a.x, b.x, (float)i / steps)), Mathf.RoundToInt(Mathf.Lerp(a.y, b.y, (float)i / steps)));
                if (!Walkable(point) || (point.x != previous.x && point.y != previous.y && (!Walkable(new Vector2Int(point.x, previous.y)) || !Walkable(new Vector2Int(previous.x, point.y))))) return false;
                previous = point;
            }
            return true;
        }
        void MerchantMode(bool selling)
        {
            // Switching between buying and selling is ignored while a trade is pending or a
            // profile is awaited.
            if (merchantPendingId != null || merchantAwaitProfile) return;
            merchantSelling = selling; merchantSelected = null; merchantNotice = ""; merchantQuantity.SetTextWithoutNotify("1");
            // Scrolls the rebuilt list back to the top.
            merchantDirty = true; RefreshMerchant(); merchantScroll.verticalNormalizedPosition = 1;
        }
        /// <summary>
        /// Returns null when the selected key is not among the current choices.
        /// </summary>
        MerchantChoice MerchantSelection() => merchantChoices.Find(c => c.key == merchantSelected);
        /// <summary>
        /// A missing field or unparsable text yields 0, which callers clamp to at least 1.
        /// </summary>
        int MerchantParsedQuantity() => int.TryParse(merchantQuantity?.text, out var q) ? q : 0;
    }
}

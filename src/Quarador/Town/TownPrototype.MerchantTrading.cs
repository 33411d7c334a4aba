/*
 * Runs a town merchant window and keeps world monster actors in step with town packets.
 * TickMerchant polls RefreshMerchant every 0.15 s. That method rebuilds the sorted, searchable buy
 * or sell rows only when the loadout revision, gold or catalog object changes, or when
 * merchantDirty is set; otherwise it only refreshes the detail panel. SubmitMerchant sends one
 * trade at a time and records pending fields, which MerchantReply, RetryMerchant and
 * MerchantCompleted read. merchantAwaitProfile keeps the panel waiting until
 * MerchantProfileReceived clears it. ChooseWorldMonster keeps one actor per monster id and binds
 * the shared goblin, animator, renderer and label fields to the chosen target or to a hidden
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ArMmo.InventoryView;
using ArMmo;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Returns the largest quantity the current selection allows, or 0 when nothing is selected
        /// or the price is not positive. Selling is capped by that one stack's quantity. Buying
        /// takes the smallest of the stock cap, the gold divided by the price (integer division),
        /// and the backpack room.
        /// </summary>
        int MerchantLimit()
        {
            MerchantChoice choice = MerchantSelection();
            if (choice == null || choice.price <= 0) return 0;
            if (merchantSelling) return choice.item.quantity;
            // A shop_quantity_max of 0 or a missing snapshot falls back to 20. Example: 95 gold at
            // price 10 gives min(20, 9) = 9.
            int stock = AlphaSnapshot?.shop_quantity_max > 0 ? AlphaSnapshot.shop_quantity_max : 20;
            int affordable = Mathf.Min(stock, (townProfile?.gold ?? 0) / choice.price);
            Loadout p = townProfile?.loadout;
            // Gear adds one instance; stackables fill the remaining room in matching backpack stacks.
            int per = choice.listing.kind == "gear" ? 1 : choice.listing.max_stack;
            // With no loadout, zero capacity or a zero max_stack, the backpack check is skipped,
            // so only stock and gold limit the purchase.
            if (p != null && p.capacity > 0 && per > 0)
            {
                // Free slots times the per-slot amount, computed in long; Math.Max keeps used
                // above capacity from going negative. Example: capacity 20, used 18 and max_stack
                // 50 give 100. A matching backpack stack of 30 then adds 20, for 120. Gear has per
                // 1, so the stack pass adds nothing. Locked and favourite stacks, and stacks in
                // other containers, are not counted.
                long room = (long)Math.Max(0, p.capacity - p.used) * per;
                foreach (Item item in p.items ?? new Item[0])
                    if (item.item_code == choice.Code && !item.locked && !item.favorite
                        && (string.IsNullOrEmpty(item.container_id) || item.container_id == "backpack")
                        && per > 1) room += Math.Max(0, per - item.quantity);
                // Taking the minimum with the int affordable keeps the value within int range
                // before the cast.
                affordable = (int)Math.Min(affordable, room);
            }
            return affordable;
        }
        void MerchantStep(int delta)
        {
            // Clamps to 1 through max(1, limit), so the field still reads 1 when the limit is 0.
            // SetTextWithoutNotify keeps the input field's change event from firing.
            merchantQuantity.SetTextWithoutNotify(Mathf.Clamp(MerchantParsedQuantity() + delta, 1, Mathf.Max(1, MerchantLimit())).ToString());
            UpdateMerchantDetail(false);
        }
        void TickMerchant()
        {
            // Unscaled time lets the throttle keep running when Time.timeScale is 0.
            if (!MerchantOpen || Time.unscaledTime < merchantNextTick) return;
            merchantNextTick = Time.unscaledTime + .15f;
            RefreshMerchant();
        }
        void RefreshMerchant()
        {
            if (!MerchantOpen) return;
            int revision = townProfile?.loadout?.revision ?? -1, gold = townProfile?.gold ?? 0;
            // The catalog test compares references, so a new snapshot object marks the list dirty
            // even if its contents are equal. A missing loadout counts as revision -1.
            if (revision != merchantProfileRevision || merchantKnownGold != gold || !ReferenceEquals(merchantKnownCatalog, AlphaSnapshot)) { merchantDirty = true; merchantProfileRevision = townProfile?.loadout?.revision ?? -1; merchantKnownGold = townProfile?.gold ?? 0; merchantKnownCatalog = AlphaSnapshot; }
            if (merchantDirty)
            {
                merchantDirty = false;
                // The scroll position is saved before the rows are destroyed and restored after
                // the new rows are laid out, so a rebuild does not jump the list.
                float savedPosition = merchantScroll.verticalNormalizedPosition;
                // Destroy is deferred to the end of the frame, so rows are deactivated first to
                // hide them at once.
                foreach (Transform child in merchantRows) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
                merchantRowButtons.Clear();
                merchantChoices.Clear();
                string search = merchantSearch.text.Trim();
                TownShopEntry[] source = AlphaSnapshot?.shop ?? new TownShopEntry[0];
                if (merchantSelling)
                {
                    // Each sellable carried item becomes its own choice, keyed by item id. It
                    // needs a catalog entry with the same item_code and a positive sell_price, and
                    // it must not be locked, favourite or empty. A container item that currently
                    // supplies a loadout container is skipped.
                    Item[] carried = CarriedItems();
                    foreach (Item item in carried)
                    {
                        TownShopEntry listing = Array.Find(source, candidate => candidate.item_code == item.item_code);
                        if (listing == null || listing.sell_price <= 0 || item.locked || item.favorite || item.quantity < 1) continue;
                        if (item.is_container && Array.Exists(townProfile?.loadout?.containers ?? new Container[0], container => container.supplied_by_item_id == item.id)) continue;
                        merchantChoices.Add(new MerchantChoice { key = item.id, item = item, listing = listing, price = listing.sell_price, sortPrice = listing.sell_price });
                    }
                }
                else foreach (TownShopEntry listing in source)
                    if (listing.buy_price > 0) merchantChoices.Add(new MerchantChoice { key = listing.item_code, listing = listing, price = listing.buy_price, sortPrice = listing.buy_price });
                // Sorting happens before the search filter, with sortPrice as the first key and
                // the item code as the tie key passed to StarterMerchant.Compare.
                merchantChoices.Sort((a, b) => StarterMerchant.Compare(a.sortPrice, b.sortPrice, a.Code, b.Code));
                // Case-insensitive substring match on Name; an empty search keeps every choice.
                merchantChoices.RemoveAll(choice => search.Length > 0 && choice.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0);
                // If the old selection has vanished, it is cleared and left empty. Only when
                // nothing was selected before, in buy mode, is the first row chosen automatically
                // with quantity 1.
                if (MerchantSelection() == null)
                {
                    bool changed = !string.IsNullOrEmpty(merchantSelected);
                    merchantSelected = null;
                    if (!changed && !merchantSelling && merchantChoices.Count > 0) { merchantSelected = merchantChoices[0].key; merchantQuantity.SetTextWithoutNotify("1"); }
                }
                for (int index = 0; index < merchantChoices.Count; index++)
                {
                    MerchantChoice choice = merchantChoices[index];
                    // Rows are 58 units tall and anchored to the top, with a 2-unit gap. Index 2
                    // spans y -172 to -116, and the content height set below is count × 58.
                    RectTransform row = MerchantRect(merchantRows, choice.Name, Vector2.up, Vector2.one, new Vector2(0f, -(index + 1) * 58f + 2f), new Vector2(-12f, -index * 58f));
                    Image rowSurface = row.gameObject.AddComponent<Image>(); rowSurface.color = choice.key == merchantSelected ? BattleRowSelected : HudFace;
                    Button button = row.gameObject.AddComponent<Button>(); button.targetGraphic = rowSurface; HudButtonPalette(button, rowSurface.color);
                    // The lambda captures the loop-local choice, so each button selects its own
                    // key and resets the quantity to 1.
                    button.onClick.AddListener(() => { merchantSelected = choice.key; merchantQuantity.SetTextWithoutNotify("1"); UpdateMerchantDetail(true); });
                    merchantRowButtons.Add(button);
                    InventoryWidgets.Icon(row, choice.Code, choice.listing.kind, Color.white, Vector2.zero, Vector2.zero, new Vector2(7f, 8f), new Vector2(47f, 48f));
                    Text title = MerchantText(row, "Item name", choice.Name, 14, Vector2.zero, Vector2.one, new Vector2(56f, 27f), new Vector2(-8f, -3f));
                    title.resizeTextForBestFit = true; title.resizeTextMinSize = 11; title.resizeTextMaxSize = 14;
                    // Owned sums the quantities of every carried stack with this code, in long.
                    long owned = CarriedItems().Where(item => item.item_code == choice.Code).Sum(item => (long)item.quantity);
                    MerchantText(row, "Price", String.Format("{0:N0} gold each", choice.price) + (merchantSelling ? String.Format("  ·  ×{0}", choice.item.quantity) : String.Format("  ·  Owned {0}", owned)), 11, Vector2.zero, Vector2.one, new Vector2(56f, 3f), new Vector2(-8f, -29f)).color = Muted;
                }
                merchantRows.sizeDelta = new Vector2(0, merchantChoices.Count * 58);
                merchantEmpty.text = AlphaSnapshot == null ? "Loading merchant stock…"
                    : merchantChoices.Count == 0 ? (String.IsNullOrEmpty(search) ? (merchantSelling ? "No items to sell.\nEquipped, locked and favourite items are kept safe." : "No stock available.") : "No matching items.") : "";
                merchantScroll.verticalNormalizedPosition = savedPosition;
                // A full detail update keeps the icon, name and row highlights in line with the
                // rebuilt rows. The return skips the lighter update below.
                UpdateMerchantDetail(true);
                return;
            }
            UpdateMerchantDetail(false);
        }
        /// <summary>
        /// Builds the multi-line detail text. A carried item's own stats, slots, classes and
        /// max_stack take precedence over the listing's, so the sell view describes that instance.
        /// </summary>
        string MerchantDescription(MerchantChoice choice)
        {
            TownShopEntry listing = choice.listing; ItemStats raw = choice.item?.stats ?? listing.stats;
            string[] slots = choice.item?.equip_slots ?? listing.equip_slots;
            string[] classes = choice.item?.classes ?? listing.classes;
            StringBuilder text = new StringBuilder();
            text.AppendLine((listing.kind ?? "Item").ToUpperInvariant());
            if (!string.IsNullOrEmpty(listing.description)) text.AppendLine(listing.description);
            if (raw != null)
            {
                text.AppendLine(String.Format("Attack {0} · Armor {1}", raw.attack, raw.armor));
                if (raw.health != 0 || raw.mana != 0) text.AppendLine(String.Format("Health +{0} · Mana +{1}", raw.health, raw.mana));
            }
            if (slots != null && slots.Length > 0)
            {
                text.AppendLine("Slot: " + string.Join(" / ", slots).Replace('_', ' '));
                // Compare against whatever is currently worn in the first compatible slot.
                Equipment equipment = townProfile?.loadout?.equipment;
                // Reflection looks up a public Equipment field named exactly like the first slot
                // string. If there is no such field, or it holds no Item, the text reads "empty
                // slot" and the comparison uses zeros.
                Item current = equipment == null ? null : typeof(Equipment).GetField(slots[0])?.GetValue(equipment) as Item;
                // The format +0;-0;0 signs the difference. Example: attack 12 against a worn 9
                // shows +3, and an equal value shows 0.
                if (raw != null)
                    text.AppendLine(String.Format("Compared with {0}:\nAttack {1:+0;-0;0} · Armor {2:+0;-0;0}", current?.name ?? "empty slot",
                        raw.attack - (current?.stats?.attack ?? 0), raw.armor - (current?.stats?.armor ?? 0)));
            }
            if (classes != null && classes.Length > 0)
            {
                text.AppendLine("For: " + string.Join(", ", classes));
                // The warning appears only when a character is loaded and its class is missing
                // from the list.
                if (OnlineSession.Character != null && !Array.Exists(classes, x => x == OnlineSession.Character.@class))
                    text.AppendLine("Your vocation cannot equip this item.");
            }
            int maxStack = choice.item?.max_stack ?? listing.max_stack;
            if (maxStack > 1) text.AppendLine("Stacks to " + maxStack.ToString());
            if (choice.Code.EndsWith("_rune")) text.AppendLine("Stored magic · uses a rune, not your mana.");
            text.AppendLine(merchantSelling ? "Sell from this stack: " + choice.item.quantity.ToString() : "Added to your backpack after purchase.");
            return text.ToString();
        }
        /// <summary>
        /// Refreshes the wallet, tabs, totals, commit button, status and retry or return buttons.
        /// While a trade is pending or a profile update is awaited, tabs, search, rows and quantity
        /// controls are disabled.
        /// </summary>
        void UpdateMerchantDetail(bool selectionChanged)
        {
            if (!MerchantOpen) return;
            MerchantChoice choice = MerchantSelection();
            bool waiting = merchantPendingId != null || merchantAwaitProfile, near = MerchantNearby(), connected = networkReady;
            merchantWallet.text = String.Format("{0:N0} gold  ·  Bag {1}/{2}",
                townProfile?.gold ?? 0,
                townProfile?.loadout?.used ?? 0, townProfile?.loadout?.capacity ?? 0);
            merchantBuyTab.GetComponent<Image>().color = merchantSelling ? HudFace : BattleRowSelected;
            merchantSellTab.GetComponent<Image>().color = merchantSelling ? BattleRowSelected : HudFace;
            merchantBuyTab.interactable = merchantSellTab.interactable = merchantSearch.interactable = !waiting;
            foreach (var button in merchantRowButtons) button.interactable = !waiting;
            // The full pass rebuilds the detail icon and text and recolours the rows by index.
            // This relies on merchantRowButtons and merchantChoices having the same order and
            // length, which RefreshMerchant keeps by adding one button per choice.
            if (selectionChanged)
            {
                foreach (Transform child in merchantDetailIcon) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
                if (choice != null) InventoryWidgets.Icon(merchantDetailIcon, choice.Code, choice.listing.kind, Color.white, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                merchantName.text = choice?.Name ?? "Choose an item";
                merchantInfo.text = choice == null ? "Select an item to see its details and price." : MerchantDescription(choice);
                // Apply the current selection without rebuilding the scrollable rows.
                for (int index = 0; index < merchantRowButtons.Count; index++)
                    merchantRowButtons[index].GetComponent<Image>().color = merchantChoices[index].key == merchantSelected ? BattleRowSelected : HudFace;
            }
            int quantity = MerchantParsedQuantity(), limit = MerchantLimit();
            bool valid = choice != null && quantity > 0 && quantity <= limit;
            // A negative quantity counts as 0. Example: price 25 × 4 gives 100.
            long total = choice == null ? 0 : (long)choice.price * Mathf.Max(0, quantity);
            merchantUnit.text = choice == null ? "" : String.Format("{0:N0} gold per item", choice.price);
            merchantTotal.text = choice == null ? "" : "TOTAL   " + total.ToString("N0") + " gold";
            // Selling adds the total and buying subtracts it. Buying 100 with 80 gold gives -20,
            // shown as "Short 20 gold".
            long after = (townProfile?.gold ?? 0) + (merchantSelling ? total : -total);
            merchantAfter.text = choice == null ? "" : after < 0
                ? String.Format("Short {0:N0} gold", -after)
                : String.Format("After {0}: {1:N0} gold", merchantSelling ? "sale" : "purchase", after);
            bool detailEnabled = !waiting && choice != null;
            merchantQuantity.interactable = merchantMinus.interactable = merchantPlus.interactable = merchantMax.interactable = detailEnabled;
            // Commit needs a connection, the merchant nearby, no pending trade and a quantity from
            // 1 through the limit.
            merchantCommit.interactable = connected && near && !waiting && valid;
            merchantCommit.GetComponentInChildren<Text>().text = waiting ? "Waiting for confirmation…" : choice == null ? "Select an item" : String.Format("{0} {1} · {2:N0} gold", merchantSelling ? "Sell" : "Buy", Mathf.Max(1, quantity), total);
            // The catalog retry times out 8 s after merchantCatalogSentAt. A pending trade becomes
            // retryable when the server reported busy or unavailable, or after 8 s with no reply.
            bool profileRetry = AlphaSnapshot == null, profileRetryTimedOut = profileRetry && Time.realtimeSinceStartup - merchantCatalogSentAt > 8f, pendingRetry = merchantPendingId != null && (merchantCanRetry || Time.realtimeSinceStartup - merchantSentAt > 8f);
            bool dead = PlayerHealth <= 0, away = !near && MerchantNpc() != null;
            // Status checks run in priority order: disconnection, catalog loading, death,
            // distance, waiting, any notice, then quantity. A buy limit of 0 is split into not
            // enough gold or a full backpack.
            merchantStatus.text = !connected ? "Disconnected. Reconnect before trading." : profileRetry
                ? (profileRetryTimedOut ? "Stock could not be loaded. Reload to try again." : "Loading merchant stock…")
                : dead ? "Recover before trading."
                : !near ? "Walk closer to the merchant to trade."
                : waiting ? (merchantAwaitProfile ? "Confirmed. Updating your backpack…" : merchantCanRetry ? merchantNotice + " Retry safely." : Time.realtimeSinceStartup - merchantSentAt > 8f ? "Confirmation delayed. Retry the same trade safely." : "Waiting for the merchant…")
                : !string.IsNullOrEmpty(merchantNotice) ? merchantNotice
                : choice == null ? "" : quantity <= 0 ? "Enter a quantity of at least 1." : quantity > limit
                    ? (merchantSelling ? "You do not have that many in this stack." : limit == 0 ? ((townProfile?.gold ?? 0) < choice.price ? "Not enough gold." : "Your backpack is full.") : String.Format("Choose up to {0} per purchase.", limit))
                    : merchantSelling ? "Equipped, locked and favourite items are kept safe." : "Choose an item, set the quantity, then buy.";
            merchantRetry.GetComponentInChildren<Text>().text = profileRetry ? "Reload stock" : "Retry safely";
            // Both the retry and return buttons are hidden while disconnected. Return also
            // requires a merchant NPC out of reach and no pending trade.
            merchantRetry.gameObject.SetActive(connected && (profileRetryTimedOut || pendingRetry));
            merchantReturn.gameObject.SetActive(connected && away && merchantPendingId == null);
            // The status text's bottom edge moves up from 20 to 56 to leave room for a visible
            // button.
            if (merchantRetry.gameObject.activeSelf || merchantReturn.gameObject.activeSelf)
            { merchantStatus.rectTransform.offsetMin = new Vector2(20, 56); return; }
            merchantStatus.rectTransform.offsetMin = new Vector2(20, 20);
        }
        /// <summary>
        /// Sends the selected trade after checking every precondition again.
        /// </summary>
        void SubmitMerchant()
        {
            MerchantChoice choice = MerchantSelection();
            int quantity = MerchantParsedQuantity();
            // The exact call transition sets Interactable on the same event as this
            // listener. Revalidate even at that boundary instead of trusting it.
            if (choice == null || merchantPendingId != null || merchantAwaitProfile || !networkReady || !MerchantNearby() || quantity < 1 || quantity > MerchantLimit()) return;
            // The name, quantity, total and mode are recorded at send time, so the completion
            // message reports what was sent even if the selection changes.
            merchantPendingName = choice.Name; merchantPendingQuantity = quantity; merchantPendingTotal = (long)choice.price * quantity; merchantPendingSale = merchantSelling;
            merchantNotice = ""; merchantCanRetry = false; merchantSentAt = Time.realtimeSinceStartup;
            string operation = merchantSelling ? "shop_sell" : "shop_buy";
            string payload = merchantSelling
                ? JsonUtility.ToJson(new AlphaQuantity { item_id = choice.item.id, quantity = quantity })
                : JsonUtility.ToJson(new AlphaBuy { item_code = choice.Code, quantity = quantity });
            // The returned action id marks the trade as pending; null means nothing was sent and
            // leaves a notice.
            merchantPendingId = AlphaAction(operation, payload, MerchantCompleted, null);
            if (merchantPendingId == null) merchantNotice = "Trade was not sent. Reconnect and try again.";
            UpdateMerchantDetail(false);
        }
        /// <summary>
        /// Success keeps the panel waiting until the profile arrives; failure shows the server
        /// message. Either way the rows are rebuilt.
        /// </summary>
        void MerchantCompleted(bool success, string message)
        {
            merchantPendingId = null; merchantCanRetry = false;
            merchantAwaitProfile = success;
            merchantNotice = success ? String.Format("{0} {1} × {2} for {3:N0} gold.", merchantPendingSale ? "Sold" : "Bought", merchantPendingQuantity, merchantPendingName, merchantPendingTotal) : message;
            merchantDirty = true; RefreshMerchant();
        }
        void MerchantProfileReceived() { merchantAwaitProfile = false; merchantDirty = true; RefreshMerchant(); }
        /// <summary>
        /// Packets for other action ids are ignored. An alpha_result packet changes nothing here.
        /// Other packet types set the notice, and the busy and temporarily_unavailable codes allow
        /// an immediate retry.
        /// </summary>
        void MerchantReply(AlphaResult packet)
        {
            if (merchantPendingId == null || packet.action_id != merchantPendingId) return;
            if (packet.type != "alpha_result") { merchantNotice = packet.message ?? "The trade could not be confirmed."; merchantCanRetry = packet.code == "busy" || packet.code == "temporarily_unavailable"; }
        }
        void RetryMerchant()
        {
            // With no trade pending, the button reloads the catalog and restarts its 8 s timer.
            if (merchantPendingId == null) { merchantCatalogSentAt = Time.realtimeSinceStartup; RefreshAlphaState(); return; }
            // If the pending id has no pendingAlpha entry, nothing is resent.
            if (!pendingAlpha.TryGetValue(merchantPendingId, out PendingAlpha retry)) return;
            merchantSentAt = Time.realtimeSinceStartup; merchantCanRetry = false;
            // Resend the same identity rather than create a second purchase after a lost reply.
            AlphaAction(retry.operation, retry.payload, retry.completed, retry.id);
            UpdateMerchantDetail(false);
        }
        /// <summary>
        /// Identifies one life of a monster: life_id when present, otherwise the id and
        /// spawn_revision, for example "g1:3". A changed value means a respawn.
        /// </summary>
        static string MonsterLife(TownGoblinState state) => !string.IsNullOrEmpty(state.life_id) ? state.life_id : state.id + ":" + state.spawn_revision;
        /// <summary>
        /// Points the shared goblin, animator, ground height, renderers and enemy label at this
        /// actor, so the class's targeting code follows it.
        /// </summary>
        void BindMonster(WorldMonster actor) { goblin = actor.root; goblinAnimator = actor.animator; goblinGroundY = actor.groundY; goblinRenderers = goblin.GetComponentsInChildren<Renderer>(); enemyName = actor.label; }
        TownGoblinState ChooseWorldMonster(TownPacket packet, TownPlayerState self)
        {
            // On the first call only, the scene's own goblin and label are stored as the preview
            // and hidden. targetRing is reparented to this object, keeping its world position.
            if (!previewGoblin) { previewGoblin = goblin; previewEnemyName = enemyName; targetRing.transform.SetParent(transform, true); previewGoblin.gameObject.SetActive(false); previewEnemyName.gameObject.SetActive(false); }
            // When monsters is null, the single goblin entry is used. Null entries and the "none"
            // id are dropped.
            allMonsters = Array.FindAll(packet.monsters ?? new[] { packet.goblin }, m => m != null && m.id != "none");
            if (packet.corpses != null) SyncWorldCorpses(packet.corpses);
            HashSet<string> alive = new HashSet<string>();
            foreach (TownGoblinState item in allMonsters)
            {
                // When a corpse list is sent, dead monsters stay out of the alive set, so their
                // actors are destroyed below.
                if (packet.corpses != null && item.dead) continue;
                alive.Add(item.id);
                worldMonsters.TryGetValue(item.id, out WorldMonster actor);
                // A new life under the same id is a respawn. An actor that already died is kept as
                // a retired corpse until 120 s after its death; a living one is destroyed.
                if (actor != null && actor.life != MonsterLife(item))
                {
                    if (chosenMonsterId == item.id) chosenMonsterId = null;
                    // If a respawn arrives before the dying clip finishes, retain the body until its timer.
                    if (actor.died) { actor.label.gameObject.SetActive(false); retiredCorpses.Add(new RetiredCorpse { actor = actor, expires = actor.deathTime + 120f }); }
                    else DestroyMonster(actor);
                    worldMonsters.Remove(item.id); actor = null;
                }
                if (actor == null) { actor = CreateWorldMonster(item); worldMonsters.Add(item.id, actor); }
                // The died flag is sticky, so the death setup (timestamp, ground snap, Speed 0,
                // Dead true) runs only on the transition.
                bool wasDead = actor.died; actor.state = item; actor.died |= item.dead;
                if (item.dead && !wasDead) { actor.deathTime = Time.unscaledTime; actor.root.position = new Vector3(item.x, actor.groundY, item.z); actor.animator?.SetFloat("Speed", 0f); actor.animator?.SetBool("Dead", true); GroundFallenCreature(actor); }
                // Attack/hit revisions advance even while dying; no late visual is played.
                if (!actor.died)
                {
                    actor.animator?.SetFloat("Speed", item.moving ? 1f : 0f);
                    if (actor.attack != item.attack_revision) TriggerCreatureAttack(actor.animator, item);
                    if (actor.hit != item.hit_revision) actor.animator?.SetTrigger("Hit");
                }
                // Revisions are stored on every update, so attack and hit triggers fire only when
                // a value changes, never again for an old one.
                actor.attack = item.attack_revision; actor.hit = item.hit_revision;
            }
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (string id in new List<string>(worldMonsters.Keys)) if (!alive.Contains(id)) { DestroyMonster(worldMonsters[id]); worldMonsters.Remove(id); }
            // The target must still exist, be alive and have hp above 0. Otherwise a "none"
            // placeholder is used, and since that id is never in worldMonsters, the preview branch
            // below takes over.
            TownGoblinState chosen = Array.Find(allMonsters, m => m.id == chosenMonsterId && !m.dead && m.hp > 0);
            if (chosen == null) { chosenMonsterId = null; chosen = new TownGoblinState { id = "none", name = "No target", dead = true }; }
            // Keep exactly one set of animator, ground and label bindings.
            if (chosen != null && worldMonsters.TryGetValue(chosen.id, out WorldMonster chosenActor)) { BindMonster(chosenActor); chosenMonsterId = chosen.id; }
            else { goblin = previewGoblin; enemyName = previewEnemyName; goblinAnimator = goblin.GetComponentInChildren<Animator>(); goblinRenderers = goblin.GetComponentsInChildren<Renderer>(); previewGoblin.gameObject.SetActive(false); previewEnemyName.gameObject.SetActive(false); }
            return chosen;
        }
        /// <summary>
        /// Display height per creature code; codes not listed get 1.6.
        /// </summary>
        static float CreatureDisplayHeight(string code) => code == "goblin_chieftain" ? 2.16f
            : code == "hill_troll" ? 2.65f
            : code == "hill_troll_young" ? 2.1f
            : code == "giant_spider" ? 1f
            : code == "woodland_wolf" ? .9f
            : code == "ghoul" ? 1.7f
            : code == "skeleton" || code == "skeleton_archer" ? 1.75f
            : 1.6f;
        /// <summary>
        /// Each special prefab falls back to goblinPrefab when its field is unassigned. The wolf
        /// falls back when Resources finds nothing at its path.
        /// </summary>
        GameObject CreaturePrefab(TownGoblinState state) => state.creature_code switch
        {
            "woodland_wolf" => Resources.Load<GameObject>("Creatures/WoodlandWolf") ?? goblinPrefab,
            "skeleton" or "skeleton_archer" => skeletonPrefab ? skeletonPrefab : goblinPrefab,
            "ghoul" => ghoulPrefab ? ghoulPrefab : goblinPrefab,
            "giant_spider" => spiderPrefab ? spiderPrefab : goblinPrefab,
            "hill_troll" or "hill_troll_young" => trollPrefab ? trollPrefab : goblinPrefab,
            // Goblin remains the actor for any prefabless or unknown alias.
            _ => goblinPrefab
        };
        /// <summary>
        /// An attack counts as ranged for skeleton_archer, an attack_range above 2.5, or an attack
        /// name containing "arrow". Shoot is used only if the controller has that trigger, and the
        /// pending Attack trigger is reset first; otherwise Attack plays.
        /// </summary>
        void TriggerCreatureAttack(Animator animator, TownGoblinState state)
        {
            if (!animator) return;
            bool ranged = state.creature_code == "skeleton_archer" || state.attack_range > 2.5f || (state.attack_name != null && state.attack_name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0);
            if (ranged && HasAnimatorParameter(animator, "Shoot", AnimatorControllerParameterType.Trigger)) { animator.ResetTrigger("Attack"); animator.SetTrigger("Shoot"); return; }
            animator.SetTrigger("Attack");
        }
    }
}

// Character equipment, backpack, container, and mouse-only drag management.
using System;
using System.Collections;
using System.Collections.Generic;
using Quarador;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>
    /// Keeps one server-supplied loadout snapshot per open character and rebuilds its whole slot UI
    /// from that snapshot on every Render. Changes go out one at a time through Change, which holds
    /// an idempotency key until the result is known. A drag only records ids, and every drop
    /// re-resolves the item from the current snapshot by id.
    /// </summary>
    public sealed class InventoryView : MonoBehaviour
    {
        /// <summary>
        /// Backpack and depot ids act as sentinels: ViewItems, Render and PublishContainerTitle
        /// branch on them before any generic container lookup.
        /// </summary>
        public const string BackpackId = "backpack";
        public const string DepotId = "depot";
        /// <summary>
        /// Mirrors a container object in the loadout JSON. A capacity or used value of zero is
        /// treated as unreported, and ViewItems then falls back to counts taken from the items
        /// array.
        /// </summary>
        [Serializable] public class Container
        {
            public string id, name, kind, parent_id;
            /// <summary>The bag item whose space this container is; such a bag is not sold or offered while it holds the container.</summary>
            public string supplied_by_item_id;
            public int capacity, used;
            public Item[] items;
        }
        [Serializable] public class ItemStats { public int health, mana, attack, armor; }
        [Serializable] public class EffectiveStats
        {
            public int max_health, max_resource, attack_bonus, armor;
            public string resource_code;
        }
        /// <summary>
        /// Wire shape of one item as filled by JsonUtility. Field names must match the server keys
        /// exactly, because JsonUtility matches fields by name.
        /// </summary>
        [Serializable] public class Item
        {
            public string id, item_code, name, kind, rarity;
            public int quantity, max_stack;
            public bool locked, favorite, two_handed;
            public string[] equip_slots, occupies, classes;
            public ItemStats stats;
            public bool is_container;
            public string container_id;
            public int slot;
            public int container_capacity;
            /// <summary>
            /// Excluded from serialization, so it never comes from the server. Accept assigns it as
            /// the item's index within its own array each time a snapshot is taken.
            /// </summary>
            [NonSerialized] public int position;
            public string category => kind ?? "item";
            /// <summary>
            /// The rune test runs before the kind checks, so a rune gets the rune text whatever its
            /// kind. Any kind not listed, including null, falls through to the materials text.
            /// </summary>
            public string description => IsRune(this)
                ? "Stored magic. Drag into the world or click to aim. Attack runes fire at the chosen tile, even if empty. Costs zero mana; each accepted shot consumes one rune."
                : kind == "gear" ? "Equipment for your adventures in Quarador."
                : kind == "consumable" ? "Carried supplies. Right-click → Use, or drag potions onto your hotbar. Supplies work from carried bags."
                : kind == "container" ? "Double-click to open this bag in its own window."
                : kind == "tool" || kind == "key" ? "Drag onto a nearby world object, or choose Use With from its menu."
                : kind == "food" ? "Use to regenerate while safely resting outside combat."
                : "Materials collected on your travels.";
            /// <summary>
            /// Needs gear that is unlocked and either has no class list or lists the current
            /// character's class. For example, classes {"mage"} with a "warrior" character gives
            /// false, and an empty array gives true.
            /// </summary>
            public bool can_equip => kind == "gear" && !locked
                && (classes == null || classes.Length == 0 || Array.IndexOf(classes, OnlineSession.Character.@class) >= 0);
            /// <summary>
            /// Locked is checked first, so a locked item of the wrong class reports only the lock.
            /// Null means no reason, and ShowDetails appends the text only when it is non-empty.
            /// </summary>
            public string unavailable_reason => locked ? "Unlock this item before changing equipment."
                : kind == "gear" && !can_equip ? "Your class cannot equip this item." : null;
        }
        /// <summary>
        /// Holds one field per entry in Slots. Equipped maps each slot string to its field, so the
        /// two lists must stay aligned.
        /// </summary>
        [Serializable] public class Equipment
        {
            public Item head, chest, hands, legs, feet, main_hand, off_hand, neck, ring_1, ring_2;
        }
        [Serializable] public class Loadout
        {
            public string character_id;
            /// <summary>
            /// Accept and ReceiveLoadout compare revision: a lower revision than the held snapshot
            /// is dropped, and an equal one is still taken.
            /// </summary>
            public int revision, capacity, used, gold;
            /// <summary>
            /// The overflow array feeds the Unclaimed tab. The depot array is read only when no
            /// container with the depot id exists.
            /// </summary>
            public Item[] items, overflow, depot;
            public Container[] containers;
            public Equipment equipment;
            public EffectiveStats stats;
            public bool gear_changes_allowed;
            public bool combat_locked => !gear_changes_allowed;
        }
        /// <summary>
        /// Every loadout endpoint wraps the loadout in a data field, and Accept reads only that
        /// field.
        /// </summary>
        [Serializable] public class Reply { public Loadout data; }
        [Serializable] class Error { public string code, message; }
        [Serializable] class ErrorReply { public Error error; }
        /// <summary>
        /// EquipBody, SlotBody and the other body classes below are serialized with
        /// JsonUtility.ToJson. Their field names therefore form the request JSON keys.
        /// </summary>
        [Serializable] class EquipBody { public string item_id, slot; }
        [Serializable] class SlotBody { public string slot; }
        [Serializable] class DiscardBody { public string item_id; public int quantity; }
        [Serializable] class IdBody { public string item_id; }
        [Serializable] class LockBody { public string item_id; public bool locked, favorite; }
        [Serializable] class MoveBody { public string item_id, container_id; public int quantity, slot; }
        [Serializable] class SplitBody { public string item_id; public int quantity; }
        [Serializable] class MergeBody { public string item_id, target_item_id; }
        /// <summary>
        /// Receives the id of the bag item to open. OpenContainer raises it only for items flagged
        /// is_container.
        /// </summary>
        public Action<string> ContainerOpenRequested;
        /// <summary>
        /// The fixed slot list that FindItem and ShowDetails scan to locate equipped items. Its
        /// order decides which slot is reported first when one item id appears in more than one
        /// slot.
        /// </summary>
        public static readonly string[] Slots =
                { "head", "chest", "hands", "legs", "feet", "main_hand", "off_hand", "neck", "ring_1", "ring_2" };
        /// <summary>
        /// Selects which list ViewItems returns. It starts on the backpack, and ConfigureContainer
        /// maps null or empty to the backpack.
        /// </summary>
        string activeContainerId = BackpackId;
        string note = "Loading inventory…";
        /// <summary>
        /// Minus one whenever no drag from a container cell is active, or the drag started from an
        /// equipment slot.
        /// </summary>
        int draggedContainerSlot = -1;
        readonly List<Button> tabs = new List<Button>();
        readonly List<Button> itemButtons = new List<Button>();
        /// <summary>
        /// Only the value "Unclaimed" changes rendering, so any other section value shows the bag.
        /// The filter cycles All, Gear, Supplies through the filter button.
        /// </summary>
        string section = "Bag", filter = "All";
        public string ActiveContainerId => activeContainerId;
        /// <summary>
        /// Clears the selection because the selected item may not exist in the newly shown
        /// container, then rebuilds the view.
        /// </summary>
        public void ConfigureContainer(string id)
        {
            activeContainerId = string.IsNullOrEmpty(id) ? BackpackId : id;
            selectedId = null; selectedSlot = null;
            Render();
        }
        /// <summary>
        /// Handles loadouts that carry no containers array. It synthesizes a single backpack
        /// container from the top-level capacity, used and items, so that ContainerById lookups
        /// still find the backpack. A non-empty containers array is left untouched.
        /// </summary>
        static void NormalizeContainers(Loadout value)
        {
            if (value == null) return;
            if (value.containers != null && value.containers.Length > 0) return;
            value.containers = new[]
            {
                new Container
                {
                    id = BackpackId, name = "Backpack", kind = BackpackId, parent_id = "",
                    capacity = value.capacity, used = value.used, items = value.items ?? Array.Empty<Item>()
                }
            };
        }
        /// <summary>
        /// Linear scan that returns the first container whose id matches. Null entries are skipped
        /// through the empty-string fallback, and a null or empty id always yields null.
        /// </summary>
        Container ContainerById(string id)
        {
            if (snapshot?.containers == null || string.IsNullOrEmpty(id)) return null;
            foreach (var c in snapshot.containers) if ((c?.id ?? "") == id) return c;
            return null;
        }
        bool IsDepotView => activeContainerId == DepotId;
        bool IsBackpackView => activeContainerId == BackpackId;
        public Action<string, string> ContainerTitleChanged;
        void PublishContainerTitle()
        {
            // With no subscriber nothing is computed. A missing generic container falls back to
            // showing its raw id as the title.
            if (ContainerTitleChanged == null) return;
            if (IsBackpackView) { ContainerTitleChanged(BackpackId, "Backpack"); return; }
            if (IsDepotView) { ContainerTitleChanged(DepotId, "Depot"); return; }
            var container = ContainerById(activeContainerId);
            ContainerTitleChanged(activeContainerId, container?.name ?? activeContainerId);
        }
        /// <summary>
        /// Returns the active view's items together with the capacity and used counts to display.
        /// Backpack values come straight from the loadout. The depot prefers a depot container and
        /// otherwise uses the flat depot array. Any other id needs a matching container, or the
        /// view is empty.
        /// </summary>
        Item[] ViewItems(out int capacity, out int used)
        {
            capacity = used = 0;
            if (snapshot == null) return Array.Empty<Item>();
            if (IsBackpackView)
            {
                capacity = snapshot.capacity;
                used = snapshot.used;
                return snapshot.items ?? Array.Empty<Item>();
            }
            if (IsDepotView)
            {
                var depot = ContainerById(DepotId);
                if (depot != null)
                {
                    // Storage beyond an unreported limit must remain visible and draggable.
                    capacity = depot.capacity > 0 ? depot.capacity
                        : Mathf.Max(depot.items?.Length ?? 0, snapshot.capacity);
                    used = depot.used > 0 ? depot.used : (depot.items?.Length ?? 0);
                    return depot.items ?? Array.Empty<Item>();
                }
                // Flat depot array: its capacity is at least the item count and never below the
                // backpack capacity.
                var legacy = snapshot.depot ?? Array.Empty<Item>();
                capacity = Mathf.Max(legacy.Length, snapshot.capacity);
                used = legacy.Length;
                return legacy;
            }
            var generic = ContainerById(activeContainerId);
            if (generic == null) return Array.Empty<Item>();
            // Zero capacity or used counts are replaced by the number of items, so a container
            // that reports neither shows exactly its items.
            capacity = generic.capacity > 0 ? generic.capacity : (generic.items?.Length ?? 0);
            used = generic.used > 0 ? generic.used : (generic.items?.Length ?? 0);
            return generic.items ?? Array.Empty<Item>();
        }
        /// <summary>
        /// Searches in a fixed order: backpack, flat depot, overflow, equipment slots, then every
        /// container. The first id match wins. The items and overflow arrays can be iterated
        /// without null checks because Accept rejects any loadout in which either is null.
        /// </summary>
        Item FindItem(string id)
        {
            if (snapshot == null || string.IsNullOrEmpty(id)) return null;
            foreach (var item in snapshot.items) if (item?.id == id) return item;
            if (snapshot.depot != null) foreach (var item in snapshot.depot) if (item?.id == id) return item;
            foreach (var item in snapshot.overflow) if (item?.id == id) return item;
            foreach (var slot in Slots)
            {
                var item = Equipped(slot);
                if (item?.id == id) return item;
            }
            if (snapshot.containers != null)
                foreach (var c in snapshot.containers)
                    if (c?.items != null) foreach (var item in c.items) if (item?.id == id) return item;
            return null;
        }
        /// <summary>
        /// A non-empty container_id sent by the server takes precedence. Otherwise membership is
        /// tested in the backpack, the flat depot, then each container. An unknown item, or a null
        /// one, is reported as being in the backpack.
        /// </summary>
        string ItemContainerId(Item item)
        {
            if (item == null) return BackpackId;
            if (!string.IsNullOrEmpty(item.container_id)) return item.container_id;
            if (snapshot?.items != null && Array.Exists(snapshot.items, x => (x?.id ?? "") == item.id)) return BackpackId;
            if (snapshot?.depot != null && Array.Exists(snapshot.depot, x => (x?.id ?? "") == item.id)) return DepotId;
            if (snapshot?.containers != null)
                foreach (var c in snapshot.containers)
                    if (c?.items != null && Array.Exists(c.items, x => (x?.id ?? "") == item.id)) return c.id;
            return BackpackId;
        }
        // Mirror the server's order: a fixed backpack keeps gaps and honours
        // each item's reported slot. Legacy responses without slots stay packed.
        static Item[] ArrangeContainerSlots(List<Item> items, int capacity)
        {
            // The grid holds at least one cell per item, so every item is placed. Example:
            // capacity 4 with items A(slot 2), B(slot 2) and C(slot -1). A takes cell 2, while B
            // collides and C has no slot, so both wait. The cursor then fills cell 0 with B and
            // cell 1 with C, giving [B, C, A, empty].
            var size = Math.Max(capacity, items.Count);
            var arranged = new Item[size];
            var unplaced = new List<Item>();
            foreach (var item in items)
            {
                // A slot out of range, negative, or already taken sends the item to the packing
                // pass rather than overwriting the earlier item.
                if (item.slot >= 0 && item.slot < size && arranged[item.slot] == null) arranged[item.slot] = item;
                else unplaced.Add(item);
            }
            int cursor = 0;
            foreach (var item in unplaced)
            {
                while (cursor < size && arranged[cursor] != null) cursor++;
                if (cursor < size) arranged[cursor] = item;
            }
            return arranged;
        }
        /// <summary>
        /// Move, split and merge all pass through Change. Their operation names map to container
        /// commands, so they take the ContainerAction route rather than the loadout endpoint.
        /// </summary>
        void RequestMove(Item item, string containerId, int slot, int quantity) => Change("move",
                JsonUtility.ToJson(new MoveBody { item_id = item.id, container_id = containerId, quantity = quantity, slot = slot }));
        void RequestSplit(Item item, int quantity) => Change("split",
                JsonUtility.ToJson(new SplitBody { item_id = item.id, quantity = quantity }));
        void RequestMerge(Item item, Item target) => Change("merge",
                JsonUtility.ToJson(new MergeBody { item_id = item.id, target_item_id = target.id }));
        /// <summary>
        /// Two distinct, unlocked items with the same item_code stack only if the stack limit
        /// exceeds one. The first item's max_stack is used when positive, otherwise the second's.
        /// For example, limits 0 and 20 give 20, so they stack. Limits 0 and 0 give max(1, 0) = 1,
        /// so they do not.
        /// </summary>
        static bool Stackable(Item a, Item b)
        {
            if (a == null || b == null || a.id == b.id || a.locked || b.locked) return false;
            if (a.item_code != b.item_code) return false;
            int max = Mathf.Max(1, a.max_stack > 0 ? a.max_stack : b.max_stack);
            return max > 1;
        }
        void OpenContainer(Item item)
        {
            if (item == null || !item.is_container) return;
            ContainerOpenRequested?.Invoke(item.id);
        }
        /// <summary>
        /// Tests only the scrolling slot area, the open quantity prompt, the open context menu, and
        /// the detail panel when not in compact mode. A release over any other part of the root
        /// rectangle counts as outside the inventory.
        /// </summary>
        bool PointerInsideInventoryUI(Vector2 screenPosition, Camera camera)
        {
            if (!root) return false;
            // The panel spans the full HUD width for button layout; its transparent margins
            // must not block the world, e.g. while discarding a ground item.
            if (RectTransformUtility.RectangleContainsScreenPoint(viewport, screenPosition, camera))
                return true;
            if (stackPromptRoot && stackPromptRoot.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(stackPromptRoot, screenPosition, camera))
                return true;
            if (contextMenuRoot && contextMenuRoot.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(contextMenuRoot, screenPosition, camera))
                return true;
            if (!CompactBag && detail && detail.gameObject.activeSelf
                    && RectTransformUtility.RectangleContainsScreenPoint(detail, screenPosition, camera))
                return true;
            return false;
        }

        public Loadout Current => snapshot;
        public bool Pending => pendingKey != null;

        // Called by ActorActions after its shared retry and duplicate-response
        // handling completes.  Container storage does not advance the inventory
        // loadout revision, so the inventory controller must clear its own
        // pending state here instead of refetching to look for a new revision.
        public void CompleteContainerAction(string actionId, bool success, string message)
        {
            // Ignores completions that do not match the held key or arrive when no container
            // change is pending. A late or duplicate completion therefore cannot clear a newer
            // pending change.
            if (string.IsNullOrEmpty(actionId) || pendingKey != actionId || pendingContainerOp == null) return;
            busy = false;
            pendingContainerOp = null;
            pendingKey = null;
            pendingBody = null;
            // A success with no message uses a default text, and so does a failure. Unlike Send's
            // loadout path, no refetch follows here.
            note = success
                ? (string.IsNullOrEmpty(message) ? "Inventory updated." : message)
                : (string.IsNullOrEmpty(message) ? "This change was rejected. Nothing was assumed locally." : message);
            Render();
        }

        /// <summary>
        /// Maps the three storage operations to their container command names. Null for every other
        /// operation tells Change to use the loadout endpoint instead.
        /// </summary>
        static string AlphaContainerOperation(string operation)
        {
            switch (operation)
            {
                case "move": return "container_move";
                case "split": return "container_split";
                case "merge": return "container_merge";
                default: return null;
            }
        }

        // Character-safe equipment and backpack management.
        // The server owns inventory; responses always replace this snapshot.
        Loadout snapshot;
        /// <summary>
        /// True while a fetch or change request is in flight. Fetch, Change, drags and most buttons
        /// refuse to start while it is set.
        /// </summary>
        bool busy;
        /// <summary>
        /// pendingKey is the idempotency key of the one outstanding change. While it is set, Retry
        /// resends the same pendingBody with the same key, so a change the server already applied
        /// is not applied twice.
        /// </summary>
        string ownerId, ownerToken, pendingPath, pendingBody, pendingKey, pendingContainerOp;
        /// <summary>
        /// The slot chosen with CycleSlot for the selected gear. ShowDetails resets it whenever the
        /// selection moves to another item.
        /// </summary>
        string targetSlot;
        /// <summary>
        /// Unscaled time before which Retry and the refresh button stay disabled. Failures push it
        /// at least two seconds ahead.
        /// </summary>
        float retryAt;
        string draggedId, draggedSlot, draggedContainerId;
        /// <summary>
        /// Set when a drop has already been handled by a container cell or a hotbar binding. The
        /// following FinishItemDrag then skips its world drop, and FinishItemDrag clears the flag
        /// again.
        /// </summary>
        bool suppressGroundDrop;
        RectTransform dragGhost;
        PointerEventData dragPointer;
        RectTransform root, viewport, content, detail, equipmentFigure;
        Text wallet, capacity, message, detailName, detailBody;
        Button retry, primary, protect, slotChoice, discard;
        bool discardConfirm;
        string selectedId, selectedSlot;
        bool sortByName;
        ScrollRect scroll;
        Button sortControl;
        /// <summary>
        /// Both values are computed by Render before any AddSlot call. AddSlot reads them to place
        /// bag cells beside or below the equipment grid.
        /// </summary>
        Vector2 bagOrigin;
        float gearWidth;

        // Action calls are fire-and-forget so the inventory view can keep its immediate
        // busy/pending UI feedback instead of waiting for this async completion.
        public Func<string, string, string, bool> ContainerAction;
        /// <summary>
        /// True between Change registering a container command and CompleteContainerAction or a
        /// failed hand-off clearing it.
        /// </summary>
        bool ContainerChangePending => pendingContainerOp != null;

        /// <summary>
        /// A different character or token discards the old snapshot, key and selection, so data
        /// from another session is never shown or resent. Render runs before the fetch so the empty
        /// loading state appears at once.
        /// </summary>
        public void Open(string initialSection = "Bag")
        {
            if (!OnlineSession.Active) return;
            section = initialSection;
            if (ownerId != OnlineSession.Character.id || ownerToken != OnlineSession.Token)
            {
                snapshot = null;
                pendingKey = null;
                pendingContainerOp = null;
                selectedId = null;
                ownerId = OnlineSession.Character.id;
                ownerToken = OnlineSession.Token;
            }
            gameObject.SetActive(true);
            Render();
            StartCoroutine(Fetch());
        }
        /// <summary>
        /// Disabling stops any running request coroutine, which would otherwise leave busy stuck at
        /// true. Clearing it lets the view work again after reopening. pendingKey is kept so Retry
        /// can still resend.
        /// </summary>
        void OnDisable() { CancelItemDrag(); StopAllCoroutines(); busy = false; }
        bool SameSession => OnlineSession.Active && ownerId == OnlineSession.Character.id && ownerToken == OnlineSession.Token;
        /// <summary>
        /// Returns null on a parse exception, so callers treat unreadable JSON and missing data the
        /// same way.
        /// </summary>
        static T Read<T>(string json) where T : class
        {
            try { return JsonUtility.FromJson<T>(json); } catch { return null; }
        }
        static bool ValidItem(Item item) => !string.IsNullOrEmpty(item?.id);
        /// <summary>
        /// Rejects a reply that belongs to another character, reports capacity below 1, or lacks
        /// items, overflow, equipment or stats. An older revision returns true without replacing
        /// anything, so callers do not report it as an error. An accepted snapshot has positions
        /// assigned, syncs gold, re-renders, and is relayed to every other inventory view.
        /// </summary>
        bool Accept(string json)
        {
            var value = Read<Reply>(json)?.data;
            if (value == null || value.character_id != ownerId || value.capacity < 1
                    || value.items == null || value.overflow == null || value.equipment == null
                    || value.stats == null) return false;
            // Stale replies count as handled: returning false here would make Send show the
            // unreadable-response message for a valid but outdated reply.
            if (snapshot != null && value.revision < snapshot.revision) return true;
            NormalizeContainers(value);
            snapshot = value;
            for (int index = 0; index < snapshot.items.Length; index++) snapshot.items[index].position = index;
            if (snapshot.containers != null)
                foreach (var c in snapshot.containers)
                    if (c?.items != null)
                        for (int i = 0; i < c.items.Length; i++) c.items[i].position = i;
            OnlineSession.Character.gold = snapshot.gold;
            Render();
            // relaying is static, so a loadout passed on by ReceiveLoadout is not broadcast again
            // by any view, which prevents endless echo between views.
            if (!relaying)
                foreach (var view in FindObjectsByType<InventoryView>(FindObjectsSortMode.None))
                    if (view != this) view.ReceiveLoadout(snapshot);
            return true;
        }
        /// <summary>
        /// The optional after text replaces the default status note on success. Send passes its
        /// result message this way. Send clears busy before starting this fetch, because the busy
        /// guard here would otherwise skip it.
        /// </summary>
        IEnumerator Fetch(string after = null)
        {
            if (busy || !SameSession) yield break;
            busy = true; note = "Refreshing your inventory…";
            long code = 0; string json = null;
            yield return OnlineSession.Request(
                    "GET", "/characters/" + ownerId + "/loadout", null, null,
                    (status, body) => { code = status; json = body; });
            busy = false;
            if (!SameSession) yield break;
            if (code == 401) { Expire(); yield break; }
            // On success, a key still pending, for example after a failed hand-off, makes the note
            // ask the player to retry. The note then falls back to hints that depend on the view
            // mode.
            if (code == 200 && Accept(json))
                note = after ?? (pendingKey != null ? "A change needs confirmation. Tap Retry." : IsDepotView
                        ? "Drag items between Depot and Backpack to store or withdraw."
                        : CompactBag ? "Drag items to gear or world targets."
                        : "Tap to inspect. Hold and drag to equip or return gear to your backpack.");
            else
            {
                note = Read<ErrorReply>(json)?.error?.message ?? "Inventory unavailable. Tap Refresh to retry.";
                // The retry delay is the larger of two seconds and the session's reported
                // retry-after value.
                retryAt = Time.unscaledTime + Mathf.Max(2,
                        OnlineSession.RetryAfterSeconds);
            }
            Render();
        }
        /// <summary>
        /// A pending change is resent with its stored body and key, and only when no change is
        /// pending is the loadout refetched.
        /// </summary>
        void Retry()
        {
            if (busy || Time.unscaledTime < retryAt) return;
            if (pendingKey != null) { StartCoroutine(Send()); return; }
            StartCoroutine(Fetch());
        }
        /// <summary>
        /// Only one change can be outstanding: calls made while busy, while a key is pending, or
        /// after the session changed are dropped silently. Each accepted call gets a fresh GUID as
        /// its idempotency key.
        /// </summary>
        public void Change(string operation, string body)
        {
            if (busy || pendingKey != null || !SameSession) return;
            pendingBody = body; pendingKey = Guid.NewGuid().ToString();
            // container_move, container_split and container_merge are Alpha commands.
            if (AlphaContainerOperation(operation) != null)
            {
                pendingContainerOp = operation;
                pendingPath = null;
                // Fire and forget. The dedicated actions.cs flow owns container
                // requirements, duplicate responses and idempotency retries; this
                // inventory controller only registers the pending operation and
                // refreshes its own snapshot once the action responds.
                StartCoroutine(Send());
                return;
            }
            // Keep the original owner API path for loadout changes.
            pendingContainerOp = null;
            // Loadout operations such as equip, unequip, lock, discard and claim-overflow post to
            // this path under the owning character.
            pendingPath = "/characters/" + ownerId + "/loadout/" + operation;
            StartCoroutine(Send());
        }
        /// <summary>
        /// Container changes are handed to ContainerAction and end here. When the hand-off
        /// succeeds, busy stays true and the key stays pending until CompleteContainerAction runs.
        /// Loadout changes are posted and their reply is then handled by status.
        /// </summary>
        IEnumerator Send()
        {
            busy = true; note = "Saving your change…"; Render();
            if (ContainerChangePending)
            {
                string command = AlphaContainerOperation(pendingContainerOp);
                bool accepted = ContainerAction != null && ContainerAction(command, pendingBody, pendingKey);
                // A missing or refusing ContainerAction keeps the key and body, so Retry re-enters
                // Send with the same change.
                if (!accepted)
                {
                    busy = false; note = "Connection interrupted. Tap Retry to confirm the same change.";
                    retryAt = Time.unscaledTime + Mathf.Max(2, OnlineSession.RetryAfterSeconds);
                    Render();
                }
                yield break;
            }
            long code = 0; string json = null;
            yield return OnlineSession.Request("POST", pendingPath, pendingBody, pendingKey,
                    (status, body) => { code = status; json = body; });
            busy = false;
            if (!SameSession) yield break;
            if (code == 401) { Expire(); yield break; }
            // A status of 0 (no response), 5xx and 429 are treated as transient. The key is kept,
            // so the retry carries the same idempotency key.
            if (code == 0 || code >= 500 || code == 429)
            {
                note = "Connection interrupted. Tap Retry to confirm the same change.";
                retryAt = Time.unscaledTime + Mathf.Max(2, OnlineSession.RetryAfterSeconds); Render(); yield break;
            }
            if (code >= 200 && code < 300)
            {
                // An unreadable 2xx reply keeps the key as well: the change may have been applied,
                // and retrying with the same key lets the server answer again without applying it
                // twice.
                if (!Accept(json))
                {
                    note = "Response unreadable. Retry to confirm your change.";
                    retryAt = Time.unscaledTime + 2; Render(); yield break;
                }
                // The key is cleared before the follow-up fetch, so that fetch's note reports the
                // update rather than asking for a retry.
                pendingKey = null; yield return Fetch("Inventory updated.");
            }
            else
            {
                // Any other status is a final rejection. The key is dropped and the loadout
                // refetched, so the view shows server state together with the server's message.
                pendingKey = null;
                string message = Read<ErrorReply>(json)?.error?.message
                        ?? "This change was rejected. Nothing was assumed locally.";
                yield return Fetch(message);
            }
        }
        void Expire()
        {
            // A 401 clears the stored session before leaving the scene, so SameSession fails for
            // any coroutine still running.
            OnlineSession.Clear();
            // Invalid credentials end the authenticated city session immediately.
            SceneManager.LoadScene("QuaradorOpening");
        }
        /// <summary>
        /// Maps a slot name to its equipment field. Unknown names give null, and so does an item
        /// object with an empty id, so callers treat both as an empty slot.
        /// </summary>
        Item Equipped(string slot)
        {
            var value = snapshot?.equipment;
            if (value == null) return null;
            var item = slot switch
            {
                "head" => value.head,
                "chest" => value.chest,
                "hands" => value.hands,
                "legs" => value.legs,
                "feet" => value.feet,
                "main_hand" => value.main_hand,
                "off_hand" => value.off_hand,
                "neck" => value.neck,
                "ring_1" => value.ring_1,
                "ring_2" => value.ring_2,
                _ => null
            };
            return ValidItem(item) ? item : null;
        }
        Item Selected() => FindItem(selectedId);
        static bool IsGear(Item item) => item?.kind == "gear";
        /// <summary>
        /// Example: "main_hand" becomes "MAIN HAND".
        /// </summary>
        static string SlotName(string slot) => slot.Replace('_', ' ').ToUpperInvariant();
        /// <summary>
        /// Gear takes its icon from its first equip slot, and both ring slots share the "ring"
        /// icon. Gear with no slots shows "armor", while other items use their kind.
        /// </summary>
        static string IconKind(Item item) => item.kind == "gear"
                ? (item.equip_slots == null || item.equip_slots.Length == 0 ? "armor"
                    : item.equip_slots[0].StartsWith("ring") ? "ring" : item.equip_slots[0])
                : item.kind;
        /// <summary>
        /// The "+0;-0;0" format signs non-zero values, so 3 shows as +3, -2 as -2, and 0 as 0.
        /// </summary>
        static string StatsText(ItemStats s) => s == null ? "No stat bonuses"
                : $"{s.attack:+0;-0;0} attack · {s.armor:+0;-0;0} armor\n{s.health:+0;-0;0} health · {s.mana:+0;-0;0} mana";
        static string StatsText(EffectiveStats s) => s == null ? ""
                : $"{s.max_health} health · +{s.attack_bonus} attack · {s.armor} armor" +
                    (s.max_resource > 0 ? $" · {s.max_resource} mana" : "");
        /// <summary>
        /// Two-handed gear always targets main_hand. Otherwise the slot picked with CycleSlot is
        /// used if the item lists it, else the first listed slot. Gear with no slots yields null.
        /// </summary>
        string Destination(Item item)
        {
            if (item.two_handed) return "main_hand";
            if (item.equip_slots == null || item.equip_slots.Length == 0) return null;
            return Array.IndexOf(item.equip_slots, targetSlot) >= 0 ? targetSlot : item.equip_slots[0];
        }
        /// <summary>
        /// Shows the stat change of equipping the selected bag item, and nothing when an equipped
        /// item is being inspected. Example: a two-handed sword with attack 5 replaces a main-hand
        /// weapon with attack 3 and an off-hand shield with armor 4, giving +2 attack and -4 armor.
        /// </summary>
        string Comparison(Item item)
        {
            if (!IsGear(item) || !string.IsNullOrEmpty(selectedSlot)) return "";
            var destination = Destination(item);
            if (destination == null) return "";
            var occupied = new List<Item>();
            var current = Equipped(destination);
            if (current != null) occupied.Add(current);
            if (item.two_handed)
            {
                var off = Equipped("off_hand");
                // The id check stops an item that sits in both hand slots from being subtracted
                // twice.
                if (off != null && !occupied.Exists(x => x.id == off.id)) occupied.Add(off);
            }
            var change = new ItemStats
            {
                health = item.stats?.health ?? 0,
                mana = item.stats?.mana ?? 0,
                attack = item.stats?.attack ?? 0,
                armor = item.stats?.armor ?? 0
            };
            foreach (var old in occupied)
            {
                change.health -= old.stats?.health ?? 0;
                change.mana -= old.stats?.mana ?? 0;
                change.attack -= old.stats?.attack ?? 0;
                change.armor -= old.stats?.armor ?? 0;
            }
            return "CHANGE IF EQUIPPED\n" + StatsText(change) + "\nReplaces: "
                    + (occupied.Count == 0 ? "Empty slot" : string.Join(", ",
                            occupied.ConvertAll(x => x.name))) + "\n";
        }
        /// <summary>
        /// Priority order: claiming an unclaimed item, then using a carried supply, then equipment
        /// changes. Equipment changes are blocked during combat, while claims and uses are not.
        /// </summary>
        void PerformSelected()
        {
            var item = Selected();
            if (item == null) return;
            if (Array.Exists(snapshot.overflow, x => x.id == item.id))
            {
                Change("claim-overflow", JsonUtility.ToJson(new IdBody { item_id = item.id }));
                return;
            }
            if (!IsGear(item) && !IsDepotView && !item.locked && CanUseCarriedItem(item)
                    && ItemUseRequested != null)
            {
                ItemUseRequested(item);
                return;
            }
            if (snapshot.combat_locked) return;
            if (!string.IsNullOrEmpty(selectedSlot))
                Change("unequip", JsonUtility.ToJson(new SlotBody { slot = selectedSlot }));
            else if (item.can_equip)
                Change("equip", JsonUtility.ToJson(new EquipBody { item_id = item.id, slot = Destination(item) }));
        }
        /// <summary>
        /// Sends the flipped lock state and passes favorite through unchanged, so the server keeps
        /// it.
        /// </summary>
        void ToggleLock()
        {
            var item = Selected(); if (item == null) return;
            Change("lock", JsonUtility.ToJson(new LockBody { item_id = item.id, locked = !item.locked, favorite = item.favorite }));
        }
        // Mouse drag and click-to-inspect contract: Hud/inventory UI.
        Item DraggedItem()
        {
            // A drag from equipment resolves through its slot, and any other drag through its id.
            if (draggedSlot != null) return Equipped(draggedSlot);
            return FindItem(draggedId);
        }
        /// <summary>
        /// Refuses to start while no snapshot exists, a request or change is outstanding, or the
        /// session changed. It records the source, then checks lock, gear-slot and combat rules,
        /// setting a note and clearing state on each refusal. An accepted drag builds a floating
        /// ghost and highlights every valid target at once.
        /// </summary>
        public bool BeginItemDrag(string id, string slot, string containerId, int containerSlot, PointerEventData e)
        {
            CancelItemDrag();
            if (snapshot == null || busy || Pending || !SameSession) return false;
            draggedId = id; draggedSlot = slot;
            // Container coordinates are kept only for drags from a cell. Equipment drags clear
            // them, so the drop code can tell the two apart.
            draggedContainerId = slot == null ? containerId : null;
            draggedContainerSlot = slot == null ? containerSlot : -1;
            var item = DraggedItem();
            // The id comparison guards against a slot drag where the equipped item differs from
            // the id given by the caller.
            if (item == null || item.id != id || item.locked)
            {
                note = "Unlock this item before moving it."; CancelItemDrag(); return false;
            }
            bool rune = IsRune(item);
            bool gear = item.kind == "gear";
            bool fromGear = slot != null;
            if (fromGear && !gear)
            {
                note = "Only equipment can be moved to gear slots."; CancelItemDrag(); return false;
            }
            if (fromGear && snapshot.combat_locked)
            {
                note = "Finish your encounter before changing equipment."; CancelItemDrag(); return false;
            }
            if (!fromGear && gear && snapshot.combat_locked)
            {
                note = "Finish your encounter before changing equipment."; CancelItemDrag(); return false;
            }
            // Plain items such as materials can only start a drag from a known container cell.
            // Gear and runes are exempt from this rule.
            if (!fromGear && !rune && !gear && string.IsNullOrEmpty(containerId)) { note = "This item cannot be moved from here."; CancelItemDrag(); return false; }
            // Follow with a floating copy so the source never moves. If a new
            // update recreates buttons, the release is rebound by item identity.
            dragGhost = InventoryWidgets.Rect(root, "Dragged item", new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                    new Vector2(-30, -30), new Vector2(30, 30));
            // The ghost must not block raycasts, otherwise the drop target under the pointer would
            // never receive the release.
            dragGhost.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            var image = dragGhost.gameObject.AddComponent<Image>();
            image.color = new Color(.08f, .10f, .11f, .95f); image.raycastTarget = false;
            InventoryWidgets.Icon(dragGhost, item.item_code, IconKind(item), InventoryWidgets.Rarity(item.rarity),
                    Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5));
            // Unclaimed cells are never highlighted. Equipment cells use ValidDrop, and container
            // cells use ValidContainerDrop.
            foreach (var button in itemButtons)
            {
                var target = button.GetComponent<InventoryDragSlot>();
                if (target && !target.Unclaimed)
                {
                    // Highlight every currently valid target; a drag does not
                    // need successful hover observation before showing it.
                    if (target.Slot != null && ValidDrop(item, target.Slot))
                    {
                        var outline = button.GetComponent<Outline>();
                        outline.effectColor = new Color(.25f, .85f, .70f);
                        outline.effectDistance = new Vector2(2, -2);
                    }
                    else if (target.Slot == null && target.ContainerId != null
                            && ValidContainerDrop(item, target))
                    {
                        var outline = button.GetComponent<Outline>();
                        outline.effectColor = new Color(.25f, .85f, .70f);
                        outline.effectDistance = new Vector2(2, -2);
                    }
                }
            }
            if (scroll) scroll.StopMovement();
            note = IsRune(item) ? "Drop onto reachable ground to fire. Right-click or Esc to cancel."
                : slot != null ? "Drop into your backpack to unequip."
                : draggedContainerId != null ? "Drop into another slot or container."
                : "Drop onto a highlighted equipment slot.";
            MoveItemDrag(e);
            return true;
        }
        /// <summary>
        /// Convenience overload for callers without a cell: the backpack is assumed with slot -1.
        /// </summary>
        public bool BeginItemDrag(string id, string slot, PointerEventData e)
            => BeginItemDrag(id, slot, BackpackId, -1, e);
        /// <summary>
        /// Rune drags also report their hover position to the world. Rune ghosts are offset 34
        /// pixels right and down so the aimed tile stays visible.
        /// </summary>
        public void MoveItemDrag(PointerEventData e)
        {
            dragPointer = e;
            if (draggedId != null && IsRune(DraggedItem()))
                WorldItemHover?.Invoke(DraggedItem(), e.position);
            if (dragGhost && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    root, e.position, e.pressEventCamera, out var local))
                dragGhost.localPosition = new Vector3(local.x + (IsRune(DraggedItem()) ? 34 : 0),
                        local.y + (IsRune(DraggedItem()) ? -34 : 0), 0f);
        }
        /// <summary>
        /// Auto-scrolls the slot list while a drag is held within 30 pixels of the top or bottom
        /// edge, and only when the content is taller than the viewport. Example: content 900 and
        /// viewport 500 leave 400 scrollable pixels. At 60 fps, 300 px/s moves 5 px per frame,
        /// which is 0.0125 normalized.
        /// </summary>
        void TickItemDrag()
        {
            if (!dragGhost || dragPointer == null || !scroll
                    || content.rect.height <= viewport.rect.height) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    viewport, dragPointer.position, dragPointer.pressEventCamera, out var local))
            {
                var visible = viewport.rect;
                if (local.x < visible.xMin || local.x > visible.xMax) return;
                float direction = local.y > visible.yMax - 30f ? 1
                        : local.y < visible.yMin + 30f ? -1 : 0;
                scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition
                        + direction * 300f * Time.unscaledDeltaTime
                        / (content.rect.height - viewport.rect.height));
            }
        }
        /// <summary>
        /// A drag from equipment may only land on a null target, meaning bag space. A bag item
        /// needs an equippable target slot listed by the item, and two-handed items accept only
        /// main_hand.
        /// </summary>
        bool ValidDrop(Item item, string target)
        {
            if (item == null || item.locked || snapshot.combat_locked || busy || Pending) return false;
            if (draggedSlot != null) return target == null; // Only empty bag space unequips.
            return target != null && item.can_equip && item.equip_slots != null
                    && Array.IndexOf(item.equip_slots, target) >= 0
                    && (!item.two_handed || target == "main_hand");
        }
        /// <summary>
        /// Equipped gear may only go to a backpack cell. Other drags need a container cell other
        /// than the source cell, and an occupant that is neither the item itself nor locked.
        /// </summary>
        bool ValidContainerDrop(Item item, InventoryDragSlot target)
        {
            if (item == null || item.locked || busy || Pending || !SameSession) return false;
            // Equipped gear can only return to the backpack.
            if (draggedSlot != null) return target.Slot == null && target.ContainerId == BackpackId;
            if (target.Slot != null || string.IsNullOrEmpty(target.ContainerId)) return false;
            if (draggedContainerId == target.ContainerId && draggedContainerSlot == target.ContainerSlot) return false;
            var occupant = target.ItemId != null ? FindItem(target.ItemId) : null;
            if (occupant != null && occupant.id == item.id) return false;
            return occupant == null || !occupant.locked;
        }
        /// <summary>
        /// Runes are ignored here because FinishItemDrag handles them. The id and source slot are
        /// copied before CancelItemDrag clears the drag state.
        /// </summary>
        public void DropItem(string target)
        {
            if (draggedId == null) return;
            if (IsRune(DraggedItem())) return;
            var item = DraggedItem();
            bool valid = SameSession && ValidDrop(item, target);
            string id = draggedId, fromSlot = draggedSlot;
            CancelItemDrag();
            if (!valid)
            {
                note = "That item cannot go in this slot. Drop equipped gear into your backpack to remove it.";
                return;
            }
            selectedId = null; selectedSlot = null;
            if (fromSlot != null)
                Change("unequip", JsonUtility.ToJson(new SlotBody { slot = fromSlot }));
            else
                Change("equip", JsonUtility.ToJson(new EquipBody { item_id = id, slot = target }));
        }
        /// <summary>
        /// Re-validates at release time, because the snapshot may have changed since the drag
        /// began.
        /// </summary>
        public void DropOnContainer(InventoryDragSlot target, bool shift)
        {
            // The same mouse-release callback serves all inventory containers.
            // Gear changes continue through the owner-authoritative loadout route,
            // while container storage uses the actions revision and idempotency route.
            if (draggedId == null || target == null) return;
            var item = DraggedItem();
            if (!ValidContainerDrop(item, target)) return;
            var occupant = string.IsNullOrEmpty(target.ItemId) ? null : FindItem(target.ItemId);
            string id = draggedId;
            string destinationContainer = target.ContainerId;
            int destinationSlot = target.ContainerSlot;
            bool fromGear = draggedSlot != null;
            string gearSlot = draggedSlot;
            int quantity = item.quantity;
            // Set before CancelItemDrag so that the FinishItemDrag that follows the release does
            // not also drop the item into the world.
            suppressGroundDrop = true;
            CancelItemDrag();
            selectedId = null; selectedSlot = null;
            if (fromGear)
            {
                if (destinationContainer != BackpackId || occupant != null)
                {
                    note = "Unequip into your backpack first, then move between containers.";
                    return;
                }
                Change("unequip", JsonUtility.ToJson(new SlotBody { slot = gearSlot }));
                return;
            }
            // A merge is sent only while the occupant is below the larger of the two stack limits.
            // A full stack, for example 20 of 20, falls through to a plain move request.
            if (occupant != null && Stackable(item, occupant)
                    && occupant.quantity < Mathf.Max(item.max_stack, occupant.max_stack))
            {
                RequestMerge(item, occupant);
                return;
            }
            // Shift opens the quantity prompt. At confirm time the item is looked up again by id,
            // because a newer snapshot may have replaced the object captured here.
            if (shift && quantity > 1)
            {
                var source = FindItem(id) ?? item;
                PromptStackQuantity(source, chosen => RequestMove(FindItem(id) ?? item, destinationContainer,
                        destinationSlot, chosen));
                return;
            }
            RequestMove(FindItem(id) ?? item, destinationContainer, destinationSlot, quantity);
        }

        /// <summary>
        /// Ordinal suffix test on item_code. A null code is not a rune.
        /// </summary>
        public static bool IsRune(Item item) => item != null && item.item_code?.EndsWith("_rune", StringComparison.Ordinal) == true;
        /// <summary>
        /// Only runes and the four listed potion codes can be bound to the hotbar, and locked,
        /// favorite or empty stacks are refused. The assign callback gets the item code and may
        /// refuse as well. On success the ground drop is suppressed for this release.
        /// </summary>
        public bool BindDraggedRune(Func<string, bool> assign)
        {
            // Runes and carried potions can both be bound to the hotbar.
            var item = DraggedItem();
            bool supply = item?.item_code is "mana_potion" or "great_mana_potion"
                or "supreme_mana_potion" or "healing_potion";
            if (draggedId == null || !SameSession || (!IsRune(item) && !supply)
                    || item.locked || item.favorite || item.quantity <= 0
                    || assign == null || !assign(item.item_code)) return false;
            // Suppress the ground drop so pointerup cannot also drop the rune onto the ground.
            suppressGroundDrop = true;
            return true;
        }
        public bool IsDraggingRune => draggedId != null && IsRune(DraggedItem());
        /// <summary>
        /// Raycasts a fresh event at the release position through the event system. A hit counts as
        /// UI only when it comes from a GraphicRaycaster and is not a nameplate, so nameplates do
        /// not stop world drops.
        /// </summary>
        static bool PointerOverAnyUI(PointerEventData e)
        {
            var system = EventSystem.current;
            if (system == null) return false;
            var hits = new List<RaycastResult>();
            system.RaycastAll(new PointerEventData(system) { position = e.position, pointerId = e.pointerId }, hits);
            return hits.Exists(h => h.module is GraphicRaycaster
                    && !Quarador.Town.TownWorldPointer.IsNameplate(h.gameObject));
        }

        /// <summary>
        /// A rune released over no UI becomes a shot. A carried bag item released outside all UI
        /// and outside the inventory areas is dropped into the world. Equipped gear never reaches
        /// the world this way. The drag is cleared in every case.
        /// </summary>
        public void FinishItemDrag(PointerEventData e)
        {
            var item = draggedId != null ? DraggedItem() : null;
            if (!suppressGroundDrop && item != null && SameSession)
            {
                // A rune is ammunition: releasing it outside the UI is an attempted shot.
                if (IsRune(item) && !PointerOverAnyUI(e)) WorldItemDrop?.Invoke(item, e.position);
                else if (draggedSlot == null && !PointerOverAnyUI(e)
                        && !PointerInsideInventoryUI(e.position, e.pressEventCamera))
                {
                    // A carried item released outside every UI element is dropped into the world.
                    WorldItemDrop?.Invoke(item, e.position);
                }
            }
            suppressGroundDrop = false;
            CancelItemDrag();
        }
        /// <summary>
        /// Can run when no drag is active, because each step checks its own state. Rune drags also
        /// cancel world aiming. Every cell outline returns to its item's dimmed rarity colour, or
        /// to neutral grey when empty.
        /// </summary>
        public void CancelItemDrag()
        {
            if (draggedId != null && IsRune(DraggedItem())) WorldItemCancel?.Invoke();
            draggedId = draggedSlot = draggedContainerId = null;
            draggedContainerSlot = -1;
            dragPointer = null;
            if (dragGhost)
            {
                dragGhost.gameObject.SetActive(false);
                Destroy(dragGhost.gameObject);
                dragGhost = null;
            }
            foreach (var button in itemButtons)
            {
                if (!button) continue;
                var marker = button.GetComponent<InventoryDragSlot>();
                if (marker)
                {
                    var target = marker.Slot != null ? Equipped(marker.Slot)
                            : snapshot == null || marker.ItemId == null ? null : FindItem(marker.ItemId);
                    var outline = button.GetComponent<Outline>();
                    outline.effectColor = target == null ? new Color(.22f, .25f, .25f)
                            : InventoryWidgets.Rarity(target.rarity) * .65f;
                    outline.effectDistance = new Vector2(1, -1);
                }
            }
        }
        // Quantity prompt shown before a partial stack split. The supplied
        // callback performs the move, so it works for backpack and depot moves.
        RectTransform stackPromptRoot;
        Slider stackPromptSlider;
        Text stackPromptValue;
        Action<int> stackPromptConfirm;
        /// <summary>
        /// Builds the prompt once and reuses it on later calls. It starts hidden, and
        /// PromptStackQuantity shows it.
        /// </summary>
        void EnsureStackPrompt()
        {
            if (stackPromptRoot) return;
            stackPromptRoot = InventoryWidgets.Panel(root, "Stack quantity prompt",
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-150, -72), new Vector2(150, 72));
            stackPromptRoot.SetAsLastSibling();
            InventoryWidgets.Label(stackPromptRoot, "Stack title", "Move how many?", 13,
                Vector2.up, Vector2.one, new Vector2(12, -10), new Vector2(-12, -34)).alignment = TextAnchor.MiddleCenter;
            stackPromptValue = InventoryWidgets.Label(stackPromptRoot, "Stack value", "1", 14,
                Vector2.up, Vector2.one, new Vector2(12, -38), new Vector2(-12, -58));
            stackPromptValue.alignment = TextAnchor.MiddleCenter;
            var track = InventoryWidgets.Rect(stackPromptRoot, "Stack track", Vector2.zero, Vector2.right,
                new Vector2(16, 44), new Vector2(-16, 68));
            track.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.14f, 0.18f);
            stackPromptSlider = track.gameObject.AddComponent<Slider>();
            stackPromptSlider.minValue = 1; stackPromptSlider.wholeNumbers = true;
            stackPromptSlider.onValueChanged.AddListener(v => stackPromptValue.text = ((int)v).ToString());
            InventoryWidgets.Button(stackPromptRoot, "Cancel stack", new Vector2(0, 0), new Vector2(.5f, 0),
                new Vector2(10, 8), new Vector2(-6, 36), CloseStackPrompt);
            InventoryWidgets.Button(stackPromptRoot, "Confirm stack", new Vector2(.5f, 0), Vector2.right,
                new Vector2(6, 8), new Vector2(-10, 36), ConfirmStackPrompt);
            stackPromptRoot.gameObject.SetActive(false);
        }
        void CloseStackPrompt()
        {
            if (stackPromptRoot) stackPromptRoot.gameObject.SetActive(false);
            stackPromptConfirm = null;
        }
        /// <summary>
        /// The callback is copied before CloseStackPrompt clears it, so the chosen count still
        /// reaches the caller.
        /// </summary>
        void ConfirmStackPrompt()
        {
            var confirm = stackPromptConfirm;
            int chosen = stackPromptSlider != null ? (int)stackPromptSlider.value : 1;
            CloseStackPrompt();
            confirm?.Invoke(chosen);
        }
        // Generic prompt: ask how many of any stack to move, then invoke onConfirm.
        public void PromptStackQuantity(Item item, Action<int> onConfirm)
        {
            if (item == null || item.quantity < 2 || onConfirm == null) return;
            EnsureStackPrompt();
            stackPromptConfirm = onConfirm;
            stackPromptSlider.maxValue = item.quantity - 1;
            stackPromptSlider.value = 1;
            stackPromptValue.text = "1";
            stackPromptRoot.gameObject.SetActive(true);
            stackPromptRoot.SetAsLastSibling();
        }
        void PromptSplitQuantity(Item item)
            => PromptStackQuantity(item, chosen => RequestSplit(item, chosen));
        /// <summary>
        /// Builds the full widget tree once under the given parent. Render and Update return early
        /// while root is unset, so this must run before them.
        /// </summary>
        public void Initialize(RectTransform parent)
        {
            root = (RectTransform)transform;
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = new Vector2(10, 70); root.offsetMax = new Vector2(-10, -10);
            // Header: title, character name and gold balance.
            var title = InventoryWidgets.Label(root, "Inventory title", "GEAR  /  BACKPACK", 11, Vector2.up, Vector2.one, new Vector2(0, -22), Vector2.zero);
            title.alignment = TextAnchor.MiddleLeft;
            if (InventoryWidgets.TitleFont) title.font = InventoryWidgets.TitleFont;
            wallet = InventoryWidgets.Label(root, "Wallet", "", 12, Vector2.up, Vector2.one, new Vector2(0, -44), new Vector2(0, -26));
            wallet.alignment = TextAnchor.MiddleLeft;
            // Each button's click handler captures its own copy of name, so it switches to the
            // right section.
            string[] names = { "Inventory", "Unclaimed" };
            for (int index = 0; index < names.Length; index++)
            {
                string name = names[index];
                tabs.Add(InventoryWidgets.Button(root, name, new Vector2(index / 2f, 1), new Vector2((index + 1) / 2f, 1),
                    new Vector2(2, -78), new Vector2(-2, -50), () => { section = name; selectedId = null; Render(); }));
            }
            capacity = InventoryWidgets.Label(root, "Capacity", "", 11, Vector2.up, Vector2.one, new Vector2(0, -100), new Vector2(0, -82));
            capacity.alignment = TextAnchor.MiddleLeft;
            capacity.color = InventoryWidgets.Muted;
            sortControl = InventoryWidgets.Button(root, "Sort: slot", new Vector2(.5f, 1), Vector2.one, new Vector2(2, -132),
                new Vector2(-2, -104), () => { sortByName = !sortByName; Render(); });
            InventoryWidgets.Button(root, "Filter: All", Vector2.up, new Vector2(.5f, 1),
                new Vector2(2, -132), new Vector2(-2, -104), () =>
                {
                    // Cycles All → Gear → Supplies → All. Render treats Supplies as every non-gear
                    // item.
                    filter = filter == "All" ? "Gear" : filter == "Gear" ? "Supplies" : "All";
                    Render();
                });
            viewport = InventoryWidgets.Rect(root, "Items viewport", Vector2.zero, Vector2.one, new Vector2(0, 52), new Vector2(0, -142));
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(InventoryWidgets.Ink.r, InventoryWidgets.Ink.g, InventoryWidgets.Ink.b, .92f);
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = viewport;
            content = InventoryWidgets.Rect(viewport, "Slots", Vector2.up, Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(.5f, 1); scroll.content = content;
            InventoryWidgets.AddScrollbar(scroll, viewport);
            equipmentFigure = InventoryWidgets.Rect(content, "Equipment silhouette", new Vector2(.35f, 1), new Vector2(.65f, 1), new Vector2(0, -325), new Vector2(0, -28));
            InventoryWidgets.Icon(equipmentFigure, "", "person", new Color(.30f, .49f, .47f, .7f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            equipmentFigure.gameObject.SetActive(false);
            message = InventoryWidgets.Label(root, "Inventory status", "Loading inventory…", 10, Vector2.zero, Vector2.right,
                new Vector2(2, 0), new Vector2(-88, 48)); message.color = InventoryWidgets.Muted; message.alignment = TextAnchor.MiddleLeft;
            retry = InventoryWidgets.Button(root, "Refresh", Vector2.right, Vector2.right, new Vector2(-86, 4), new Vector2(0, 42), Retry);
            detail = InventoryWidgets.Panel(root, "Item details", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            detail.gameObject.SetActive(false);
            detailName = InventoryWidgets.Label(detail, "Item name", "", 19, Vector2.up, Vector2.one, new Vector2(96, -78), new Vector2(-14, -18));
            detailName.alignment = TextAnchor.MiddleLeft;
            InventoryWidgets.Button(detail, "Close", Vector2.zero, Vector2.right, new Vector2(12, 10), new Vector2(-12, 44),
                () => { selectedId = null; discardConfirm = false; detail.gameObject.SetActive(false); });
            var detailViewport = InventoryWidgets.Rect(detail, "Detail scroll", Vector2.zero, Vector2.one,
                new Vector2(16, 188), new Vector2(-16, -88));
            detailViewport.gameObject.AddComponent<RectMask2D>();
            var detailScroll = detailViewport.gameObject.AddComponent<ScrollRect>();
            detailScroll.horizontal = false; detailScroll.viewport = detailViewport;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            detailBody = InventoryWidgets.Label(detailViewport, "Item description", "", 15, Vector2.up, Vector2.one, Vector2.zero, Vector2.zero);
            // The detail panel has no explicit ray target, so Unity otherwise
            // lets wheel events reach the scene behind closed/open item details.
            detailBody.raycastTarget = true;
            detailBody.alignment = TextAnchor.UpperLeft;
            detailBody.rectTransform.pivot = Vector2.up;
            detailBody.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            detailScroll.content = detailBody.rectTransform;
            InventoryWidgets.AddScrollbar(detailScroll, detailViewport);
            discard = InventoryWidgets.Button(detail, "Discard", new Vector2(.5f, 0), Vector2.right, new Vector2(4, 98), new Vector2(-14, 138), DiscardSelected);
            slotChoice = InventoryWidgets.Button(detail, "Slot", Vector2.zero, Vector2.right, new Vector2(14, 54), new Vector2(-14, 94), CycleSlot);
            primary = InventoryWidgets.Button(detail, "Equip", Vector2.zero, Vector2.right, new Vector2(14, 146), new Vector2(-14, 186), PerformSelected);
            protect = InventoryWidgets.Button(detail, "Lock item", Vector2.zero, new Vector2(.5f, 0), new Vector2(14, 98), new Vector2(-4, 138), ToggleLock);
        }
        public bool CompactBag;
        public bool EquipmentOnly;
        /// <summary>
        /// Hides the header controls by looking up the GameObject names created in Initialize, so
        /// those names must stay in step. The title lookup is not null-checked, so Initialize must
        /// run first.
        /// </summary>
        public void ConfigureEquipment()
        {
            EquipmentOnly = true;
            foreach (string name in new[] { "Inventory", "Unclaimed", "Filter: All", "Sort: slot" })
            {
                var child = root.Find(name);
                if (child) child.gameObject.SetActive(false);
            }
            root.Find("Inventory title").GetComponent<Text>().text = "EQUIPMENT";
            capacity.rectTransform.offsetMin = new Vector2(0, -68); capacity.rectTransform.offsetMax = new Vector2(0, -48);
            viewport.offsetMax = new Vector2(0, -74);
        }
        /// <summary>
        /// Switches to the compact bag layout: Render then skips the equipment grid and the tabs,
        /// uses 50-pixel cells, and routes clicks to BagItemClick.
        /// </summary>
        public void ConfigureBag()
        {
            CompactBag = true;
            foreach (string name in new[] { "Inventory title", "Inventory", "Unclaimed", "Filter: All", "Sort: slot" })
            { var child = root.Find(name); if (child) child.gameObject.SetActive(false); }
            // The camera/bag buttons occupy the top handle from ActorWindows. Keep
            // gold in the right-aligned header slot and start deliberately below
            // the handle; this separates dense slot rows from the controls.
            wallet.rectTransform.offsetMin = new Vector2(0, -20);
            wallet.rectTransform.offsetMax = new Vector2(0, 0);
            capacity.rectTransform.offsetMin = new Vector2(0, -40);
            capacity.rectTransform.offsetMax = new Vector2(0, -22);
            viewport.offsetMin = new Vector2(0, 28); viewport.offsetMax = new Vector2(0, -44);
            // The teleport panel occupies the bottom edge. Compact error/refresh
            // controls belong in the scrollable area above, not behind that dock.
            message.rectTransform.offsetMin = new Vector2(0, 0);
            message.rectTransform.offsetMax = new Vector2(-54, 24);
            message.fontSize = 10;
            var refreshRect = (RectTransform)retry.transform;
            refreshRect.offsetMin = new Vector2(-52, 0);
            refreshRect.offsetMax = new Vector2(0, 24);
            retry.GetComponentInChildren<Text>().fontSize = 10;
        }
        /// <summary>
        /// Takes loadouts relayed from other inventory views.
        /// </summary>
        public void ReceiveLoadout(Loadout value)
        {
            // Older revisions are ignored; the same revision still passes because container storage
            // does not advance it. A relayed loadout is not broadcast again, so it cannot bounce back.
            if (!SameSession || value == null || value.character_id != ownerId
                    || (snapshot != null && value.revision < snapshot.revision)) return;
            // Keep press/drag handlers stable while the mouse is down. The newest
            // authoritative loadout is rendered as soon as the gesture completes.
            if (busy || Pending || draggedId != null)
            {
                // Only the newest queued revision is kept. LateUpdate applies it once busy,
                // pending and drag state have all cleared.
                if (queuedLoadout == null || value.revision >= queuedLoadout.revision) queuedLoadout = value;
                return;
            }
            var wasRelaying = relaying;
            relaying = true;
            // Re-serializing reuses Accept's validation. Setting relaying blocks the rebroadcast,
            // and the finally block restores it even if Accept throws.
            try { Accept(JsonUtility.ToJson(new Reply { data = value })); }
            finally { relaying = wasRelaying; }
        }
        /// <summary>
        /// Holds the latest relayed loadout until LateUpdate finds no request, change or drag
        /// active.
        /// </summary>
        Loadout queuedLoadout;
        /// <summary>
        /// Static and therefore shared by every instance.
        /// </summary>
        static bool relaying;
        /// <summary>
        /// Cancels any drag before destroying the cells, because drag targets and highlights refer
        /// to these buttons.
        /// </summary>
        void ClearSlots()
        {
            CancelItemDrag();
            CloseContextMenu();
            foreach (var label in sectionLabels) { label.SetActive(false); Destroy(label); }
            sectionLabels.Clear();
            foreach (var button in itemButtons) { button.gameObject.SetActive(false); Destroy(button.gameObject); }
            itemButtons.Clear();
        }
        /// <summary>
        /// Rebuilds every label and cell from the snapshot. The equipment grid appears only in the
        /// full backpack view. The bag grid is laid out by column count and padded to capacity when
        /// unfiltered. The detail panel is restored when a selection exists.
        /// </summary>
        void Render()
        {
            if (!root) return; ClearSlots(); detail.gameObject.SetActive(false);
            // True for every view other than the backpack, including the depot.
            bool any = !IsBackpackView;
            bool unclaimed = IsBackpackView && section == "Unclaimed";
            foreach (var tab in tabs) tab.gameObject.SetActive(IsBackpackView && !CompactBag && !EquipmentOnly);
            if (IsBackpackView) foreach (var tab in tabs) tab.GetComponentInChildren<FantasyFrame>().Select(tab == (unclaimed ? tabs[1] : tabs[0]));
            var filterButton = root.Find("Filter: All");
            if (filterButton) { filterButton.GetComponentInChildren<Text>().text = "Filter: " + filter; filterButton.gameObject.SetActive(IsBackpackView && !CompactBag && !EquipmentOnly); }
            sortControl.gameObject.SetActive(IsBackpackView && !CompactBag && !EquipmentOnly);
            viewport.offsetMax = new Vector2(0, CompactBag ? -44 : EquipmentOnly ? -74 : -142);
            sortControl.GetComponentInChildren<Text>().text = sortByName ? "Sort: name" : "Sort: slot";
            if (snapshot == null) { wallet.text = ""; capacity.text = ""; return; }
            // Retitle immediately; actions.cs owns the nested-container refresh
            // after its fire-and-forget mutation reaches the server.
            PublishContainerTitle();
            wallet.gameObject.SetActive(IsBackpackView);
            wallet.text = CompactBag
                ? $"{snapshot.gold:N0} GOLD"
                : $"{OnlineSession.Character.name} · {snapshot.gold:N0} GOLD";
            if (IsBackpackView) tabs[1].GetComponentInChildren<Text>().text = "Unclaimed" + (snapshot.overflow.Length > 0 ? $" ({snapshot.overflow.Length})" : "");
            var items = ViewItems(out int displayCapacity, out int displayUsed);
            bool unavailableContainer = any && !IsDepotView && ContainerById(activeContainerId) == null;
            capacity.text = unavailableContainer ? "Container no longer available"
                : unclaimed ? "Stored safely until you have room"
                : any ? $"{displayUsed} / {displayCapacity} slots"
                : $"{snapshot.used} / {snapshot.capacity} BAG SLOTS · {snapshot.stats.armor} ARMOR";
            if (CompactBag && IsBackpackView)
                capacity.text = $"{snapshot.used} / {snapshot.capacity} slots · Drag runes into the world";
            equipmentFigure.gameObject.SetActive(false);
            float width = viewport.rect.width;
            lastLayoutWidth = width;
            bool wide = width >= 480;
            gearWidth = Mathf.Clamp((width - 20) / 3f, 48f, 62f);
            bagOrigin = Vector2.zero;
            if (!unclaimed && !CompactBag && IsBackpackView)
            {
                SectionHeading("EQUIPMENT", 0, 0, wide ? 206 : width);
                // Three-column gear layout read row by row. The null entries leave gaps, so feet
                // sits in the centre of the fourth row.
                string[] order = { "neck", "head", "ring_1", "main_hand", "chest", "off_hand", "hands", "legs", "ring_2", null, "feet", null };
                for (int index = 0; index < order.Length; index++)
                    if (order[index] != null) AddSlot(Equipped(order[index]), order[index], index, 3, gearWidth, 44f);
                if (EquipmentOnly)
                {
                    content.sizeDelta = new Vector2(0, 230);
                    if (!string.IsNullOrEmpty(selectedId)) ShowDetails(selectedId, selectedSlot);
                    return;
                }
                // Wide viewports place the backpack to the right of the gear columns. Narrow ones
                // place it 224 pixels below the gear grid.
                bagOrigin = wide ? new Vector2(gearWidth * 3 + 18, 0) : new Vector2(0, 224);
                SectionHeading("BACKPACK" , bagOrigin.x, bagOrigin.y, width - bagOrigin.x);
            }
            else if (any) SectionHeading(ContainerById(activeContainerId)?.name ?? activeContainerId, bagOrigin.x, bagOrigin.y, width - bagOrigin.x);
            float available = width - bagOrigin.x;
            // Example: 400 pixels of available width with 72-pixel cells gives floor(5.55) = 5
            // columns. The cell size is then (400 - 4*5)/5 = 76, and the height max(76, 94) = 94.
            int columns = Mathf.Max(3, Mathf.FloorToInt(available / (CompactBag ? 50f : 72f)));
            float size = (available - (columns - 1) * 5f) / columns;
            float height = CompactBag ? size : Mathf.Max(76f, size + 18f);
            var visible = new List<Item>();
            string containerId = unclaimed ? BackpackId : activeContainerId;
            foreach (var item in unclaimed ? snapshot.overflow : items)
                if (filter == "All" || (filter == "Gear") == IsGear(item)) visible.Add(item);
            // Slot sorting places items with no slot (-1) first.
            visible.Sort((a, b) => sortByName ? string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase) : a.slot.CompareTo(b.slot));
            // Only the unfiltered, non-unclaimed grid is padded with empty cells up to the
            // container capacity. Filtered or unclaimed lists show just their items.
            int layoutCount = !unclaimed && filter == "All"
                    ? Math.Max(visible.Count, displayCapacity) : visible.Count;
            // Shared backpacks keep gaps where the owner placed items; overflow
            // and capacity changes pack only free slots. The display capacity
            // belongs to the active container rather than always to the bag.
            if (!unclaimed && filter == "All" && !sortByName)
            {
                var arranged = ArrangeContainerSlots(visible, layoutCount);
                for (int index = 0; index < arranged.Length; index++)
                    AddSlot(arranged[index], null, index, columns, size, height, containerId, index);
            }
            else for (int index = 0; index < visible.Count; index++)
                AddSlot(visible[index], null, index, columns,
                        size, height, containerId, visible[index].slot >= 0 ? visible[index].slot : index);
            // Content height covers every row below the bag origin. Example: 12 cells in 5 columns
            // at height 94 give 3 rows × 99 = 297, plus the 24-pixel heading. The full view also
            // keeps a 220-pixel minimum.
            content.sizeDelta = new Vector2(0, Mathf.Max(unclaimed || CompactBag ? 0 : 220,
                    bagOrigin.y + (unclaimed || CompactBag ? 0 : 24) + Mathf.Ceil(layoutCount / (float)columns) * (height + 5)));
            if (layoutCount == 0 && !unavailableContainer)
                capacity.text = unclaimed ? "No unclaimed items" : "No matching bag items";
            if (!string.IsNullOrEmpty(selectedId)) ShowDetails(selectedId, selectedSlot);
        }
        /// <summary>
        /// Adds a gold label with a short teal rule underneath, and records both so ClearSlots
        /// destroys them on the next rebuild.
        /// </summary>
        void SectionHeading(string text, float x, float y, float width)
        {
            var label = InventoryWidgets.Label(content, text, text, 10, Vector2.up, Vector2.up,
                    new Vector2(x + 2, -y - 20), new Vector2(x + width, -y));
            label.alignment = TextAnchor.MiddleLeft; label.color = InventoryWidgets.GoldLine; label.fontStyle = FontStyle.Bold;
            // Thin rule under the label for a clean divider
            var rule = InventoryWidgets.Rect(content, text + " rule", Vector2.up, Vector2.up, new Vector2(x + 2, -y - 22), new Vector2(x + Mathf.Min(width, 120), -y - 21));
            rule.gameObject.AddComponent<Image>().color = new Color(InventoryWidgets.Teal.r, InventoryWidgets.Teal.g, InventoryWidgets.Teal.b, .55f);
            rule.GetComponent<Image>().raycastTarget = false;
            sectionLabels.Add(rule.gameObject);
            sectionLabels.Add(label.gameObject);
        }
        /// <summary>
        /// Gear cells sit in a fixed three-column grid below a 24-pixel heading. Bag cells start at
        /// bagOrigin with the computed column count. Each cell gets a button, hover feedback, a
        /// drag target, and, when occupied, right-click actions, an icon and a count.
        /// </summary>
        void AddSlot(Item item, string slot, int index, int columns, float width, float height, string containerId = null, int containerSlot = -1)
        {
            // Gear is centred in three columns below a 480 px wide viewport.
            float gearStart = viewport.rect.width >= 480 ? 0 : (viewport.rect.width - (gearWidth * 3 + 10)) / 2f;
            float x = slot != null ? gearStart + (index % 3) * (width + 5) : bagOrigin.x + (index % columns) * (width + 5);
            float y = slot != null ? -24 - (index / 3) * (height + 5)
                    : -bagOrigin.y - ((section == "Unclaimed" || CompactBag) ? 0 : 24) - (index / columns) * (height + 5);
            var slotRect = InventoryWidgets.Rect(content, item?.name ?? slot ?? "Empty slot",
                    Vector2.up, Vector2.up, new Vector2(x, y - height), new Vector2(x + width, y));
            var background = slotRect.gameObject.AddComponent<Image>();
            var border = slotRect.gameObject.AddComponent<Outline>();
            InventoryWidgets.StyleItemSlot(background, border, item != null);
            bool selected = item != null && item.id == selectedId;
            var button = slotRect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.08f, 1.06f, 1.00f);
            colors.pressedColor = new Color(0.90f, 0.92f, 0.95f);
            colors.disabledColor = new Color(0.7f, 0.72f, 0.74f, 0.45f);
            button.colors = colors;
            // The click handler captures this cell's item object, which is replaced on the next
            // Render.
            button.onClick.AddListener(() => HandleItemClick(item, slot));
            itemButtons.Add(button);
            button.interactable = item != null;
            var feedback = slotRect.gameObject.AddComponent<InventorySlotFeedback>();
            feedback.Background = background; feedback.Border = border; feedback.Selected = selected; feedback.Occupied = item != null;
            var dragTarget = slotRect.gameObject.AddComponent<InventoryDragSlot>();
            dragTarget.Owner = this;
            dragTarget.ItemId = item?.id;
            dragTarget.Slot = slot;
            dragTarget.Unclaimed = section == "Unclaimed";
            // Drag targets on gear cells carry no container id, and bag cells fall back to the
            // active container. Gear cells reuse their grid index as ContainerSlot.
            dragTarget.ContainerId = slot == null ? (containerId ?? activeContainerId) : null;
            dragTarget.ContainerSlot = slot == null ? containerSlot : index;
            if (item != null) slotRect.gameObject.AddComponent<InventoryItemActions>().Bind(this, item);
            InventoryWidgets.Label(slotRect, "Slot label", "", 10, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var label = button.GetComponentInChildren<Text>();
            label.fontSize = 10; label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10; label.resizeTextMaxSize = 10;
            label.rectTransform.offsetMin = new Vector2(4, 5);
            label.rectTransform.offsetMax = new Vector2(-4, -height + (slot != null ? 19 : 28));
            label.text = CompactBag ? "" : item == null ? (slot == null ? "" : SlotName(slot)) : (slot == null ? item.name : SlotName(slot));
            label.color = item == null ? InventoryWidgets.Muted : InventoryWidgets.Rarity(item.rarity);
            if (selected) { border.effectColor = InventoryWidgets.Teal; border.effectDistance = new Vector2(2, -2); }
            if (item != null)
            {
                // Thin rarity accent line at the bottom of the slot
                var accent = InventoryWidgets.Rect(slotRect, "Rarity accent", Vector2.zero, Vector2.right, new Vector2(6, 1), new Vector2(-6, 3));
                accent.gameObject.AddComponent<Image>().color = InventoryWidgets.Rarity(item.rarity);
                accent.GetComponent<Image>().raycastTarget = false;
                // Tooltip hover — shows item name, rarity, category and stats
                button.gameObject.AddComponent<InventoryHover>().Caption =
                    item.name + "\n" + item.rarity + " · " + item.category + "\n" + StatsText(item.stats);
                InventoryWidgets.Icon(button.transform, item.item_code, IconKind(item), InventoryWidgets.Rarity(item.rarity),
                    Vector2.zero, Vector2.one, new Vector2(slot != null ? 14 : 7, slot != null ? 18 : CompactBag ? 7 : 26), new Vector2(slot != null ? -14 : -7, -4));
                var count = InventoryWidgets.Label(button.transform, "Count", item.quantity > 1 ? $"×{item.quantity}" : (item.locked ? "◆" : ""), 11, Vector2.zero, Vector2.one, new Vector2(3, CompactBag ? 3 : 28), new Vector2(-5, -5));
                count.alignment = TextAnchor.UpperRight;
            }
            else if (slot != null)
                InventoryWidgets.Icon(button.transform, "", slot.StartsWith("ring") ? "ring" : slot, InventoryWidgets.Muted * .65f, Vector2.zero, Vector2.one, new Vector2(17, 18), new Vector2(-17, -4));
        }
        /// <summary>
        /// Resolves the id against the snapshot and closes the selection when the item no longer
        /// exists. The equipped slot is derived from the equipment itself rather than trusted from
        /// the caller. The panel text, artwork and buttons are then rebuilt to match the item's
        /// location, lock and combat state.
        /// </summary>
        void ShowDetails(string id, string slot)
        {
            // A new item resets the slot choice and any half-confirmed discard, so a confirmation
            // never carries over to another item.
            if (selectedId != id) { targetSlot = null; discardConfirm = false; }
            selectedId = id; selectedSlot = slot;
            var item = Selected();
            if (item == null) { selectedId = null; return; }
            selectedSlot = null;
            // A selection keeps storage location semantics while exposing
            // the pre-existing equip/unequip sentinel used by the buttons below.
            foreach (string candidate in Slots)
                if (Equipped(candidate)?.id == id)
                {
                    selectedSlot = candidate;
                    if (candidate == slot) break;
                }
            slot = selectedSlot;
            detail.gameObject.SetActive(true);
            // Keep details above source slots if ownership changes may add tabs.
            detail.SetAsLastSibling();
            // Old artwork is destroyed before the new one is built, because the lookup by name
            // would otherwise find a stale copy.
            var old = detail.Find("Selected item artwork"); if (old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            var select = InventoryWidgets.Rect(detail, "Selected item artwork", Vector2.up, Vector2.up, new Vector2(14, -76), new Vector2(82, -12));
            var selectImage = select.gameObject.AddComponent<Image>();
            selectImage.color = InventoryWidgets.SlotFill; selectImage.raycastTarget = false;
            var selectBorder = select.gameObject.AddComponent<Outline>();
            selectBorder.effectColor = InventoryWidgets.SlotBorder; selectBorder.effectDistance = new Vector2(1, -1);
            InventoryWidgets.Icon(select, item.item_code, IconKind(item), InventoryWidgets.Rarity(item.rarity),
                Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
            detailName.text = item.name; detailName.color = InventoryWidgets.Rarity(item.rarity);
            string text = item.rarity.ToUpperInvariant() + " · " + item.category.ToUpperInvariant() + "\n\n" + item.description + "\n\n";
            text += IsGear(item) ? StatsText(item.stats) + "\n\n" + Comparison(item)
                    : $"Quantity: {item.quantity}\nStack limit: {item.max_stack}\n";
            if (item.classes != null && item.classes.Length > 0) text += "\nClasses: " + string.Join(", ", item.classes);
            if (item.two_handed) text += "\nOccupies both hands.";
            if (item.locked) text += "\nProtected item.";
            if (snapshot.combat_locked) text += "\n\nFinish your encounter before changing equipment.";
            if (!string.IsNullOrEmpty(item.unavailable_reason)) text += "\n\n" + item.unavailable_reason;
            if (!string.IsNullOrEmpty(note)) text += "\n\n" + note;
            detailBody.text = text;
            detailBody.rectTransform.anchoredPosition = Vector2.zero;
            // Unclaimed items can only be claimed, so discard and slot choice are hidden for them
            // and protect is disabled.
            bool overflow = Array.Exists(snapshot.overflow, x => x.id == id);
            bool equipped = !string.IsNullOrEmpty(slot);
            discard.gameObject.SetActive(!overflow && !equipped);
            discard.interactable = !busy && pendingKey == null && !item.locked;
            // Permanent garbage removal needs a second tap: one accidental click cannot destroy an item.
            discard.GetComponentInChildren<Text>().text = discardConfirm ? $"Confirm discard ×{item.quantity}" : "Discard item…";
            if (discardConfirm) detailBody.text = "PERMANENTLY DISCARD\n" + item.name + $" ×{item.quantity}\n\nThis removes the entire selected stack. Close this panel to cancel.";
            slotChoice.gameObject.SetActive(!overflow && !equipped && IsGear(item));
            slotChoice.interactable = !busy && pendingKey == null && item.equip_slots != null && item.equip_slots.Length > 1 && !item.two_handed;
            slotChoice.GetComponentInChildren<Text>().text = "Slot: " + SlotName(Destination(item) ?? "none");
            bool useAction = ItemUseRequested != null && !IsDepotView && CanUseCarriedItem(item);
            primary.GetComponentInChildren<Text>().text = overflow ? "Claim item" : (equipped ? "Unequip"
                : IsGear(item) ? "Equip" : CarriedItemActionLabel(item));
            // Claims are allowed even while locked or in combat. Otherwise the item must be
            // unlocked, and either the use action applies or an equipment change is allowed out of
            // combat.
            primary.interactable = !busy && pendingKey == null && (overflow || (!item.locked
                    && (useAction || (!snapshot.combat_locked && (equipped || ((IsGear(item) && item.can_equip)))))));
            protect.GetComponentInChildren<Text>().text = item.locked ? "Unlock item" : "Lock item";
            protect.interactable = !busy && pendingKey == null && !overflow;
        }
        /// <summary>
        /// The first press only switches the panel to the confirmation text. The second press sends
        /// a discard of the whole stack.
        /// </summary>
        void DiscardSelected()
        {
            var item = Selected();
            if (item == null || item.locked || busy || pendingKey != null) return;
            if (!discardConfirm) { discardConfirm = true; ShowDetails(selectedId, selectedSlot); return; }
            discardConfirm = false;
            Change("discard", JsonUtility.ToJson(new DiscardBody { item_id = item.id, quantity = item.quantity }));
        }
        /// <summary>
        /// Example: with slots {ring_1, ring_2} and destination ring_1, index 0 advances to ring_2,
        /// and the next press wraps back. A destination not in the list gives index -1, so the
        /// choice starts at the first slot.
        /// </summary>
        void CycleSlot()
        {
            var item = Selected();
            if (item?.equip_slots == null || item.equip_slots.Length < 2) return;
            int index = Array.IndexOf(item.equip_slots, Destination(item));
            targetSlot = item.equip_slots[(index + 1) % item.equip_slots.Length];
            ShowDetails(selectedId, selectedSlot);
        }
        /// <summary>
        /// Runs every frame to drive drag auto-scroll and refresh the retry button state and status
        /// text. It is the only place the note reaches the message label.
        /// </summary>
        void Update()
        {
            if (!root) return;
            TickItemDrag();
            retry.interactable = !busy && Time.unscaledTime >= retryAt;
            retry.GetComponentInChildren<Text>().text = busy ? "Loading…" : pendingKey != null ? "Retry" : "Refresh";
            message.text = note;
        }
        /// <summary>
        /// Applies a queued relay only once no request, change or drag remains. A viewport width
        /// change of more than half a pixel triggers a full rebuild.
        /// </summary>
        void LateUpdate()
        {
            // Never rebuild buttons while a press/drag still owns their pointer events.
            if (queuedLoadout != null && !busy && !Pending && draggedId == null)
            { var queued = queuedLoadout; queuedLoadout = null; ReceiveLoadout(queued); }
            // Uniform Y/Z canvas scale does not change reference width. A live
            // width change therefore also needs rendering, not just resolution changes.
            if (viewport && snapshot != null && Mathf.Abs(viewport.rect.width - lastLayoutWidth) > 0.5f) Render();
        }
        /// <summary>
        /// The negative start makes the first width comparison differ, so the first frame after a
        /// snapshot renders.
        /// </summary>
        float lastLayoutWidth = -1;
        readonly List<GameObject> sectionLabels = new List<GameObject>();
        /// <summary>
        /// Handles right-click on an occupied cell. Shift, or the full inventory view, opens the
        /// context menu. A plain right-click in the compact bag opens bags and uses other items
        /// directly.
        /// </summary>
        sealed class InventoryItemActions : MonoBehaviour, IPointerClickHandler
        {
            InventoryView owner; Item item;
            public void Bind(InventoryView view, Item value) { owner = view; item = value; }
            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Right || owner == null || item == null) return;
                // Keep right-click on the same item close/open. Unity's pathological
                // drag threshold and simulated hover callbacks turn an adjacent
                // right-click into an item drag; stopping press/drag propagation
                // also prevents underlying click-to-gather handlers from receiving it.
                e.eligibleForClick = false;
                // Shift, or the full inventory view, opens the action menu;
                // a plain right-click in the compact bag acts directly.
                var keys = Keyboard.current;
                if (keys?.leftShiftKey.isPressed == true || keys?.rightShiftKey.isPressed == true
                        || !owner.CompactBag)
                    owner.ShowItemContextMenu(item, e.position);
                else
                {
                    owner.CloseContextMenu();
                    if (item.is_container) owner.OpenContainer(item);
                    else owner.ItemUseRequested?.Invoke(item);
                }
            }
        }
        /// <summary>
        /// Hover tint for a cell. On exit the base slot style is restored, and the teal selection
        /// border is reapplied if the cell is selected.
        /// </summary>
        sealed class InventorySlotFeedback : MonoBehaviour,
            IPointerEnterHandler, IPointerExitHandler
        {
            public Image Background;
            public Outline Border;
            public bool Selected;
            public bool Occupied;
            public void OnPointerEnter(PointerEventData e)
            {
                if (!Background || Selected) return;
                Background.color = new Color(0.085f, 0.10f, 0.12f);
                if (Border) Border.effectColor = new Color(0.32f, 0.55f, 0.50f);
            }
            public void OnPointerExit(PointerEventData e)
            {
                if (!Background) return;
                InventoryWidgets.StyleItemSlot(Background, Border, Occupied);
                if (Selected && Border)
                {
                    Border.effectColor = InventoryWidgets.Teal;
                    Border.effectDistance = new Vector2(2, -2);
                }
            }
        }
        // Player-driven usability: any character can open a container.
        public static bool CanUseCarriedItem(Item item)
            => item != null && item.quantity > 0 && (item.is_container || item.kind == "container"
                || item.kind == "food" || IsRune(item)
                || item.item_code == "healing_potion" || item.item_code == "mana_potion"
                || item.item_code == "great_mana_potion" || item.item_code == "supreme_mana_potion");
        /// <summary>
        /// Checked in order: bag, rune, food, then the remaining usable codes, which are the
        /// potions. Tools and keys get a world-object hint, and everything else reads "No use
        /// action".
        /// </summary>
        public static string CarriedItemActionLabel(Item item)
        {
            if (item == null) return "Use";
            if (item.is_container || item.kind == "container") return "Open bag";
            if (IsRune(item)) return "Aim rune";
            if (item.kind == "food") return "Eat food";
            if (CanUseCarriedItem(item)) return "Use potion";
            return item.kind == "tool" || item.kind == "key" ? "Use with a world object" : "No use action";
        }
        RectTransform contextMenuRoot;
        float lastItemClickAt;
        string lastItemClickId;
        /// <summary>
        /// A second click on the same bag within 0.35 seconds opens it. Otherwise the compact bag
        /// raises BagItemClick at the pointer position, and the full view opens details.
        /// </summary>
        void HandleItemClick(Item item, string slot)
        {
            if (item == null) return;
            float now = Time.unscaledTime;
            if (item.is_container && lastItemClickId == item.id && now - lastItemClickAt < 0.35f)
            {
                lastItemClickId = null;
                OpenContainer(item);
                return;
            }
            lastItemClickAt = now; lastItemClickId = item.id;
            if (CompactBag)
            {
                // Compact controls close after an action. Inspection is non-destructive,
                // so it deliberately opens a replaceable operation menu for the clicked item.
                BagItemClick?.Invoke(item, UnityEngine.InputSystem.Pointer.current?.position.ReadValue() ?? Vector2.zero);
                return;
            }
            ShowDetails(item.id, slot);
        }
        // These delegates are consumed by the owning bag window.
        public Action<Item, Vector2> WorldItemDrop, WorldItemHover;
        public Action WorldItemCancel;
        public Action<Item, Vector2> BagItemClick;
        void CloseContextMenu()
        {
            if (contextMenuRoot)
            { contextMenuRoot.gameObject.SetActive(false); Destroy(contextMenuRoot.gameObject); contextMenuRoot = null; }
        }
        /// <summary>
        /// Replaces any open menu. The camera is null for overlay canvases, as screen-to-local
        /// conversion requires. Actions are stacked 28 pixels apart, and each closes the menu
        /// before it runs.
        /// </summary>
        void ShowItemContextMenu(Item item, Vector2 screenPosition)
        {
            if (item == null) return;
            CloseContextMenu();
            var canvas = GetComponentInParent<Canvas>();
            Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            contextMenuRoot = InventoryWidgets.Panel(root, "Item context menu", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-84, -72), new Vector2(84, 72));
            contextMenuRoot.SetAsLastSibling();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screenPosition, camera, out Vector2 local);
            contextMenuRoot.anchoredPosition = local;
            float y = -8f;
            // The local function captures y and moves it down after each button, so call order
            // sets the menu order.
            Button CreateAction(string label, Action action)
            {
                var button = InventoryWidgets.Button(contextMenuRoot, label, new Vector2(0, 1), new Vector2(1, 1),
                    new Vector2(8, y - 26), new Vector2(-8, y), () =>
                    {
                        CloseContextMenu();
                        action?.Invoke();
                    });
                button.GetComponentInChildren<Text>().fontSize = 12;
                y -= 28f;
                return button;
            }
            CreateAction("Look", () => ItemLookRequested?.Invoke(item));
            if (item.is_container) CreateAction("Open", () => OpenContainer(item));
            CreateAction("Use", () => ItemUseRequested?.Invoke(item));
            if (item.quantity > 1) CreateAction("Split", () => PromptSplitQuantity(item));
            CreateAction("Drop", () => WorldItemDrop?.Invoke(item, screenPosition));
            CreateAction(item.locked ? "Unlock" : "Protect", () => Change("lock", JsonUtility.ToJson(new LockBody { item_id = item.id, locked = !item.locked, favorite = item.favorite })));
        }
        public Action<Item> ItemUseRequested, ItemLookRequested;
        /// <summary>
        /// Any resize of the root while a snapshot exists rebuilds the layout with the new width.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            if (root && snapshot != null) Render();
        }
    }
}

// Stand-in for the game's online service (not the real service): each character's loadout (bag, containers,
// equipment, unclaimed overflow), its HTTP routes with idempotency keys, and the container moves the world server asks for.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaradorService;

/// <summary>One owned item. Place is "backpack", a carried bag's item id, "overflow" or "equipped" (then EquippedSlot).</summary>
public sealed class Gear
{
    public string Id = "itm_" + RandomNumberGenerator.GetHexString(10, true), Code, Name, Kind, Rarity = "common", Place, EquippedSlot;
    public int Quantity = 1, MaxStack = 1, Slot, Health, Mana, Attack, Armor, Capacity;
    public bool Locked, Favorite, TwoHanded;
    public string[] Slots = Array.Empty<string>(), Classes = Array.Empty<string>();
    public Gear Copy(int quantity) => new()
    {
        Code = Code, Name = Name, Kind = Kind, Rarity = Rarity, Quantity = quantity, MaxStack = MaxStack, Health = Health,
        Mana = Mana, Attack = Attack, Armor = Armor, Capacity = Capacity, TwoHanded = TwoHanded, Slots = Slots, Classes = Classes,
    };
}

/// <summary>A refusal: the HTTP status and the client's error code and message.</summary>
public sealed record Refusal(int Status, string Code, string Message);

public static partial class Loadouts
{
    public const string Backpack = "backpack", Overflow = "overflow", Equipped = "equipped", Depot = "depot";
    public const int BackpackCapacity = 12, DepotCapacity = 30;
    public static readonly string[] Slots = { "head", "chest", "hands", "legs", "feet", "main_hand", "off_hand", "neck", "ring_1", "ring_2" };
    static readonly string[] BothHands = { "main_hand", "off_hand" };
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    sealed class State
    {
        public int Revision = 1;
        public readonly List<Gear> Items = new();
        /// <summary>First result per idempotency key (HTTP) or action id (world), replayed on a repeat.</summary>
        public readonly Dictionary<string, (int Status, string Body)> Done = new(StringComparer.Ordinal);
    }

    // Read and written only inside Store.WithCharacter callbacks, so under the store's lock.
    static readonly Dictionary<string, State> ByCharacter = new(StringComparer.Ordinal);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/characters/{id}/loadout", (HttpContext c, string id) => Handle(c, id, (ch, s) => Reply(View(ch, s))));
        api.MapPost("/characters/{id}/loadout/{op}", async (HttpContext c, string id, string op) =>
        {
            if (Array.IndexOf(new[] { "equip", "unequip", "lock", "discard", "claim-overflow" }, op) < 0) return Fail(new(404, "not_found", "No such endpoint."));
            JsonElement body;
            try { using var doc = await JsonDocument.ParseAsync(c.Request.Body); body = doc.RootElement.Clone(); }
            catch (JsonException) { return Fail(new(400, "bad_request", "The request body must be a JSON object.")); }
            if (body.ValueKind != JsonValueKind.Object) return Fail(new(400, "bad_request", "The request body must be a JSON object."));
            string key = c.Request.Headers["Idempotency-Key"].ToString();
            return Handle(c, id, (ch, s) =>
            {
                if (key.Length > 0 && s.Done.TryGetValue(key, out var first)) return Results.Content(first.Body, "application/json", null, first.Status);
                var refusal = op switch
                {
                    "equip" => Equip(ch, s, Str(body, "item_id"), Str(body, "slot")),
                    "unequip" => Unequip(s, Str(body, "slot")),
                    "lock" => Lock(s, Str(body, "item_id"), Flag(body, "locked"), Flag(body, "favorite")),
                    "discard" => Discard(s, Str(body, "item_id"), Number(body, "quantity")),
                    _ => Claim(s, Str(body, "item_id")),
                };
                if (refusal == null) s.Revision++;
                var result = refusal == null ? (200, JsonSerializer.Serialize(new { data = View(ch, s) }, Json))
                    : (refusal.Status, JsonSerializer.Serialize(new { error = new { code = refusal.Code, message = refusal.Message } }, Json));
                if (key.Length > 0) s.Done[key] = result;
                return Results.Content(result.Item2, "application/json", null, result.Item1);
            });
        });
    }

    // ---- For the world server: plain calls by character id (null / false for an unknown character). ----

    /// <summary>The loadout as GET /characters/{id}/loadout gives it in data (the town profile's loadout).</summary>
    public static object View(string characterId) => Store.WithCharacter(characterId, ch => View(ch, For(ch)));

    /// <summary>A new revision for a change the loadout shows outside its items (the character's gold); the caller is in a Store.WithCharacter callback.</summary>
    public static void Revise(Character ch) => For(ch).Revision++;

    /// <summary>container_move {item_id, container_id, quantity, slot}: moves (or, with a part of a stack, splits off) into that cell, swapping with a whole-stack occupant.</summary>
    public static (bool Ok, string Message) ContainerMove(string characterId, string itemId, string containerId, int quantity, int slot, string actionId = null) =>
        Run(characterId, actionId, s => Move(s, itemId, containerId, quantity, slot));

    /// <summary>container_split {item_id, quantity}: a new stack of quantity in the first free cell of the same container.</summary>
    public static (bool Ok, string Message) ContainerSplit(string characterId, string itemId, int quantity, string actionId = null) =>
        Run(characterId, actionId, s => Split(s, itemId, quantity));

    /// <summary>container_merge {item_id, target_item_id}: as much of the item as fits onto the target stack.</summary>
    public static (bool Ok, string Message) ContainerMerge(string characterId, string itemId, string targetItemId, string actionId = null) =>
        Run(characterId, actionId, s => Merge(s, itemId, targetItemId));

    /// <summary>An alpha container_move / container_split / container_merge with its JSON payload, as the town sends it.</summary>
    public static (bool Ok, string Message) Container(string characterId, string operation, string payloadJson, string actionId = null)
    {
        JsonElement p;
        try { using var doc = JsonDocument.Parse(string.IsNullOrEmpty(payloadJson) ? "{}" : payloadJson); p = doc.RootElement.Clone(); }
        catch (JsonException) { return (false, "The request could not be read."); }
        if (p.ValueKind != JsonValueKind.Object) return (false, "The request could not be read.");
        return operation switch
        {
            "container_move" => ContainerMove(characterId, Str(p, "item_id"), Str(p, "container_id"), Number(p, "quantity"), Number(p, "slot"), actionId),
            "container_split" => ContainerSplit(characterId, Str(p, "item_id"), Number(p, "quantity"), actionId),
            "container_merge" => ContainerMerge(characterId, Str(p, "item_id"), Str(p, "target_item_id"), actionId),
            _ => (false, "Unknown container operation."),
        };
    }

    /// <summary>A new item into a place (the backpack by default): onto its stacks of the same code first, then free cells; false, with nothing changed, when it doesn't fit.</summary>
    public static bool Give(string characterId, Gear item, string place = Backpack) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        int left = item.Quantity;
        var stacks = s.Items.Where(g => g.Place == place && g.Code == item.Code && g.MaxStack > 1).ToList();
        left -= stacks.Sum(g => g.MaxStack - g.Quantity);
        var cells = new List<int>();
        for (int i = 0; i < CapacityOf(s, place) && left > 0; i++) if (At(s, place, i) == null) { cells.Add(i); left -= Math.Max(1, item.MaxStack); }
        if (left > 0) return (object)false;
        left = item.Quantity;
        foreach (var g in stacks) { int add = Math.Min(g.MaxStack - g.Quantity, left); g.Quantity += add; left -= add; }
        foreach (int cell in cells) { int add = Math.Min(Math.Max(1, item.MaxStack), left); Add(s, item.Copy(add), place, cell); left -= add; }
        s.Revision++;
        return true;
    }) is true;

    /// <summary>Takes quantity of an unlocked item out of a place (the carried bags when null); the taken part, or null with nothing changed.</summary>
    public static Gear Take(string characterId, string itemId, int quantity, string place = null) => Store.WithCharacter(characterId, ch =>
    {
        var s = For(ch);
        var item = Find(s, itemId);
        if (item == null || item.Locked || quantity < 1 || quantity > item.Quantity || (place == null ? !Carried(s, item.Place) : item.Place != place)) return null;
        if (item.Capacity > 0 && s.Items.Any(g => g.Place == item.Id)) return null;
        item.Quantity -= quantity;
        if (item.Quantity == 0) s.Items.Remove(item);
        s.Revision++;
        return item.Copy(quantity);
    });

    static (bool, string) Run(string characterId, string actionId, Func<State, Refusal> change)
    {
        var result = Store.WithCharacter(characterId, ch =>
        {
            var s = For(ch);
            string key = string.IsNullOrEmpty(actionId) ? null : "action:" + actionId;
            if (key != null && s.Done.TryGetValue(key, out var first)) return Tuple.Create(first.Status == 200, first.Body);
            var refusal = change(s);
            if (refusal == null) s.Revision++;
            var done = refusal == null ? (200, "Inventory updated.") : (refusal.Status, refusal.Message);
            if (key != null) s.Done[key] = done;
            return Tuple.Create(refusal == null, done.Item2);
        });
        return result == null ? (false, "That character was not found.") : (result.Item1, result.Item2);
    }

    // ---- HTTP plumbing, in the same shapes as ServiceHost. ----

    static IResult Handle(HttpContext c, string id, Func<Character, State, IResult> run)
    {
        var header = c.Request.Headers.Authorization.ToString();
        string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        if (Store.AccountFor(token) is not string account) return Fail(new(401, "unauthenticated", "Your session has expired. Please sign in again."));
        return Store.WithCharacter(account, id, ch => run(ch, For(ch))) ?? Fail(new(404, "not_found", "That character was not found."));
    }

    static IResult Reply(object data) => Results.Json(new { data }, Json);
    static IResult Fail(Refusal r) => Results.Json(new { error = new { code = r.Code, message = r.Message } }, Json, statusCode: r.Status);
    static string Str(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    static bool Flag(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    static int Number(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : -1;

    // ---- State ----

    static State For(Character ch)
    {
        if (ByCharacter.TryGetValue(ch.Id, out var s)) return s;
        s = ByCharacter[ch.Id] = new State();
        var cls = Store.FindClass(ch.ClassId);
        string own = cls?.Name ?? ch.ClassId;
        bool twoHands = cls?.Id != "warrior";
        // The class weapon and a tunic are worn; the account's starting supplies and a few finds fill the backpack.
        Add(s, new Gear { Code = cls?.WeaponCode ?? "club", Name = cls?.WeaponName ?? "Club", Kind = "gear", Slots = new[] { "main_hand" }, TwoHanded = twoHands,
            Attack = cls?.Id == "mage" ? 2 : 5, Mana = cls?.Id == "mage" ? 15 : 0, Classes = new[] { own } }, Equipped, 0, "main_hand");
        Add(s, new Gear { Code = "padded_tunic", Name = "Padded Tunic", Kind = "gear", Slots = new[] { "chest" }, Armor = 2, Health = 5 }, Equipped, 0, "chest");
        int cell = 0;
        foreach (var supply in ch.Inventory.Where(i => i.Kind != "weapon"))
            Add(s, new Gear { Code = supply.Code, Name = supply.Name, Kind = supply.Kind, Quantity = supply.Quantity, MaxStack = 10 }, Backpack, cell++);
        Add(s, new Gear { Code = "leather_cap", Name = "Leather Cap", Kind = "gear", Rarity = "uncommon", Slots = new[] { "head" }, Armor = 1, Health = 3 }, Backpack, cell++);
        Add(s, new Gear { Code = "copper_ring", Name = "Copper Ring", Kind = "gear", Rarity = "uncommon", Slots = new[] { "ring_1", "ring_2" }, Attack = 1, Mana = 3 }, Backpack, cell++);
        Add(s, new Gear { Code = "oak_buckler", Name = "Oak Buckler", Kind = "gear", Slots = new[] { "off_hand" }, Armor = 3, Classes = new[] { "Warrior", "Ranger" } }, Backpack, cell++);
        Add(s, new Gear { Code = "steel_greatsword", Name = "Steel Greatsword", Kind = "gear", Rarity = "rare", Slots = new[] { "main_hand" }, TwoHanded = true, Attack = 9, Classes = new[] { "Warrior" } }, Backpack, cell++);
        Add(s, new Gear { Code = "ember_wand", Name = "Ember Wand", Kind = "gear", Rarity = "rare", Slots = new[] { "main_hand" }, Attack = 3, Mana = 10, Classes = new[] { "Mage" } }, Backpack, cell++);
        var pouch = Add(s, new Gear { Code = "leather_pouch", Name = "Leather Pouch", Kind = "container", Capacity = 4 }, Backpack, cell++);
        Add(s, new Gear { Code = "bread", Name = "Bread", Kind = "food", Quantity = 2, MaxStack = 10 }, Backpack, cell++);
        Add(s, new Gear { Code = "iron_ore", Name = "Iron Ore", Kind = "material", Quantity = 6, MaxStack = 20 }, pouch.Id, 0);
        Add(s, new Gear { Code = "silver_amulet", Name = "Silver Amulet", Kind = "gear", Rarity = "rare", Slots = new[] { "neck" }, Health = 5, Mana = 5 }, Overflow, 0);
        Add(s, new Gear { Code = "wolf_pelt", Name = "Wolf Pelt", Kind = "material", Quantity = 2, MaxStack = 20 }, Overflow, 1);
        return s;
    }

    static Gear Add(State s, Gear g, string place, int slot, string equippedSlot = null)
    {
        g.Place = place; g.Slot = slot; g.EquippedSlot = equippedSlot;
        s.Items.Add(g);
        return g;
    }

    static Gear Find(State s, string id) => string.IsNullOrEmpty(id) ? null : s.Items.FirstOrDefault(g => g.Id == id);
    static string[] Occupies(Gear g) => g.TwoHanded ? BothHands : g.Place == Equipped ? new[] { g.EquippedSlot } : Array.Empty<string>();
    static Gear Wearing(State s, string slot) => s.Items.FirstOrDefault(g => g.Place == Equipped && Array.IndexOf(Occupies(g), slot) >= 0);
    /// <summary>The backpack, or a bag item that is itself in the backpack.</summary>
    static bool Carried(State s, string place) => place == Backpack || Find(s, place) is { Capacity: > 0, Place: Backpack };
    static int CapacityOf(State s, string container) => container == Backpack ? BackpackCapacity : container == Depot ? DepotCapacity : Find(s, container)?.Capacity ?? 0;
    static Gear At(State s, string container, int slot) => s.Items.FirstOrDefault(g => g.Place == container && g.Slot == slot);
    static int FreeSlot(State s, string container, Gear ignore = null)
    {
        for (int i = 0; i < CapacityOf(s, container); i++) if (At(s, container, i) is not { } g || g == ignore) return i;
        return -1;
    }

    // ---- Changes: null when done, else the refusal (nothing changed). ----

    static Refusal Missing() => new(404, "item_not_found", "That item is not in your bags.");
    static Refusal Full() => new(409, "backpack_full", "Your backpack is full. Make room first.");

    static Refusal Equip(Character ch, State s, string itemId, string slot)
    {
        var item = Find(s, itemId);
        if (item == null || !Carried(s, item.Place)) return Missing();
        if (item.Kind != "gear") return new(422, "not_equippable", "That item cannot be equipped.");
        if (item.Locked) return new(409, "item_locked", "Unlock this item before changing equipment.");
        string className = Store.FindClass(ch.ClassId)?.Name ?? ch.ClassId;
        if (item.Classes.Length > 0 && !item.Classes.Contains(className)) return new(403, "class_restricted", "Your class cannot equip this item.");
        if (Array.IndexOf(item.Slots, slot) < 0 || item.TwoHanded && slot != "main_hand")
            return new(422, "wrong_slot", $"The {item.Name} does not fit that slot.");
        // Whatever the new item covers comes off: the first into the cell the new item leaves, the rest into free backpack cells.
        var targets = item.TwoHanded ? BothHands : new[] { slot };
        var off = s.Items.Where(g => g.Place == Equipped && (item.TwoHanded ? Occupies(g).Intersect(targets).Any() : Array.IndexOf(Occupies(g), slot) >= 0)).ToList();
        string fromPlace = item.Place; int fromSlot = item.Slot;
        var cells = new List<(string, int)>();
        if (off.Count > 0) cells.Add((fromPlace, fromSlot));
        var taken = new List<int>();
        for (int i = 0; i < BackpackCapacity && cells.Count < off.Count; i++)
            if ((At(s, Backpack, i) is not { } g || g == item) && !(fromPlace == Backpack && fromSlot == i)) cells.Add((Backpack, i));
        if (cells.Count < off.Count) return Full();
        item.Place = Equipped; item.EquippedSlot = slot; item.Slot = 0;
        for (int i = 0; i < off.Count; i++) { off[i].Place = cells[i].Item1; off[i].Slot = cells[i].Item2; off[i].EquippedSlot = null; }
        return null;
    }

    static Refusal Unequip(State s, string slot)
    {
        var item = Wearing(s, slot);
        if (item == null) return new(404, "slot_empty", "Nothing is equipped there.");
        int cell = FreeSlot(s, Backpack);
        if (cell < 0) return Full();
        item.Place = Backpack; item.Slot = cell; item.EquippedSlot = null;
        return null;
    }

    static Refusal Lock(State s, string itemId, bool locked, bool favorite)
    {
        var item = Find(s, itemId);
        if (item == null || item.Place == Overflow) return Missing();
        item.Locked = locked; item.Favorite = favorite;
        return null;
    }

    static Refusal Discard(State s, string itemId, int quantity)
    {
        var item = Find(s, itemId);
        if (item == null || !Carried(s, item.Place)) return Missing();
        if (item.Locked) return new(409, "item_locked", "Unlock this item before discarding it.");
        if (quantity < 1 || quantity > item.Quantity) return new(422, "invalid_quantity", $"Choose between 1 and {item.Quantity}.");
        if (item.Capacity > 0 && s.Items.Any(g => g.Place == item.Id)) return new(409, "container_not_empty", "Empty this bag before discarding it.");
        item.Quantity -= quantity;
        if (item.Quantity == 0) s.Items.Remove(item);
        return null;
    }

    static Refusal Claim(State s, string itemId)
    {
        var item = Find(s, itemId);
        if (item == null || item.Place != Overflow) return new(404, "item_not_found", "That item is not waiting to be claimed.");
        int cell = FreeSlot(s, Backpack);
        if (cell < 0) return Full();
        item.Place = Backpack; item.Slot = cell;
        return null;
    }

    /// <summary>A place the item may be moved from or to: the carried bags, and the depot while one is open.</summary>
    static bool Held(State s, string place, bool depot) => Carried(s, place) || depot && place == Depot;

    static Refusal Movable(State s, Gear item, bool depot = false)
    {
        if (item == null || !Held(s, item.Place, depot)) return Missing();
        return item.Locked ? new(409, "item_locked", "Unlock this item before moving it.") : null;
    }

    static Refusal Move(State s, string itemId, string containerId, int quantity, int slot, bool depot = false)
    {
        var item = Find(s, itemId);
        if (Movable(s, item, depot) is { } refused) return refused;
        if (!Held(s, containerId, depot)) return new(404, "container_not_found", "That container is not available.");
        if (item.Capacity > 0 && containerId != Backpack && containerId != Depot) return new(422, "bag_in_bag", "Bags can only be carried in your backpack.");
        if (item.Capacity > 0 && containerId == Depot && s.Items.Any(g => g.Place == item.Id)) return new(422, "bag_in_bag", "Empty this bag before storing it.");
        if (quantity < 1 || quantity > item.Quantity) return new(422, "invalid_quantity", $"Choose between 1 and {item.Quantity}.");
        if (slot < 0 || slot >= CapacityOf(s, containerId)) slot = FreeSlot(s, containerId, item);
        if (slot < 0) return new(409, "container_full", "That container is full.");
        var occupant = At(s, containerId, slot);
        if (occupant == item) return null;
        if (occupant != null)
        {
            // A whole stack trades places with the occupant; part of a stack needs an empty cell.
            if (quantity < item.Quantity) return new(409, "slot_taken", "Drop part of a stack onto an empty cell.");
            if (occupant.Locked) return new(409, "item_locked", "Unlock the item in that cell first.");
            if (occupant.Capacity > 0 && item.Place != Backpack && item.Place != Depot) return new(422, "bag_in_bag", "Bags can only be carried in your backpack.");
            occupant.Place = item.Place; occupant.Slot = item.Slot;
        }
        if (quantity < item.Quantity) { item.Quantity -= quantity; item = Add(s, item.Copy(quantity), containerId, slot); }
        item.Place = containerId; item.Slot = slot;
        return null;
    }

    static Refusal Split(State s, string itemId, int quantity)
    {
        var item = Find(s, itemId);
        if (Movable(s, item) is { } refused) return refused;
        if (quantity < 1 || quantity >= item.Quantity) return new(422, "invalid_quantity", $"Choose between 1 and {item.Quantity - 1}.");
        int cell = FreeSlot(s, item.Place);
        if (cell < 0) return new(409, "container_full", "That container is full.");
        item.Quantity -= quantity;
        Add(s, item.Copy(quantity), item.Place, cell);
        return null;
    }

    static Refusal Merge(State s, string itemId, string targetId, bool depot = false)
    {
        var item = Find(s, itemId);
        var target = Find(s, targetId);
        if (Movable(s, item, depot) is { } refused) return refused;
        if (Movable(s, target, depot) is { } refusedTarget) return refusedTarget;
        if (item == target || item.Code != target.Code || item.MaxStack < 2) return new(422, "not_stackable", "Those items do not stack.");
        int moved = Math.Min(target.MaxStack - target.Quantity, item.Quantity);
        if (moved <= 0) return new(409, "stack_full", "That stack is already full.");
        target.Quantity += moved; item.Quantity -= moved;
        if (item.Quantity == 0) s.Items.Remove(item);
        return null;
    }

    // ---- The client's shape ----

    static object Item(Gear g) => new
    {
        id = g.Id, item_code = g.Code, name = g.Name, kind = g.Kind, rarity = g.Rarity, quantity = g.Quantity, max_stack = g.MaxStack,
        locked = g.Locked, favorite = g.Favorite, two_handed = g.TwoHanded, equip_slots = g.Slots, occupies = Occupies(g), classes = g.Classes,
        stats = new { health = g.Health, mana = g.Mana, attack = g.Attack, armor = g.Armor },
        is_container = g.Capacity > 0, container_id = g.Place is Equipped or Overflow ? "" : g.Place, slot = g.Slot, container_capacity = g.Capacity,
    };

    static object[] In(State s, string place) => s.Items.Where(g => g.Place == place).OrderBy(g => g.Slot).Select(Item).ToArray();

    static object View(Character ch, State s)
    {
        var cls = Store.FindClass(ch.ClassId);
        int health = cls?.Id == "warrior" ? 120 : cls?.Id == "mage" ? 80 : 100, mana = cls?.Id == "warrior" ? 20 : cls?.Id == "mage" ? 60 : 40;
        var worn = s.Items.Where(g => g.Place == Equipped).ToList();
        var bags = s.Items.Where(g => g.Capacity > 0 && g.Place == Backpack).OrderBy(g => g.Slot);
        var bag = In(s, Backpack);
        return new
        {
            character_id = ch.Id, revision = s.Revision, capacity = BackpackCapacity, used = bag.Length, gold = ch.Gold,
            items = bag, overflow = In(s, Overflow), depot = In(s, Depot),
            containers = new[] { new { id = Backpack, name = "Backpack", kind = Backpack, parent_id = "", supplied_by_item_id = "", capacity = BackpackCapacity, used = bag.Length, items = bag } }
                .Concat(bags.Select(b => { var inside = In(s, b.Id); return new { id = b.Id, name = b.Name, kind = "bag", parent_id = Backpack, supplied_by_item_id = b.Id, capacity = b.Capacity, used = inside.Length, items = inside }; }))
                .ToArray(),
            equipment = Slots.ToDictionary(slot => slot, slot => Wearing(s, slot) is { } g ? Item(g) : null),
            stats = new
            {
                max_health = health + worn.Sum(g => g.Health), max_resource = mana + worn.Sum(g => g.Mana),
                attack_bonus = worn.Sum(g => g.Attack), armor = worn.Sum(g => g.Armor), resource_code = "mana",
            },
            gear_changes_allowed = true,
        };
    }
}

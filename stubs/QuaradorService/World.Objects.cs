// Stand-in for the game's online service (not the real service): the town's Objects operations.
// The region's objects (doors, a chest, a lever, a locked door that takes a key) from the world file and the items lying on the ground:
// object_look, object_use {object_id, desired_state?}, object_use_with {object_id, item_id}, ground_pickup {ground_id, quantity}
// and ground_drop {item_id, quantity}. A closed door blocks its tile on the walk grid; the snapshot carries both lists.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    sealed class WorldObject
    {
        public string Id, Kind, Name, Description, KeyCode;
        public int X, Z;
        public bool Locked, Open, Activated;
        // The characters that took the chest's item; each takes it once.
        public readonly HashSet<string> TakenBy = new(StringComparer.Ordinal);
    }

    sealed class GroundItem
    {
        public string Id;
        public Gear Item;
        public int X, Z;
    }

    // What a chest holds: each character may take one.
    static readonly Dictionary<string, Gear> ChestItems = new(StringComparer.Ordinal)
    {
        ["supply-chest"] = new Gear { Code = "storehouse_key", Name = "Storehouse Key", Kind = "key" },
    };

    // The objects and ground items of this world; read and written under Gate.
    readonly List<WorldObject> Things = LoadObjects();
    readonly List<GroundItem> Ground = new();
    int groundCount;

    /// <summary>The world file's objects as they start; a closed door blocks its tile, an open one frees it.</summary>
    static List<WorldObject> LoadObjects()
    {
        var things = new List<WorldObject>();
        if (!Town.Packet.TryGetValue("objects", out var list) || list is not JsonElement { ValueKind: JsonValueKind.Array } objects) return things;
        foreach (var o in objects.EnumerateArray())
        {
            var t = new WorldObject
            {
                Id = Text(o, "id"), Kind = Text(o, "kind"), Name = Text(o, "name"), Description = Text(o, "description") ?? "", KeyCode = Text(o, "key_code"),
                X = Number(o, "x"), Z = Number(o, "z"), Locked = ObjectFlag(o, "locked"), Open = ObjectFlag(o, "open"), Activated = ObjectFlag(o, "activated"),
            };
            things.Add(t);
            if (t.Kind == "door") BlockDoor(t);
        }
        return things;
    }

    static bool ObjectFlag(JsonElement m, string key) => m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    static void BlockDoor(WorldObject door)
    {
        if (door.Open) Town.Blocked.Remove((door.X, door.Z));
        else Town.Blocked.Add((door.X, door.Z));
    }

    // Caller holds Gate. The operations this part takes; false for others.
    bool Objects(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        if (type != "alpha" || operation is not ("object_look" or "object_use" or "object_use_with" or "ground_pickup" or "ground_drop")) return false;
        if (p.Region != Town) return o.Refuse("invalid_target", "Nothing like that is here.");
        Advance(Now());
        if (operation == "ground_drop")
        {
            var dropped = Loadouts.Take(p.Id, Text(payload, "item_id"), Number(payload, "quantity"));
            if (dropped == null) return o.Refuse("item_unavailable", "That stack is empty, protected or no longer in your backpack.");
            Ground.Add(new GroundItem { Id = "ground_" + ++groundCount, Item = dropped, X = p.X, Z = p.Z });
            return true;
        }
        if (operation == "ground_pickup")
        {
            var lying = Ground.FirstOrDefault(g => g.Id == Text(payload, "ground_id"));
            int quantity = Number(payload, "quantity");
            if (lying == null) return o.Refuse("invalid_target", "That item is no longer there.");
            if (Reach(p.X, p.Z, lying.X, lying.Z) > 1) return o.Refuse("out_of_range", "Step beside the item to pick it up.");
            if (quantity < 1 || quantity > lying.Item.Quantity) return o.Refuse("invalid_quantity", $"Only {lying.Item.Quantity} lie there.");
            if (!Loadouts.Give(p.Id, lying.Item.Copy(quantity))) return o.Refuse("backpack_full", "Your backpack is full. Make room first.");
            lying.Item.Quantity -= quantity;
            if (lying.Item.Quantity == 0) Ground.Remove(lying);
            return true;
        }
        var thing = Things.FirstOrDefault(t => t.Id == Text(payload, "object_id"));
        if (thing == null) return o.Refuse("invalid_target", "That object is not here.");
        if (operation == "object_look")
        {
            o.Data["name"] = thing.Name; o.Data["description"] = thing.Description;
            return true;
        }
        if (Reach(p.X, p.Z, thing.X, thing.Z) > 1) return o.Refuse("out_of_range", "Step beside the " + thing.Name + " to use it.");
        if (operation == "object_use_with")
        {
            // The key stays in the bag; it unlocks and opens what it fits.
            var key = Loadouts.CarriedItem(p.Id, Text(payload, "item_id"));
            if (key == null) return o.Refuse("item_unavailable", "That stack is empty, protected or no longer in your backpack.");
            if (thing.KeyCode == null || key.Code != thing.KeyCode) return o.Refuse("wrong_key", "The " + key.Name + " does not fit the " + thing.Name + ".");
            thing.Locked = false; thing.Open = true;
            if (thing.Kind == "door") BlockDoor(thing);
            return true;
        }
        if (thing.Locked) return o.Refuse("locked", "The " + thing.Name + " is locked.");
        switch (thing.Kind)
        {
            case "door":
                string desired = Text(payload, "desired_state");
                thing.Open = desired == "open" || desired != "closed" && !thing.Open;
                BlockDoor(thing);
                return true;
            case "chest":
                if (!ChestItems.TryGetValue(thing.Id, out var held) || thing.TakenBy.Contains(p.Id)) return o.Refuse("empty", "The " + thing.Name + " holds nothing more for you.");
                if (!Loadouts.Give(p.Id, held.Copy(1))) return o.Refuse("backpack_full", "Your backpack is full. Make room first.");
                thing.TakenBy.Add(p.Id); thing.Open = true;
                return true;
            case "lever":
                thing.Activated = !thing.Activated;
                return true;
            default:
                return o.Refuse("not_usable", "The " + thing.Name + " cannot be used; look at it instead.");
        }
    }

    static void ObjectState(Player p, Dictionary<string, object> state) => state["door_open_intent_available"] = true;

    // Caller holds Gate. TownWorldObject and TownGroundItem as the snapshot carries them.
    object[] ObjectStates() => Things.Select(t => (object)new
    {
        id = t.Id, kind = t.Kind, x = t.X, z = t.Z, open = t.Open, opened = t.Open, locked = t.Locked, activated = t.Activated, used = t.Activated,
        available = !t.Locked, state = t.Kind == "lever" ? (t.Activated ? "on" : "off") : t.Open ? "open" : t.Locked ? "locked" : "closed",
    }).ToArray();

    object[] GroundStates() => Ground.Select(g => (object)new
    {
        id = g.Id, item_code = g.Item.Code, name = g.Item.Name, map_id = Town.Id, x = g.X, z = g.Z, quantity = g.Item.Quantity,
    }).ToArray();
}

// Stand-in for the game's online service (not the real service): the town's Objects operations.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    // Caller holds Gate. The operations this part takes; false for others.
    bool Objects(Player p, string type, string operation, JsonElement payload, AlphaOutcome o) => false;

    static void ObjectState(Player p, Dictionary<string, object> state) { }
}

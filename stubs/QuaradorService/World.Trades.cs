// Stand-in for the game's online service (not the real service): the town's Trades operations.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    // Caller holds Gate. The operations this part takes; false for others.
    bool Trades(Player p, string type, string operation, JsonElement payload, AlphaOutcome o) => false;

    static void TradeState(Player p, Dictionary<string, object> state) { }
}

// Stand-in for the game's online service (not the real service): travel through a region's portals to the other regions it serves,
// and Dunmere's first assignment in the town state, which the client's starting guide leads to.
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    /// <summary>Dunmere, where public adventures begin: the region the town's road leads to.</summary>
    // Static fields of the other part files may not be set yet when this one's are, so the path is whole and the regions are looked up late.
    public static readonly Region Dunmere = Region.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "World", "quarador-dunmere.json"), "town");
    static Region Served(string id) => new[] { Town, Dunmere }.FirstOrDefault(r => r.Id == id);

    /// <summary>Warden Maelis's patrol, offered to every character (suggested levels 1–5).</summary>
    static readonly object FirstPatrol = new
    {
        code = "riverlands_first_patrol", name = "First Patrol", state = "available", npc_id = "dunmere-warden-maelis", suggested_level_band = 1, unlocked = true,
        map_ids = new[] { Dunmere.Id },
        objectives = new object[]
        {
            new { code = "briefing", type = "dialogue", name = "Hear the patrol briefing", current = 0, required = 1, complete = false },
            new { code = "hunters", type = "kill", name = "Hunt woodland wolves", current = 0, required = 3, complete = false },
            new { code = "hide_scraps", type = "delivery", name = "Bring back wolf hide scraps", current = 0, required = 3, complete = false },
        },
        description = "Warden Maelis needs a new hand on the north road. Hear her briefing, hunt the woodland wolves of Northgate Commons and bring back their hide scraps.",
    };

    /// <summary>travel {target_id}: through a portal of the player's region beside it (one tile, as the client offers it) to its destination region.</summary>
    async Task Travel(Player player, string portalId, int seq)
    {
        string code = null, message = null;
        lock (Gate)
        {
            Advance(Now());
            var portal = player.Region.Packet.TryGetValue("portals", out var portals)
                ? ((JsonElement)portals).EnumerateArray().FirstOrDefault(p => p.GetProperty("id").GetString() == portalId) : default;
            if (portal.ValueKind != JsonValueKind.Object || Served(portal.GetProperty("to").GetString()) is not { } destination || player.Hp <= 0)
                (code, message) = ("invalid_portal", "That way is not open.");
            else if (Math.Max(Math.Abs(player.X - portal.GetProperty("x").GetInt32()), Math.Abs(player.Z - portal.GetProperty("z").GetInt32())) > 1)
                (code, message) = ("out_of_range", "Step beside the entrance first.");
            else
            {
                // The walk, the fight and the creatures after the player stay behind.
                player.Route.Clear();
                player.Fight.TargetId = player.Fight.TargetKind = null;
                foreach (var m in Monsters) if (m.TargetId == player.Id) m.TargetId = null;
                player.Region = destination;
                (player.X, player.Z) = NearestFree(portal.GetProperty("destination_x").GetInt32(), portal.GetProperty("destination_z").GetInt32(), destination);
                player.Goal = (player.X, player.Z);
            }
        }
        if (code != null) await Error(player, code, message, seq);
        else { await player.Link.Send(new { type = "region", region = player.Region.Packet }); await SendTownState(player); }
    }

    /// <summary>Away from the main town, puts Dunmere's first assignment ahead of the quest catalog the other parts put in the state: the starting guide takes the first of equal bands.</summary>
    static void TravelState(Player p, Dictionary<string, object> state)
    {
        if (p.Region == Town) return;
        var catalog = state.TryGetValue("quest_catalog", out var known) && known is IEnumerable<object> list ? list.ToList() : new List<object>();
        catalog.Insert(0, FirstPatrol);
        state["quest_catalog"] = catalog;
    }
}

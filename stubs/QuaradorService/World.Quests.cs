// Stand-in for the game's online service (not the real service): the town's Quests operations.
// The quest giver's catalog (accept, the dialogue step, turn-in for experience, gold and items), the character's outfit
// and the temple it recovers at. Progress, outfits and temples are kept per character across hosts, as LastPlace is.
using System.Collections.Concurrent;
using System.Text.Json;

namespace QuaradorService;

public sealed partial class World
{
    /// <summary>How close (tiles) a player must stand to the quest giver or temple keeper it deals with.</summary>
    public const int KeeperReach = 3;

    sealed record Objective(string Code, string Type, string Name, string Target, int Required, string Choice = null, string ChoiceLabel = null);
    sealed record Quest(string Code, string Name, string Description, string NpcId, int Band, string Prerequisite, int Xp, int Gold, Gear Item, params Objective[] Objectives);
    /// <summary>A character's quest: "accepted" or "completed", and each objective's count.</summary>
    sealed class QuestProgress { public string State = "accepted"; public int[] Current; }

    // The region's quest giver, Warden Elara, offers these.
    static readonly Quest[] QuestCatalog =
    {
        new("missing_caravan", "The Missing Caravan",
            "Our supply caravan never reached the southern gate. Hear the Warden's account of its road, then report back.",
            "warden-elara", 1, null, 200, 75, new Gear { Code = "health_potion", Name = "Health Potion", Kind = "consumable", Quantity = 3, MaxStack = 10 },
            new Objective("caravan_account", "dialogue", "Hear Warden Elara's account", "warden-elara", 1, "caravan_road", "Ask where the caravan was last seen")),
        new("goblin_trophies", "Trophies of the Trial Ground",
            "The goblins on the market road carry off what the caravan dropped. Bring proof of the hunt to the Warden.",
            "warden-elara", 1, "missing_caravan", 60, 20, null,
            new Objective("goblin_ears", "delivery", "Deliver Goblin Ears", "goblin_ear", 2)),
    };

    // The outfits the client's outfit catalog offers.
    static readonly string[] OutfitCodes = { "male_adventurer", "female_adventurer" };

    static readonly ConcurrentDictionary<string, QuestProgress> QuestLog = new(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<string, string> Outfits = new(StringComparer.Ordinal), BoundTemples = new(StringComparer.Ordinal);

    static QuestProgress ProgressOf(Player p, Quest q) => QuestLog.TryGetValue(p.Id + "/" + q.Code, out var progress) ? progress : null;
    static string StageOf(Player p, Quest q) => ProgressOf(p, q)?.State ?? "available";
    static bool Unlocked(Player p, Quest q) => q.Prerequisite == null || StageOf(p, QuestCatalog.First(x => x.Code == q.Prerequisite)) == "completed";

    /// <summary>An objective's count: a delivery counts what the character carries, the others what it has done.</summary>
    static int ObjectiveCount(Player p, Quest q, int i) => StageOf(p, q) == "completed" ? q.Objectives[i].Required : q.Objectives[i].Type == "delivery"
        ? Math.Min(q.Objectives[i].Required, Loadouts.Deliverable(p.Id, q.Objectives[i].Target)) : ProgressOf(p, q)?.Current[i] ?? 0;

    /// <summary>The first objective not yet done, or -1.</summary>
    static int CurrentStep(Player p, Quest q) => Enumerable.Range(0, q.Objectives.Length).Where(i => ObjectiveCount(p, q, i) < q.Objectives[i].Required).DefaultIfEmpty(-1).First();

    static JsonElement? RegionItem(string list, string id) =>
        Town.Packet.TryGetValue(list, out var items) && items is JsonElement e ? e.EnumerateArray().Where(x => x.GetProperty("id").GetString() == id).Select(x => (JsonElement?)x).FirstOrDefault() : null;

    static bool InKeeperReach(Player p, JsonElement? npc) => npc is { } n && Reach(p.X, p.Z, n.GetProperty("x").GetInt32(), n.GetProperty("z").GetInt32()) <= KeeperReach;

    /// <summary>The temple the character recovers at: the one it bound, else the region's first.</summary>
    static JsonElement? TempleOf(Player p) =>
        (BoundTemples.TryGetValue(p.Id, out var id) ? RegionItem("temples", id) : null) ?? ((JsonElement)Town.Packet["temples"]).EnumerateArray().Select(x => (JsonElement?)x).FirstOrDefault();

    /// <summary>The profile's respawn: the temple, its town, map and recovery tile, and whether it is the default one.</summary>
    static object Respawn(Player p) => TempleOf(p) is not { } temple ? null : new
    {
        temple_id = temple.GetProperty("id").GetString(), town_id = temple.GetProperty("town_id").GetString(), name = temple.GetProperty("name").GetString(),
        map_id = Town.Id, x = temple.GetProperty("respawn_x").GetInt32(), z = temple.GetProperty("respawn_z").GetInt32(), is_default = !BoundTemples.ContainsKey(p.Id),
    };

    static string OutfitOf(Player p) => Outfits.TryGetValue(p.Id, out var code) ? code : null;

    // Caller holds Gate. The operations this part takes; false for others.
    bool Quests(Player p, string type, string operation, JsonElement payload, AlphaOutcome o)
    {
        Quest quest;
        switch (type, operation)
        {
            case ("alpha", "quest_accept"):
            case ("adventure", "accept"):
                quest = type == "alpha" ? QuestCatalog.FirstOrDefault(q => q.Code == Text(payload, "quest_code"))
                    : QuestCatalog.FirstOrDefault(q => q.NpcId == Text(payload, "target_id") && StageOf(p, q) == "available" && Unlocked(p, q));
                if (quest == null) return o.Refuse("invalid_target", "There is no such assignment here.");
                if (StageOf(p, quest) != "available") return o.Refuse("quest_unavailable", "You have already taken this assignment.");
                if (!Unlocked(p, quest)) return o.Refuse("quest_locked", "Complete the preceding assignment first.");
                if (!InKeeperReach(p, RegionItem("npcs", quest.NpcId))) return o.Refuse("out_of_range", "Speak with the quest giver to accept this assignment.");
                QuestLog[p.Id + "/" + quest.Code] = new QuestProgress { Current = new int[quest.Objectives.Length] };
                return true;
            case ("alpha", "quest_interact"):
            {
                quest = QuestCatalog.FirstOrDefault(q => q.Code == Text(payload, "quest_code"));
                var progress = quest == null ? null : ProgressOf(p, quest);
                if (progress?.State != "accepted") return o.Refuse("invalid_target", "You have no such assignment under way.");
                int step = CurrentStep(p, quest);
                if (step < 0 || quest.Objectives[step].Type != "dialogue" || quest.Objectives[step].Choice != Text(payload, "choice")) return o.Refuse("invalid_target", "That is not part of this conversation.");
                if (!InKeeperReach(p, RegionItem("npcs", quest.Objectives[step].Target))) return o.Refuse("out_of_range", "Speak with the quest giver to continue this assignment.");
                progress.Current[step] = quest.Objectives[step].Required;
                return true;
            }
            case ("alpha", "quest_turn_in"):
            case ("adventure", "turn-in"):
            {
                quest = type == "alpha" ? QuestCatalog.FirstOrDefault(q => q.Code == Text(payload, "quest_code"))
                    : QuestCatalog.FirstOrDefault(q => q.NpcId == Text(payload, "target_id") && StageOf(p, q) == "accepted");
                var progress = quest == null ? null : ProgressOf(p, quest);
                if (progress?.State != "accepted") return o.Refuse("invalid_target", "You have no such assignment under way.");
                if (!InKeeperReach(p, RegionItem("npcs", quest.NpcId))) return o.Refuse("out_of_range", "Return to the quest giver to turn this assignment in.");
                if (CurrentStep(p, quest) >= 0)
                    return o.Refuse("quest_incomplete", "Complete every objective first; delivered items must be carried in your bags.");
                // The reward item must fit before anything changes; then the delivered items leave the bags.
                if (quest.Item != null && !Loadouts.Give(p.Id, quest.Item.Copy(quest.Item.Quantity))) return o.Refuse("inventory_full", "Make room in your backpack for the reward.");
                foreach (var delivery in quest.Objectives.Where(x => x.Type == "delivery")) Loadouts.Deliver(p.Id, delivery.Target, delivery.Required);
                progress.State = "completed";
                // Experience raises levels as a kill's does; the store keeps the character's progress.
                p.Xp += quest.Xp;
                GainLevels(p);
                Store.WithCharacter(p.AccountId, p.Id, ch => { ch.Level = p.Level; ch.Xp = p.Xp; return ch; });
                AddGold(p, quest.Gold);
                return true;
            }
            case ("alpha", "outfit_change"):
                if (!OutfitCodes.Contains(Text(payload, "outfit_code"))) return o.Refuse("invalid_outfit", "That outfit is not offered.");
                Outfits[p.Id] = Text(payload, "outfit_code");
                return true;
            case ("alpha", "temple_bind"):
            {
                var temple = RegionItem("temples", Text(payload, "temple_id") ?? "");
                if (temple == null) return o.Refuse("invalid_target", "There is no such temple here.");
                if (!InKeeperReach(p, RegionItem("npcs", temple.Value.GetProperty("npc_id").GetString()))) return o.Refuse("out_of_range", "Speak with the temple keeper to set your respawn.");
                BoundTemples[p.Id] = temple.Value.GetProperty("id").GetString();
                o.Data["respawn"] = Respawn(p);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>quest_catalog: every offer with this character's state; quests: the ones it took, with their steps and choices.</summary>
    static void QuestState(Player p, Dictionary<string, object> state)
    {
        object Entry(Quest q)
        {
            string at = StageOf(p, q);
            int current = CurrentStep(p, q);
            var choice = at == "accepted" && current >= 0 && q.Objectives[current].Type == "dialogue" ? q.Objectives[current] : null;
            return new
            {
                code = q.Code, name = q.Name, state = at, description = q.Description, npc_id = q.NpcId, prerequisite = q.Prerequisite ?? "",
                map_ids = new[] { Town.Id }, suggested_level_band = q.Band, unlocked = Unlocked(p, q),
                rewards = new { xp = q.Xp, gold = q.Gold, items = q.Item == null ? Array.Empty<object>() : new object[] { new { item_code = q.Item.Code, name = q.Item.Name, quantity = q.Item.Quantity } } },
                objectives = q.Objectives.Select((x, i) => new { code = x.Code, type = x.Type, name = x.Name, target = x.Target, current = ObjectiveCount(p, q, i), required = x.Required, complete = ObjectiveCount(p, q, i) >= x.Required }).ToArray(),
                dialogue_choices = choice == null ? Array.Empty<object>() : new object[] { new { code = choice.Choice, label = choice.ChoiceLabel } },
            };
        }
        state["quest_catalog"] = QuestCatalog.Select(Entry).ToArray();
        state["quests"] = QuestCatalog.Where(q => ProgressOf(p, q) != null).Select(Entry).ToArray();
    }
}

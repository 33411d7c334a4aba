using System;

namespace ArMmo
{
    /// <summary>The quest service's shapes: what the client reports and what it reads back.</summary>
    public static class QuestData
    {
        /// <summary>The device fix sent with every quest request.</summary>
        [Serializable] public class Location { public double latitude, longitude; public float accuracy_m; public string observed_at; }
        /// <summary>A place to reach: within radius_m metres of the point.</summary>
        [Serializable] public class Target { public double latitude, longitude; public float radius_m; }
        [Serializable] public class Objective { public string id, title, kind, asset_key; public bool actionable, completed; public Target target; }
        [Serializable] public class TurnIn { public string id, asset_key; public Target target; }
        /// <summary>state: "active", "ready_to_turn_in" or "completed".</summary>
        [Serializable] public class Quest { public string code, title, summary, state; public int reward_gold, reward_xp; public Objective[] objectives; public TurnIn turn_in; }
        [Serializable] public class Meta { public int gold, xp; }
        /// <summary>Every quest reply: the character's quests and its gold and XP after the request.</summary>
        [Serializable] public class Reply { public Quest[] data; public Meta meta; }
        /// <summary>The body of an interact or claim: the fix and, for interact, the objective.</summary>
        [Serializable] public class Action { public string objective_id; public double latitude, longitude; public float accuracy_m; public string observed_at; }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>
    /// The map's Quests page: each quest with its objectives, what is in reach and its rewards, a
    /// Track button that puts its next place on the map and compass, and the client's state.
    /// </summary>
    public sealed class QuestJournal : MonoBehaviour
    {
        /// <summary>Whether the current location is inside a target.</summary>
        public Func<QuestData.Target, bool> InRange;
        /// <summary>Tracks the objective, or the quest's turn-in when the objective is null.</summary>
        public Action<QuestData.Quest, QuestData.Objective> Track;
        QuestClient client;
        Text heading, status;
        RectTransform content;
        ScrollRect scroll;
        Button refresh, retry;
        readonly List<GameObject> entries = new List<GameObject>();

        /// <summary>
        /// Builds the page inside page and subscribes Render to client.Changed; OnDestroy removes
        /// that subscription.
        /// </summary>
        public void Initialize(RectTransform page, QuestClient client)
        {
            this.client = client;
            var root = (RectTransform)transform;
            root.SetParent(page, false);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            // The bottom is left free for the page's Back to Map button.
            root.offsetMin = new Vector2(10, 70); root.offsetMax = new Vector2(-10, -10);
            heading = InventoryWidgets.Label(root, "Quest journal title", "QUEST JOURNAL", 13, Vector2.up, Vector2.one, new Vector2(0, -26), Vector2.zero);
            heading.alignment = TextAnchor.MiddleLeft;
            if (InventoryWidgets.TitleFont) heading.font = InventoryWidgets.TitleFont;
            status = InventoryWidgets.Label(root, "Quest status", "", 12, Vector2.up, Vector2.one, new Vector2(0, -50), new Vector2(-230, -28));
            status.alignment = TextAnchor.MiddleLeft; status.color = new Color(.67f, .79f, .77f);
            // The buttons call the client passed in here. Update enables them only while
            // client.CanRequest holds.
            refresh = InventoryWidgets.Button(root, "Refresh", Vector2.one, Vector2.one, new Vector2(-110, -54), new Vector2(0, -28), () => client.Refresh());
            retry = InventoryWidgets.Button(root, "Retry request", Vector2.one, Vector2.one, new Vector2(-224, -54), new Vector2(-116, -28), () => client.Retry());
            var viewport = InventoryWidgets.Rect(root, "Quest list", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -60));
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(InventoryWidgets.Ink.r, InventoryWidgets.Ink.g, InventoryWidgets.Ink.b, .92f);
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = viewport;
            content = InventoryWidgets.Rect(viewport, "Quest entries", Vector2.up, Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(.5f, 1);
            scroll.content = content;
            InventoryWidgets.AddScrollbar(scroll, viewport);
            client.Changed += Render;
        }

        public void Open()
        {
            gameObject.SetActive(true);
            // Render does nothing while the page is inactive, so the page is activated first. The
            // list shows the client's current quests at once, before Refresh's reply raises
            // Changed.
            Render();
            // In a vertical ScrollRect, 1 is the top of the list.
            scroll.verticalNormalizedPosition = 1f;
            client.Refresh();
        }

        /// <summary>
        /// Unity's null test also covers a client that was destroyed first, or Initialize never
        /// having run.
        /// </summary>
        void OnDestroy() { if (client) client.Changed -= Render; }

        void Update()
        {
            // This is polled every frame rather than on Changed, so the message and buttons follow
            // the client between list changes. Retry is shown only while the client reports
            // Uncertain.
            status.text = client.Message;
            refresh.interactable = client.CanRequest;
            retry.gameObject.SetActive(client.Uncertain);
            retry.interactable = client.CanRequest;
        }

        void Render()
        {
            // Render is skipped while the page is hidden or before Initialize. Open renders again
            // when the page is shown, so no change is lost.
            if (!content || !gameObject.activeInHierarchy) return;
            // Destroy takes effect at the end of the frame. Hiding first keeps old entries from
            // drawing alongside the new ones until then.
            foreach (var old in entries) { old.SetActive(false); Destroy(old); }
            entries.Clear();
            // y is the top offset of the next entry, starting with an 8 px margin.
            float y = 8;
            foreach (var quest in client.Quests)
            {
                var text = new StringBuilder();
                text.Append(quest.state == "completed" ? "Completed" : quest.state == "ready_to_turn_in" ? "Ready to turn in" : "Active");
                if (!string.IsNullOrEmpty(quest.summary)) text.Append(" · ").Append(quest.summary);
                // "In reach" is shown only for unfinished, actionable objectives, and only when
                // InRange has been set.
                if (quest.objectives != null)
                    foreach (var o in quest.objectives)
                        text.Append('\n').Append(o.completed ? "✓ " : "○ ").Append(o.title)
                            .Append(!o.completed && o.actionable && InRange != null && InRange(o.target) ? " · in reach" : "");
                // InRange receives null when the quest has no turn-in target.
                if (quest.state == "ready_to_turn_in") text.Append("\n○ Return to the notice board").Append(InRange != null && InRange(quest.turn_in?.target) ? " · in reach" : "");
                text.Append(string.Format("\nReward: {0} gold · {1} XP{2}", quest.reward_gold, quest.reward_xp, quest.state == "completed" ? " · collected" : ""));
                // Height comes from the line count: 34 for the title, 17 per body line, and 40 for
                // the Track row that completed quests lack. An active quest with a summary and two
                // objectives has 4 lines: 34 + 68 + 40 = 142.
                int lines = text.ToString().Split('\n').Length;
                float height = 34 + lines * 17 + (quest.state == "completed" ? 0 : 40);
                var entry = InventoryWidgets.Panel(content, "Quest " + quest.code, Vector2.up, Vector2.one, new Vector2(8, -y - height), new Vector2(-8, -y));
                entries.Add(entry.gameObject);
                var title = InventoryWidgets.Label(entry, "Quest title", quest.title, 15, Vector2.up, Vector2.one, new Vector2(12, -30), new Vector2(-12, -6));
                title.alignment = TextAnchor.MiddleLeft;
                if (InventoryWidgets.TitleFont) title.font = InventoryWidgets.TitleFont;
                var body = InventoryWidgets.Label(entry, "Quest details", text.ToString(), 12, Vector2.up, Vector2.one, new Vector2(12, -32 - lines * 17), new Vector2(-12, -32));
                body.alignment = TextAnchor.UpperLeft; body.color = new Color(.84f, .89f, .85f);
                if (quest.state != "completed")
                {
                    var q = quest;
                    QuestData.Objective next = null;
                    // next is the first actionable, unfinished objective with a target. Only
                    // active quests look for one, so a quest ready to turn in passes null, which
                    // Track takes as its turn-in.
                    if (q.state == "active" && q.objectives != null) foreach (var o in q.objectives) if (o.actionable && !o.completed && o.target != null) { next = o; break; }
                    // next is fixed when the page is drawn, and the button keeps tracking it until
                    // the next Render.
                    var track = InventoryWidgets.Button(entry, "Track", Vector2.zero, Vector2.zero, new Vector2(12, 8), new Vector2(132, 38), () => Track?.Invoke(q, next));
                    // Named after the quest so each Track button can be told apart.
                    track.name = "Track " + quest.title;
                    // The button is disabled when there is neither an objective target nor a
                    // turn-in target to put on the map.
                    track.interactable = next != null || q.state == "ready_to_turn_in" && q.turn_in?.target != null;
                }
                y += height + 8;
            }
            if (entries.Count == 0)
            {
                var empty = InventoryWidgets.Label(content, "No quests", "No quests yet. Quests are posted near where you stand; walk outdoors with location on.", 13, Vector2.up, Vector2.one, new Vector2(12, -60), new Vector2(-12, -8));
                empty.color = InventoryWidgets.Muted;
                // The placeholder is kept in entries so the next Render destroys it along with the
                // cards; y = 68 gives the content room for it.
                entries.Add(empty.gameObject);
                y = 68;
            }
            // Content height is the 8 px top margin plus each entry and its 8 px gap, so the list
            // scrolls exactly over the cards.
            content.sizeDelta = new Vector2(0, y);
        }
    }
}

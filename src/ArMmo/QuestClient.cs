using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArMmo
{
    /// <summary>
    /// The character's quests from the service: lists those near the reported location and sends
    /// objective interactions and turn-ins. One request runs at a time.
    /// </summary>
    public sealed class QuestClient : MonoBehaviour
    {
        /// <summary>The current fix, or null when it is not accurate or fresh enough to report.</summary>
        public Func<QuestData.Location> Location;
        public event Action Changed;
        public string Message { get; private set; } = "";
        public IEnumerable<QuestData.Quest> Quests => quests;
        public bool Busy { get; private set; }
        /// <summary>The last interaction got no definite answer, so it may or may not have been saved; Retry resends it with the same key.</summary>
        public bool Uncertain => pending != null;
        public bool CanRequest => OnlineSession.Active && !Busy && Time.unscaledTime >= retryAt;

        QuestData.Quest[] quests = new QuestData.Quest[0];
        float retryAt;
        string pending, pendingPath, pendingBody, pendingQuest;
        bool awaitingFix;

        /// <summary>A list read without a location is read again as soon as one can be reported.</summary>
        void Update() { if (awaitingFix && CanRequest && Location?.Invoke() != null) Refresh(); }

        public void Refresh()
        {
            if (!CanRequest) return;
            var here = Location?.Invoke();
            awaitingFix = here == null;
            string path = "/characters/" + OnlineSession.Character.id + "/quests";
            if (here != null) path += "?latitude=" + here.latitude.ToString("R", CultureInfo.InvariantCulture) + "&longitude=" + here.longitude.ToString("R", CultureInfo.InvariantCulture)
                + "&accuracy_m=" + here.accuracy_m.ToString("R", CultureInfo.InvariantCulture) + "&observed_at=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(here.observed_at);
            StartCoroutine(Send("GET", path, null, null, null, here == null ? "Waiting for an accurate location to find quests." : null));
        }

        /// <summary>action is "interact" (with the objective) or "claim" (turn in the quest).</summary>
        public void Mutate(QuestData.Quest quest, string action, QuestData.Objective objective)
        {
            var here = Location?.Invoke();
            if (quest == null || here == null || !CanRequest || Uncertain) return;
            string body = JsonUtility.ToJson(new QuestData.Action { objective_id = objective?.id, latitude = here.latitude, longitude = here.longitude, accuracy_m = here.accuracy_m, observed_at = here.observed_at });
            string path = "/characters/" + OnlineSession.Character.id + "/quests/" + UnityEngine.Networking.UnityWebRequest.EscapeURL(quest.code) + "/" + action;
            StartCoroutine(Send("POST", path, body, Guid.NewGuid().ToString(), quest.code, null));
        }

        /// <summary>Resends an interaction whose outcome is unknown, with the same idempotency key.</summary>
        public void Retry()
        {
            if (!Uncertain || !OnlineSession.Active || Busy || Time.unscaledTime < retryAt) return;
            StartCoroutine(Send("POST", pendingPath, pendingBody, pending, pendingQuest, null));
        }

        IEnumerator Send(string method, string path, string body, string key, string questCode, string note)
        {
            Busy = true;
            if (method == "POST") Message = "Saving quest progress…";
            Changed?.Invoke();
            long code = 0; string json = null;
            yield return OnlineSession.Request(method, path, body, key, (c, text) => { code = c; json = text; });
            Busy = false;
            if (code == 401) { OnlineSession.Clear(); SceneManager.LoadScene("QuaradorOpening"); yield break; }
            QuestData.Reply reply = null;
            try { if (code == 200) reply = JsonUtility.FromJson<QuestData.Reply>(json); } catch { }
            if (reply?.data == null)
            {
                if (code == 429) retryAt = Time.unscaledTime + Mathf.Max(2, OnlineSession.RetryAfterSeconds);
                // With no reply or a server failure a change may have been saved or not: keep it to
                // resend under the same key. Other refusals are final.
                if (method == "POST") { if (code <= 0 || code == 429 || code >= 500) { pending = key; pendingPath = path; pendingBody = body; pendingQuest = questCode; } else pending = null; }
                Message = QuaradorAccount.Problem(code, json);
                Changed?.Invoke();
                yield break;
            }
            if (method == "POST") pending = null;
            quests = reply.data;
            if (reply.meta != null && OnlineSession.Character != null) { OnlineSession.Character.gold = reply.meta.gold; OnlineSession.Character.xp = reply.meta.xp; }
            var quest = questCode == null ? null : Array.Find(quests, q => q.code == questCode);
            int open = 0; foreach (var q in quests) if (q.state != "completed") open++;
            Message = quest != null && path.EndsWith("/claim") && quest.state == "completed"
                ? string.Format("Quest complete! {0} · +{1} gold · +{2} XP", quest.title, quest.reward_gold, quest.reward_xp)
                : quest != null ? (quest.state == "ready_to_turn_in" ? "Objectives done. Return to the notice board." : "Objective complete.")
                : note ?? (open == 0 ? "No quests nearby yet." : string.Format("{0} active quest{1}", open, open == 1 ? "" : "s"));
            Changed?.Invoke();
        }
    }
}

/*
 * Filters a server's window of combat events down to the ones not yet replayed, tracking the
 * highest id seen for the current encounter. Reset sets that baseline. Take advances it and
 * returns events only when they are consecutive, fresh and few.
 */
using System;
using System.Collections.Generic;

namespace ArMmo
{
    /// <summary>Turns the server's combat event window into local, de-duplicated
    /// animation work.</summary>
    public sealed class CombatEventJournal
    {
        public int LastId => lastId;
        private string encounterId;
        private int lastId;

        public void Reset(string id, OnlineCombat.CombatEvent[] history)
        {
            // Treats the highest id present as already seen, so an encounter's existing events are
            // never replayed. A null history leaves the baseline at 0.
            encounterId = id;
            lastId = 0;
            if (history != null)
                foreach (var e in history) lastId = Math.Max(lastId, e.id);
        }

        /// <summary>Return new server events to replay. Sequence gaps, stale events or
        /// a large burst are reported as "skipped" and nothing is returned.</summary>
        public List<OnlineCombat.CombatEvent> Take(string id, OnlineCombat.CombatEvent[] history,
            double now, out bool skipped)
        {
            skipped = false;
            var output = new List<OnlineCombat.CombatEvent>();
            // encounterId starts null, so the first Take with a non-null id lands here,
            // rebaselines and reports skipped.
            if (id != encounterId) { Reset(id, history); skipped = true; return output; }
            if (history == null) return output;
            var ordered = new List<OnlineCombat.CombatEvent>(history);
            // Sorting a copy accepts events in any order without changing the caller's array.
            ordered.Sort((a, b) => a.id.CompareTo(b.id));
            foreach (var e in ordered)
            {
                // With lastId 5 and ids 6, 7 and 9, id 9 is past 6 + 1 and flags a gap.
                if (e.id <= lastId) continue;
                if (e.id > lastId + 1) skipped = true;
                // The baseline advances even when the batch is later discarded, so skipped events
                // are never replayed.
                lastId = e.id;
                // now is in Unix seconds. An event more than 4 seconds old marks the batch stale,
                // while an unparsable time does not.
                if (DateTimeOffset.TryParse(e.at, out var at) &&
                    now - at.ToUnixTimeMilliseconds() / 1000.0 > 4)
                    skipped = true;
                output.Add(e);
            }
            // Any problem, or more than 12 new events, empties the whole result instead of
            // replaying part of it.
            if (skipped || output.Count > 12)
            {
                skipped = true;
                output.Clear();
            }
            return output;
        }
    }
}

namespace ArMmo
{
    using Quarador.Local;
    using System;
    using UnityEngine;

    /// <summary>Small persisted profile used by the playable AR demo loop.</summary>
    [Serializable] public sealed class DemoProfile
    {
        public int gold;
        public int xp;
        public int stage;
        public int hunts;
        public int potions = 2;
        public bool frostLearned;

        /// <summary>
        /// One level per 100 XP, starting at 1; for example, 250 XP gives level 3.
        /// </summary>
        public int Level => 1 + xp / 100;
        public string EnemyName => stage switch { 0 => "Goblin Scout", 1 => "Ironhide Raider", _ => "Grubnak, Camp Chief" };
        public int EnemyHealth => stage switch { 0 => 100, 1 => 140, _ => 200 };
        public int EnemyDamage => stage switch { 0 => 15, 1 => 18, _ => 22 };
        public int Reward => stage switch { 0 => 10, 1 => 18, _ => 30 };
        public int Experience => stage switch { 0 => 25, 1 => 40, _ => 70 };

        public bool BuyPotion() { if (gold < 12 || potions >= 5) return false; gold -= 12; potions++; return true; }
        public bool LearnFrost() { if (gold < 25 || frostLearned) return false; gold -= 25; frostLearned = true; return true; }
        /// <summary>Grant the encounter's rewards and advance the stage; finishing the last stage completes a hunt.</summary>
        public void CompleteEncounter(int reward)
        {
            // Stage 3 means the hunt is finished; later calls grant nothing, so rewards cannot be
            // collected twice.
            if (stage >= 3) return;
            // Experience is read before stage++, so the XP granted belongs to the stage just
            // cleared.
            gold += reward; xp += Experience; stage++;
            // Clearing the third stage finishes the hunt and adds a flat 25-gold bonus on top of
            // the stage reward.
            if (stage == 3) { hunts++; gold += 25; }
        }
        public void Save() { LocalPreferences.SetString("armmo.profile.v1", JsonUtility.ToJson(this)); LocalPreferences.Save(); }
        /// <summary>Load the profile, migrating the legacy gold-only save when needed.</summary>
        public static DemoProfile Load()
        {
            DemoProfile p = null;
            try { p = JsonUtility.FromJson<DemoProfile>(LocalPreferences.GetString("armmo.profile.v1", "")); }
            catch (ArgumentException) { /* Corrupt local progress falls back to the legacy gold-only save. */ }
            if (p == null) p = new DemoProfile { gold = LocalPreferences.GetInt("armmo.gold", 0) };
            // The clamps keep loaded values in the ranges the rest of the class relies on: stage
            // 0–3 and potions 0–5, matching the BuyPotion cap.
            p.gold = Math.Max(0, p.gold); p.xp = Math.Max(0, p.xp); p.stage = Math.Clamp(p.stage, 0, 3); p.potions = Math.Clamp(p.potions, 0, 5);
            return p;
        }
    }
}

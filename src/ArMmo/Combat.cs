/*
 * Tracks one fight between the player and an enemy. It covers mana that Tick regenerates, a spell
 * that Cast pays for and Impact later lands, enemy strikes, heals and a one-time loot claim. Only
 * one hit can be pending, so a new Cast is refused until Impact consumes it. The battle ends when
 * either health reaches zero, after which Cast, Impact, EnemyStrike and Heal return false.
 */
using System;
using UnityEngine;

namespace ArMmo
{
    [Serializable]
    public sealed class Combat
    {
        public const float MaxMana = 60;
        public const float ManaCost = 15;
        public const float Cooldown = 0.8f;
        /// <summary>
        /// Starts full at 60, enough for four standard casts or three frost casts before Tick
        /// refills it.
        /// </summary>
        public float Mana { get; private set; } = MaxMana;
        public int Health { get; private set; } = 100;
        public int PlayerHealth { get; private set; } = 100;
        private readonly int enemyDamage;
        private readonly int reward;
        private readonly int maxPlayerHealth;
        private int pendingDamage;

        public Combat(int enemyHealth = 100, int attack = 15, int loot = 10, int playerHealth = 100)
        {
            Health = enemyHealth;
            enemyDamage = attack;
            reward = loot;
            // The heal cap is fixed at the starting player health.
            maxPlayerHealth = PlayerHealth = playerHealth;
        }

        /// <summary>Heal the player while the battle is still running.</summary>
        public bool Heal()
        {
            if (Over || PlayerHealth >= maxPlayerHealth) return false;
            // Adds 45 up to the cap, so 70 of 100 becomes 100, not 115.
            PlayerHealth = Math.Min(maxPlayerHealth, PlayerHealth + 45);
            return true;
        }

        /// <summary>
        /// Time on the caller's clock from which Cast is allowed again. It starts at 0.
        /// </summary>
        public float ReadyAt { get; private set; }
        public bool Defeated => Health == 0;
        public bool PlayerDefeated => PlayerHealth == 0;
        public bool Over => Defeated || PlayerDefeated;
        public bool Looted { get; private set; }

        /// <summary>Victory gold can be claimed once.</summary>
        public int CollectLoot()
        {
            // Pays only for a win with the player alive, and only once. Later calls return 0.
            if (!Defeated || PlayerDefeated || Looted) return 0;
            Looted = true;
            return reward;
        }

        public bool PendingHit { get; private set; }

        /// <summary>
        /// Regenerates 5 mana per second, clamped at 60. Negative time counts as zero, so going
        /// from 0 to full takes 12 seconds.
        /// </summary>
        public void Tick(float seconds) =>
            Mana = Math.Min(MaxMana, Mana + Math.Max(0, seconds) * 5);

        public bool Cast(float now, bool frost = false, int bonus = 0)
        {
            // Frost costs 20 mana and deals 40, and the standard spell costs 15 and deals 25, each
            // plus bonus. With 18 mana, frost is refused and a standard cast leaves 3.
            if (Over || PendingHit || now < ReadyAt || Mana < (frost ? 20 : ManaCost))
                return false;
            Mana -= frost ? 20 : ManaCost;
            pendingDamage = (frost ? 40 : 25) + bonus;
            ReadyAt = now + Cooldown;
            PendingHit = true;
            return true;
        }

        /// <summary>Apply the projectile's impact. A late impact after the battle is
        /// over cannot damage either side.</summary>
        public bool Impact()
        {
            if (!PendingHit) return false;
            // The flag clears before the Over check, so a late impact is consumed without touching
            // health.
            PendingHit = false;
            if (Over)
                return false;
            Health = Math.Max(0, Health - pendingDamage);
            return true;
        }

        /// <summary>Apply one enemy attack to the player.</summary>
        public bool EnemyStrike()
        {
            if (Over) return false;
            PlayerHealth = Math.Max(0, PlayerHealth - enemyDamage);
            // This makes a later Impact return false at its first check.
            if (PlayerDefeated) PendingHit = false;
            return true;
        }
    }
}

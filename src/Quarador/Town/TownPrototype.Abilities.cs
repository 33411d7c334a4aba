using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Seconds until an ability, rune or potion is ready, from the server deadlines in the own
        /// player state: the code's own entry in cooldowns (or its potion cooldown group), the weapon
        /// deadline for basic_attack, and the shared offensive or healing spell round for class
        /// spells that deal damage or heal. 0 without a state.
        /// </summary>
        float AbilityCooldown(string code)
        {
            if (ownState == null || string.IsNullOrEmpty(code)) return 0;
            string group = Array.Find(townProfile?.potions ?? Array.Empty<TownPotion>(), p => p.code == code)?.cooldown_group;
            double ready = 0;
            foreach (TownCooldown cooldown in ownState.cooldowns ?? Array.Empty<TownCooldown>())
                if (cooldown != null && (cooldown.code == code || (!string.IsNullOrEmpty(group) && cooldown.code == group))) ready = Math.Max(ready, cooldown.ready_at_ms);
            if (code == "basic_attack") ready = Math.Max(ready, ownState.basic_ready_at_ms);
            else
            {
                TownAbility spell = Array.Find(townProfile?.abilities ?? Array.Empty<TownAbility>(), a => a.code == code && !a.is_rune);
                if (spell != null && (spell.damage > 0 || spell.damage_max > 0 || spell.effect == "damage")) ready = Math.Max(ready, ownState.offensive_ready_at_ms);
                else if (spell != null && (spell.healing > 0 || spell.healing_max > 0)) ready = Math.Max(ready, ownState.healing_ready_at_ms);
            }
            return Mathf.Max(0, (float)((ready - EstimatedWorldTime) / 1000d));
        }

        /// <summary>
        /// Weapon reach in tiles: the equipped attack's range online when the server gives one,
        /// otherwise the class reach used by the combat trial.
        /// </summary>
        float BasicAttackRange => networkMode && EquippedAttack != null && EquippedAttack.range_m > 0 ? EquippedAttack.range_m : AttackRange;

        /// <summary>
        /// Learned class spells and techniques; the weapon attack has its own slot and runes come
        /// from the rune catalog.
        /// </summary>
        IEnumerable<TownAbility> ClassAbilities => Array.FindAll(townProfile?.abilities ?? Array.Empty<TownAbility>(), a => a != null && a.code != "basic_attack" && !a.is_rune);

        /// <summary>
        /// The profile's potions as hotbar actions (effect "potion", code = item code), named after
        /// the carried stack when there is one.
        /// </summary>
        IEnumerable<TownAbility> PotionActions()
        {
            foreach (TownPotion potion in townProfile?.potions ?? Array.Empty<TownPotion>())
            {
                if (potion == null || string.IsNullOrEmpty(potion.code)) continue;
                string name = Array.Find(CarriedItems(), i => i.item_code == potion.code)?.name ?? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(potion.code.Replace('_', ' '));
                yield return new TownAbility { code = potion.code, name = name, effect = "potion", target_mode = "self", cooldown_seconds = potion.cooldown_seconds,
                    description = "Restore " + potion.restore_amount + " " + (string.IsNullOrEmpty(potion.resource) ? "health" : potion.resource) };
            }
        }

        /// <summary>
        /// Class spells that can be cast on this party member (heals and cleanse), while the member
        /// is online, alive and on this floor.
        /// </summary>
        IEnumerable<TownAbility> AllyHealAbilities(TownPartyMember member)
        {
            if (member == null || !member.online || member.dead || member.out_of_floor) yield break;
            foreach (TownAbility ability in ClassAbilities) if (AllySpell(ability)) yield return ability;
        }

        static bool AllySpell(TownAbility ability) => ability.target_mode != "self" && ability.target_mode != "enemy" && (ability.healing > 0 || ability.healing_max > 0 || ability.effect == "heal" || ability.code == "cleanse");

        void CastOnPartyMember(TownAbility ability, string memberId) => CastAbility(ability, memberId, "player");

        /// <summary>
        /// Uses the hotbar slot's action: runes are armed for aiming, potions are drunk, spells are
        /// cast at the current enemy (offensive), at the selected party member or oneself (ally
        /// spells), or without a target (self, area and facing shapes).
        /// </summary>
        void CastShortcut(int slot)
        {
            TownAbility ability = BoundAbility(slot);
            if (ability == null) return;
            if (ability.is_rune) { ArmRuneHotkey(ability); return; }
            if (ability.effect == "potion") { UseQuickPotion(ability.code); return; }
            bool untargeted = ability.target_mode == "self" || ability.shape == "self_area" || ability.shape == "facing_line" || ability.shape == "cone" || ability.code == "frost_nova";
            if (!untargeted && AllySpell(ability)) { CastAbility(ability, partyHudSelectedId ?? worldSelf, "player"); return; }
            if (untargeted || !HasCombatTarget)
            {
                if (!untargeted && ability.target_mode == "enemy") { ShowCastNotice("Select an enemy first.", true); return; }
                CastAbility(ability, null, null);
                return;
            }
            if (CombatPlayer != null && !playerAttackArmed) { ShowPvpNotice("Click the green skull to enable player attacks."); return; }
            CastAbility(ability, CombatTargetId, CombatTargetKind);
        }

        /// <summary>
        /// Sends a "cast" command once the local checks pass (in the world and alive, off cooldown,
        /// enough mana); the server confirms it with a spell event or answers with an error.
        /// </summary>
        void CastAbility(TownAbility ability, string targetId, string targetKind)
        {
            suppressWorldUntil = Time.frameCount + 2;
            if (!networkReady || PlayerHealth <= 0) { ShowCastNotice(networkMode ? "Enter the world alive to cast." : "The Lantern Town trial uses weapon attacks only.", true); return; }
            if (AbilityCooldown(ability.code) > 0) { ShowCastNotice(ability.name + " is recharging.", true); return; }
            if ((ownState?.mana ?? 0) < ability.resource_cost) { ShowCastNotice("Not enough mana.", true); return; }
            SendWorld(new TownCommand { type = "cast", ability_code = ability.code, target_id = targetId ?? "", target_kind = targetKind ?? "" });
        }

        string ManaCostLabel(TownAbility ability) => ability.mana_cost_percent > 0
            ? ability.mana_cost_percent + "% " + (string.IsNullOrEmpty(ability.mana_cost_basis) ? "max mana" : ability.mana_cost_basis.Replace('_', ' ')) + (ability.resource_cost > 0 ? " (" + ability.resource_cost + " mana)" : "")
            : ability.resource_cost > 0 ? ability.resource_cost + " mana" : "No mana";

        bool IsPotion(string itemCode) => !string.IsNullOrEmpty(itemCode) && (itemCode.EndsWith("_potion", StringComparison.Ordinal) || Array.Exists(townProfile?.potions ?? Array.Empty<TownPotion>(), p => p.code == itemCode));

        /// <summary>
        /// Nameplate line shown while a creature winds up an attack: its attack name and the
        /// seconds left before it lands.
        /// </summary>
        string MonsterTelegraph(TownGoblinState state) =>
            (string.IsNullOrEmpty(state.attack_name) ? "Attack" : state.attack_name) + " in " + Mathf.Max(0, (float)((state.windup_until_ms - EstimatedWorldTime) / 1000d)).ToString("0.0") + "s — step away!";
    }
}

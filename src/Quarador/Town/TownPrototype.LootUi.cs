/*
 * Runs three client-side features: the logout handshake with the world server, the corpse loot
 * panel, and choosing spell gestures and effects. Logout sends a request tagged with a fresh
 * sequence number, waits up to 12 seconds and leaves the scene only on a matching approved reply.
 * Looting shares one pending command (`pendingLoot`) plus retry, error and notice fields. The take
 * methods create the command, `RetryLootTransfer` sends it, and server replies clear it through
 * `AcknowledgeLoot` by `action_id`. `PopulateLoot` builds the panel widgets, and `TickLoot`
 * refreshes them and drives timed retries. `SpellGesture` picks an animator trigger, while
 * `AuthoredSpell` and `Burst` place visual effects from the magic library.
 */
namespace Quarador.Town
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using UnityEngine.InputSystem;

    public sealed partial class TownPrototype
    {
        void RequestLogout()
        {
            // Repeated clicks while a logout is already waiting are ignored.
            if (logoutWaiting) return;
            // With no live connection there is nothing to save, so the opening scene loads at
            // once.
            if (!networkReady || worldSocket == null || !worldSocket.Connected) { SceneManager.LoadScene("QuaradorOpening"); return; }
            if (HasPendingAlphaChanges) { ShowCastNotice("Confirm pending changes before leaving. Retry them if necessary.", true); return; }
            logoutWaiting = true;
            logoutStarted = Time.realtimeSinceStartup;
            // The number comes from the shared command counter, so `ReceiveLogout` can tell this
            // request's reply apart from replies to other commands.
            logoutSequence = ++commandSequence;
            worldSocket.Send(JsonUtility.ToJson(new LogoutRequest { seq = logoutSequence }));
            ShowCastNotice("Saving character before leaving…", false);
        }
        void TickLogout()
        {
            // Uses real time, so a paused timescale does not stall the 12-second timeout. Expiry
            // only re-enables logout and shows a notice; the scene stays loaded.
            if (logoutWaiting && Time.realtimeSinceStartup - logoutStarted > 12) { logoutWaiting = false; ShowCastNotice("Logout could not be confirmed. Retry when connected.", true); }
        }
        /// <summary>
        /// Returns true when the packet was consumed. A matching "error" clears the wait but
        /// returns false, so other handlers still see it. Every "logout_result" is consumed, but
        /// only an approved one matching the waiting sequence disposes the socket and loads the
        /// opening scene; stale or refused results are swallowed.
        /// </summary>
        bool ReceiveLogout(TownPacket packet)
        {
            if (packet.type == "error" && logoutWaiting && packet.seq == logoutSequence) { logoutWaiting = false; return false; }
            if (packet.type != "logout_result") return false;
            if (logoutWaiting && packet.seq == logoutSequence && packet.approved) { logoutWaiting = false; networkReady = false; worldSocket?.Dispose(); worldSocket = null; SceneManager.LoadScene("QuaradorOpening"); }
            return true;
        }
        /// <summary>
        /// An `expires_at_ms` of zero or less means the reward never expires; anything else must
        /// still lie ahead of the estimated world time and hold gold or a positive item stack.
        /// </summary>
        bool HasAvailableCorpseLoot => Array.Exists(townRewards, r => (r.expires_at_ms <= 0 || r.expires_at_ms > EstimatedWorldTime) && (r.gold > 0 || Array.Exists(r.items ?? Array.Empty<TownLootItem>(), i => i.quantity > 0)));
        TownReward SelectedLoot => Array.Find(townRewards, r => r.event_id == selectedLootEvent);
        /// <summary>
        /// For example, creature_code "cave_rat" gives "cave rat remains", and a missing code gives
        /// "Creature remains".
        /// </summary>
        static string LootName(TownReward reward) => reward.is_recovery ? "Recovered supplies" : (reward.creature_code ?? "Creature").Replace('_', ' ') + " remains";
        /// <summary>
        /// Returns null when looting is allowed, otherwise the message for the first failing check.
        /// The order decides which message wins: a player who is far away and also in combat sees
        /// the range message, not the combat one.
        /// </summary>
        string LootProblem(TownReward reward)
        {
            if (!networkReady || ownState == null) return "Reconnect before looting.";
            if (reward == null) return "This body has no items available to you.";
            if (reward.expires_at_ms > 0 && EstimatedWorldTime >= reward.expires_at_ms) return "This body and its remaining loot have expired.";
            if (string.IsNullOrEmpty(reward.map_id) || reward.map_id != currentRegion?.id) return "This loot is on another map.";
            if (PlayerHealth <= 0) return "Recover before looting.";
            if (ownState.moving) return "Stop beside the corpse to loot.";
            // Distance is the larger of the x and z gaps, so a diagonal neighbour counts as 1
            // tile. For a player at (3.4, 5) and a corpse at (5, 5) it is 1.6, which exceeds the
            // 1.001 tolerance and reports "2 tiles away".
            var distance = Mathf.Max(Mathf.Abs(ownState.x - reward.x), Mathf.Abs(ownState.z - reward.z));
            if (distance > 1.001f) return "Move within 1 tile to loot (" + Mathf.CeilToInt(distance) + " tiles away).";
            var start = new Vector2Int(Mathf.RoundToInt(ownState.x), Mathf.RoundToInt(ownState.z));
            var target = new Vector2Int(reward.x, reward.z);
            // The player position is rounded to a tile; standing on the corpse tile skips the step
            // check.
            if (start != target && !CanStep(start, target)) return "The corpse is blocked. Approach from an open tile.";
            if (!string.IsNullOrEmpty(ownState.target_id)) return "Finish combat before looting.";
            return null;
        }
        void OpenCorpseLoot(string creatureId)
        {
            var corpse = Array.Find(allMonsters, m => m.id == creatureId);
            // Creatures without a death event id have no loot record and are ignored.
            if (corpse != null && !string.IsNullOrEmpty(corpse.death_event_id)) OpenRewardLoot(corpse.death_event_id);
        }
        /// <summary>
        /// Falls back to the visible world corpse when the player has no reward entry, so an empty
        /// body can still be approached and inspected. A body on another map is skipped without a
        /// notice.
        /// </summary>
        void OpenRewardLoot(string eventId)
        {
            var loot = Array.Find(townRewards, r => r.event_id == eventId);
            var worldCorpse = worldCorpses.TryGetValue(eventId, out var visible) ? visible.state : null;
            if (loot == null && worldCorpse == null) { ShowCastNotice("That body is no longer available.", true); return; }
            int x = loot != null ? loot.x : worldCorpse.x, z = loot != null ? loot.z : worldCorpse.z;
            double expiry = loot != null ? loot.expires_at_ms : worldCorpse.expires_at_ms;
            if ((loot?.map_id ?? worldCorpse.map_id) != currentRegion?.id) return;
            // The predicate uses the expiry captured here and reports whether the body is still
            // present; the action runs the panel opening.
            ApproachInteraction(new Vector2Int(x, z), () => expiry <= 0 || EstimatedWorldTime < expiry, () =>
            {
                // Switching to a different body drops the previous body's notice and its saved
                // "Loot" scroll entry; reopening the same body keeps both.
                if (selectedLootEvent != eventId) { lootNotice = null; interfaceScroll.Remove("Loot"); }
                selectedLootEvent = eventId; lootError = null;
                suppressWorldUntil = Time.frameCount + 2;
                OpenMmo("Loot");
            });
        }
        /// <summary>
        /// Only one transfer may be pending. Each new command gets a fresh GUID `action_id`, and
        /// retries resend the same object, so every reply for it carries that id. A failed check is
        /// written to `lootError` and shown at once through `TickLoot`.
        /// </summary>
        void TakeCorpseItem(string code, int quantity)
        {
            var reward = SelectedLoot;
            var problem = LootProblem(reward);
            if (problem != null) { lootError = problem; TickLoot(); return; }
            if (pendingLoot != null) return;
            lootAutoRetries = 0; lootRetryAt = -1; pendingLootExpiry = reward.expires_at_ms;
            pendingLoot = new TownCommand { type = "loot_take", event_id = reward.event_id, item_code = code, quantity = quantity, action_id = Guid.NewGuid().ToString() };
            RetryLootTransfer();
        }
        static bool CorpseHasItems(TownReward reward) => reward != null && (reward.gold > 0 || Array.Exists(reward.items ?? Array.Empty<TownLootItem>(), i => i.quantity > 0));
        void TakeAllCorpseItems()
        {
            var reward = SelectedLoot;
            var problem = LootProblem(reward);
            if (problem != null) { lootError = problem; TickLoot(); return; }
            // Loot All also needs gold or a positive item stack left; otherwise it does nothing.
            if (pendingLoot != null || !CorpseHasItems(reward)) return;
            lootNotice = null;
            lootAutoRetries = 0; lootRetryAt = -1; pendingLootExpiry = reward.expires_at_ms;
            pendingLoot = new TownCommand { type = "loot_all", event_id = reward.event_id, action_id = Guid.NewGuid().ToString() };
            RetryLootTransfer();
        }
        /// <summary>
        /// Any reply with the pending `action_id` clears the transfer. Only a Loot All reply
        /// produces a notice. The event id is read before `AcknowledgeLoot` nulls `pendingLoot`,
        /// and the in-panel notice is set only if the player is still viewing that body.
        /// </summary>
        void CompleteLootPacket(TownPacket packet)
        {
            bool wasLootAll = pendingLoot != null && pendingLoot.type == "loot_all" && pendingLoot.action_id == packet.action_id;
            var eventId = wasLootAll ? pendingLoot.event_id : null;
            AcknowledgeLoot(packet.action_id);
            if (!wasLootAll) return;
            var notice = packet.loot_all?.notice ?? packet.message;
            if (string.IsNullOrEmpty(notice)) notice = "Loot collected.";
            if (eventId == selectedLootEvent) lootNotice = notice;
            ShowCastNotice(notice, false);
        }
        /// <summary>
        /// Resends the same command with the same `action_id`. It clears the error and notice, and
        /// records the send time that the 8-second retry button in `TickLoot` measures from.
        /// </summary>
        void RetryLootTransfer()
        {
            if (pendingLoot == null || !networkReady) return;
            lootRetryAt = -1;
            lootError = null;
            lootNotice = null;
            lootSentAt = Time.unscaledTime;
            SendWorld(pendingLoot);
            TickLoot();
        }
        void AcknowledgeLoot(string actionId, string error = null)
        {
            // Replies for any other action id are stale and leave the current transfer untouched.
            if (pendingLoot == null || pendingLoot.action_id != actionId) return;
            pendingLoot = null;
            lootRetryAt = -1; lootAutoRetries = 0;
            lootError = error;
            TickLoot();
        }
        /// <summary>
        /// "reward_unavailable" is treated as transient, and the transfer stays pending. Automatic
        /// retries wait min(2, 0.5·2^n) seconds: 0.5, 1, then 2 s for n = 0, 1, 2; `TickLoot`
        /// increments n when each retry fires. From the fourth such failure on, `lootSentAt` is
        /// backdated 8 seconds so the manual retry button appears immediately. Any other code ends
        /// the transfer with the server's error.
        /// </summary>
        void FailLootTransfer(string actionId, string error, string code)
        {
            if (pendingLoot == null || pendingLoot.action_id != actionId) return;
            if (code == "reward_unavailable")
            {
                lootRetryAt = -1;
                if (lootAutoRetries < 3)
                {
                    lootError = "Waiting for the server · retrying safely…";
                    lootRetryAt = Time.unscaledTime + Mathf.Min(2f, .5f * (1 << lootAutoRetries));
                }
                else
                {
                    lootError = error + " Retry to confirm this transfer.";
                    lootSentAt = Time.unscaledTime - 8;
                }
                TickLoot();
                return;
            }
            AcknowledgeLoot(actionId, error);
        }
        void PopulateLoot()
        {
            // Widget references are reset first so `TickLoot` never updates buttons from an
            // earlier build or an early-return card.
            lootItemButtons.Clear();
            lootRangeText = lootExpiryText = null;
            lootRetryButton = lootAllButton = null;
            if (string.IsNullOrEmpty(selectedLootEvent)) { Card("CREATURE REMAINS", "Click a fallen creature to inspect its belongings. Stand within one tile to take an item. Bodies and unclaimed items disappear 120 seconds after death."); return; }
            var reward = SelectedLoot;
            if (reward == null) { Card("EMPTY REMAINS", "No items are available to your character. The body may be empty or expired."); return; }
            if (reward.expires_at_ms > 0 && EstimatedWorldTime >= reward.expires_at_ms) { Card("REMAINS EXPIRED", "The body and its unclaimed items have disappeared."); return; }
            if (worldCorpses.TryGetValue(reward.event_id, out var corpse) && corpse.state.level > 0)
            {
                var corpseLevel = UIRect(mmoContent, "Creature level", default, default, default, new Vector2(0, 22));
                corpseLevel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22;
                UIText(corpseLevel, corpse.state.name + " [Lv " + corpse.state.level + "]", 12);
            }
            // The Loot All button and distance text go on the scroll panel, outside the scrolling
            // content, so they stay fixed while items scroll.
            var panel = (RectTransform)mmoContent.parent.parent; // viewport -> scroll panel
            lootAllButton = UIButton(panel, "Loot All", default, default, default, new Vector2(0, 30), () => TakeAllCorpseItems());
            var allRect = (RectTransform)lootAllButton.transform;
            // Anchors stretch the button across the panel bottom. The offsets make a 30-pixel bar
            // that sits 12 pixels up, with 14-pixel side margins.
            allRect.anchorMin = allRect.anchorMax = Vector2.zero; allRect.anchorMax = Vector2.right;
            allRect.offsetMin = new Vector2(14f, 12f); allRect.offsetMax = new Vector2(-14f, 42f);
            // Raising the viewport bottom to 86 keeps scrolled content clear of the button band
            // and the distance text band (47–80).
            if (interfaceScroller) interfaceScroller.viewport.offsetMin = new Vector2(10f, 86f);
            var allImage = lootAllButton.GetComponent<Image>(); allImage.color = new Color(.23f, .18f, .09f, 1); HudButtonPalette(lootAllButton, allImage.color);
            var lifetime = UIRect(mmoContent, "Corpse lifetime", default, default, default, new Vector2(0, 20));
            lifetime.gameObject.AddComponent<LayoutElement>().preferredHeight = 20;
            lootExpiryText = UIText(lifetime, "", 11);
            var grid = UIRect(mmoContent, "Corpse inventory", default, default, default, default);
            var gridLayout = grid.gameObject.AddComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(48, 48); gridLayout.spacing = new Vector2(6, 6);
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount; gridLayout.constraintCount = 5;
            var entries = 0;
            // The gold slot requests the whole amount in one click; item slots request one unit
            // per click.
            if (reward.gold > 0) { LootSlot(grid, "gold", "Gold", reward.gold, reward.gold); entries++; }
            foreach (var item in reward.items ?? Array.Empty<TownLootItem>()) if (item.quantity > 0) { LootSlot(grid, item.item_code, item.name ?? item.item_code.Replace('_', ' '), item.quantity, 1); entries++; }
            // Each row is a 48-pixel cell plus 6 spacing, five per row. For example, 7 entries
            // give ceil(1.4) = 2 rows, or 108 pixels; zero entries still reserve one row (54).
            grid.gameObject.AddComponent<LayoutElement>().preferredHeight = Mathf.Max(1, Mathf.Ceil(entries / 5f)) * 54;
            grid.gameObject.AddComponent<TownCompactGrid>();
            if (entries == 0) Card("EMPTY", "You have collected everything available in this body.");
            var rangeRect = UIRect(panel, "Loot distance", default, default, default, default);
            rangeRect.anchorMax = Vector2.right; rangeRect.offsetMin = new Vector2(12, 47); rangeRect.offsetMax = new Vector2(-12, 80);
            lootRangeText = UIText(rangeRect, "", 11); lootRangeText.color = Muted;
            lootRetryButton = UIButton(mmoContent, "Retry item transfer", default, default, default, new Vector2(0, 42), () => RetryLootTransfer());
            lootRetryButton.gameObject.AddComponent<LayoutElement>().preferredHeight = 42;
            TickLoot();
        }
        /// <summary>
        /// `quantity` is what the badge and hover caption display, while `take` is the amount
        /// requested per click.
        /// </summary>
        void LootSlot(Transform parent, string code, string name, int quantity, int take)
        {
            var button = UIButton(parent, "", default, default, default, new Vector2(48, 48), () => TakeCorpseItem(code, take));
            button.name = "Loot item " + code;
            lootItemButtons.Add(button);
            ArMmo.InventoryWidgets.Icon(button.transform, code, code == "gold" ? "currency" : "material", code == "gold" ? new Color(.9f, .7f, .28f) : new Color(.65f, .72f, .73f), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(-20, -42), new Vector2(20, -2));
            var badge = UIText(button.transform, quantity.ToString(), 11); badge.alignment = TextAnchor.LowerRight; badge.color = Color.white; badge.fontStyle = FontStyle.Bold; badge.rectTransform.offsetMin = new Vector2(3, 2); badge.rectTransform.offsetMax = new Vector2(-4, -2);
            badge.gameObject.AddComponent<Shadow>().effectColor = Color.black;
            var hint = button.gameObject.AddComponent<TownLootHint>(); hint.Owner = this; hint.Caption = name + " ×" + quantity;
        }
        /// <summary>
        /// Replaces the reward list. Where the matching world corpse carries a newer
        /// `move_revision`, its position is copied into the reward so range checks use the latest
        /// tile. An open Loot page is then rebuilt.
        /// </summary>
        void ReceiveLoot(TownReward[] rewards) { townRewards = rewards ?? Array.Empty<TownReward>(); foreach(var reward in townRewards) if(worldCorpses.TryGetValue(reward.event_id,out var corpse) && corpse.state.move_revision>reward.move_revision){reward.x=corpse.state.x;reward.z=corpse.state.z;reward.move_revision=corpse.state.move_revision;} if (menuVisible && townPage == "Loot") OpenMmo("Loot"); }
        /// <summary>Runs each frame so an emptying or expiring corpse updates while its panel is open.</summary>
        void TickLoot()
        {
            ExpireWorldCorpses();
            // A transfer still pending when its body's expiry passes is dropped.
            if (pendingLoot != null && pendingLootExpiry > 0 && EstimatedWorldTime >= pendingLootExpiry) { pendingLoot = null; lootRetryAt = -1; }
            // A scheduled retry fires only while connected and while looting is allowed. Otherwise
            // the schedule is cleared and the transfer waits for a manual retry.
            if (pendingLoot != null && lootRetryAt >= 0 && Time.unscaledTime >= lootRetryAt) { lootRetryAt = -1; if (networkReady && LootProblem(SelectedLoot) == null) { lootAutoRetries++; RetryLootTransfer(); } }
            var reward = SelectedLoot;
            var problem = LootProblem(reward);
            // Text priority: error first. While idle it shows the notice, then the current
            // problem, then the hint; while pending it shows a progress message.
            if (lootRangeText) lootRangeText.text = lootError ?? (pendingLoot == null ? lootNotice ?? problem ?? "Click an item to take it" : pendingLoot.type == "loot_all" ? "Collecting loot…" : "Transferring item…");
            if (lootAllButton) { lootAllButton.interactable = problem == null && pendingLoot == null && CorpseHasItems(reward); lootAllButton.GetComponentInChildren<Text>().text = pendingLoot?.type == "loot_all" ? "Collecting…" : "Loot All"; }
            foreach (var button in lootItemButtons) if (button) button.interactable = problem == null && pendingLoot == null;
            // The retry button appears once 8 seconds have passed since the last send of a pending
            // command.
            if (lootRetryButton) { lootRetryButton.gameObject.SetActive(pendingLoot != null && Time.unscaledTime - lootSentAt >= 8); lootRetryButton.GetComponentInChildren<Text>().text = pendingLoot?.type == "loot_all" ? "Retry Loot All safely" : "Retry item transfer"; }
            // For example, 4500 ms left gives 4.5, which displays as "5s"; past expiry it clamps
            // to "0s".
            if (lootExpiryText) lootExpiryText.text = reward != null && reward.expires_at_ms > 0 ? "Body disappears in " + Mathf.CeilToInt((float)Math.Max(0, (reward.expires_at_ms - EstimatedWorldTime) / 1000)) + "s" : "";
            // Rebuilding shows the expired card. That build returns before creating
            // `lootExpiryText`, so the rebuild does not repeat every frame.
            if (reward != null && reward.expires_at_ms > 0 && EstimatedWorldTime >= reward.expires_at_ms && lootExpiryText && menuVisible && townPage == "Loot") OpenMmo("Loot");
        }
        /// <summary>Call when leaving loot or changing major UI state.</summary>
        void ClearLootMarkers()
        {
            // `lootError` is deliberately left as it is here.
            pendingLoot = null; lootRetryAt = -1; lootAutoRetries = 0;
            lootNotice = null; selectedLootEvent = null;
            lootItemButtons.Clear();
        }
        /// <summary>
        /// Bow, throw and two melee codes return "Shoot" or "Attack" without checking the animator.
        /// Other spells become "CastArea" for area shapes or listed codes, "CastDirect" for
        /// offensive spells, and otherwise "Cast". Any choice the animator lacks as a trigger falls
        /// back to "Cast".
        /// </summary>
        string SpellGesture(string code, Animator animator)
        {
            var gesture = code == "aimed_shot" || code == "piercing_shot" || code == "throw" ? "Shoot" : code == "shield_bash" || code == "hamstring" ? "Attack" : "Cast";
            if (gesture != "Cast" || !animator) return gesture;
            var ability = townProfile?.abilities == null ? null : Array.Find(townProfile.abilities, a => a.code == code);
            // Abilities are searched first and runes only when no ability matches.
            ability ??= townProfile?.runes == null ? null : Array.Find(townProfile.runes.All, a => a.code == code);
            bool geometryAccepted = ability?.shape is "self_area" or "ground" or "cone" or "line" or "chain" or "facing_line" or "ground_wall";
            string desired = geometryAccepted || code is "great_thunderstorm" or "flame_wave" or "frost_nova" or "chain_lightning" or "frostburst_rune" or "magic_wall_rune" or "energy_beam" or "fireburst_rune" ? "CastArea" : OffensiveSpell(code) ? "CastDirect" : "Cast";
            if (!Array.Exists(animator.parameters, p => p.name == desired && p.type == AnimatorControllerParameterType.Trigger)) return "Cast";
            return desired;
        }
        /// <summary>
        /// Loads the magic library once on first use. Attack runes aim at the event tile; other
        /// spells aim at the target, or at the caster when there is no target. "firebolt" and
        /// unlisted codes spawn nothing here.
        /// </summary>
        void AuthoredSpell(TownEvent evt, Transform source, Transform target)
        {
            if (!magicLibrary) magicLibrary = Resources.Load<TownMagicLibrary>("QuaradorMagic");
            if (!magicLibrary || !source) return;
            Vector3 caster = new Vector3(source.position.x, .12f, source.position.z);
            Vector3 aim = AttackRuneCode(evt.ability_code) ? new Vector3(evt.x, .12f, evt.z) : target ? new Vector3(target.position.x, .12f, target.position.z) : caster;
            switch (evt.ability_code)
            {
                case "firebolt": break;
                case "ember_rune": Burst("fire", aim + Vector3.up * .8f, .32f); break;
                case "fireburst_rune": Burst("fire_area", new Vector3(evt.x, .15f, evt.z), .3f); break;
                case "frostburst_rune": Burst("ice_area", new Vector3(evt.x, .15f, evt.z), .3f); break;
                case "frost_nova": Burst("ice_area", caster); break;
                // The aim direction is flattened. A length under 0.1 falls back to the caster's
                // facing, since `LookRotation` of a near-zero vector is not usable.
                case "flame_wave": { var direction = aim - caster; direction.y = 0; if (direction.sqrMagnitude < .01f) direction = source.forward; Burst("flame_wave", caster, rotation: Quaternion.LookRotation(direction)); break; }
                case "chain_lightning":
                case "great_thunderstorm":
                // One lightning strike per listed target id, or a single strike at the aim point
                // when there are none.
                if (evt.target_ids != null && evt.target_ids.Length > 0)
                    foreach (var id in evt.target_ids) Burst("lightning", SpellTargetPoint(evt, id) + Vector3.up * .8f);
                else Burst("lightning", aim + Vector3.up * .8f);
                    break;
                case "light_heal": case "heal": case "mending_rune": Burst("healing", aim); break;
                case "renew": Burst("renew", aim); break;
                case "cleanse": Burst("holy", aim + Vector3.up * .7f); break;
                case "smite": Burst("holy", aim + Vector3.up * .8f); break;
                case "ward": Burst("shield", caster + Vector3.up * .8f); break;
                case "shield_bash": Burst("stone", aim + Vector3.up * .7f); break;
                case "hamstring": Burst("slash", aim + Vector3.up * .65f); break;
                case "piercing_shot": case "aimed_shot": Burst("sparks", aim + Vector3.up * .8f, .2f); break;
            }
        }
        /// <summary>
        /// A missing key or prefab is skipped silently. Otherwise the effect is handed to a
        /// coroutine with its delay and rotation, where identity stands in for no rotation.
        /// </summary>
        void Burst(string key, Vector3 position, float delay = 0, Quaternion? rotation = null)
        {
            var entry = magicLibrary.Find(key);
            if (entry?.prefab) StartCoroutine(AuthoredBurst(entry, position, delay, rotation ?? Quaternion.identity));
        }
    }
}

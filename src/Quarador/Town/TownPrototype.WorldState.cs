/*
 * Keeps the online town's client view in step with the server and builds the HUD pieces that read
 * that view. ApplyWorldSnapshot takes each snapshot packet, sets the hero's own state, adds,
 * updates and removes other players in visitors, chooses the monster, passes on magic walls and
 * objects, and plays events it has not seen. RenderWorld then eases the hero, the visitors and the
 * target ring toward those stored positions. ApplyTownProfile keeps the profile that the recovery
 * notice and inspection window read. The nameplate, recovery notice, inspection window and party
 * HUD are built once through UIRect, UIText and UIButton, then refreshed from shared fields such
 * as ownState, visitors, townParty and networkReady. EndWorldConnection drops the socket and that
 * online state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Applies one (batched) snapshot: own state, the other players, creatures and corpses,
        /// magic walls, objects and ground items, then plays the events not seen before. A
        /// snapshot is the whole picture: players missing from it leave.
        /// </summary>
        void ApplyWorldSnapshot(TownPacket packet)
        {
            // Any snapshot keeps the watchdog quiet and re-bases the estimated server clock.
            lastSnapshot = Time.realtimeSinceStartup; worldServerTime = packet.server_time_ms;
            // A snapshot of another map waits for that map's region packet; stale ticks are dropped.
            if (currentRegion == null || (!string.IsNullOrEmpty(packet.map_id) && packet.map_id != currentRegion.id) || packet.tick <= lastTick) return;
            // worldSelf wins when set; otherwise the signed-in session character's id names the
            // hero.
            string selfId = worldSelf ?? OnlineSession.Character?.id;
            // A packet with no players list becomes an empty array here, so the later loop over
            // packet.players only runs once the hero was found in a non-null list.
            TownPlayerState self = Array.Find(packet.players ?? Array.Empty<TownPlayerState>(), p => p.id == selfId);
            // A snapshot without the hero returns before lastTick moves, so it does not mark its
            // tick as seen and the client stays not ready.
            if (self == null) return;
            // networkReady turns true only here, once a snapshot actually contains the hero.
            lastTick = packet.tick; networkReady = true;
            ownState = self; PlayerHealth = self.hp;
            // The server's explicit cell is preferred; without one the position is rounded, so x
            // 3.6, z 7.2 gives cell (4, 7).
            Cell = self.has_cell ? new Vector2Int(self.cell_x, self.cell_z) : new Vector2Int(Mathf.RoundToInt(self.x), Mathf.RoundToInt(self.z));
            SyncCombatIntent(self);
            // On the first snapshot the revision is only recorded, so joining or arriving never
            // plays a stale swing.
            if (!firstSnapshot && self.attack_revision != lastPlayerAttack && heroAnimator) heroAnimator.SetTrigger("Attack");
            lastPlayerAttack = self.attack_revision;
            // The server owns pursuit: the first snapshot sends the saved preference when it
            // differs, later ones adopt the server's mode once it has seen the latest toggle.
            if (self.chase_enabled != chaseEnabled)
            {
                // The first snapshot pushes the locally saved preference; later, a snapshot whose
                // last_seq is older than the latest toggle still shows the old mode, and adopting
                // it would flip the control back.
                if (firstSnapshot) RequestChaseMode();
                else if (self.last_seq >= chaseModeSequence) { chaseEnabled = self.chase_enabled; RefreshChaseControl(); }
            }
            if (firstSnapshot)
            {
                // Arrival (join, travel, stairs) places the hero at once instead of sliding there.
                player.position = new Vector3(self.x, 0, self.z); player.rotation = Quaternion.Euler(0, self.facing, 0);
                // A snapshot that places the hero counts as a completed arrival, so the reconnect
                // attempt count starts over.
                SnapWorldCamera(); ConfirmFloorArrival(); reconnectAttempts = 0;
            }

            // Ids of every other player in this snapshot, used below to remove visitors that are
            // no longer listed.
            var present = new HashSet<string>();
            foreach (TownPlayerState state in packet.players)
            {
                // Reference comparison: the entry already taken as the hero is skipped, so the
                // hero never becomes its own visitor.
                if (state == self) continue;
                present.Add(state.id);
                bool fresh = !visitors.TryGetValue(state.id, out RemoteAvatar avatar);
                if (fresh) avatar = AddVisitor(state.id);
                // An outfit is reapplied only when the snapshot carries a code, and the avatar
                // then uses the animator that SetActorOutfit returns.
                if (!string.IsNullOrEmpty(state.outfit_code)) avatar.animator = SetActorOutfit(avatar.root, state.outfit_code);
                avatar.state = state; avatar.name = state.name; avatar.position = new Vector3(state.x, 0, state.z); avatar.facing = state.facing;
                avatar.hp = state.hp; avatar.maxHp = state.max_hp; avatar.moving = state.moving;
                // A new attack revision swings the weapon arm for 0.4 s.
                if (!fresh && state.attack_revision != avatar.attackRevision) { avatar.attackUntil = Time.time + .4f; if (avatar.animator) avatar.animator.SetTrigger("Attack"); }
                // Recorded for fresh avatars too, so their first snapshot sets the baseline and
                // only later changes swing the arm.
                avatar.attackRevision = state.attack_revision;
                // Only newly added avatars get this call here, with its second argument true;
                // existing ones are animated each render by RenderWorld.
                if (fresh) AnimateVisitor(avatar, true);
            }
            // The loop runs over a copy of the keys, so RemoveVisitor can be called for every id
            // this snapshot did not list without disturbing the enumeration.
            foreach (string id in new List<string>(visitors.Keys)) if (!present.Contains(id)) RemoveVisitor(id);

            // The chosen monster's health is mirrored into GoblinHealth, and selected follows
            // whether the weapon is attacking the current combat target.
            monsterState = ChooseWorldMonster(packet, self);
            GoblinHealth = monsterState.hp;
            selected = IsWeaponAttacking(CombatTargetId, CombatTargetKind);
            // Walls, objects and ground items are replaced from each snapshot, as with the player
            // list.
            ApplyMagicWalls(packet.magic_walls);
            ApplyWorldObjects(packet.objects, packet.ground_items);

            // Events arrive in id order; those from before this client arrived are only recorded.
            foreach (TownEvent evt in packet.events ?? Array.Empty<TownEvent>())
            {
                // Ids at or below lastEvent were handled already, so a batched snapshot that
                // repeats events plays each once.
                if (evt.id <= lastEvent) continue;
                lastEvent = evt.id;
                // On the first snapshot lastEvent still advances past every listed event, so
                // history from before arrival is never replayed later.
                if (firstSnapshot) continue;
                // Spells and creature attacks start their visuals before the hit feedback below,
                // which can then wait for the registered landing time.
                if (evt.type == "spell") ConfirmedSpell(evt, ResolveCombatActor(evt.source_id), ResolveCombatActor(evt.target_id));
                else if (evt.type == "creature_attack") PlayCreatureAttack(evt);
                // Damage and healing ("damage", "player_heal", or an amount on any event) float a
                // number, once a spell registered for this source, target and ability has landed.
                if (visualImpactTimes.TryGetValue(evt.source_id + "|" + evt.target_id + "|" + evt.ability_code, out float landsAt) && landsAt > Time.unscaledTime)
                    StartCoroutine(LandedCombatFeedback(evt, landsAt));
                else CombatFeedback(evt, ResolveCombatActor(evt.target_id));
            }
            // firstSnapshot is cleared only after everything above has read it, so one whole
            // snapshot counts as the arrival.
            RecordExplorationFromSnapshot();
            firstSnapshot = false;
        }

        /// <summary>Shows an event's hit when its projectile lands, unless the combat visuals were cleared meanwhile.</summary>
        IEnumerator LandedCombatFeedback(TownEvent evt, float landsAt)
        {
            // The generation is captured now; if combat visuals are cleared before landing, the
            // number changes and the delayed hit is dropped. Unscaled time keeps the wait
            // independent of Time.timeScale.
            int generation = combatVisualGeneration;
            while (Time.unscaledTime < landsAt) yield return null;
            if (generation == combatVisualGeneration) CombatFeedback(evt, ResolveCombatActor(evt.target_id));
        }

        /// <summary>
        /// Stores the latest profile and passes on what depends on it: the session character's
        /// level, experience and gold, the service state, advancement notices and open bags.
        /// </summary>
        void ApplyTownProfile(TownProfile profile)
        {
            // A null profile leaves the previous one and the session character untouched.
            if (profile == null) return;
            townProfile = profile;
            QuaradorAccount.Character character = OnlineSession.Character;
            // The session character copies level, xp and gold, so code reading OnlineSession sees
            // the server's numbers.
            if (character != null) { character.level = profile.level; character.xp = profile.xp; character.gold = profile.gold; }
            if (profile.alpha != null) ApplyAlphaProfile(profile.alpha);
            TrackAdvancement(profile);
            // Every open InventoryView receives the loadout; views opened later read it from
            // elsewhere.
            if (profile.loadout != null)
                foreach (InventoryView view in FindObjectsByType<InventoryView>(FindObjectsSortMode.None)) view.ReceiveLoadout(profile.loadout);
        }

        /// <summary>Eases the hero, the other players and the target ring toward the last snapshot.</summary>
        void RenderWorld()
        {
            // ownState is read without a null check, so this expects a snapshot to have been
            // applied and EndWorldConnection not to have run since.
            Vector3 goal = new Vector3(ownState.x, 0, ownState.z);
            // Jumps of more than four tiles (recovery, travel) snap instead of sliding across the map.
            player.position = (player.position - goal).sqrMagnitude > 16 ? goal : Vector3.Lerp(player.position, goal, 1 - Mathf.Exp(-16 * Time.unscaledDeltaTime));
            // Same scheme for facing: at 60 fps about 0.21 of the remaining turn per frame.
            player.rotation = Quaternion.Slerp(player.rotation, Quaternion.Euler(0, ownState.facing, 0), 1 - Mathf.Exp(-14 * Time.unscaledDeltaTime));
            foreach (RemoteAvatar avatar in visitors.Values) AnimateVisitor(avatar);
            RenderRoutePlanningMarker();
            // Without a live target, or when its root is gone, the ring is disabled and the
            // positions are left as they were.
            Transform target = HasCombatTarget ? CombatActorRoot(CombatTargetId) : null;
            targetRing.enabled = target;
            if (!target) return;
            for (int i = 0; i < 32; i++)
            {
                // 32 points spaced π/16 apart cover a full circle; the ring sits 0.7 units from
                // the target, 0.06 above the ground to avoid z-fighting with it.
                float angle = i * Mathf.PI / 16;
                targetRing.SetPosition(i, new Vector3(target.position.x + Mathf.Cos(angle) * .7f, .06f, target.position.z + Mathf.Sin(angle) * .7f));
            }
        }

        /// <summary>Closes the world socket when the town goes away and drops the online state.</summary>
        void EndWorldConnection()
        {
            // Stopping the join coroutine and setting reconnectAt to −1 keep a pending join or
            // reconnect from reopening the socket after teardown.
            if (joinRoutine != null) StopCoroutine(joinRoutine);
            joinRoutine = null; joining = false; reconnectAt = -1;
            worldSocket?.Dispose(); worldSocket = null;
            // With ownState null and networkReady false, the per-frame online code that checks
            // these stands down until a new snapshot arrives.
            networkReady = false; ownState = null;
            DestroyCombatFeedback();
        }

        /// <summary>The hero's own name and health above its head; right-click opens the outfits.</summary>
        void TickLocalNameplate()
        {
            if (!player || !safe) return;
            // Built once on first use; later ticks only move and refill it.
            if (!localNameRoot)
            {
                localNameRoot = UIRect(safe, "Your nameplate", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(130, 18));
                localNameRoot.SetSiblingIndex(mmoRoot.GetSiblingIndex());
                // UIText turns raycasts off; the label turns them back on so TownSelfOutfitClick
                // can receive the right-click.
                localName = UIText(localNameRoot, "", 10); localName.alignment = TextAnchor.MiddleCenter; localName.color = new Color(.98f, .9f, .71f); localName.raycastTarget = true;
                localName.gameObject.AddComponent<TownSelfOutfitClick>().Owner = this;
                var shadow = localName.gameObject.AddComponent<Shadow>(); shadow.effectDistance = new Vector2(1, -1); shadow.effectColor = new Color(0, 0, 0, .85f);
                RectTransform track = UIRect(localNameRoot, "Your health", new Vector2(.5f, 0), new Vector2(.5f, .5f), new Vector2(0, -2), new Vector2(48, 3));
                Image back = track.gameObject.AddComponent<Image>(); back.color = new Color(.025f, .035f, .025f, .9f); back.raycastTarget = false;
                // The fill stretches over the track, and its width is then set through anchorMax.x
                // alone.
                localHealthFill = UIRect(track, "Fill", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); localHealthFill.anchorMax = Vector2.one; localHealthFill.offsetMax = Vector2.zero;
                Image fill = localHealthFill.gameObject.AddComponent<Image>(); fill.color = new Color(.32f, .63f, .28f); fill.raycastTarget = false;
            }
            // Offline it follows the hero's visibility; online it also waits for the first
            // snapshot with the hero.
            bool shown = player.gameObject.activeInHierarchy && (!networkMode || networkReady);
            localNameRoot.gameObject.SetActive(shown);
            if (!shown) return;
            // A point two units above the hero's feet is projected to the screen and then into
            // safe's local space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, View.WorldToScreenPoint(player.position + Vector3.up * 2), View, out Vector2 point);
            localNameRoot.anchoredPosition = point;
            localName.text = OnlineSession.Character?.name ?? ownState?.name ?? "Adventurer";
            FitPlayerNameplate(localName, localNameRoot);
            // Offline health is out of 100; Max(1, …) prevents division by zero, so 45 of 90 fills
            // half the bar.
            int maximum = networkMode && ownState != null ? ownState.max_hp : 100;
            localHealthFill.anchorMax = new Vector2(Mathf.Clamp01(PlayerHealth / (float)Mathf.Max(1, maximum)), 1);
        }

        /// <summary>While the hero lies defeated online, explains recovery and offers it.</summary>
        void TickRecoveryNotice()
        {
            // Hidden while online but not ready, while alive, or while the menu is open; building
            // waits for the first time it is needed.
            if ((networkMode && !networkReady) || PlayerHealth > 0 || menuVisible)
            {
                if (recoveryNotice) recoveryNotice.gameObject.SetActive(false);
                return;
            }
            if (!recoveryNotice)
            {
                recoveryNotice = UIRect(mmoRoot, "Recovery notice", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -90), new Vector2(420, 132));
                Plate(recoveryNotice, Ink); Stone(recoveryNotice, true);
                Text title = UIText(UIRect(recoveryNotice, "Heading", Vector2.up, Vector2.up, new Vector2(16, -8), new Vector2(388, 26)), "YOU WERE DEFEATED", 16);
                title.color = Trim; title.alignment = TextAnchor.MiddleCenter;
                recoveryRules = UIText(UIRect(recoveryNotice, "Rules", Vector2.up, Vector2.up, new Vector2(16, -36), new Vector2(388, 46)), "", 12);
                // Rich text is off, so a respawn name with angle brackets is shown as written.
                recoveryRules.alignment = TextAnchor.UpperCenter; recoveryRules.supportRichText = false;
                UIButton(recoveryNotice, "Recover at temple", new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(200, 34), () => { Recover(); SuppressWorldBriefly(); });
            }
            recoveryNotice.gameObject.SetActive(true);
            // Refreshed on every visible tick, so a respawn change in the profile shows at once.
            recoveryRules.text = "Recovery returns you to " + (townProfile?.respawn?.name ?? "your temple") + " with full health and mana. Walking and combat resume after recovery.";
        }

        public void InspectPlayer(string playerId)
        {
            // Only players currently in view with a known state can be inspected.
            if (!visitors.TryGetValue(playerId, out RemoteAvatar avatar) || avatar.state == null) return;
            CloseWorldContext();
            if (!inspectWindow) BuildPlayerInspection();
            inspectedPlayerId = playerId; inspectedState = avatar.state;
            // Moving it to the last sibling draws the window above its siblings when inspection is
            // requested again while it is open.
            inspectWindow.SetAsLastSibling();
            RefreshPlayerInspection(); TickPvpControl(); SuppressWorldBriefly();
        }

        public void OpenPlayerContext(string playerId, Vector2 screen)
        {
            // The context menu offers Inspect and Whisper first; party allies skip the invitation,
            // and Add friend and Attack always follow.
            if (!visitors.TryGetValue(playerId, out RemoteAvatar avatar)) return;
            var choices = new List<(string, Action)> { ("Inspect", () => InspectPlayer(playerId)), ("Whisper", () => WhisperPlayer(playerId)) };
            if (!PartyAlly(playerId)) choices.Add(("Invite to party", () => InvitePlayer(playerId)));
            choices.Add(("Add friend", () => AdventureAction("friend-request", playerId)));
            choices.Add(("Attack", () => AttackPlayer(playerId)));
            ShowPointerChoices(avatar.name ?? "Player", screen, choices.ToArray());
        }

        /// <summary>The window is destroyed, so TickPvpControl's checks on its controls turn false.</summary>
        void ClosePlayerInspection()
        {
            // Clearing the ids too means RefreshPlayerInspection and TickPvpControl find nothing
            // to update until the next inspection.
            if (inspectWindow) Destroy(inspectWindow.gameObject);
            inspectWindow = null; inspectedPlayerId = null; inspectedState = null;
            SuppressWorldBriefly();
        }

        void BuildPlayerInspection()
        {
            // The rect starts at the bottom-left with the default size; TownDesktopWindow then
            // applies its default position and the layout saved under its key.
            inspectWindow = UIRect(safe, "Player inspection", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(360, 352));
            Plate(inspectWindow, Ink); Stone(inspectWindow, true);
            UIText(UIRect(inspectWindow, "Title", Vector2.up, Vector2.up, new Vector2(18, -8), new Vector2(200, 28)), "PLAYER", 15).color = Trim;
            UIButton(inspectWindow, "×", Vector2.one, Vector2.one, new Vector2(-10, -8), new Vector2(32, 28), ClosePlayerInspection);
            var window = inspectWindow.gameObject.AddComponent<TownDesktopWindow>();
            window.Minimum = new Vector2(340, 320); window.DefaultSize = new Vector2(360, 352); window.DefaultPosition = new Vector2(32, 150); window.TitleDragHeight = 38f;
            window.Initialize("quarador.window.player-inspection", SuppressWorldBriefly);
            // Each line is ten pixels taller than its font size and ignores rich text, so names
            // and guild ranks show literally.
            Text Line(string name, float x, float y, float width, int size)
            {
                Text text = UIText(UIRect(inspectWindow, name, Vector2.up, Vector2.up, new Vector2(x, y), new Vector2(width, size + 10)), "", size);
                text.supportRichText = false; return text;
            }
            inspectName = Line("Name", 18, -42, 324, 20);
            inspectLevel = Line("Level", 18, -76, 150, 13); inspectVocation = Line("Vocation", 180, -76, 162, 13);
            inspectGuild = Line("Guild", 18, -100, 200, 13); inspectRank = Line("Rank", 222, -100, 120, 13);
            inspectStatus = Line("Status", 18, -124, 324, 12); inspectStatus.color = Muted;
            RectTransform track = UIRect(inspectWindow, "Health track", Vector2.up, Vector2.up, new Vector2(18, -150), new Vector2(324, 18));
            Plate(track, new Color(.055f, .10f, .075f, 1));
            RectTransform fill = UIRect(track, "Health fill", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); fill.anchorMax = Vector2.one; fill.offsetMax = Vector2.zero;
            inspectHealthFill = fill.gameObject.AddComponent<Image>(); inspectHealthFill.color = new Color(.20f, .52f, .29f, 1); inspectHealthFill.raycastTarget = false;
            inspectHealth = UIText(track, "", 11); inspectHealth.alignment = TextAnchor.MiddleCenter;
            pvpStatus = Line("PvP", 18, -176, 324, 11);
            inspectWhisper = UIButton(inspectWindow, "Whisper", Vector2.up, Vector2.up, new Vector2(18, -210), new Vector2(158, 34), () => WhisperPlayer(inspectedPlayerId));
            inspectInvite = UIButton(inspectWindow, "Invite to party", Vector2.up, Vector2.up, new Vector2(184, -210), new Vector2(158, 34), () => InvitePlayer(inspectedPlayerId));
            inspectFriend = UIButton(inspectWindow, "Add friend", Vector2.up, Vector2.up, new Vector2(18, -250), new Vector2(158, 34), () => AdventureAction("friend-request", inspectedPlayerId));
            inspectAttack = UIButton(inspectWindow, "Attack player", Vector2.up, Vector2.up, new Vector2(184, -250), new Vector2(158, 34), () => AttackPlayer(inspectedPlayerId));
        }

        /// <summary>
        /// Refreshes the open inspection window from the inspected player's latest state; a player
        /// who left keeps the last known details. The PvP line and attack button follow TickPvpControl.
        /// </summary>
        void RefreshPlayerInspection()
        {
            if (!inspectWindow) return;
            RemoteAvatar avatar = null;
            // A player out of view keeps the last inspectedState, so the window goes on showing
            // them with the status "Out of sight".
            bool nearby = inspectedPlayerId != null && visitors.TryGetValue(inspectedPlayerId, out avatar) && avatar.state != null;
            if (nearby) inspectedState = avatar.state;
            TownPlayerState p = inspectedState;
            if (p == null) return;
            bool ally = PartyAlly(p.id);
            inspectName.text = p.name;
            inspectLevel.text = "Level " + p.level;
            // Capitalises only the first letter, so a class "mage" shows as "Mage"; an empty class
            // leaves the field blank.
            inspectVocation.text = string.IsNullOrEmpty(p.@class) ? "" : char.ToUpperInvariant(p.@class[0]) + p.@class.Substring(1);
            inspectGuild.text = !string.IsNullOrEmpty(p.guild_name) ? "Guild · " + p.guild_name : p.guild_available ? "No guild" : "Guilds unavailable";
            inspectRank.text = string.IsNullOrEmpty(p.guild_name) ? "" : p.guild_rank ?? "";
            // Order matters: being out of sight outranks defeat, and defeat outranks party
            // membership.
            inspectStatus.text = !nearby ? "Out of sight" : p.hp <= 0 ? "Defeated" : ally ? "In your party" : "Nearby";
            inspectHealth.text = p.hp + " / " + p.max_hp + " health";
            inspectHealthFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(p.hp / (float)Mathf.Max(1, p.max_hp)), 1);
            inspectWhisper.interactable = networkReady;
            inspectInvite.interactable = networkReady && !ally;
            // Add friend is disabled while offline or once the id already appears in the profile's
            // friends list.
            inspectFriend.interactable = networkReady && !Array.Exists(townProfile?.friends ?? Array.Empty<TownFriend>(), f => f.id == p.id);
        }

        /// <summary>
        /// Whispering switches chat to the private channel and addresses it before the chat window
        /// opens.
        /// </summary>
        void WhisperPlayer(string id) { chatChannel = "private"; whisperTarget = id; OpenMmo("Chat"); }
        void InvitePlayer(string id) => SendWorld(new TownCommand { type = "social", operation = "invite", target_id = id });

        /// <summary>
        /// Party members' health under the status plate, a line on reward sharing, and the incoming
        /// invitation with Accept and Decline. TickPartyHud fills it.
        /// </summary>
        void BuildPartyHud()
        {
            // The root has zero height; the reward banner sits at its top and member rows hang
            // below it.
            partyHudRoot = UIRect(mmoRoot, "Party", new Vector2(0, 1), new Vector2(0, 1), DesktopCombat ? new Vector2(10, -66) : new Vector2(18, -184), new Vector2(200, 0));
            partyRewardBanner = UIText(UIRect(partyHudRoot, "Party rewards", Vector2.up, Vector2.up, Vector2.zero, new Vector2(200, 26)), "", 10);
            partyRewardBanner.color = Muted; partyRewardBanner.supportRichText = false;
            RectTransform invite = UIRect(mmoRoot, "Party invitation", new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, DesktopCombat ? -84 : -120), new Vector2(340, 66));
            Plate(invite, Ink);
            partyInviteBanner = UIText(UIRect(invite, "Invitation", Vector2.up, Vector2.up, new Vector2(10, -4), new Vector2(320, 24)), "", 12);
            partyInviteBanner.alignment = TextAnchor.MiddleCenter; partyInviteBanner.supportRichText = false;
            partyInviteAccept = UIButton(invite, "Accept", Vector2.zero, Vector2.zero, new Vector2(10, 6), new Vector2(154, 28), () => AnswerPartyInvite("accept"));
            partyInviteDecline = UIButton(invite, "Decline", Vector2.right, Vector2.right, new Vector2(-10, 6), new Vector2(154, 28), () => AnswerPartyInvite("decline"));
            // The invitation plate starts hidden; TickPartyHud shows it only while an invitation
            // is pending online.
            invite.gameObject.SetActive(false);
        }

        void AnswerPartyInvite(string operation)
        {
            // The pending invitation is cleared right after sending, whether the answer was accept
            // or decline.
            SendWorld(new TownCommand { type = "social", operation = operation, target_id = partyInviteId });
            partyInviteId = partyInviteName = null; SuppressWorldBriefly();
        }

        void TickPartyHud()
        {
            if (!partyHudRoot) return;
            // The hero is left out, and the list is empty while not network-ready, which hides the
            // whole party section.
            TownPartyMember[] members = networkReady && townParty?.members != null ? Array.FindAll(townParty.members, m => m.id != worldSelf) : Array.Empty<TownPartyMember>();
            partyRewardBanner.transform.parent.gameObject.SetActive(members.Length > 0);
            if (members.Length > 0) partyRewardBanner.text = townParty.reward_rule ?? "Rewards follow individual contributions.";
            // Rows are pooled: with three members and five rows the last two are destroyed, and
            // missing rows are appended.
            while (partyHudRows.Count > members.Length) { Destroy(partyHudRows[partyHudRows.Count - 1].root.gameObject); partyHudRows.RemoveAt(partyHudRows.Count - 1); }
            while (partyHudRows.Count < members.Length)
            {
                // Row i sits at y = −28 − 32i, so row 0 clears the 26-pixel reward banner and row
                // 2 sits at −92.
                var row = new PartyHudRow { root = UIRect(partyHudRoot, "Party member", Vector2.up, Vector2.up, new Vector2(0, -28 - partyHudRows.Count * 32), new Vector2(200, 30)) };
                Image face = row.root.gameObject.AddComponent<Image>();
                row.button = row.root.gameObject.AddComponent<Button>(); row.button.targetGraphic = face; HudButtonPalette(row.button, face.color);
                // The listener reads row.memberId at click time, so a reused row selects whichever
                // member it was last given.
                row.button.onClick.AddListener(() => ChoosePartyMember(row.memberId));
                row.label = UIText(row.root, "", 11); row.label.rectTransform.offsetMin = new Vector2(8, 6); row.label.supportRichText = false;
                RectTransform track = UIRect(row.root, "Health", Vector2.zero, Vector2.zero, new Vector2(8, 3), new Vector2(184, 4));
                Image back = track.gameObject.AddComponent<Image>(); back.color = new Color(.025f, .035f, .025f, .9f); back.raycastTarget = false;
                RectTransform fill = UIRect(track, "Fill", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); fill.anchorMax = Vector2.one; fill.offsetMax = Vector2.zero;
                row.fill = fill.gameObject.AddComponent<Image>(); row.fill.color = new Color(.32f, .63f, .28f); row.fill.raycastTarget = false;
                partyHudRows.Add(row);
            }
            for (int i = 0; i < members.Length; i++)
            {
                TownPartyMember m = members[i]; PartyHudRow row = partyHudRows[i];
                row.memberId = m.id;
                // The label's status prefers offline, then defeated, then another floor, and
                // otherwise shows health as current / maximum.
                row.label.text = m.name + (m.id == townParty.leader ? " ★" : "") + "   " + (!m.online ? "offline" : m.dead || m.hp <= 0 ? "defeated" : m.out_of_floor ? "other floor" : m.hp + " / " + m.max_hp);
                // Offline members show an empty bar; Max(1, …) guards a zero maximum.
                row.fill.rectTransform.anchorMax = new Vector2(m.online ? Mathf.Clamp01(m.hp / (float)Mathf.Max(1, m.max_hp)) : 0, 1);
                row.button.GetComponent<Image>().color = m.id == partyHudSelectedId ? BattleRowSelected : new Color(.025f, .04f, .045f, .78f);
            }
            // A selection whose member left the party is dropped, so no row stays highlighted for
            // them.
            if (partyHudSelectedId != null && !Array.Exists(members, m => m.id == partyHudSelectedId)) partyHudSelectedId = null;
            // The banner's parent is its own rect and that rect's parent is the invitation plate,
            // so this shows or hides the whole plate.
            partyInviteBanner.transform.parent.parent.gameObject.SetActive(networkReady && partyInviteId != null);
            if (partyInviteId != null) partyInviteBanner.text = (partyInviteName ?? "A player") + " invited you to a party";
        }

        /// <summary>Selects a party row and offers the ally spells that can reach that member.</summary>
        void ChoosePartyMember(string id)
        {
            // Looks the member up in the full party list, so an id no longer in it makes the click
            // do nothing.
            TownPartyMember member = Array.Find(townParty?.members ?? Array.Empty<TownPartyMember>(), m => m.id == id);
            if (member == null) return;
            partyHudSelectedId = id;
            var choices = new List<(string, Action)>();
            // Each ally spell that can reach this member becomes a choice, followed by Whisper.
            foreach (TownAbility ability in AllyHealAbilities(member)) { TownAbility chosen = ability; choices.Add((chosen.name, () => CastOnPartyMember(chosen, id))); }
            choices.Add(("Whisper", () => WhisperPlayer(id)));
            // The menu opens at the pointer, or at the screen's bottom-left corner when there is
            // no pointer device.
            ShowPointerChoices(member.name, Pointer.current?.position.ReadValue() ?? Vector2.zero, choices.ToArray());
        }
    }
}

/*
 * Keeps the client's live connection to the town server and the creatures it reports. A retry or
 * scheduled reconnect enters BeginWorldJoin, which resets session state and starts the JoinWorld
 * coroutine; JoinWorld fetches a ticket over HTTP, checks the socket address it names, opens the
 * socket and sends a join command. TickNetwork reads queued messages, groups consecutive snapshots
 * into one batch, dispatches other packet types, sends pings and runs an eight-second snapshot
 * watchdog. Failures go through FailWorldWithPolicy, which tears down session state and may
 * schedule a reconnect. Each creature in worldMonsters, keyed by id, has a model root plus a
 * canvas label with a health bar.
 */
using System;
using System.Collections;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// A chosen player always counts; a monster counts only while its state is alive with hp
        /// above zero and its id still matches chosenMonsterId, so a stale monsterState for another
        /// creature is ignored.
        /// </summary>
        bool HasCombatTarget => CombatPlayer != null || (monsterState != null && !monsterState.dead && monsterState.hp > 0 && monsterState.id == chosenMonsterId);
        /// <summary>
        /// Measures on the ground plane (x, z) only; it is false when there is no target or no own
        /// state yet.
        /// </summary>
        bool TargetOutsideWeaponRange => HasCombatTarget && ownState != null && Vector2.Distance(new Vector2(ownState.x, ownState.z), CombatTargetPosition) > BasicAttackRange;

        /// <summary>
        /// Destroys every live and retired creature before emptying the collections, so no
        /// GameObject is left unowned. If a preview goblin exists, goblin, enemyName, animator and
        /// renderers are pointed back at it so single-target code still has an object.
        /// </summary>
        void ClearWorldMonsters()
        {
            ClearCreatureEffects();
            ClearWorldCorpses();
            chosenMonsterId = null;
            if (targetRing) targetRing.enabled = false;
            foreach (WorldMonster actor in worldMonsters.Values) DestroyMonster(actor);
            foreach (RetiredCorpse corpse in retiredCorpses) DestroyMonster(corpse.actor);
            retiredCorpses.Clear();
            worldMonsters.Clear();
            allMonsters = Array.Empty<TownGoblinState>();
            if (previewGoblin)
            {
                goblin = previewGoblin;
                enemyName = previewEnemyName;
                goblinAnimator = goblin.GetComponentInChildren<Animator>();
                goblinRenderers = goblin.GetComponentsInChildren<Renderer>();
            }
        }
        /// <summary>
        /// Builds the scene object and label for one server creature; the returned record holds
        /// everything RenderWorldMonsters and DestroyMonster need.
        /// </summary>
        WorldMonster CreateWorldMonster(TownGoblinState state)
        {
            GameObject prefab = CreaturePrefab(state);
            // Falls back to goblinPrefab when CreaturePrefab yields nothing for this creature.
            if (!prefab) prefab = goblinPrefab;
            Transform root = Instantiate(prefab, transform).transform;
            root.name = state.name + " · " + MonsterLife(state);
            // Colliders are removed, so picking in WorldMonsterAt works from renderer bounds
            // rather than physics raycasts.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>()) Destroy(collider);
            RefineCreatureSurfaces(root);
            // The woodland_wolf code sits at height 0; other codes are fitted to their display
            // height. The result is kept as groundY, which RenderWorldMonsters reuses every
            // update.
            float groundY = state.creature_code == "woodland_wolf" ? 0f : FitCreatureAtRest(root, CreatureDisplayHeight(state.creature_code));
            root.position = new Vector3(state.x, groundY, state.z);
            Text label = new GameObject("Creature name", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            label.transform.SetParent(safe, false);
            // Taking mmoRoot's sibling index puts the label before mmoRoot, so it draws underneath
            // that UI layer.
            label.transform.SetSiblingIndex(mmoRoot.GetSiblingIndex());
            label.font = BodyFont; label.fontSize = 11; label.color = new Color(1, .80f, .50f);
            label.alignment = TextAnchor.MiddleCenter; label.supportRichText = false; label.raycastTarget = false;
            label.rectTransform.sizeDelta = new Vector2(240, 38);
            Animator animator = root.GetComponentInChildren<Animator>();
            // Root motion is off so animation clips cannot move the model; its position comes only
            // from server state.
            if (animator) animator.applyRootMotion = false;
            RectTransform plate = UIRect(label.transform, "Creature health", new Vector2(.5f, 0), new Vector2(.5f, 1), new Vector2(0, -2), new Vector2(58f, 4));
            plate.gameObject.AddComponent<Image>().color = new Color(.02f, .02f, .02f, .8f);
            plate.GetComponent<Image>().raycastTarget = false;
            // The fill starts stretched over the whole plate; RenderWorldMonsters then narrows its
            // right anchor to the health fraction.
            RectTransform fillRect = UIRect(plate, "Health", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            fillRect.anchorMax = Vector2.one; fillRect.offsetMax = Vector2.zero;
            Image fill = fillRect.gameObject.AddComponent<Image>();
            fill.color = new Color(.70f, .15f, .12f); fill.raycastTarget = false;
            // Attack and hit revisions and life are recorded as they were when the actor was
            // created.
            return new WorldMonster { hpBar = fill, root = root, animator = animator, label = label, state = state, groundY = groundY, attack = state.attack_revision, hit = state.hit_revision, life = MonsterLife(state) };
        }
        /// <summary>
        /// Eases each live actor toward its server position and facing, updates its label and
        /// health bar, then removes corpses whose time has run out.
        /// </summary>
        void RenderWorldMonsters()
        {
            foreach (WorldMonster actor in worldMonsters.Values)
            {
                TownGoblinState state = actor.state;
                // Died actors are not moved, so they keep their last pose.
                if (!actor.died)
                {
                    // Smoothing factor is 1 - exp(-20·dt), independent of frame rate: at 60 fps
                    // about 0.28 of the remaining gap closes each frame (rotation, with 16, about
                    // 0.23). Unscaled time keeps creatures moving when timeScale changes.
                    actor.root.position = Vector3.Lerp(actor.root.position, new Vector3(state.x, actor.groundY, state.z), 1 - Mathf.Exp(-20 * Time.unscaledDeltaTime));
                    actor.root.rotation = Quaternion.Slerp(actor.root.rotation, Quaternion.Euler(0, state.facing, 0), 1 - Mathf.Exp(-16 * Time.unscaledDeltaTime));
                }
                actor.label.gameObject.SetActive(!actor.died);
                // While the server's windup time is still ahead of worldServerTime, the telegraph
                // text is added as a second label line.
                bool winding = state.windup_until_ms > worldServerTime;
                actor.label.text = CreatureLevelLabel(state) + (winding ? "\n" + MonsterTelegraph(state) : "");
                // Health fraction sets the bar width; Max(1, max_hp) avoids dividing by zero.
                // Example: 30 of 120 hp gives anchorMax.x 0.25.
                if (actor.hpBar)
                    actor.hpBar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(state.hp / (float)Mathf.Max(1, state.max_hp)), 1);
                // Projects a point two units above the model into the safe rect's local space; an
                // overlay canvas needs a null camera here.
                Vector2 anchored; RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, View.WorldToScreenPoint(actor.root.position + Vector3.up * 2f), canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : View, out anchored);
                actor.label.rectTransform.anchoredPosition = anchored;
            }
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = retiredCorpses.Count - 1; i >= 0; i--) if (Time.unscaledTime >= retiredCorpses[i].expires) { DestroyMonster(retiredCorpses[i].actor); retiredCorpses.RemoveAt(i); }
        }
        /// <summary>
        /// Tries, in order, a ray hit on a living body, a corpse, then the living creature whose
        /// projected position is closest to the tap. The tap radius is at least 38 px or 6.5% of
        /// screen height (70.2 px at 1080). Each hit shrinks the radius, so the nearest creature
        /// wins, and point.z &gt; 0 rejects creatures behind the camera.
        /// </summary>
        bool SelectWorldMonsterAt(Vector2 screen)
        {
            TownGoblinState alive = WorldMonsterAt(screen);
            if (alive != null)
            {
                SelectCombatTarget(alive);
                return true;
            }
            if (SelectCorpseAt(screen)) return true;
            TownGoblinState best = null;
            float radius = Mathf.Max(38, Screen.height * .065f);
            foreach (TownGoblinState candidate in allMonsters)
            {
                if (candidate.dead || candidate.hp <= 0) continue;
                Vector3 point = View.WorldToScreenPoint(new Vector3(candidate.x, .8f, candidate.z));
                float distance = Vector2.Distance(screen, point);
                if (point.z > 0 && distance < radius) { radius = distance; best = candidate; }
            }
            if (best == null) return false;
            SelectCombatTarget(best);
            return true;
        }
        /// <summary>
        /// Casts a ray against the bounds of each body renderer of the living actors and keeps the
        /// closest hit in front of the camera across all of them.
        /// </summary>
        TownGoblinState WorldMonsterAt(Vector2 screen)
        {
            Ray ray = View.ScreenPointToRay(screen);
            TownGoblinState best = null; float nearest = float.PositiveInfinity;
            foreach (WorldMonster actor in worldMonsters.Values)
            {
                if (actor.died || actor.state.dead || actor.state.hp <= 0) continue;
                foreach (Renderer renderer in actor.root.GetComponentsInChildren<Renderer>())
                {
                    if (!IsCreatureBody(renderer)) continue;
                    if (!CorpseBounds(renderer).IntersectRay(ray, out float distance) || distance < 0 || distance >= nearest) continue;
                    nearest = distance; best = actor.state;
                }
            }
            return best;
        }
        /// <summary>
        /// Returns null for an empty id or an id with no actor.
        /// </summary>
        Transform MonsterRoot(string id)
        {
            return !string.IsNullOrEmpty(id) && worldMonsters.TryGetValue(id, out WorldMonster actor) ? actor.root : null;
        }
        /// <summary>
        /// The label is parented to the safe canvas rather than the model, so both objects have to
        /// be destroyed separately.
        /// </summary>
        void DestroyMonster(WorldMonster actor)
        {
            if (actor.root) Destroy(actor.root.gameObject);
            if (actor.label) Destroy(actor.label.gameObject);
        }
        public bool WorldConnected => networkReady;
        public bool OnlineCountAvailable => networkReady && serverOnlineCountKnown;
        /// <summary>
        /// Reports 0 when the count is unknown; OnlineCountLabel uses OnlineCountAvailable to tell
        /// that case apart from a real zero.
        /// </summary>
        public int OnlinePlayerCount => OnlineCountAvailable ? serverOnlinePlayers : 0;
        string OnlineCountLabel {
            get {
                // Example: "1 player", "5 players".
                if (OnlineCountAvailable) return OnlinePlayerCount + " " + (OnlinePlayerCount == 1 ? "player" : "players");
                return "player count unavailable";
            }
        }

        /// <summary>
        /// Reads counts only from welcome and snapshot packets and ignores negative values; the
        /// last known count stays until a rejoin or failure clears it.
        /// </summary>
        void ReceiveOnlineCount(TownPacket packet) {
            if (packet.type != "welcome" && packet.type != "snapshot") return;
            if (packet.online_count_available && packet.online_players >= 0) {
                serverOnlinePlayers = packet.online_players;
                serverOnlineCountKnown = true;
            }
        }

        /// <summary>
        /// Does nothing outside an online session. Otherwise it records the preview goblin's ground
        /// height, hides it and its name, builds the status plate and the two buttons, with sizes
        /// that differ for desktop combat, and starts the first join at once.
        /// </summary>
        void StartWorldConnection()
        {
            networkMode = OnlineSession.Active;
            if (!networkMode) return;
            goblinGroundY = goblin.position.y; goblin.gameObject.SetActive(false); enemyName.gameObject.SetActive(false);
            RectTransform overlay = UIRect(mmoRoot, "World connection", new Vector2(0, 1), new Vector2(0, 1), DesktopCombat ? new Vector2(10, -43) : new Vector2(18, -104), DesktopCombat ? new Vector2(248, 17) : new Vector2(280, 30));
            Plate(overlay, Ink);
            networkStatus = UIText(overlay, "Connecting…", DesktopCombat ? 10 : 12);
            networkStatus.supportRichText = false;
            networkRetry = UIButton(mmoRoot, "Retry connection", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -140), new Vector2(180, 38), RetryWorld);
            networkCharacters = UIButton(mmoRoot, "Characters", new Vector2(0, 1), new Vector2(0, 1), new Vector2(204, -140), new Vector2(94, 38), RequestLogout);
            RetryWorld();
        }

        /// <summary>
        /// A manual retry resets the attempt count, so automatic backoff starts again at one
        /// second.
        /// </summary>
        public void RetryWorld()
        {
            reconnectAttempts = 0; reconnectAt = -1; BeginWorldJoin();
        }

        /// <summary>
        /// Route and busy-move intents are reset even when a join is already running and the call
        /// returns early. Otherwise it stops the old coroutine, disposes the socket and resets all
        /// session counters so the new connection starts from scratch.
        /// </summary>
        void BeginWorldJoin()
        {
            routePlanningIntent.Reset();
            CancelBusyMoveRetry();
            if (joining) return;
            if (joinRoutine != null) StopCoroutine(joinRoutine);
            worldSocket?.Dispose(); worldSocket = null;
            // With commandSequence at 0, the first numbered command on the new connection gets seq
            // 1.
            networkReady = false; serverOnlineCountKnown = false; serverOnlinePlayers = 0; serverPvpPolicy = null; firstSnapshot = true; lastTick = -1; commandSequence = 0; lastEvent = 0; worldConnectionId = null;
            ownState = null; monsterState = null; chosenPlayerId = null; latency = -1; lastPing = -10; heldDirection = Vector2Int.zero;
            pointerWalk.Reset(); pointerOwnsMovement = false;
            ClearWorldMonsters(); ClearVisitors(); selected = pursuing = engaged = false; route.Clear(); walking = false; marker.gameObject.SetActive(false); goblin.gameObject.SetActive(false); enemyName.gameObject.SetActive(false);
            ShowWorldLoading();
            joinRoutine = StartCoroutine(JoinWorld());
        }

        static bool AllowedWorldUri(Uri uri)
        {
            // Only a wss address on the default port, with this exact host and path and no
            // credentials, query or fragment, is accepted from the ticket; in isolated test mode a
            // ws or wss address on a loopback host with the same path is accepted too.
            return uri != null && uri.IsAbsoluteUri && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment)
                && ((uri.Scheme == "wss" && uri.Host == "us-1.town-server.example" && uri.IsDefaultPort)
                    || (QuaradorAccount.IsolatedTestMode && (uri.Scheme == "ws" || uri.Scheme == "wss") && uri.IsLoopback)) && uri.AbsolutePath == "/town";
        }

        /// <summary>
        /// Only one join runs at a time: joining stays true until the join command is sent or the
        /// attempt fails.
        /// </summary>
        IEnumerator JoinWorld()
        {
            joining = true; networkMessage = "Connecting to town…";
            long code = 0; string body = null;
            yield return OnlineSession.Request("POST", "/characters/" + OnlineSession.Character.id + "/town-ticket", QuaradorClientRelease.TicketBody(),
                null, delegate(long c, string b) { code = c; body = b; });
            // update_required fails without reconnect. A 401 produces a "Session expired" reason,
            // which FailWorldWithPolicy will not retry; other codes allow a reconnect.
            if (code != 200 && code != 201)
            {
                if (body != null && body.Contains("update_required")) { FailWorldWithPolicy(QuaradorAccount.IsolatedTestMode ? "The local client and server versions differ. Rebuild the local pair." : "A Quarador update is required. Close the game and open Quarador Launcher.", false); yield break; }
                FailWorld(code == 401 ? "Session expired. Open Characters." : "World unavailable. Tap Retry."); yield break;
            }
            TicketData ticket = null;
            // A parse exception is swallowed and leaves ticket null, which the next check treats
            // as invalid.
            try { ticket = JsonUtility.FromJson<TicketReply>(body) != null ? JsonUtility.FromJson<TicketReply>(body).data : null; } catch { }
            // Bad details set only the message and clear joining. No reconnect is scheduled, so
            // TickNetwork shows the retry button.
            if (ticket == null || string.IsNullOrEmpty(ticket.ticket) || !Uri.TryCreate(ticket.websocket_url, UriKind.Absolute, out Uri uri) || !AllowedWorldUri(uri))
            { joining = false; networkMessage = "Invalid world connection details."; yield break; }
            // Kept as a local so that, after the wait, the coroutine can detect that a newer join
            // or a failure has replaced or cleared worldSocket, and quit quietly.
            TownSocket connectingSocket = new TownSocket();
            worldSocket = connectingSocket;
            var connect = connectingSocket.Connect(uri);
            while (!connect.IsCompleted) yield return null;
            if (worldSocket != connectingSocket) yield break;
            if (!connectingSocket.Connected) { FailWorldWithPolicy(connectingSocket.Failure ?? "World connection failed.", connectingSocket.CanReconnect); yield break; }
            // Resetting lastSnapshot starts the eight-second watchdog from the join. Clearing
            // joining lets TickNetwork begin reading.
            worldSocket.Send(JsonUtility.ToJson(new TownCommand { type = "join", protocol = 1, ticket = ticket.ticket }));
            lastSnapshot = Time.realtimeSinceStartup;
            networkMessage = "Joining the world of Quarador…";
            joining = false;
        }

        /// <summary>
        /// The cancellation rules run before the connection check, so a command clears a busy-move
        /// retry and approach interactions even when it cannot be sent.
        /// </summary>
        void SendWorld(TownCommand command)
        {
            if (!retryingBusyMove && CancelsBusyMove(command.type)) CancelBusyMoveRetry();
            if (!sendingApproach && !retryingBusyMove && (command.type == "move" || command.type == "attack" || command.type == "cast" ||
                command.type == "stop" || command.type == "stop_movement" || command.type == "travel" || command.type == "recover" || command.type == "use_rune" || command.type == "logout")) CancelApproachInteraction();
            if (!networkReady || worldSocket == null || !worldSocket.Connected) return;
            // Pings carry no sequence number; every other command gets the next one.
            if (command.type != "ping") command.seq = ++commandSequence;
            routePlanningIntent.Sent(command.type, command.seq);
            // A move records its sequence, target cell and send time, plus the current region id.
            if (command.type == "move") { busyMoveIntent.Sent(command.seq, new Vector2Int(command.x, command.z), Time.unscaledTime, retryingBusyMove); busyMoveMap = currentRegion?.id; }
            worldSocket.Send(JsonUtility.ToJson(command));
        }

        /// <summary>
        /// Checks run in order: alive, toggling off an ongoing weapon attack, the player-attack
        /// arm, then having a target.
        /// </summary>
        void NetworkAttack()
        {
            CancelBusyMoveRetry();
            if (!networkReady || PlayerHealth <= 0) return;
            if (IsWeaponAttacking(CombatTargetId, CombatTargetKind)) { StopWeaponAttack(); return; }
            if (CombatPlayer != null && !playerAttackArmed) { ShowPvpNotice("Click the green skull to enable player attacks."); return; }
            if (!HasCombatTarget) { ShowCastNotice("Select an enemy first.", true); return; }
            // The range notice below is skipped when SendCombatIntent returns false.
            if (!SendCombatIntent(new TownCommand { type = "attack", target_id = CombatTargetId, target_kind = CombatTargetKind, chase_enabled = chaseEnabled })) return;
            // With chase off, the server is not asked to close the distance, so the player is told
            // why nothing lands.
            if (!chaseEnabled && TargetOutsideWeaponRange) ShowCastNotice("Holding position — move within weapon range or enable Chase.", false);
        }

        void NetworkAction()
        {
            if (!networkReady) return;
            // A dead player sends recover instead of attacking.
            if (PlayerHealth <= 0) SendWorld(new TownCommand { type = "recover" });
            else NetworkAttack();
            // Set after both branches, even when the attack was refused.
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// Rejects the move offline, while dead, or onto a blocked or occupied cell. The cell's y
        /// becomes world z, and the marker is placed just above the floor.
        /// </summary>
        bool NetworkGoTo(Vector2Int cell)
        {
            if (!networkReady || PlayerHealth <= 0 || !Walkable(cell) || Occupied(cell)) return false;
            SendWorld(new TownCommand { type = "move", x = cell.x, z = cell.y });
            marker.position = new Vector3(cell.x, .04f, cell.y); marker.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// A scheduled reconnect starts once its time comes. Incoming messages are then read, the
        /// connection is pinged and checked, and finally the world, input, status text and the
        /// other per-feature ticks are updated.
        /// </summary>
        void TickNetwork()
        {
            TickLogout();
            if (!networkReady && !joining && reconnectAt >= 0 && Time.realtimeSinceStartup >= reconnectAt) { reconnectAt = -1; BeginWorldJoin(); }
            if (!joining && worldSocket != null)
            {
                TownSnapshotBatch batch = new TownSnapshotBatch();
                int processed = 0;
                // At most 256 messages are read per call, leaving the rest queued. The null check
                // stops the loop when a failure inside it disposes the socket.
                while (worldSocket != null && processed++ < 256 && worldSocket.TryRead(out string json))
                {
                    TownPacket packet = null;
                    try { packet = JsonUtility.FromJson<TownPacket>(json); } catch { }
                    // An unreadable message fails the world with reconnect allowed and stops
                    // reading.
                    if (packet == null) { FailWorld("Invalid world response."); break; }
                    // Online count and PvP policy are read from every packet before it is
                    // dispatched.
                    ReceiveOnlineCount(packet);
                    ReceivePvpPolicy(packet);
                    if (ReceiveAdminConsole(packet)) continue;
                    // Consecutive snapshots are gathered into one batch; a snapshot the batch
                    // cannot take flushes the pending batch first.
                    if (packet.type == "snapshot")
                    {
                        if (!batch.CanAppend(packet)) ApplyWorldSnapshot(batch.Take());
                        batch.Append(packet);
                        continue;
                    }
                    // A non-snapshot packet flushes pending snapshots first, so world state is
                    // applied in the order the server sent it.
                    if (batch.HasSnapshot) ApplyWorldSnapshot(batch.Take());
                    // When logout handling takes the packet, the tick ends here and the UI updates
                    // below are skipped.
                    if (ReceiveLogout(packet)) return;
                    if (packet.type == "xp_awarded") { ReceiveXpAward(packet); continue; }
                    if (packet.type == "alpha_result") { ReceiveAlpha(json); continue; }
                    // The welcome packet also refreshes lastSnapshot, so the watchdog counts from
                    // the handshake.
                    if (packet.type == "welcome") { worldConnectionId = packet.connection_id; Debug.Log("WORLD CONNECTED · connection=" + worldConnectionId); worldSelf = packet.self_id; lastSnapshot = Time.realtimeSinceStartup; }
                    else if (packet.type == "region") ApplyRegion(packet.region);
                    else if (packet.type == "snapshot") ApplyWorldSnapshot(packet);
                    else if (packet.type == "chat" || packet.type == "party" || packet.type == "party_invite" || packet.type == "party_invite_closed" || packet.type == "party_invite_sent" || packet.type == "friend_request") ReceiveSocial(packet);
                    else if (packet.type == "profile")
                    {
                        // A profile update settles pending rune and loot actions before the
                        // profile is applied. Any open loot, journal, consumables, friends or NPC
                        // page is then reopened to redraw it.
                        ResolveRune(packet);
                        CompleteLootPacket(packet);
                        ApplyTownProfile(packet.profile);
                        MerchantProfileReceived();
                        RefreshOpenAlphaPage();
                        if (packet.rewards != null) ReceiveLoot(packet.rewards);
                        if (menuVisible && (townPage == "Loot" || townPage == "Journal" || townPage == "Consumables" || townPage == "Friends" || townPage.StartsWith("NPC: "))) OpenMmo(townPage);
                    }
                    else if (packet.type == "rewards") ReceiveLoot(packet.rewards);
                    else if (packet.type == "corpse_moved") ApplyMovedCorpse(packet.corpse);
                    else if (packet.type == "pong") latency = (float)Math.Max(0, (Time.realtimeSinceStartupAsDouble - packet.client_time) * 1000);
                    else if (packet.type == "error")
                    {
                        // Route-planning and busy-move handlers get the first look at an error; an
                        // error they consume skips the generic handling.
                        if (ReceiveRoutePlanningError(packet)) continue;
                        if (ReceiveBusyMoveError(packet)) continue;
                        // An update requirement fails without reconnect, and break stops reading
                        // further messages.
                        if (packet.code == "update_required")
                        {
                            FailWorldWithPolicy(QuaradorAccount.IsolatedTestMode ? "The local client and server versions differ. Rebuild the local pair." : "A Quarador update is required. Close the game and open Quarador Launcher.", false);
                            break;
                        }
                        // These refusal codes drop the selected player, so the client stops
                        // pursuing a target the server will not allow.
                        if (chosenPlayerId != null && (packet.code == "pvp_unavailable" || packet.code == "pvp_not_enabled" || packet.code == "party_friendly_fire" || packet.code == "safe_zone" || packet.code == "invalid_target"))
                        { chosenPlayerId = null; selected = pursuing = false; }
                        ChatSendError(packet);
                        ReceiveAlpha(json);
                        ResolveRune(packet);
                        FailLootTransfer(packet.action_id, packet.message ?? "Item transfer failed.", packet.code);
                        networkMessage = CastErrorText(packet.code, packet.message);
                        ShowCastNotice(networkMessage, true);
                        networkErrorUntil = Time.unscaledTime + 3;
                        // These two codes also disconnect, using the cast error text as the
                        // reason.
                        if (packet.code == "unauthorized" || packet.code == "session_replaced") FailWorld(networkMessage);
                    }
                }
                // Snapshots still batched when the loop ends are applied, unless a failure inside
                // the loop cleared the socket.
                if (worldSocket != null && batch.HasSnapshot) ApplyWorldSnapshot(batch.Take());
                // A socket failure takes priority. Otherwise a connected socket with no snapshot
                // for more than eight seconds is treated as dead.
                if (worldSocket != null && worldSocket.Failure != null) FailWorldWithPolicy(worldSocket.Failure, worldSocket.CanReconnect);
                else if (worldSocket != null && worldSocket.Connected && Time.realtimeSinceStartup - lastSnapshot > 8) FailWorld("World stopped responding. Retry.");
            }

            if (networkReady)
            {
                // Pings go out every five seconds carrying the client clock. A pong sent at
                // 100.000 s and read at 100.085 s sets latency to 85 ms.
                if (Time.realtimeSinceStartup - lastPing > 5)
                {
                    lastPing = Time.realtimeSinceStartup;
                    SendWorld(new TownCommand { type = "ping", client_time = Time.realtimeSinceStartupAsDouble });
                }
                RenderWorld(); RenderWorldMonsters(); AnimateHero();
                // World input is read only when no floor transition is pending, the menu is closed
                // (or is the desktop drawer), no text field has focus and loading is hidden;
                // otherwise any pointer walk is cancelled.
                if (!floorTransitionWaiting && (!menuVisible || DesktopDrawer) && !TypingInUi && (worldLoading == null || !worldLoading.gameObject.activeSelf)) ReadWorldInput();
                else CancelPointerWalk();
                networkStatus.text = "ONLINE · " + OnlineCountLabel + " · " + (latency < 0 ? "measuring…" : Mathf.RoundToInt(latency) + " ms");
            }
            else { CancelPointerWalk(); CancelCorpseDrag(); networkStatus.text = networkMessage; }
            TickWorldLoading(); TickRunePending(); TickMagicWalls();
            // Retry shows only when not connected and not joining; Characters shows whenever not
            // connected.
            networkRetry.gameObject.SetActive(!networkReady && !joining);
            networkCharacters.gameObject.SetActive(!networkReady);
            stick.Consumed = false;
            TickWorldWindowReach();
            TickMmo(); TickLoot(); TickRegionInteraction(); TickApproachInteraction(); RefreshPlayerInspection(); TickMerchant(); TickBusyMoveRetry();
            // Safe-area anchors are fractions of the screen: a 2400 px wide screen with a 132 px
            // left inset gives anchorMin.x 0.055.
            Rect area = Screen.safeArea;
            safe.anchorMin = new Vector2(area.x / Screen.width, area.y / Screen.height);
            safe.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
        }

        /// <summary>
        /// Ordinary failures allow a reconnect.
        /// </summary>
        void FailWorld(string reason)
        {
            FailWorldWithPolicy(reason, true);
        }

        /// <summary>
        /// Logs diagnostics, may schedule a reconnect, then clears session state, targets, route
        /// and creature effects.
        /// </summary>
        void FailWorldWithPolicy(string reason, bool allowReconnect)
        {
            routePlanningIntent.Reset();
            CancelBusyMoveRetry();
            ClearFloorTransition();
            Debug.LogWarning("WORLD DISCONNECTED · connection=" + worldConnectionId + " · reason=" + reason + " · detail=" + (worldSocket?.Diagnostic ?? "client_watchdog_or_join") + " · lastTick=" + lastTick + " · snapshotAge=" + (Time.realtimeSinceStartup - lastSnapshot).ToString("F1") + " · receiveAge=" + (worldSocket?.ReceiveAgeSeconds.ToString("F1") ?? "n/a") + " · queued=" + (worldSocket?.PendingMessages ?? 0));
            // Up to three automatic attempts, 1, 2 and 4 seconds apart, until RetryWorld resets
            // the count. Expired sessions, opened-character reasons and "Invalid" reasons are
            // never retried.
            if (allowReconnect && reconnectAttempts < 3 && !reason.Contains("Session expired") && !reason.Contains("Character opened") && !reason.Contains("Invalid"))
                reconnectAt = Time.realtimeSinceStartup + Mathf.Pow(2, reconnectAttempts++);
            networkReady = false; serverOnlineCountKnown = false; serverOnlinePlayers = 0; serverPvpPolicy = null; joining = false; AlphaDisconnected(); chosenMonsterId = chosenPlayerId = null; RefreshPartyMap(); if (targetRing) targetRing.enabled = false;
            networkMessage = reason;
            // Nulling the socket also stops TickNetwork's read loop and the checks after it.
            worldSocket?.Dispose(); worldSocket = null;
            selected = pursuing = engaged = false; walking = false; route.Clear(); marker.gameObject.SetActive(false); ClearCreatureEffects(); ClearVisitors();
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Walks to a free tile beside <paramref name="tile"/> and runs <paramref name="interact"/> once the hero
        /// stands there; <paramref name="stillValid"/> is rechecked every frame of the walk.
        /// </summary>
        void ApproachInteraction(Vector2Int tile, Func<bool> stillValid, Action interact)
        {
            CancelApproachInteraction();
            if (!networkReady || ownState == null || PlayerHealth <= 0 || !stillValid()) return;
            if (BesideInteraction(tile) && !ownState.moving && !RoutePlanning) { interact(); return; }
            // The target tile itself may be a closed door or a counter, so the hero stands on the
            // free neighbour nearest to where it is now; a diagonal one only with both sides open, as a
            // service window's clear line to its keeper needs.
            Vector2 from = new Vector2(ownState.x, ownState.z);
            Vector2Int stand = tile; float best = float.PositiveInfinity;
            foreach (Vector2Int d in directions)
            {
                Vector2Int cell = tile + d;
                float distance = Vector2.Distance(from, cell);
                if (distance < best && Walkable(cell) && !Occupied(cell) && (d.x == 0 || d.y == 0 || Walkable(tile + new Vector2Int(d.x, 0)) && Walkable(tile + new Vector2Int(0, d.y))))
                { best = distance; stand = cell; }
            }
            if (float.IsPositiveInfinity(best)) { ShowCastNotice("There is no free tile beside that.", true); return; }
            approachTarget = tile; approachValid = stillValid; approachedAction = interact; approachMap = currentRegion?.id;
            // A generous walking allowance: four seconds plus half a second per tile.
            approachDeadline = Time.unscaledTime + 4f + best * .5f;
            bool sent;
            // The approach's own move must not cancel the approach it starts.
            sendingApproach = true;
            try { sent = NetworkGoTo(stand); } finally { sendingApproach = false; }
            if (!sent) CancelApproachInteraction();
        }

        /// <summary>
        /// Within one tile (Chebyshev) of the exact server position; a diagonal neighbour counts only
        /// when a side cell is open, so nothing is reached through a wall corner.
        /// </summary>
        bool BesideInteraction(Vector2Int tile)
        {
            if (ownState == null || PlayerHealth <= 0) return false;
            if (Mathf.Max(Mathf.Abs(ownState.x - tile.x), Mathf.Abs(ownState.z - tile.y)) > 1.001f) return false;
            Vector2Int cell = RuneCell(ownState), step = tile - cell;
            return step.x == 0 || step.y == 0 || Walkable(cell + new Vector2Int(step.x, 0)) || Walkable(cell + new Vector2Int(0, step.y));
        }

        void CancelApproachInteraction()
        {
            approachedAction = null; approachValid = null; approachMap = null;
        }

        void TickApproachInteraction()
        {
            if (approachedAction == null) return;
            if (!networkReady || PlayerHealth <= 0 || currentRegion?.id != approachMap || Time.unscaledTime > approachDeadline || !approachValid())
            { CancelApproachInteraction(); return; }
            // Runs only once the hero has stopped beside the target, so the server sees it in reach.
            if (ownState == null || ownState.moving || RoutePlanning || !BesideInteraction(approachTarget)) return;
            Action interact = approachedAction;
            CancelApproachInteraction();
            interact();
        }

        void CancelBusyMoveRetry() { busyMoveIntent.Cancel(); }

        /// <summary>Any command that supersedes a route also supersedes a move waiting to be retried.</summary>
        bool CancelsBusyMove(string commandType) => TownRoutePlanningIntent.Cancels(commandType);

        void TickBusyMoveRetry()
        {
            if (!busyMoveIntent.Active) return;
            // A retry never follows the hero onto another map, after death or across a reconnect.
            if (!networkReady || PlayerHealth <= 0 || currentRegion?.id != busyMoveMap) { CancelBusyMoveRetry(); return; }
            if (!busyMoveIntent.Take(Time.unscaledTime, out Vector2Int goal)) return;
            retryingBusyMove = true;
            try { SendWorld(new TownCommand { type = "move", x = goal.x, z = goal.y }); } finally { retryingBusyMove = false; }
        }

        /// <summary>True when the error is a "busy" answer to the pending move, which is then retried instead of shown.</summary>
        bool ReceiveBusyMoveError(TownPacket packet) => busyMoveIntent.Error(packet.code, packet.seq, Time.unscaledTime);

        /// <summary>
        /// Online counterpart of the offline input in Update: held direction keys, the pad and a long
        /// pointer press steer the hero, Ctrl with a direction turns it, a tap picks a player, service,
        /// object or creature or else walks to the tile, and the weapon, chase and spell keys act.
        /// </summary>
        void ReadWorldInput()
        {
            // Rune aiming, the context menu, shift-click coordinates and corpse drags claim the
            // pointer before any world tap.
            bool pointerClaimed = TickRuneInput() || ReadWorldContextInput() || TickTileCoordinateClick() || TickCorpseDrag();
            if (DownAction("attack")) { if (weaponSlot) WeaponSlotPressed(); else NetworkAction(); }
            if (DownAction("chase")) ToggleChase();
            for (int i = 0; i < VisibleSpellSlots; i++) if (DownAction("spell" + (i + 1))) ClickHotbar(i);

            Vector2 pointerAxis = PointerWalkAxis(!pointerClaimed && PlayerHealth > 0);
            bool releaseTaken = pointerWalk.ConsumedRelease;
            Vector2 axis = stick.Axis + MovementAxisFromBindings();
            bool byPointer = axis.sqrMagnitude <= .1f && pointerWalk.Active;
            if (byPointer) axis = pointerAxis;
            Vector2Int direction = PlayerHealth > 0 && ownState != null ? MovementDirection(axis) : Vector2Int.zero;
            Vector2Int turn = PlayerHealth > 0 && (Keyboard.current?.ctrlKey.isPressed ?? false) ? MovementDirection(TurnAxisFromBindings()) : Vector2Int.zero;
            if (turn != Vector2Int.zero && turn != lastTurnDirection) SendWorld(new TownCommand { type = "turn", x = turn.x, z = turn.y });
            lastTurnDirection = turn;
            if (direction != Vector2Int.zero)
            {
                if (heldDirection == Vector2Int.zero) ManualMovementIntent();
                heldDirection = direction; pointerOwnsMovement = byPointer;
                // The goal runs up to two steps ahead so walking continues while the next command
                // travels. A new goal goes out at most every 0.15 s; the same goal is sent again
                // only after the hero has stood short of it for another half second.
                Vector2Int from = RuneCell(ownState), goal = from;
                for (int i = 0; i < 2 && PlayerCanStep(goal, goal + direction); i++) goal += direction;
                if (goal != from && (goal != lastMoveGoal ? Time.unscaledTime >= nextMove : !ownState.moving && Time.unscaledTime >= nextMove + .5f))
                {
                    SendWorld(new TownCommand { type = "move", x = goal.x, z = goal.y });
                    lastMoveGoal = goal; nextMove = Time.unscaledTime + .15f;
                }
            }
            else if (heldDirection != Vector2Int.zero)
            {
                if (PlayerHealth > 0) SendWorld(new TownCommand { type = "stop_movement" });
                heldDirection = Vector2Int.zero; pointerOwnsMovement = false; lastMoveGoal = new Vector2Int(int.MinValue, int.MinValue);
            }

            var pointer = Pointer.current;
            // As offline: a release over the interface, on a pad frame, inside the suppression
            // window or ending a long-press walk is not a tap on the world.
            if (pointerClaimed || releaseTaken || pointer == null || !pointer.press.wasReleasedThisFrame || Time.frameCount <= suppressWorldUntil || stick.Consumed
                || (EventSystem.current && EventSystem.current.IsPointerOverGameObject())) return;
            Vector2 screen = pointer.position.ReadValue();
            string other = PlayerAt(screen);
            if (other != null) { ClickPlayer(other); return; }
            if (SelectTownServiceAt(screen) || SelectWorldObjectAt(screen) || SelectAt(screen) || PlayerHealth <= 0) return;
            Ray ray = View.ScreenPointToRay(screen);
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float enter)) return;
            Vector3 point = ray.GetPoint(enter);
            ManualMovementIntent();
            GoTo(new Vector2Int(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z)));
        }

        /// <summary>Escape closes the topmost window, or opens the Game Menu when none is open.</summary>
        void ReadLocalEscape()
        {
            if (!(Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) || BlocksBindingActions) return;
            // Chat, key capture, rune aiming, corpse drags and the context menu take Escape themselves.
            if (worldContext || aimedRune != null || runeDragActive || draggedCorpse != null) return;
            if (!CloseTopInterface()) OpenMmo("More");
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>Walks to a tile chosen on the world map.</summary>
        public void MapWalk(Vector2Int tile)
        {
            if (PlayerHealth <= 0) { ShowCastNotice("Recover before walking.", true); return; }
            ManualMovementIntent();
            if (!GoTo(tile)) ShowCastNotice(networkMode && !networkReady ? "Reconnect to walk." : "You cannot walk there.", true);
        }

        /// <summary>Map colour of an explored cell: bridge, water, road, open land or obstacle.</summary>
        public Color ExplorationTerrain(int x, int z)
        {
            var cell = new Vector2Int(x, z);
            return TownAtlasPresentation.Terrain(Walkable(cell), atlasWater.Contains(cell), atlasBridges.Contains(cell), ExplorationRoad(x, z));
        }

        /// <summary>The hero's tile while following, otherwise the browsed point.</summary>
        Vector2Int MinimapCenter => minimapFollowing
            ? new Vector2Int(Mathf.RoundToInt(player.position.x), Mathf.RoundToInt(player.position.z))
            : new Vector2Int(Mathf.RoundToInt(minimapBrowseCenter.x), Mathf.RoundToInt(minimapBrowseCenter.y));

        /// <summary>Tiles from the centre to the minimap edge; an unset zoom (-1) uses the nearest radius.</summary>
        float MinimapRadius => MinimapRadii[Mathf.Clamp(minimapZoom, 0, MinimapRadii.Length - 1)];

        /// <summary>Adds zoom in/out and recenter buttons to the minimap.</summary>
        void BuildMinimapControls(RectTransform map, RectTransform map3D)
        {
            var size = DesktopCombat ? new Vector2(24, 24) : new Vector2(30, 30);
            void Redraw() { minimapCell = new Vector2Int(int.MinValue, int.MinValue); TickWorldMinimap(); UpdateMinimapMarkers(); SuppressWorldBriefly(); }
            // A positive step zooms out to the next larger radius, as on the world map.
            void Zoom(int step) { minimapZoom = Mathf.Clamp(Mathf.Clamp(minimapZoom, 0, MinimapRadii.Length - 1) + step, 0, MinimapRadii.Length - 1); Redraw(); }
            UIButton(map, "−", Vector2.zero, Vector2.zero, new Vector2(4, 4), size, () => Zoom(1));
            UIButton(map, "+", new Vector2(1, 0), new Vector2(1, 0), new Vector2(-4, 4), size, () => Zoom(-1));
            UIButton(map, "◎", Vector2.one, Vector2.one, new Vector2(-4, DesktopCombat ? -4 : -26), size, () => { minimapFollowing = true; Redraw(); });
            // The minimap box takes the pointer (its hint already takes the press): a click walks to the tile under it, a right or
            // middle drag browses, a scroll zooms. Its points are scaled from the box to the smaller tile texture at its centre.
            minimapSurface = map3D;
            var input = map.gameObject.AddComponent<TownMinimapInput>();
            Vector2 Tiles(Vector2 point) => new Vector2(point.x * map.rect.width / map3D.rect.width, point.y * map.rect.height / map3D.rect.height) * MinimapRadius;
            input.CapturePoint = point => MinimapCenter + Tiles(point);
            input.Walk = tile => MapWalk(new Vector2Int(Mathf.RoundToInt(tile.x), Mathf.RoundToInt(tile.y)));
            input.Pan = delta => { if (minimapFollowing) minimapBrowseCenter = MinimapCenter; minimapFollowing = false; minimapBrowseCenter += Tiles(delta); Redraw(); };
            input.Zoom = Zoom;
            input.Open = () => OpenMmo("Map");
        }

        /// <summary>
        /// Places the hero and target markers over the minimap texture, hiding those beyond its radius,
        /// and moves the party markers.
        /// </summary>
        void UpdateMinimapMarkers()
        {
            if (!mapPlayer || !mapEnemy || !player) return;
            Vector2 surface = ((RectTransform)mapPlayer.parent).rect.size;
            // The drawn texture's centre, or the live centre before anything has been drawn.
            Vector2Int center = minimapCell.x == int.MinValue ? MinimapCenter : minimapCell;
            float radius = MinimapRadius;
            void Place(RectTransform marker, bool shown, float x, float z)
            {
                var local = new Vector2(x - center.x, z - center.y);
                shown &= local.magnitude <= radius;
                marker.gameObject.SetActive(shown);
                if (shown) marker.anchoredPosition = new Vector2((local.x + radius) / (2f * radius) * surface.x, (local.y + radius) / (2f * radius) * surface.y);
            }
            Place(mapPlayer, true, player.position.x, player.position.z);
            if (networkMode) Place(mapEnemy, HasCombatTarget, CombatTargetPosition.x, CombatTargetPosition.y);
            else Place(mapEnemy, goblin && GoblinHealth > 0, goblin ? goblin.position.x : 0, goblin ? goblin.position.z : 0);
            TickPartyMinimap();
        }

        /// <summary>The id of the other player whose body is nearest along the pointer ray, or null.</summary>
        string PlayerAt(Vector2 screenPos)
        {
            Ray ray = View.ScreenPointToRay(screenPos);
            string hit = null; float nearest = float.PositiveInfinity;
            foreach (var pair in visitors)
            {
                if (!pair.Value.root || !pair.Value.root.gameObject.activeInHierarchy) continue;
                foreach (Renderer renderer in pair.Value.root.GetComponentsInChildren<Renderer>())
                    if (renderer.enabled && renderer.bounds.IntersectRay(ray, out float distance) && distance >= 0 && distance < nearest)
                    { nearest = distance; hit = pair.Key; }
            }
            return hit;
        }
    }
}

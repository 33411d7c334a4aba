/*
 * Picks one next step for a new player in the town (recover, leave a building, enter a building,
 * or reach a quest contact) and shows it as a small HUD banner and as the full "Starting guide"
 * page. It also drives the guided walking and door-opening actions. CurrentStarterStep is the hub:
 * it starts from ChooseStarterStep, and each static door helper may replace the step with one that
 * carries an exitDoor; the first replacement wins. TickStarterGuide polls that step every half
 * second. The page buttons, the walk action and the door action each work out the step again when
 * clicked, so a door that changed in the meantime is caught before any request goes to the server.
 * A per-character local preference hides or restores the HUD banner.
 */
using System;
using System.Linq;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using RectTransform = UnityEngine.RectTransform;
using Button = UnityEngine.UI.Button;
using Graphic = UnityEngine.UI.Graphic;
using Mask = UnityEngine.UI.Mask;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Turns a step whose giver still needs contact into a walk-to-entrance step when
        /// GuideContactDoor returns a door for that giver. A null giver, a quest in its objective
        /// phase or no door leaves the step untouched. The building name comes from
        /// GuideContactBuilding, and the door coordinates are quoted in the detail text.
        /// </summary>
        public static StarterStep GuideContactEntrance(StarterStep step, string mapId, Vector2 position,
            AuthoredWorld definition, TownWorldObject[] objects)
        {
            if (step?.giver == null)
            {
                return step;
            }

            if (!GuideNeedsContact(step.quest))
            {
                return step;
            }

            var door = GuideContactDoor(mapId, position, step.giver, definition, objects);
            if (door == null)
            {
                return step;
            }

            var building = GuideContactBuilding(step.giver, definition);
            return new StarterStep
            {
                title = "Reach " + step.giver.name,
                quest = step.quest,
                exitDoor = door,
                doorActionLabel = "Approach and open " + door.name,
                detail = step.giver.name + " is inside " + building.name +
                    ". Approach its entrance at " + door.x + ", " + door.z +
                    ". The action below checks the door on arrival and opens it only if needed. " +
                    "Nearby door state updates the guide; then continue to your contact."
            };
        }

        /// <summary>
        /// Returns true when the player should go to the quest contact. That is the case for a null
        /// or not-accepted quest, for an accepted quest with no unfinished objective, or when the
        /// first unfinished objective is dialogue or delivery. For example, [kill 3/3 complete,
        /// delivery 0/1] finds delivery and returns true, while [exploration 0/1] returns false.
        /// </summary>
        public static bool GuideNeedsContact(TownQuestEntry quest)
        {
            if (quest?.state != "accepted")
            {
                return true;
            }

            // An objective counts as unfinished only if it is not flagged complete and its counter
            // is below the required amount. Array.Find takes the first such one in array order,
            // and these helpers treat it as the current objective.
            var objective = Array.Find(quest.objectives ?? Array.Empty<TownQuestObjective>(),
                value => !value.complete && value.current < value.required);
            return objective == null || objective.type == "dialogue" || objective.type == "delivery";
        }

        /// <summary>
        /// Resolves the world object that an accepted quest's current objective points at, matching
        /// objective.target against object ids. This applies only to exploration, object and puzzle
        /// objectives; every other case yields null.
        /// </summary>
        public static TownWorldObject GuideObjectiveObject(TownQuestEntry quest, TownWorldObject[] objects)
        {
            if (quest?.state != "accepted")
            {
                return null;
            }

            var objective = Array.Find(quest.objectives ?? Array.Empty<TownQuestObjective>(),
                value => !value.complete && value.current < value.required);
            if (objective == null ||
                (objective.type != "exploration" && objective.type != "object" && objective.type != "puzzle") ||
                string.IsNullOrEmpty(objective.target))
            {
                return null;
            }

            return Array.Find(objects ?? Array.Empty<TownWorldObject>(), item =>
                item != null && item.id == objective.target);
        }

        /// <summary>
        /// Builds an "enter this building" step when the current objective's target object sits
        /// inside an enterable house and the player is outside it. The definition must describe the
        /// current map (its id equals mapId), otherwise its scenery would not line up with the
        /// player's coordinates.
        /// </summary>
        public static StarterStep GuideObjectiveEntrance(StarterStep step, string mapId, Vector2 position,
            AuthoredWorld definition, TownWorldObject[] objects)
        {
            if (step == null || definition == null || definition.id != mapId)
            {
                return step;
            }

            var target = GuideObjectiveObject(step.quest, objects);
            if (target == null)
            {
                return step;
            }

            // Height is ignored: the target and player positions are both tested at y 0 against
            // the house's interior bounds, with the map z passed as the vector's z.
            var building = Array.Find(definition.scenery ?? Array.Empty<AuthoredProp>(), item =>
                item != null && item.kind == "house" && item.enterable && item.width > 0 &&
                item.depth > 0 &&
                InteriorBounds(item.x, item.z, item.width, item.depth).Contains(
                    new Vector3(target.x, 0f, target.z)));
            // If the player already stands in that house the normal step is kept, because the door
            // is behind them.
            if (building == null ||
                InteriorBounds(building.x, building.z, building.width, building.depth).Contains(
                    new Vector3(position.x, 0f, position.y)))
            {
                return step;
            }

            // The door is matched by exact tile against the house's door_x/door_z. It must be
            // unlocked and closed by every flag (open, opened and state), so a door opened in any
            // form yields no step.
            var door = Array.Find(objects ?? Array.Empty<TownWorldObject>(), item =>
                item != null && item.kind == "door" && item.x == building.door_x &&
                item.z == building.door_z && !item.locked && !item.open && !item.opened &&
                item.state != "open");
            if (door == null)
            {
                return step;
            }

            return new StarterStep
            {
                title = "Reach " + target.name,
                quest = step.quest,
                exitDoor = door,
                doorActionLabel = "Approach and open " + door.name,
                detail = target.name + " is inside " + building.name +
                    ". Approach its entrance at " + door.x + ", " + door.z +
                    ". The action below checks the door on arrival and opens it only if needed. " +
                    "Then enter and use the quest object."
            };
        }

        /// <summary>
        /// Finds the map area to show for the current objective. Object-style objectives use the
        /// area whose inclusive min/max rectangle contains the target object; kill objectives use a
        /// fixed table keyed by quest code and objective code; other types return null. When
        /// objects is left at its null default, object-style objectives find no target and return
        /// null.
        /// </summary>
        public static TownArea GuideObjectiveArea(TownQuestEntry quest, TownArea[] areas,
            TownWorldObject[] objects = null)
        {
            if (quest?.state != "accepted")
            {
                return null;
            }

            var objective = Array.Find(quest.objectives ?? Array.Empty<TownQuestObjective>(),
                value => !value.complete && value.current < value.required);
            if (objective == null)
            {
                return null;
            }
            if (objective.type == "exploration" || objective.type == "object" ||
                objective.type == "puzzle")
            {
                var target = GuideObjectiveObject(quest, objects);
                return target == null ? null : Array.Find(areas ?? Array.Empty<TownArea>(),
                    area => area != null && target.x >= area.min_x && target.x <= area.max_x &&
                        target.z >= area.min_z && target.z <= area.max_z);
            }
            if (objective.type != "kill")
            {
                return null;
            }

            // && binds tighter than ||, and the conditional operator binds loosest, so each branch
            // tests its whole || chain. For example, quest riverlands_field_kit with objective
            // wolves maps to riverlands-area-northgate, while riverlands_orchard_circuit with
            // wolves maps to riverlands-area-eastbank. Any pair not listed gives null.
            var areaId = quest.code == "riverlands_first_patrol" && objective.code == "hunters" ||
                    quest.code == "riverlands_north_road" && objective.code == "goblins" ||
                    quest.code == "riverlands_field_kit" && (objective.code == "wolves" || objective.code == "goblins")
                ? "riverlands-area-northgate"
                : quest.code == "riverlands_orchard_circuit" && (objective.code == "wolves" || objective.code == "goblins")
                ? "riverlands-area-eastbank"
                : quest.code == "riverlands_estate_approach" && objective.code == "goblins" ||
                    quest.code == "riverlands_estate_watch" && objective.code == "goblins"
                ? "riverlands-area-alderfield"
                : quest.code == "riverlands_burial_road_survey" && objective.code == "skeletons"
                ? "riverlands-area-burial-road"
                : quest.code == "riverlands_foresters_resupply" && (objective.code == "wolves" || objective.code == "goblins")
                ? "riverlands-area-woodcutters"
                : quest.code == "riverlands_estate_captain" &&
                    (objective.code == "captains" || objective.code == "goblins")
                ? "riverlands-area-alderfield"
                : null;
            // The chosen id is looked up in the region's area list; if the region has no such
            // area, null is returned.
            return areaId == null ? null : Array.Find(areas ?? Array.Empty<TownArea>(), area =>
                area != null && area.id == areaId);
        }

        /// <summary>
        /// Builds a "leave this building" step when the player is inside an enterable house but the
        /// next thing to reach is outside it. The step is kept unchanged when the objective target,
        /// or a giver who still needs contact, is inside the same house.
        /// </summary>
        public static StarterStep GuideBuildingExit(StarterStep step, string mapId, Vector2 position,
            AuthoredWorld definition, TownWorldObject[] objects)
        {
            if (step == null || (step.quest == null && step.giver == null) || definition == null || definition.id != mapId)
            {
                return step;
            }

            // Only the first house whose interior contains the player is considered.
            var building = Array.Find(definition.scenery ?? Array.Empty<AuthoredProp>(), value =>
                value.kind == "house" && value.enterable && value.width > 0 && value.depth > 0 &&
                InteriorBounds(value.x, value.z, value.width, value.depth).Contains(new Vector3(position.x, 0f, position.y)));
            if (building == null)
            {
                return step;
            }
            // The current objective is worked out here so that a non-object objective skips the
            // target check below and goes straight to the giver test.
            var objective = step.quest?.state == "accepted"
                ? Array.Find(step.quest.objectives ?? Array.Empty<TownQuestObjective>(), value =>
                    !value.complete && value.current < value.required)
                : null;
            if (objective?.type == "exploration" || objective?.type == "object" ||
                objective?.type == "puzzle")
            {
                var objectiveTarget = GuideObjectiveObject(step.quest, objects);
                // For object-style objectives a null target also keeps the step: with nothing to
                // locate, there is no reason to send the player outside.
                if (objectiveTarget == null ||
                    InteriorBounds(building.x, building.z, building.width, building.depth).Contains(
                        new Vector3(objectiveTarget.x, 0f, objectiveTarget.z)))
                {
                    return step;
                }
            }
            // With no quest, GuideNeedsContact returns true, so the giver's own position decides.
            // This is how WalkToGuideNpc's giver-only step works.
            if (step.giver != null && GuideNeedsContact(step.quest) &&
                InteriorBounds(building.x, building.z, building.width, building.depth).Contains(
                    new Vector3(step.giver.x, 0f, step.giver.z)))
            {
                return step;
            }
            var door = Array.Find(objects ?? Array.Empty<TownWorldObject>(), value =>
                value.kind == "door" && value.x == building.door_x && value.z == building.door_z &&
                !value.locked && !value.open && !value.opened && value.state != "open");
            if (door == null)
            {
                return step;
            }
            // The returned step keeps the quest but leaves giver unset, and its non-null exitDoor
            // tells CurrentStarterStep to stop looking for other door steps.
            return new StarterStep
            {
                title = "Leave " + building.name,
                quest = step.quest,
                exitDoor = door,
                doorActionLabel = "Approach and open " + door.name,
                detail = "Your next step is outside " + building.name + ". Right-click " +
                    "its closed entrance at " + door.x + ", " + door.z +
                    " to use it, or choose the action below. After opening it, continue with your current objective."
            };
        }

        /// <summary>
        /// Local preference key per character; when there is no character or it has no id, the
        /// shared "preview" suffix is used. A stored 1 hides the HUD banner and 0 shows it.
        /// </summary>
        private string StarterGuidePreference =>
            "quarador.starterGuide.hidden.v1." + (ArMmo.OnlineSession.Character?.id ?? "preview");

        /// <summary>
        /// Returns the authored surface world only in the quarador-dunmere-v1 region. It parses the
        /// World/quarador-dunmere text resource on first use and caches it in guideSurfaceWorld. If
        /// the resource is missing, the field stays null and the load is tried again on the next
        /// call.
        /// </summary>
        private AuthoredWorld StarterGuideDefinition()
        {
            if (currentRegion?.id != "quarador-dunmere-v1")
            {
                return null;
            }
            if (guideSurfaceWorld == null)
            {
                guideSurfaceWorld = Resources.Load<TextAsset>("World/quarador-dunmere") is { } asset
                    ? JsonUtility.FromJson<AuthoredWorld>(asset.text)
                    : null;
            }
            return guideSurfaceWorld;
        }

        /// <summary>
        /// A defeated character (health 0 or below) gets a recovery step that outranks every other
        /// step. Living characters get null, so the caller moves on.
        /// </summary>
        public static StarterStep StarterRecoveryStep(int health)
        {
            if (health > 0)
            {
                return null;
            }

            return new StarterStep
            {
                title = "Recover at temple",
                needsRecovery = true,
                detail = "Your character is defeated. Walking, hunting and quest contact guidance " +
                    "resume after recovery. Choose Recover at temple to request the normal server " +
                    "recovery, then wait for your character’s updated health and location. Review " +
                    "your supplies and current Journal objectives before returning to the field."
            };
        }

        /// <summary>
        /// Runs the recover callback only for a connected, defeated character and reports whether
        /// it did.
        /// </summary>
        public static bool TryGuideRecover(bool connected, int health, Action recover)
        {
            if (!connected || health > 0)
            {
                return false;
            }
            recover?.Invoke();
            return true;
        }

        private void RecoverFromStarterGuide()
        {
            // On success the menu closes before NetworkAction is sent. Otherwise the guide page is
            // rebuilt so it reflects the current health and connection.
            if (!TryGuideRecover(networkReady, PlayerHealth, () =>
            {
                CloseMmo();
                NetworkAction();
            }))
            {
                OpenMmo("Starting guide");
            }
        }

        /// <summary>
        /// Picks the single step shown on the HUD and the guide page, in priority order: recovery,
        /// then the temple exit on the v1 region, then the quest step from ChooseStarterStep. That
        /// quest step is refined by the building-exit, objective-entrance and contact-entrance
        /// helpers. Each refinement is used only when it returns a step with an exitDoor, so
        /// leaving the current building wins over entering another one.
        /// </summary>
        private StarterStep CurrentStarterStep()
        {
            var recoveryStep = StarterRecoveryStep(PlayerHealth);
            if (recoveryStep != null)
            {
                return recoveryStep;
            }

            if (currentRegion?.id == "quarador-dunmere-v1" && ownState != null)
            {
                // The temple exit is checked before any quest logic, so a player still inside the
                // temple is sent out first even when a quest step exists.
                var templeExit = StarterTempleExit(
                    currentRegion.id, new Vector2(ownState.x, ownState.z), StarterGuideDefinition(), worldObjects);
                if (templeExit != null)
                {
                    return new StarterStep
                    {
                        title = "Leave the temple",
                        exitDoor = templeExit,
                        doorActionLabel = "Approach and open temple door",
                        detail = "The temple entrance is closed. Right-click the entrance to use it, or choose the action below. " +
                            "Your character approaches the door before opening it. Once it is open, follow the town roads north to Warden Maelis. Doors can be used again to close them."
                    };
                }
            }

            var npcs = currentRegion?.npcs;
            // Other quarador-dunmere regions use the surface NPC list instead, so the quest giver
            // can still be named. That list is parsed once from the same world resource and
            // cached; a missing asset caches an empty array, so the load is not repeated.
            if (currentRegion?.id?.StartsWith("quarador-dunmere",
                    StringComparison.Ordinal) == true && currentRegion.id != "quarador-dunmere-v1")
            {
                if (guideSurfaceNpcs == null)
                {
                    var worldAsset = Resources.Load<TextAsset>("World/quarador-dunmere");
                    guideSurfaceNpcs = worldAsset ? JsonUtility.FromJson<GuideWorld>(worldAsset.text)?.npcs : Array.Empty<TownNpc>();
                }
                npcs = guideSurfaceNpcs;
            }
            var step = ChooseStarterStep(AlphaSnapshot?.quests, AlphaSnapshot?.quest_catalog, npcs);
            // Without the player's own state there is no position, so the unrefined quest step is
            // returned.
            if (ownState == null)
            {
                return step;
            }

            var position = new Vector2(ownState.x, ownState.z);
            var definition = StarterGuideDefinition();
            var exitStep = GuideBuildingExit(step, currentRegion?.id, position, definition, worldObjects);
            if (exitStep.exitDoor != null)
            {
                return exitStep;
            }

            var objectiveStep = GuideObjectiveEntrance(exitStep, currentRegion?.id, position, definition, worldObjects);
            return objectiveStep.exitDoor != null
                ? objectiveStep
                : GuideContactEntrance(objectiveStep, currentRegion?.id, position, definition, worldObjects);
        }

        /// <summary>
        /// Per-frame update for the HUD banner and the open guide page. Whether the banner may show
        /// is checked every frame, so it hides at once. The step computation runs at most every 0.5
        /// seconds of unscaled time, so a changed time scale does not slow or stall it.
        /// </summary>
        private void TickStarterGuide()
        {
            bool dunmereSurface = currentRegion?.id?.StartsWith("quarador-dunmere",
                StringComparison.Ordinal) == true;
            // The banner needs DesktopCombat, networkMode and networkReady on a quarador-dunmere
            // region, a living character at level 10 or below (missing state counts as level 1),
            // no hide preference and no open menu.
            bool showStarterHint = DesktopCombat && networkMode && networkReady && dunmereSurface &&
                PlayerHealth > 0 && (ownState?.level ?? 1) <= 10 &&
                LocalPreferences.GetInt(StarterGuidePreference, 0) == 0 && !menuVisible;
            if (!showStarterHint && starterGuideHud)
            {
                starterGuideHud.gameObject.SetActive(false);
            }
            if (Time.unscaledTime < starterGuideRefreshAt)
            {
                return;
            }
            starterGuideRefreshAt = Time.unscaledTime + 0.5f;
            // While the guide page is open it keeps refreshing even when the banner itself is not
            // allowed.
            if (!showStarterHint && !(menuVisible && townPage == "Starting guide"))
            {
                return;
            }
            // Live state refreshes can replace TownAlphaState while the page is
            // already visible; this cheap signature prevents rebuilding the UI
            // unless the advice itself changes.
            var step = CurrentStarterStep();
            if (menuVisible && townPage == "Starting guide")
            {
                // networkReady is part of the signature so that connecting or disconnecting also
                // rebuilds the page.
                var pageSignature = step.title + step.detail + currentRegion?.id + networkReady;
                if (starterGuidePageSignature != pageSignature)
                {
                    starterGuidePageSignature = pageSignature;
                    OpenMmo("Starting guide");
                }
                return;
            }
            // The banner is built once and reused. Its caption Text is taken from the main button,
            // so later ticks only change the text.
            if (!starterGuideHud)
            {
                starterGuideHud = UIRect(mmoRoot, "Starting guidance", new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(360f, 52f));
                var button = UIButton(starterGuideHud, "", Vector2.up, Vector2.up,
                    Vector2.zero, new Vector2(326f, 52f), () => OpenMmo("Starting guide"));
                starterGuideCaption = button.GetComponentInChildren<Text>();
                starterGuideCaption.fontSize = 12;
                // Rich text is off so quest or NPC names in the title are shown literally.
                starterGuideCaption.supportRichText = false;
                UIButton(starterGuideHud, "×", Vector2.one, Vector2.one,
                    Vector2.zero, new Vector2(30f, 30f), () =>
                {
                    // The × button stores the hide flag and saves it at once. The next tick's
                    // showStarterHint then stays false until the guide page resets the preference.
                    LocalPreferences.SetInt(StarterGuidePreference, 1);
                    LocalPreferences.Save();
                    starterGuideHud.gameObject.SetActive(false);
                });
            }
            starterGuideCaption.text = step.title + "\nOpen guide · hide with × · replay from Help";
            starterGuideHud.gameObject.SetActive(true);
        }

        /// <summary>
        /// Walks to a guide NPC, or first routes the player through a door when one is in the way.
        /// Only NPCs in the current region's list can be walked to. Door priority is the temple
        /// exit, then the exit of the building the player is in, then the closed entrance in front
        /// of the NPC.
        /// </summary>
        private void WalkToGuideNpc(TownNpc npc)
        {
            if (!networkReady || PlayerHealth <= 0)
            {
                ShowCastNotice("Reconnect or recover before walking to a guide.", true);
                return;
            }
            if (npc == null || !Array.Exists(currentRegion?.npcs ?? Array.Empty<TownNpc>(),
                    value => value.id == npc.id))
            {
                ShowCastNotice("Return to the assignment's home region to meet this contact.", false);
                return;
            }
            var templateDefinition = StarterGuideDefinition();
            var position = ownState == null ? Vector2.zero : new Vector2(ownState.x, ownState.z);
            var templeExit = ownState == null
                ? null
                : StarterTempleExit(currentRegion?.id, position, templateDefinition, worldObjects);
            // A step carrying only the giver lets GuideBuildingExit decide whether the NPC is
            // outside the player's current building.
            var routeExit = ownState == null
                ? null
                : GuideBuildingExit(new StarterStep { giver = npc }, currentRegion?.id,
                    position, templateDefinition, worldObjects).exitDoor;
            var contactDoor = templeExit ?? routeExit ?? (ownState == null
                ? null
                : GuideContactDoor(currentRegion?.id, position, npc, templateDefinition, worldObjects));
            if (contactDoor != null)
            {
                CloseMmo();
                ShowCastNotice(templeExit != null
                    ? "Leave the temple before walking to " + npc.name + ". Open the temple entrance first."
                    : routeExit != null
                    ? "Leave your current building before walking to " + npc.name +
                        ". Open " + contactDoor.name + " first."
                    : npc.name + " is behind a closed entrance. Open " + contactDoor.name + " first.", false);
                // The door id is captured now. When the choice is picked, the same kind of door is
                // worked out again from the current position and must still have this id;
                // otherwise the player is asked to choose again rather than sent to a stale door.
                string doorId = contactDoor.id;
                ShowPointerChoices("Reach " + npc.name,
                    new Vector2(Screen.width * 0.5f, Screen.height * 0.5f),
                    ("Approach and open entrance", () =>
                    {
                        var currentDoor = ownState == null ? null :
                            templeExit != null
                                ? StarterTempleExit(currentRegion?.id, new Vector2(ownState.x, ownState.z),
                                    StarterGuideDefinition(), worldObjects)
                                : routeExit != null
                                ? GuideBuildingExit(new StarterStep { giver = npc }, currentRegion?.id,
                                    new Vector2(ownState.x, ownState.z), StarterGuideDefinition(), worldObjects).exitDoor
                                : GuideContactDoor(currentRegion?.id,
                                    new Vector2(ownState.x, ownState.z), npc, StarterGuideDefinition(), worldObjects);
                        if (currentDoor?.id == doorId)
                        {
                            ApproachGuideDoorOpen(doorId);
                            return;
                        }
                        ShowCastNotice("The entrance changed. Choose your contact again.", false);
                    }));
                return;
            }
            // With no door in the way the menu closes and the normal NPC interaction takes over.
            CloseMmo();
            InteractTownService(npc);
        }

        /// <summary>
        /// Action behind every exitDoor button on the guide page, not only the temple one. It works
        /// out the current step again and proceeds only if that step still names the same door;
        /// otherwise it rebuilds the page.
        /// </summary>
        private void OpenStarterTempleExit(string doorId)
        {
            if (!networkReady || PlayerHealth <= 0)
            {
                ShowCastNotice("Reconnect or recover before using an entrance.", true);
                return;
            }
            var step = CurrentStarterStep();
            if (step.exitDoor == null || step.exitDoor.id != doorId)
            {
                OpenMmo("Starting guide");
                return;
            }
            CloseMmo();
            ApproachGuideDoorOpen(doorId);
        }

        /// <summary>
        /// Runs use only when the door exists and is unlocked and closed by every flag, and returns
        /// whether it ran; a null objects array simply finds nothing.
        /// </summary>
        public static bool TryGuideDoorOpen(TownWorldObject[] objects, string doorId, Action use)
        {
            var door = Array.Find(objects ?? Array.Empty<TownWorldObject>(), item =>
                item != null && item.id == doorId && item.kind == "door");
            if (door == null || door.locked || door.open || door.opened || door.state == "open")
            {
                return false;
            }
            use?.Invoke();
            return true;
        }

        /// <summary>
        /// Builds the object_use JSON asking for the door's state to be set to open. It returns
        /// null when the server state does not set door_open_intent_available or when no door id is
        /// given.
        /// </summary>
        public static string GuideDoorOpenPayload(TownAlphaState state, string doorId)
        {
            return state?.door_open_intent_available != true || string.IsNullOrEmpty(doorId)
                ? null
                : JsonUtility.ToJson(new GuideDoorOpenRequest
                {
                    object_id = doorId,
                    desired_state = "open"
                });
        }

        /// <summary>
        /// Walks the character to the door's tile and sends the open request on arrival. The middle
        /// callback passed to ApproachInteraction tests that the door still exists and is unlocked.
        /// On arrival, TryGuideDoorOpen checks again that the door is still closed, so a door
        /// opened during the walk is only reported.
        /// </summary>
        private void ApproachGuideDoorOpen(string doorId)
        {
            TownWorldObject door = Array.Find(worldObjects, item =>
                item != null && item.id == doorId && item.kind == "door");
            if (door == null || door.locked)
            {
                return;
            }
            ApproachInteraction(new Vector2Int(door.x, door.z), () =>
                Array.Exists(worldObjects, item =>
                    item != null && item.id == doorId && item.kind == "door" && !item.locked), () =>
            {
                if (!TryGuideDoorOpen(worldObjects, doorId, () =>
                {
                    // When the server lacks the door-open intent, no request is sent and the
                    // player is told to use the door by hand.
                    var request = GuideDoorOpenPayload(AlphaSnapshot, doorId);
                    if (request == null)
                    {
                        ShowCastNotice("You are beside the entrance. Right-click the door and use it manually; this server does not support the guide’s safe open request.", false);
                        return;
                    }
                    AlphaAction("object_use", request, null, null);
                }))
                {
                    ShowCastNotice("The entrance no longer needs opening. Continue with your guide.", false);
                }
            });
        }

        /// <summary>
        /// Centers the map view on the area's midpoint with a radius of half its larger side plus
        /// 8, clamped to 8..512. For x 0..40 and z 0..20 the center is (20, 10) and the radius is
        /// ceil(20) + 8 = 28.
        /// </summary>
        private void ShowStarterAreaMap(TownArea area)
        {
            if (area == null)
            {
                return;
            }
            OpenMmo("Map");
            // The map page is opened first so its graphic can exist; if it still does not, nothing
            // more is done.
            if (!explorationGraphic)
            {
                return;
            }
            explorationGraphic.Overview = false;
            explorationGraphic.Center = new Vector2((area.min_x + area.max_x) * 0.5f,
                (area.min_z + area.max_z) * 0.5f);
            explorationGraphic.Radius = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(
                area.max_x - area.min_x, area.max_z - area.min_z) * 0.5f) + 8, 8, 512);
            explorationGraphic.SetVerticesDirty();
        }

        /// <summary>
        /// Zooms the map onto a single object with a fixed radius of 24 around its x/z position.
        /// </summary>
        private void ShowStarterObjectMap(TownWorldObject target)
        {
            if (target == null)
            {
                return;
            }
            OpenMmo("Map");
            if (!explorationGraphic)
            {
                return;
            }
            explorationGraphic.Overview = false;
            explorationGraphic.Center = new Vector2(target.x, target.z);
            explorationGraphic.Radius = 24;
            explorationGraphic.SetVerticesDirty();
        }

        /// <summary>
        /// Fills the page only for the "Starting guide" page name and returns false, adding
        /// nothing, for any other name.
        /// </summary>
        private bool PopulateStarterGuide(string page)
        {
            if (page != "Starting guide")
            {
                return false;
            }

            Card("YOUR FIRST ADVENTURES", "Follow your current assignment, or close this guide and explore at your own pace. You can reopen it from Help.");
            // A defeated character with no snapshot still gets a step, because the recovery step
            // needs only health.
            if (!networkReady || (AlphaSnapshot == null && PlayerHealth > 0))
            {
                Card("WAITING FOR YOUR CHARACTER", "Reconnect to load your current assignments. Guidance updates when your character's progress arrives.");
            }
            else
            {
                var step = CurrentStarterStep();
                Card("NEXT · " + step.title, step.detail);
                if (step.needsRecovery)
                {
                    Setting("Recover at temple", RecoverFromStarterGuide);
                }
                if (step.exitDoor != null)
                {
                    string doorId = step.exitDoor.id;
                    Setting(step.doorActionLabel ?? "Approach and open entrance",
                        () => OpenStarterTempleExit(doorId));
                }
                // Each level band covers five levels: band 1 shows 1–5 and band 3 shows 11–15.
                if (step.quest?.suggested_level_band > 0)
                {
                    Card("SUGGESTED LEVELS",
                        ((step.quest.suggested_level_band - 1) * 5 + 1).ToString() + "–" +
                        (step.quest.suggested_level_band * 5).ToString() +
                        ". Prepare supplies and retreat if a fight is too difficult.");
                }
                // An objective area takes precedence; the single object location is shown only
                // when no area is found.
                var huntArea = GuideObjectiveArea(step.quest, currentRegion?.areas, worldObjects);
                if (huntArea != null)
                {
                    Card("OBJECTIVE REGION", huntArea.name + " · " + huntArea.min_x + ", " +
                        huntArea.min_z + " to " + huntArea.max_x + ", " + huntArea.max_z +
                        ". Follow roads and landmarks toward this region. Unexplored ground remains dim.");
                    Setting("Show " + huntArea.name + " on map", () => ShowStarterAreaMap(huntArea));
                }
                else
                {
                    var target = GuideObjectiveObject(step.quest, worldObjects);
                    if (target != null)
                    {
                        Card("OBJECTIVE LOCATION", target.name + " · " + target.x + ", " +
                            target.z + ". Search near this location; use the map to plan your approach.");
                        Setting("Show " + target.name + " on map", () => ShowStarterObjectMap(target));
                    }
                }
                if (step.giver != null && GuideNeedsContact(step.quest))
                {
                    Card("QUEST CONTACT", step.giver.name + " · " + step.giver.x + ", " + step.giver.z);
                    // Walking is offered only when the contact is in the current region's NPC
                    // list, which matches WalkToGuideNpc's own check; otherwise the player is told
                    // to return to the surface.
                    if (Array.Exists(currentRegion?.npcs ?? Array.Empty<TownNpc>(), value => value.id == step.giver.id))
                    {
                        Setting("Walk to " + step.giver.name, () => WalkToGuideNpc(step.giver));
                    }
                    else
                    {
                        Card("RETURN TO TOWN", "Use the stairs back to the surface, then the map to find your quest contact. Walking guidance stays on your current floor.");
                    }
                }
            }
            Link("Journal · objectives and rewards", "Journal");
            Link("World Map", "Map");
            Card("1 · MOVE & MEET PEOPLE", "Walk with " +
                BindingLabel("move_forward") + " / " + BindingLabel("move_back") + " / " +
                BindingLabel("move_left") + " / " + BindingLabel("move_right") +
                " or click clear ground. Click a named NPC to approach and talk. " +
                BindingLabel("interact") + " interacts with the nearest offered service or stair.");
            Card("2 · FIGHT & RETREAT", "Click a creature to select it. " +
                BindingLabel("attack") + " toggles weapon attack; " + BindingLabel("chase") + " switches Chase and Hold. Manual walking normally switches Chase off. Assign known abilities from Spellbook to the action bar. Begin with a single nearby wolf; walk back to safety if health runs low.");
            Card("3 · LOOT, EQUIP & RESTOCK", "Open defeated creatures' remains and take useful items. Keep quest materials until delivery. " +
                BindingLabel("bag") + " opens your bag; " + BindingLabel("equipment") +
                " shows equipment. Carry healing and mana supplies; merchants buy and " +
                "sell. Check item comparisons before replacing your gear.");
            // A trainer is preferred, with a warden as fallback, for the fourth card and its walk
            // button.
            var trainer = FindLocalService("trainer") ?? FindLocalService("warden");
            Card("4 · PREPARE THE NEXT TRIP", trainer == null
                ? "Visit a trainer in a settlement to learn class abilities. Review costs before buying; discover your next assignment in the Journal."
                : "Learn class abilities from " + trainer.name + " (" + trainer.x + ", " + trainer.z + "). Review costs before buying, and check the Journal for your next assignment.");
            if (trainer != null)
            {
                Setting("Walk to " + trainer.name, () => WalkToGuideNpc(trainer));
            }
            Link("Spellbook & action bar", "Spellbook");
            Link("Equipment upgrade sources", "Equipment guide");
            // These two settings write the same key as the × button: 0 shows the banner again and
            // 1 hides it. Closing the menu lets the next tick apply the change.
            Setting("Show starting hints again", () =>
            {
                LocalPreferences.SetInt(StarterGuidePreference, 0);
                LocalPreferences.Save();
                CloseMmo();
            });
            Setting("Hide starting hints · guide remains in Help", () =>
            {
                LocalPreferences.SetInt(StarterGuidePreference, 1);
                LocalPreferences.Save();
                CloseMmo();
            });
            return true;
        }
    }
}

/*
 * Builds the floor, props and lighting of one province level, tracks whether the server allows
 * player combat, and renders quest cards in the journal and NPC pages. Floor building runs through
 * three calls: BuildProvinceFloor sets up the level and a lower panorama, BuildProvinceFloorChunk
 * lays tiles and props per chunk using a per-theme cached material, and ApplyProvinceLighting
 * changes ambient and sun light for levels below ground. PvP state is split between
 * serverPvpPolicy, taken from incoming packets, and playerAttackArmed, flipped by the skull
 * button; TickPvpControl reconciles the skull, notice, status text and inspect button with both.
 * Quest actions are worked out by static functions into a QuestActionPresentation, which the
 * button code then gates before sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Keeps one material per floor theme in provinceFloorMaterials. "roots" copies the trail
        /// material and every other theme copies CastlePaving, then the copy is tinted, with
        /// unknown themes getting the pale default colour.
        /// </summary>
        private Material ProvinceFloorMaterial(string theme)
        {
            // Unity's bool conversion treats a destroyed material as false, so a cached entry that
            // has been destroyed is rebuilt and overwritten rather than returned.
            if (provinceFloorMaterials.TryGetValue(theme, out var material) && material)
                return material;
            // new Material(source) makes a separate copy, so tinting it below leaves the shared
            // source material unchanged.
            material = new Material(theme == "roots" ? ProvinceTrailMaterial() : CastlePaving);
            material.name = "Riverlands floor · " + theme;
            material.color = theme switch
            {
                "roots" => new Color(.38f, .34f, .25f),
                "vault" => new Color(.40f, .43f, .46f),
                "ossuary" => new Color(.57f, .55f, .46f),
                "causeway" => new Color(.42f, .49f, .43f),
                _ => new Color(.72f, .70f, .59f)
            };
            // Keeps the floor nearly matte on shaders that expose _Glossiness.
            material.SetFloat("_Glossiness", .04f);
            materials.Add(material);
            provinceFloorMaterials[theme] = material;
            return material;
        }

        /// <summary>
        /// Places one authored landmark at ground height, using the prop's yaw in degrees. Assets
        /// with the test-only prefix come from MeshyTestModels and are labelled in-world. All other
        /// assets load from the kit folder under Resources. On both paths a missing asset throws
        /// instead of being skipped.
        /// </summary>
        private void PlaceProvinceLandmark(AuthoredProp prop)
        {
            if (prop.asset.StartsWith("MeshyTestOnly_", StringComparison.Ordinal))
            {
                // Strips the prefix, so an asset "MeshyTestOnly_X" looks up the test model "X".
                var testName = prop.asset.Substring("MeshyTestOnly_".Length);
                var testPrefab = MeshyTestModels.Prefab(testName);
                if (!testPrefab)
                    throw new InvalidOperationException("Missing test-only model " + testName);
                var instance = Instantiate(testPrefab, environmentParent);
                instance.name = "Meshy test only · " + testName;
                instance.transform.position = new Vector3((float)prop.x, 0, (float)prop.z);
                instance.transform.rotation = Quaternion.Euler(0, (float)prop.yaw, 0);
                AddRegionLabel(instance.transform, "TEST ONLY · " + testName);
                // Returning here keeps a test model from also going through the Resources lookup
                // below.
                return;
            }
            // Resources.Load returns null when no asset of that name exists under a Resources
            // folder, and that null is what the check below catches.
            var source = Resources.Load<GameObject>("RiverlandsKit/" + prop.asset);
            if (!source)
                throw new InvalidOperationException("Missing Riverlands landmark: " + prop.asset);
            var landmark = Instantiate(source, environmentParent);
            landmark.name = prop.name;
            landmark.transform.position = new Vector3((float)prop.x, 0, (float)prop.z);
            landmark.transform.rotation = Quaternion.Euler(0, (float)prop.yaw, 0);
        }

        /// <summary>
        /// Only levels below ground (floor &lt; 0) change lighting; floor 0 and above leave the
        /// scene lighting as it was. Ambient becomes a cool three-colour gradient, the sun is
        /// dimmed and tinted blue, and a shadowless point light is added with the player as its
        /// Focus.
        /// </summary>
        private void ApplyProvinceLighting(AuthoredWorld definition)
        {
            if (definition.floor < 0)
            {
                RenderSettings.ambientSkyColor = new Color(.38f, .43f, .49f);
                RenderSettings.ambientEquatorColor = new Color(.28f, .32f, .36f);
                RenderSettings.ambientGroundColor = new Color(.19f, .21f, .23f);
                // With no slash in the name, Transform.Find only searches direct children, so the
                // sun is tweaked only if it is an immediate child with exactly this name.
                var sunTransform = transform.Find("Afternoon sun");
                var sun = sunTransform ? sunTransform.GetComponent<Light>() : null;
                if (sun)
                {
                    sun.intensity = 1.05f;
                    sun.color = new Color(.73f, .81f, .90f);
                    sun.shadowStrength = .48f;
                }
                // A new light is created on every call and parented to regionEnvironment with
                // worldPositionStays false.
                var explorerLight = new GameObject("Explorer reflected lantern fill").AddComponent<Light>();
                explorerLight.transform.SetParent(regionEnvironment, false);
                explorerLight.type = LightType.Point;
                explorerLight.range = 12;
                explorerLight.intensity = 1.9f;
                explorerLight.color = new Color(.71f, .79f, .86f);
                explorerLight.shadows = LightShadows.None;
                explorerLight.gameObject.AddComponent<TownProvinceExplorerLight>().Focus = player;
            }
        }

        /// <summary>
        /// Each level below ground sits 5.1 units per floor under the surface, so an upper level
        /// (floor &gt; 0) gets a terrain panorama at that depth. The panorama is centred on the
        /// level bounds and padded 30 units on each axis. For floor 2 that puts the ground at y =
        /// -10.2, with a 15-unit margin beyond every edge.
        /// </summary>
        private void BuildProvinceFloor(AuthoredWorld definition)
        {
            ConfigureKingdom(definition, environmentParent);
            if (definition.floor > 0)
            {
                var cx = (definition.bounds.min_x + definition.bounds.max_x) * .5f;
                var cz = (definition.bounds.min_z + definition.bounds.max_z) * .5f;
                TerrainGround("Lower Riverlands panorama", new Vector3(cx, -definition.floor * 5.1f, cz),
                    new Vector2(definition.bounds.max_x - definition.bounds.min_x + 30,
                        definition.bounds.max_z - definition.bounds.min_z + 30),
                    false);
            }
        }

        /// <summary>
        /// Lays the chunk's floor tiles just below y = 0 with the theme material, then builds each
        /// prop by its kind. Kinds not listed in the switch are ignored. Upper floors also get
        /// piers and gallery columns at every lantern.
        /// </summary>
        private void BuildProvinceFloorChunk(AuthoredWorld definition, KingdomData data)
        {
            var theme = definition.floor_theme;
            KingdomTiles(definition.name + " floor", data.floors, ProvinceFloorMaterial(theme), -.015f);
            foreach (var prop in data.props)
            {
                switch (prop.kind)
                {
                    case "crypt_wall":
                        // Three stacked wall blocks, centred at y = .23, .65 and 1.07, each get a
                        // brightness factor of .91 plus .12 times VisualNoise for that cell and
                        // tier. "roots" walls use darkStone.
                        for (var tier = 0; tier < 3; tier++)
                            BatchStone("Riverlands chamber walls", new Vector3((float)prop.x,
                                .23f + tier * .42f, (float)prop.z), new Vector3(.99f, .40f, .99f),
                                theme == "roots" ? darkStone : stone, .91f + VisualNoise(prop.x, prop.z, tier) * .12f);
                        BatchStone("Riverlands wall coping", new Vector3((float)prop.x, 1.48f, (float)prop.z),
                            new Vector3(1.04f, .16f, 1.04f), darkStone);
                        break;
                    case "landmark":
                        PlaceProvinceLandmark(prop);
                        break;
                    case "lantern":
                        Shape("Chamber lamp pedestal", PrimitiveType.Cylinder,
                            new Vector3((float)prop.x, .46f, (float)prop.z), new Vector3(.44f, .46f, .44f), stone);
                        WorldFlame(new Vector3((float)prop.x, 1.05f, (float)prop.z), null, .38f);
                        // Each lantern prop adds its own shadowless point light, which is then
                        // handed to BudgetCapitalLight.
                        var lantern = new GameObject("Riverlands chamber lamplight").AddComponent<Light>();
                        lantern.transform.SetParent(environmentParent, false);
                        lantern.transform.position = new Vector3((float)prop.x, 1.4f, (float)prop.z);
                        lantern.type = LightType.Point;
                        lantern.range = 9;
                        lantern.intensity = 2.3f;
                        lantern.color = new Color(1, .62f, .28f);
                        lantern.shadows = LightShadows.None;
                        BudgetCapitalLight(lantern);
                        break;
                    case "rock":
                        ModernBoulder(prop.x, prop.z);
                        break;
                }
            }
            // The pier is centred at -depth/2 with height depth, so it spans from the floor down
            // to the panorama. For floor 1 it is 5.1 tall, centred at -2.55, reaching down to
            // -5.1.
            if (definition.floor > 0)
            {
                var depth = definition.floor * 5.1f;
                foreach (var post in data.props)
                    if (post.kind == "lantern")
                        Shape("Upper level supporting pier", PrimitiveType.Cube,
                            new Vector3((float)post.x, -depth * .5f, (float)post.z),
                            new Vector3(.72f, depth, .72f), darkStone);
                // A cylinder primitive is 2 units tall at scale 1, so the column with y-scale 1.1
                // runs from 0 to 2.2. The capital centred at 2.24 then sits on its top.
                foreach (var post in data.props)
                    if (post.kind == "lantern")
                    {
                        Shape("Upper gallery column", PrimitiveType.Cylinder,
                            new Vector3((float)post.x, 1.1f, (float)post.z), new Vector3(.38f, 1.1f, .38f), stone);
                        Shape("Upper gallery capital", PrimitiveType.Cube,
                            new Vector3((float)post.x, 2.24f, (float)post.z), new Vector3(.64f, .16f, .64f),
                            CapitalBrass());
                    }
            }
        }

        /// <summary>
        /// Only welcome, snapshot and region packets carry the policy. A null or empty field keeps
        /// the previous value instead of resetting it.
        /// </summary>
        void ReceivePvpPolicy(TownPacket packet)
        {
            if (packet.type == "welcome" || packet.type == "snapshot" || packet.type == "region")
            {
                if (!string.IsNullOrEmpty(packet.pvp_policy))
                    serverPvpPolicy = packet.pvp_policy;
            }
        }

        /// <summary>
        /// Only the exact string "open_pvp" counts as enabled; null or any other policy means
        /// disabled.
        /// </summary>
        bool ServerPvpAvailable => serverPvpPolicy == "open_pvp";

        /// <summary>
        /// Yields the chosen player's state only while that player is in visitors and has hp above
        /// zero. Otherwise it is null, and the target properties below fall back to the monster.
        /// </summary>
        TownPlayerState CombatPlayer
        {
            get
            {
                return chosenPlayerId != null && visitors.TryGetValue(chosenPlayerId, out var remote)
                       && remote.state != null && remote.state.hp > 0 ? remote.state : null;
            }
        }

        /// <summary>
        /// If the chosen player dies, CombatPlayer becomes null, so the id falls back to
        /// chosenMonsterId and the kind reads "monster".
        /// </summary>
        string CombatTargetId => CombatPlayer?.id ?? chosenMonsterId;
        string CombatTargetKind => CombatPlayer == null ? "monster" : "player";

        Vector2 CombatTargetPosition
        {
            get
            {
                if (CombatPlayer != null)
                    return new Vector2(CombatPlayer.x, CombatPlayer.z);
                // With neither a living player target nor monster state, the position is the
                // origin.
                return monsterState == null ? Vector2.zero : new Vector2(monsterState.x, monsterState.z);
            }
        }

        /// <summary>
        /// Lookup order is self, then remote visitors, then monsters; a null or empty id goes
        /// straight to MonsterRoot.
        /// </summary>
        Transform CombatActorRoot(string id)
        {
            if (id == worldSelf)
                return player;
            if (!string.IsNullOrEmpty(id) && visitors.TryGetValue(id, out var remote))
                return remote.root;
            return MonsterRoot(id);
        }

        /// <summary>
        /// Returns false when there is no party or it has no member array.
        /// </summary>
        bool PartyAlly(string id) => townParty?.members != null
            && Array.Exists(townParty.members, m => m.id == id);

        /// <summary>
        /// Returns the first reason the attack is refused, or null if it is allowed. Checks run in
        /// order: target alive, server policy, then safe zones. The safe-zone check is skipped
        /// entirely while ownState is null.
        /// </summary>
        string PvpTargetProblem(TownPlayerState target)
        {
            if (target == null || target.hp <= 0) return "Choose a living player.";
            if (!ServerPvpAvailable) return "Player combat is disabled on this server.";
            if (ownState != null && (PvpProtected(ownState) || PvpProtected(target)))
                return "Players inside safe zones cannot attack or be attacked.";
            return null;
        }

        /// <summary>
        /// Ignored while offline or for unknown ids. Clicking the player already under weapon
        /// attack stops that attack instead. The monster target is cleared before NetworkAttack so
        /// that CombatTargetId and CombatTargetKind resolve to this player.
        /// </summary>
        public void AttackPlayer(string id)
        {
            if (!networkReady || !visitors.TryGetValue(id, out var remote)) return;
            if (IsWeaponAttacking(id, "player"))
            {
                StopWeaponAttack();
                // Sets suppressWorldUntil two frames ahead, as the other click paths in this file
                // do once they have handled a click.
                suppressWorldUntil = Time.frameCount + 2;
                return;
            }
            if (!playerAttackArmed)
            {
                ShowPvpNotice("Click the green skull to enable player attacks.");
                return;
            }
            var problem = PvpTargetProblem(remote.state);
            if (problem != null) { ShowCastNotice(problem, true); return; }
            chosenMonsterId = null; chosenPlayerId = id;
            selected = pursuing = false;
            NetworkAttack(); suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// A player is protected if it stands in any safe zone of the current region. The test uses
        /// either the float position or the cell: the server cell when has_cell is set, otherwise
        /// the rounded position. For example x = 10.4 misses a zone with max_x = 10 by position,
        /// but rounds to 10 and counts. A null player or no region is never protected.
        /// </summary>
        bool PvpProtected(TownPlayerState p)
        {
            return p != null && System.Array.Exists(currentRegion?.safe_zones ?? Array.Empty<TownBounds>(),
                b => Inside(b, p.x, p.z) || Inside(b, p.has_cell ? p.cell_x : Mathf.RoundToInt(p.x),
                                            p.has_cell ? p.cell_z : Mathf.RoundToInt(p.z)));
        }
        static bool Inside(TownBounds b, float x, float z) =>
            x >= b.min_x && x <= b.max_x && z >= b.min_z && z <= b.max_z;

        /// <summary>
        /// While armed, a click on a player attacks; otherwise it opens inspection.
        /// </summary>
        public void ClickPlayer(string id)
        {
            if (playerAttackArmed)
                AttackPlayer(id);
            else
                InspectPlayer(id);
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// The notice plate is built once and reused. Its own Canvas with sortingOrder 300 draws it
        /// above sibling UI, and raycastTarget false lets clicks pass through. The text is reddish
        /// while armed and green otherwise, and it stays up for 2.5 unscaled seconds until
        /// TickPvpControl hides it.
        /// </summary>
        void ShowPvpNotice(string message)
        {
            if (!pvpNotice)
            {
                var plate = UIRect(safe, "PvP intent notice", new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                    Vector2.zero, new Vector2(520, 54));
                var sort = plate.gameObject.AddComponent<Canvas>();
                sort.overrideSorting = true; sort.sortingOrder = 300;
                var plateImage = plate.gameObject.AddComponent<Image>();
                plateImage.color = new Color(.03f, .035f, .04f, .94f);
                plateImage.raycastTarget = false;
                pvpNotice = UIText(plate, "", 14);
                pvpNotice.alignment = TextAnchor.MiddleCenter;
            }
            pvpNotice.text = message;
            pvpNotice.color = playerAttackArmed ? new Color(1, .55f, .45f) : new Color(.55f, .93f, .68f);
            pvpNotice.transform.parent.gameObject.SetActive(true);
            pvpNotice.transform.parent.SetAsLastSibling();
            pvpNoticeUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Arming is refused while the server disables PvP, but disarming is always allowed.
        /// Disarming with a player target sends cancel_attack and clears that target; a monster
        /// target is left alone.
        /// </summary>
        void TogglePlayerAttack()
        {
            if (!ServerPvpAvailable && !playerAttackArmed)
            {
                ShowPvpNotice("Player combat is disabled on this server.");
                return;
            }
            playerAttackArmed = !playerAttackArmed;
            if (!playerAttackArmed && chosenPlayerId != null)
            {
                SendWorld(new TownCommand { type = "cancel_attack" });
                chosenPlayerId = null; selected = pursuing = false;
            }
            TickPvpControl();
            ShowPvpNotice(playerAttackArmed
                ? "PvP targeting ON · Click a player to attack\nSafe-zone rules still apply"
                : "PvP targeting OFF · Click a player to inspect\nYou can still be attacked outside safe zones");
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// Runs only once, guarded by pvpSkullButton, and starts disarmed. The button's own label
        /// is blanked and the skull is drawn by a TownPvpSkull child. That child has raycastTarget
        /// off so clicks reach the button.
        /// </summary>
        void BuildPvpControl()
        {
            if (pvpSkullButton) return;
            playerAttackArmed = false;
            pvpSkullButton = UIButton(mmoRoot, "", new Vector2(.5f, 0), new Vector2(.5f, .5f),
                new Vector2(-34, 108), new Vector2(28, 28), TogglePlayerAttack);
            pvpSkullButton.GetComponentInChildren<Text>().text = "";
            var drawn = UIRect(pvpSkullButton.transform, "PvP skull", new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(24, 24));
            pvpSkull = drawn.gameObject.AddComponent<TownPvpSkull>();
            pvpSkull.raycastTarget = false;
            var hint = pvpSkullButton.gameObject.AddComponent<TownInterfaceHint>();
            hint.Owner = this; hint.Page = "PvP";
            LayoutChaseControl(); TickPvpControl();
        }

        /// <summary>
        /// Meant to be called repeatedly. It rebuilds the skull mesh only when the armed state
        /// changed, hides an expired notice, and refreshes the status label and the inspect panel's
        /// attack button.
        /// </summary>
        void TickPvpControl()
        {
            if (pvpSkull && pvpSkull.Armed != playerAttackArmed)
            {
                pvpSkull.Armed = playerAttackArmed; pvpSkull.SetVerticesDirty();
            }
            if (pvpNotice && Time.unscaledTime > pvpNoticeUntil)
                pvpNotice.transform.parent.gameObject.SetActive(false);
            if (pvpStatus)
            {
                var protectedNow = PvpProtected(ownState);
                // Priority is connecting, then server disabled, then safe zone, then open. The
                // colour depends only on protection, so the connecting and disabled states show
                // orange unless the player stands in a safe zone.
                pvpStatus.text = !networkReady ? "PVP · CONNECTING"
                    : !ServerPvpAvailable ? "PVP · SERVER DISABLED"
                    : protectedNow ? "SAFE ZONE · NO PVP"
                    : "OPEN PVP · FRIENDLY FIRE";
                pvpStatus.color = protectedNow ? BattleTeal : new Color(.9f, .55f, .44f);
            }
            if (inspectAttack)
            {
                var target = inspectedPlayerId != null && visitors.TryGetValue(inspectedPlayerId, out var inspected)
                             ? inspected.state : null;
                bool stopping = target != null && IsWeaponAttacking(target.id, "player");
                // A running attack on the inspected player can always be stopped while connected
                // and alive, even when disarmed. Starting one needs arming and no
                // PvpTargetProblem.
                inspectAttack.interactable = networkReady && PlayerHealth > 0
                                             && (stopping || (playerAttackArmed && PvpTargetProblem(target) == null));
                inspectAttack.GetComponentInChildren<Text>().text = stopping ? "Stop attacking"
                    : !ServerPvpAvailable ? "Server PvP disabled"
                    : target != null && PvpProtected(target) ? "Safe-zone protection" : "Attack player";
            }
        }

        /// <summary>
        /// False when townPage is null.
        /// </summary>
        bool QuestReadingSurface => townPage == "Journal" || (townPage?.StartsWith("NPC: ", StringComparison.Ordinal) ?? false);

        /// <summary>
        /// Returns the first objective that is neither flagged complete nor at its required count,
        /// or null if none or the quest is null.
        /// </summary>
        public static TownQuestObjective CurrentQuestObjective(TownQuestEntry quest)
        {
            return Array.Find(quest?.objectives ?? Array.Empty<TownQuestObjective>(), objective =>
                objective != null && !objective.complete && objective.current < objective.required);
        }

        /// <summary>
        /// Needs at least one objective: an empty or missing array counts as not complete, and any
        /// null entry fails the check.
        /// </summary>
        public static bool QuestObjectivesComplete(TownQuestEntry quest)
        {
            var objectives = quest?.objectives;
            return objectives != null && objectives.Length > 0 && Array.TrueForAll(objectives,
                objective => objective != null && (objective.complete || objective.current >= objective.required));
        }

        /// <summary>
        /// 0 means accepted and ready to turn in, 1 means accepted and in progress, 2 means
        /// anything else, including a null quest.
        /// </summary>
        public static int QuestPresentationPriority(TownQuestEntry quest)
        {
            return quest?.state != "accepted" ? 2 : QuestObjectivesComplete(quest) ? 0 : 1;
        }

        /// <summary>
        /// Works out the single action a quest card offers, with no side effects. Catalog entries
        /// offer Accept, enabled only for an available or stateless quest whose prerequisite is
        /// met. Accepted quests offer the first dialogue choice that has a code, else Turn in. Any
        /// other state keeps the disabled default plan.
        /// </summary>
        public static QuestActionPresentation PresentQuestAction(TownQuestEntry quest, bool catalog)
        {
            var plan = new QuestActionPresentation { label = "No action available", reason = "Review this assignment in your Journal." };
            if (quest == null || string.IsNullOrEmpty(quest.code)) return plan;
            if (catalog)
            {
                plan.label = "Accept · " + quest.name;
                var prerequisiteReady = string.IsNullOrEmpty(quest.prerequisite) || quest.unlocked;
                plan.enabled = (quest.state == "available" || string.IsNullOrEmpty(quest.state)) && prerequisiteReady;
                plan.operation = "quest_accept";
                plan.payload = JsonUtility.ToJson(new AlphaQuest { quest_code = quest.code });
                plan.reason = prerequisiteReady
                    ? "Accept to add this assignment to your Journal."
                    : "Complete the preceding assignment to unlock this offer.";
                return plan;
            }
            if (quest.state != "accepted") return plan;
            // The first choice with a non-empty code takes precedence over turning in;
            // RenderReadableQuestCard lists the later choices separately.
            var dialogueChoice = (quest.dialogue_choices ?? Array.Empty<TownDialogueChoice>())
                .FirstOrDefault(choice => choice != null && !string.IsNullOrEmpty(choice.code));
            if (dialogueChoice != null)
            {
                plan.label = dialogueChoice.label;
                plan.operation = "quest_interact";
                plan.payload = JsonUtility.ToJson(new AlphaQuest { quest_code = quest.code, choice = dialogueChoice.code });
                plan.enabled = true;
                plan.reason = "Continue this assignment’s conversation.";
                return plan;
            }
            plan.label = "Turn in · " + quest.name;
            plan.operation = "quest_turn_in";
            plan.payload = JsonUtility.ToJson(new AlphaQuest { quest_code = quest.code });
            // Turn-in is enabled once every objective is met; whether the right items are carried
            // is left to the server.
            plan.enabled = QuestObjectivesComplete(quest);
            plan.reason = plan.enabled
                ? "The server checks carried items when you turn in."
                : "Complete the current objective, then return here.";
            return plan;
        }

        /// <summary>Pure delivery gate for a presented quest action.</summary>
        public static bool TrySendPresentedQuest(QuestActionPresentation plan, bool connected, int health,
            bool pending, Action<string, string> send)
        {
            // Returns whether send was called; every listed condition must pass, including no
            // pending change and a non-empty operation.
            if (plan == null || !plan.enabled || !connected || health <= 0 || pending ||
                string.IsNullOrEmpty(plan.operation) || send == null)
                return false;
            send(plan.operation, plan.payload);
            return true;
        }

        /// <summary>
        /// Empty unless the quest is accepted and the guide does not first need its contact. A
        /// specific world object's name and coordinates are preferred over the name of the area
        /// that contains the objective.
        /// </summary>
        public static string QuestFieldLocation(TownQuestEntry quest, TownArea[] areas, TownWorldObject[] objects)
        {
            if (quest?.state != "accepted" || GuideNeedsContact(quest)) return "";
            var target = GuideObjectiveObject(quest, objects);
            if (target != null) return "Location: " + target.name + " · " + target.x + ", " + target.z;
            var area = GuideObjectiveArea(quest, areas, objects);
            return area == null ? "" : "Region: " + area.name;
        }

        /// <summary>
        /// Catalog entries read Available or Locked by prerequisite; journal entries read
        /// Completed, Ready to turn in or In progress.
        /// </summary>
        string QuestStatus(TownQuestEntry quest, bool catalog)
        {
            if (!catalog)
                return quest.state == "completed" ? "Completed" : QuestObjectivesComplete(quest) ? "Ready to turn in" : "In progress";
            return string.IsNullOrEmpty(quest.prerequisite) || quest.unlocked ? "Available" : "Locked";
        }

        /// <summary>
        /// Top-level xp and gold win when positive; otherwise the nested rewards values are used.
        /// With xp 0 and rewards.xp 50 the text is "50 XP". Items come from the top-level array if
        /// it is non-null, each named by name or else item_code. No rewards gives an empty string.
        /// </summary>
        string QuestRewards(TownQuestEntry quest)
        {
            var rewards = new List<string>();
            var xp = quest.xp > 0 ? quest.xp : quest.rewards?.xp ?? 0;
            var gold = quest.gold > 0 ? quest.gold : quest.rewards?.gold ?? 0;
            if (xp > 0) rewards.Add(xp + " XP");
            if (gold > 0) rewards.Add(gold + " gold");
            foreach (var item in quest.items ?? quest.rewards?.items ?? Array.Empty<TownLootItem>())
                rewards.Add((item.name ?? item.item_code) + " ×" + item.quantity);
            return string.Join(" · ", rewards);
        }

        void RenderReadableQuestCard(TownQuestEntry quest, bool catalog)
        {
            var npc = townPage.StartsWith("NPC: ", StringComparison.Ordinal);
            var giver = FindGuideGiver(quest, currentRegion?.npcs);
            var status = QuestStatus(quest, catalog);
            if (quest.suggested_level_band > 0)
                status += " · Suggested " + ((quest.suggested_level_band - 1) * 5 + 1) + "–" + quest.suggested_level_band * 5;
            if (giver != null)
                status += "\n" + giver.name + " · " + giver.x + ", " + giver.z;
            Card(quest.name ?? quest.code, status);

            var current = CurrentQuestObjective(quest);
            // No current objective means the quest is either completed or waiting for turn-in.
            // Otherwise the text shows the objective's name and its progress.
            var objective = current == null ? quest.state == "completed"
                ? "This assignment is complete."
                : "All listed objectives are complete. Return to your contact to request turn-in."
                : (current.name ?? current.code) + "\n" + current.current + " / " + current.required;
            if (current?.type == "delivery")
                objective += " · Carry eligible items in your bags; keep them unlocked and not favourited.";
            else if (current?.type == "dialogue" && quest.state == "accepted")
                objective += " · Continue the conversation below.";
            var location = QuestFieldLocation(quest, currentRegion?.areas, worldObjects);
            if (!string.IsNullOrEmpty(location)) objective += "\n" + location;
            Card(quest.state == "completed" ? "COMPLETED" : catalog ? "FIRST OBJECTIVE" : "CURRENT OBJECTIVE", objective);
            // Relies on Card appending its card as the last child of mmoContent, so no other card
            // may be added in between.
            var objectiveCard = mmoContent.GetChild(mmoContent.childCount - 1);
            objectiveCard.name = "Current quest objective";
            objectiveCard.GetComponent<Image>().color = new Color(.055f, .105f, .115f);

            var rewards = QuestRewards(quest);
            if (!string.IsNullOrEmpty(rewards)) Card("REWARDS", rewards);
            // NPC pages and the journal keep separate expanded-quest state. Toggling it re-opens
            // the current page so the whole card is rebuilt.
            var expanded = npc ? npcExpandedQuest == quest.code : expandedQuest == quest.code;
            // Every assignment stays readable after completion; only its
            // inapplicable turn-in/next-step actions are omitted.
            Setting(expanded ? "Hide assignment details" : "Assignment details & all steps", () =>
            {
                if (npc) npcExpandedQuest = expanded ? null : quest.code;
                else expandedQuest = expanded ? null : quest.code;
                OpenMmo(townPage);
            });
            if (expanded)
            {
                var details = new StringBuilder(quest.description ?? "");
                foreach (var step in quest.objectives ?? Array.Empty<TownQuestObjective>())
                {
                    if (step == null) continue;
                    details.Append("\n\n");
                    if (step.complete || step.current >= step.required) details.Append("Done · ");
                    details.Append(step.name ?? step.code).Append(" · ").Append(step.current).Append(" / ").Append(step.required);
                }
                Card("ASSIGNMENT DETAILS", details.ToString());
            }
            if (!npc && giver != null)
                Setting("Walk to " + giver.name, () => WalkToGuideNpc(giver));
            var action = PresentQuestAction(quest, catalog);
            // NPC pages use their own footer. In the journal, completed quests get no action
            // button, and a disabled action shows its reason as a NEXT STEP card.
            if (npc)
                BuildNpcQuestFooter(action);
            else if (quest.state != "completed")
            {
                QuestActionButton(mmoContent, action).gameObject.AddComponent<LayoutElement>().minHeight = 44;
                if (!action.enabled) Card("NEXT STEP", action.reason);
            }
            // Choices after the first array entry become extra buttons; each closure captures its
            // own code.
            foreach (var choice in (quest.dialogue_choices ?? Array.Empty<TownDialogueChoice>()).Skip(1))
            {
                var code = choice.code;
                Setting(choice.label, () => AlphaAction("quest_interact", JsonUtility.ToJson(new AlphaQuest { quest_code = quest.code, choice = code })));
            }
        }

        /// <summary>
        /// interactable mirrors TrySendPresentedQuest's gate at build time. The click re-checks it
        /// with the values at click time, and after sending it re-opens the page to show the new
        /// state.
        /// </summary>
        Button QuestActionButton(Transform parent, QuestActionPresentation plan)
        {
            var button = UIButton(parent, plan.label, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 56),
                () => TrySendPresentedQuest(plan, networkReady, PlayerHealth, HasPendingAlphaChanges,
                    (operation, payload) => { AlphaAction(operation, payload); OpenMmo(townPage); }));
            button.interactable = plan.enabled && networkReady && PlayerHealth > 0 && !HasPendingAlphaChanges;
            button.GetComponent<Image>().color = button.interactable
                ? new Color(.10f, .23f, .23f) : new Color(.065f, .075f, .085f);
            return button;
        }

    }
}

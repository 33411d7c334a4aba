/*
 * Builds the town's NPC and world-object presentation: character models for NPCs and the player,
 * the NPC conversation panel with its quest picker, and primitive or prefab art with click
 * colliders for world objects. The conversation panel keeps its state in fields (npcTopic,
 * npcQuestCode, npcQuestExplicitSelection, npcAssignmentsExpanded) that outlive each rebuild. Its
 * buttons change those fields and then call OpenMmo with "NPC: " plus the id. Quests come from the
 * snapshot's catalogue and active list, and ChooseNpcQuestDefault picks the one shown. Outfit code
 * resolution feeds SetActorOutfit, which swaps the child model only when the code changes;
 * TickOwnOutfit applies it to the player and resets cached equipment visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarador.Local;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Gives an NPC the NPCAdventurer resource model; if that resource cannot be loaded, falls
        /// back to the outfit catalogue through SetActorOutfit with the default code.
        /// </summary>
        void SetNpcAppearance(Transform person)
        {
            var villager = Resources.Load<GameObject>("NPCAdventurer");
            if (!villager) { SetActorOutfit(person, "male_adventurer"); return; }
            var old = person.Find("Quarador Adventurer");
            // Deactivating first hides the old model at once, because Destroy only takes effect at
            // the end of the frame.
            if (old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            var visual = Instantiate(villager, person);
            visual.name = "Quarador Adventurer";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The 1.15 scale matches SetActorOutfit, so both appearance paths give the same size.
            visual.transform.localScale = Vector3.one * 1.15f;
        }
        /// <summary>
        /// Keeps an explicit selection if it still names a non-completed quest. Otherwise it takes
        /// the lowest Priority, with ties broken by the lower GuideBand. Replacement needs a
        /// strictly better rank, so the earliest entry wins a full tie. Returns null when no
        /// non-completed quest exists.
        /// </summary>
        public static string ChooseNpcQuestDefault(TownQuestEntry[] choices, string selectedCode, bool explicitSelection)
        {
            if (explicitSelection && Array.Exists(choices ?? Array.Empty<TownQuestEntry>(), quest => quest != null && quest.state != "completed" && quest.code == selectedCode)) return selectedCode;
            // Ranks 0 for an accepted quest whose objectives are all done, 1 for any other
            // accepted quest, 2 for the rest. Example: accepted with objectives 3/3 and 2/2 gives
            // 0. An accepted quest with no objectives gives 1.
            int Priority(TownQuestEntry quest)
            {
                if (quest.state != "accepted") return 2;
                var objectives = quest.objectives ?? Array.Empty<TownQuestObjective>();
                return objectives.Length > 0 && Array.TrueForAll(objectives, objective => objective.complete || objective.current >= objective.required) ? 0 : 1;
            }
            TownQuestEntry best = null;
            foreach (var quest in choices ?? Array.Empty<TownQuestEntry>())
            {
                if (quest == null || quest.state == "completed") continue;
                // && binds tighter than ||, so the GuideBand comparison only applies when the
                // priorities are equal.
                if (best == null || Priority(quest) < Priority(best) || Priority(quest) == Priority(best) && GuideBand(quest) < GuideBand(best)) best = quest;
            }
            return best?.code;
        }
        void PopulateNpcConversation(TownNpc npc)
        {
            // Drops a stale training topic when this NPC cannot train.
            if (!CanGuideTrain(npc) && npcTopic == "training") npcTopic = "work";
            // Moving to a different NPC resets the topic, selection and expansion, so no choice
            // carries over from the previous contact.
            if (npcConversationId != npc.id)
            {
                npcConversationId = npc.id;
                npcTopic = "work";
                npcQuestCode = null;
                npcQuestExplicitSelection = false;
                npcAssignmentsExpanded = false;
                npcExpandedQuest = null;
            }
            npcConversationState = AlphaSnapshot;
            var intro = UIRect(mmoContent, "Conversation introduction", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 58));
            intro.gameObject.AddComponent<LayoutElement>().minHeight = 58;
            intro.gameObject.AddComponent<Image>().color = new Color(.055f, .07f, .075f);
            var introLayout = intro.gameObject.AddComponent<HorizontalLayoutGroup>();
            introLayout.padding = new RectOffset(10, 10, 8, 8);
            introLayout.spacing = 10;
            introLayout.childControlWidth = introLayout.childControlHeight = true;
            introLayout.childForceExpandWidth = introLayout.childForceExpandHeight = false;
            introLayout.childAlignment = TextAnchor.MiddleLeft;
            var crest = UIRect(intro, "Contact crest", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(38, 38));
            var crestLayout = crest.gameObject.AddComponent<LayoutElement>(); crestLayout.minWidth = crestLayout.preferredWidth = 38; crestLayout.minHeight = crestLayout.preferredHeight = 38;
            Plate(crest, new Color(.11f, .14f, .14f));
            // The crest shows the name's first character, which needs a non-empty name.
            UIText(crest, npc.name.Substring(0, 1), 23).alignment = TextAnchor.MiddleCenter;
            var introText = UIText(intro, npc.role.ToUpperInvariant() + " · " + (currentRegion?.name ?? "Quarador") + "\nChoose work or review your next objective.", 14); introText.color = Paper;
            var introTextLayout = introText.gameObject.AddComponent<LayoutElement>(); introTextLayout.minWidth = introTextLayout.preferredWidth = 0; introTextLayout.flexibleWidth = 1;
            var tabs = UIRect(mmoContent, "Conversation topics", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 38));
            tabs.gameObject.AddComponent<LayoutElement>().preferredHeight = 38;
            UIButton(tabs, (npcTopic == "work" ? "◆ " : "") + "Assignments", new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(150, 34), () => { npcTopic = "work"; OpenMmo("NPC: " + npc.id); });
            if (CanGuideTrain(npc)) UIButton(tabs, (npcTopic == "training" ? "◆ " : "") + "Learn abilities", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(160, 0), new Vector2(150, 34), () => { npcTopic = "training"; OpenMmo("NPC: " + npc.id); });
            // Re-anchors the tabs to halves of the strip, replacing the positions given to
            // UIButton. Tab 0 spans 0–0.5 and tab 1 spans 0.5–1. A lone Assignments tab fills only
            // the left half.
            for (int i = 0; i < tabs.childCount; i++)
            {
                var tab = (RectTransform)tabs.GetChild(i); tab.anchorMin = new Vector2(i * .5f, 0); tab.anchorMax = new Vector2((i + 1) * .5f, 1); tab.offsetMin = new Vector2(2, 2); tab.offsetMax = new Vector2(-2, -2);
            }
            // The training topic replaces the whole assignment view and returns early.
            if (npcTopic == "training") { PopulateAlphaTraining(); AlphaRetryControl(); return; }
            PopulateTempleService(npc);
            if (npc.role == "merchant") Setting("Trade with " + npc.name, () => OpenMerchantWindow("NPC: " + npc.id, true));
            // The flag is true for catalogue quests on offer and false for the player's own active
            // quests; QuestStatus and RenderQuestCard receive it.
            var availableQuestEntries = new List<(TownQuestEntry quest, bool isAvailable)>();
            // Alpha NPC dialogue is data-driven: the same quest catalogue supplies
            // available assignments and active details at every eligible NPC.
            foreach (var quest in AlphaSnapshot.quest_catalog ?? Array.Empty<TownQuestEntry>())
                if (quest.state == "available" && (string.IsNullOrEmpty(quest.prerequisite) || quest.unlocked) && QuestAtNpc(quest, npc)) availableQuestEntries.Add((quest, true));
            // A code present in both lists yields two entries, and the Find calls below then
            // return the catalogue one first.
            foreach (var quest in AlphaSnapshot.quests ?? Array.Empty<TownQuestEntry>())
                if (quest.state != "completed" && QuestAtNpc(quest, npc)) availableQuestEntries.Add((quest, false));
            if (availableQuestEntries.Count == 0)
            {
                // With nothing to show, the selection is cleared so a stale code cannot be revived
                // later.
                npcQuestCode = null;
                npcQuestExplicitSelection = false;
                Card("No new assignments", "Your available work will appear here as you advance.");
            }
            else
            {
                // A remembered code that this NPC does not offer loses its explicit status, so the
                // default choice applies.
                if (!availableQuestEntries.Exists(q => q.quest.code == npcQuestCode)) npcQuestExplicitSelection = false;
                var oldQuestCode = npcQuestCode;
                npcQuestCode = ChooseNpcQuestDefault(availableQuestEntries.Select(entry => entry.quest).ToArray(), npcQuestCode, npcQuestExplicitSelection);
                // A normalized scroll value of 1 is the top, so a newly chosen quest is shown from
                // its start.
                if (oldQuestCode != npcQuestCode) interfaceScroll[townPage] = 1f;
                var questEntry = availableQuestEntries.Find(q => q.quest.code == npcQuestCode);
                Setting((npcAssignmentsExpanded ? "Hide" : "Choose") + " assignments · " + availableQuestEntries.Count, () => { npcAssignmentsExpanded = !npcAssignmentsExpanded; OpenMmo("NPC: " + npc.id); });
                // The list is ordered by QuestPresentationPriority then GuideBand, which can
                // differ from the order used to pick the default.
                if (npcAssignmentsExpanded) foreach (var entry in availableQuestEntries.OrderBy(entry => QuestPresentationPriority(entry.quest)).ThenBy(entry => GuideBand(entry.quest)))
                {
                    var code = entry.quest.code;
                    // Marks the choice explicit so ChooseNpcQuestDefault keeps it. It then
                    // collapses the list and reopens the panel. The top scroll position is written
                    // both to the stored value and to the live scroller.
                    var row = UIButton(mmoContent, (code == npcQuestCode ? "◆  " : "") + (entry.quest.name ?? code) + " · " + QuestStatus(entry.quest, entry.isAvailable), Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 44), () => { npcQuestCode = code; npcQuestExplicitSelection = true; npcAssignmentsExpanded = false; OpenMmo("NPC: " + npc.id); interfaceScroll[townPage] = 1f; if (interfaceScroller) interfaceScroller.verticalNormalizedPosition = 1f; });
                    row.gameObject.AddComponent<LayoutElement>().minHeight = 44;
                }
                RenderQuestCard(questEntry.quest, questEntry.isAvailable);
            }
            // Non-canonical or deleted quest sets must not inherit Quarador's fixed Mission.
            if (currentRegion?.id == "quarador-main-v1" && townProfile?.quests != null && townProfile.quests.state != "completed")
            {
                // The fixed Missing Caravan mission appears only in region quarador-main-v1 while
                // it is not completed. The offered action, accept or turn-in, follows its state.
                QuestCards();
                if (townProfile.quests.state == "available") Setting("Accept · The Missing Caravan", () => AdventureAction("accept", npc.id));
                else if (townProfile.quests.state == "accepted") Setting("Turn in · The Missing Caravan", () => AdventureAction("turn-in", npc.id));
            }
            // AlphaRetryControl is added at the end of both the training path and the assignment
            // path.
            AlphaRetryControl();
        }

        /// <summary>
        /// Returns the first of environmentParent, regionEnvironment and townEnvironment that is
        /// set. If none is set, the result is null and SetParent places the object at scene root.
        /// </summary>
        Transform WorldArtParent()
        {
            if (environmentParent) return environmentParent;
            if (regionEnvironment) return regionEnvironment;
            return townEnvironment;
        }

        /// <summary>
        /// The collider is a trigger, so it gives the object a pickable volume without physically
        /// blocking movement.
        /// </summary>
        static void AddClickBounds(Transform root, Vector3 center, Vector3 size)
        {
            var trigger = root.gameObject.AddComponent<BoxCollider>();
            trigger.center = center;
            trigger.size = size;
            trigger.isTrigger = true;
        }

        /// <summary>
        /// Places the object at whole-number local x and z on y = 0 under the art parent and builds
        /// art by kind. Unknown kinds get sign art.
        /// </summary>
        public Transform CreateWorldObjectArt(string kind, string name, int x, int z)
        {
            var parent = WorldArtParent();
            var root = new GameObject("World object · " + name + " (" + kind + ")").transform;
            root.SetParent(parent, false);
            root.localPosition = new Vector3(x, 0, z);
            switch (kind)
            {
                case "resource":
                    if (ironOrePrefab)
                    {
                        var ore = Instantiate(ironOrePrefab, root).transform;
                        ore.name = "Ore deposit";
                        ore.localPosition = Vector3.zero;
                        var renderers = ore.GetComponentsInChildren<Renderer>();
                        if (renderers.Length > 0)
                        {
                            var bounds = renderers[0].bounds;
                            foreach (var renderer in renderers)
                                bounds.Encapsulate(renderer.bounds);
                            float targetHeight = 0.85f;
                            // Scales the ore so its combined renderer bounds are 0.85 tall.
                            // Example: a model 1.7 tall is halved. The .01 floor avoids dividing
                            // by zero for flat models.
                            ore.localScale *= targetHeight / Mathf.Max(.01f, bounds.size.y);
                            // The bounds are measured again because scaling changed the renderers'
                            // world bounds.
                            bounds = renderers[0].bounds;
                            foreach (var renderer in renderers)
                                bounds.Encapsulate(renderer.bounds);
                            // Shifts the model so its bounds centre lies over the root in x and z,
                            // and its lowest point moves by -min.y.
                            ore.localPosition += new Vector3(root.position.x - bounds.center.x, -bounds.min.y, root.position.z - bounds.center.z);
                        }
                    }
                    else
                    {
                        Shape("Ore deposit", PrimitiveType.Sphere, new Vector3(0, .4f, 0), new Vector3(.9f, .8f, .9f), darkStone, root);
                    }
                    // The click volume is the same whether the prefab or the sphere was used.
                    AddClickBounds(root, new Vector3(0, .4f, 0), new Vector3(.9f, .8f, .9f));
                    break;
                case "door":
                    BuildDoorObjectArt(root);
                    break;
                case "chest":
                    BuildChestObjectArt(root);
                    break;
                case "sign":
                    BuildSignObjectArt(root, name);
                    break;
                case "lever":
                    BuildLeverObjectArt(root);
                    break;
                default:
                    BuildSignObjectArt(root, name);
                    break;
            }

            // Only doors in region quarador-dunmere-v1 get TownCivicDoorMotion on their leaf, and
            // only when a child named "Door leaf" exists.
            if (kind == "door" && currentRegion?.id == "quarador-dunmere-v1")
            {
                var leaf = root.Find("Door leaf");
                if (leaf) leaf.gameObject.AddComponent<TownCivicDoorMotion>();
            }
            return root;
        }

        void BuildDoorObjectArt(Transform root)
        {
            // The cargo gate keeps its dedicated model; every other door
            // gets a plain gate frame with a hinged leaf.
            if (root.name.Contains("Riverward Cargo Gate")) { BuildCapitalCargoGate(root); return; }
            Shape("Door left jamb", PrimitiveType.Cube, new Vector3(-.5f, 1.2f, -.06f), new Vector3(.16f, 2.4f, .18f), darkStone, root);
            Shape("Door right jamb", PrimitiveType.Cube, new Vector3(.5f, 1.2f, -.06f), new Vector3(.16f, 2.4f, .18f), darkStone, root);
            Shape("Door lintel", PrimitiveType.Cube, new Vector3(0, 2.35f, -.06f), new Vector3(1.15f, .16f, .18f), darkStone, root);
            // The leaf's origin sits at the left jamb and its parts are offset +.39, so rotating
            // the leaf swings the door about that hinge side.
            var leaf = new GameObject("Door leaf").transform;
            leaf.SetParent(root, false);
            leaf.localPosition = new Vector3(-.39f, 0, -.12f);
            Shape("Door panel", PrimitiveType.Cube, new Vector3(.39f, 1.1f, 0), new Vector3(.78f, 1.95f, .09f), wood, leaf);
            Shape("Door strap", PrimitiveType.Cube, new Vector3(.39f, 1.55f, -.05f), new Vector3(.7f, .06f, .03f), steel, leaf);
            Shape("Door handle", PrimitiveType.Sphere, new Vector3(.67f, 1.05f, -.06f), Vector3.one * .08f, gold, leaf);
            AddClickBounds(root, new Vector3(0, 1.1f, -.1f), new Vector3(1.05f, 2.2f, .35f));
        }

        void BuildChestObjectArt(Transform root)
        {
            Shape("Chest base", PrimitiveType.Cube, new Vector3(0, .32f, 0), new Vector3(.95f, .55f, .68f), wood, root);
            Shape("Chest lid", PrimitiveType.Cube, new Vector3(0, .68f, -.04f), new Vector3(.98f, .22f, .72f), wood, root).transform.SetParent(root, false);
            Shape("Chest band", PrimitiveType.Cube, new Vector3(0, .45f, .33f), new Vector3(.98f, .08f, .05f), steel, root);
            Shape("Chest lock", PrimitiveType.Cube, new Vector3(0, .52f, .34f), new Vector3(.14f, .12f, .05f), gold, root);
            AddClickBounds(root, new Vector3(0, .45f, 0), new Vector3(1.05f, .95f, .8f));
        }

        void BuildSignObjectArt(Transform root, string name)
        {
            // When the Signboard model cannot be placed, a primitive post and board stand in; the
            // label is added either way.
            if (!MeshyTestModels.Place("Signboard", root, Vector3.zero, 0))
            {
                Shape("Sign post", PrimitiveType.Cylinder, new Vector3(0, .75f, 0), new Vector3(.08f, .75f, .08f), wood, root);
                Shape("Sign board", PrimitiveType.Cube, new Vector3(0, 1.45f, 0), new Vector3(1.35f, .55f, .1f), wood, root);
            }
            var label = new GameObject("Sign label").AddComponent<TextMesh>();
            label.transform.SetParent(root, false);
            label.transform.localPosition = new Vector3(0, 1.45f, -.08f);
            bool capital = currentRegion?.id == "quarador-dunmere-v1";
            // Capital signs show their placard text in a smaller glyph size.
            label.text = capital ? CapitalSignLabel(name) : "?";
            label.fontSize = 42;
            // Other regions show a "?" at the larger .05 character size.
            label.characterSize = capital ? .018f : .05f;
            label.anchor = TextAnchor.MiddleCenter;
            label.color = new Color(.93f, .82f, .52f);
            AddClickBounds(root, new Vector3(0, 1.1f, 0), new Vector3(1.5f, 2.2f, .35f));
        }

        void BuildLeverObjectArt(Transform root)
        {
            Shape("Lever mount", PrimitiveType.Cube, new Vector3(0, .85f, -.04f), new Vector3(.35f, .7f, .22f), stone, root);
            var handle = Shape("Lever handle", PrimitiveType.Cube, new Vector3(0, 1.15f, .12f), new Vector3(.12f, .45f, .05f), wood, root);
            handle.transform.SetParent(root, false);
            // Tilts the handle 28 degrees about x so the lever reads as thrown to one side.
            handle.transform.localRotation = Quaternion.Euler(-28, 0, 0);
            Shape("Lever pivot", PrimitiveType.Sphere, new Vector3(0, .95f, -.02f), Vector3.one * .09f, steel, root);
            AddClickBounds(root, new Vector3(0, .95f, 0), new Vector3(.55f, 1.35f, .45f));
        }

        /// <summary>
        /// Loads the catalogue on first use and caches it. If loading fails, the field stays null
        /// and each later access tries again.
        /// </summary>
        TownOutfitCatalog Outfits =>
            outfitCatalog ? outfitCatalog : outfitCatalog = Resources.Load<TownOutfitCatalog>("OutfitCatalog");
        /// <summary>
        /// The owner falls back from the online character id to the own-state id to an empty
        /// string; each owner gets its own preference key.
        /// </summary>
        string OutfitOwner => ArMmo.OnlineSession.Character?.id ?? ownState?.id ?? "";
        string OutfitPreference => "quarador.outfit.v1." + OutfitOwner;
        /// <summary>
        /// Precedence runs from the profile code, when outfits are available and a code is set, to
        /// the own-state code, to the stored preference, to male_adventurer.
        /// </summary>
        string OwnOutfitCode => townProfile?.outfits_available == true && !string.IsNullOrEmpty(townProfile.outfit_code)
            ? townProfile.outfit_code
            : string.IsNullOrEmpty(ownState?.outfit_code) ? LocalPreferences.GetString(OutfitPreference, "male_adventurer") : ownState.outfit_code;
        /// <summary>
        /// True only when the player object is active and the screen point hits the ground tile
        /// under the player.
        /// </summary>
        bool SelfAt(Vector2 screen) => player && player.gameObject.activeInHierarchy &&
            TownWorldPointer.GroundTileHit(View, screen, player.position, out _);
        public void OpenSelfContext(Vector2 screen)
        {
            // Clears any pending approach and open context menu before converting the screen point
            // to safe-area coordinates.
            CancelApproachInteraction(); CloseWorldContext(); RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, screen, View, out var local);
            // The pivot is the top-left corner, so clamping x to xMax-220 and y to at least
            // yMin+86 keeps the 220×86 menu inside the safe area. Example: a click 50 units from
            // the right edge puts the menu's left edge at xMax-220.
            worldContext = UIRect(safe, "Your character", new Vector2(.5f, .5f), new Vector2(0, 1), new Vector2(Mathf.Clamp(local.x, safe.rect.xMin, safe.rect.xMax - 220), Mathf.Clamp(local.y, safe.rect.yMin + 86, safe.rect.yMax)), new Vector2(220, 86));
            Plate(worldContext, Ink); Stone(worldContext);
            var name = UIRect(worldContext, "Name", Vector2.up, Vector2.up, new Vector2(8, -5), new Vector2(204, 26)); UIText(name, ArMmo.OnlineSession.Character?.name ?? ownState?.name ?? "Your character", 13).supportRichText = false;
            UIButton(worldContext, "Change Outfit", Vector2.up, Vector2.up, new Vector2(8, -39), new Vector2(204, 30), () => { CloseWorldContext(); OpenOutfits(); });
            // Sets suppressWorldUntil two frames ahead, as the outfit window's open and close also
            // do.
            worldContext.SetAsLastSibling(); suppressWorldUntil = Time.frameCount + 2;
        }
        /// <summary>
        /// Resolves the code, falling back to male_adventurer. With no usable prefab, it returns
        /// the actor's existing animator untouched. When the current model already has the code, it
        /// is reused; otherwise the old model is replaced.
        /// </summary>
        Animator SetActorOutfit(Transform actor, string code)
        {
            var outfit = Outfits?.Find(code) ?? Outfits?.Find("male_adventurer");
            if (!outfit?.prefab) return actor.GetComponentInChildren<Animator>();
            var current = actor.GetComponentInChildren<TownOutfitVisual>();
            if (current && current.Code == outfit.code) return current.GetComponentInChildren<Animator>();
            var old = current ? current.transform : actor.Find("Quarador Adventurer");
            if (old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            var visual = Instantiate(outfit.prefab, actor);
            visual.name = "Quarador Adventurer";
            visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale = Vector3.one * 1.15f;
            // Colliders on the outfit model are removed, leaving collision to whatever the actor
            // itself carries.
            foreach (var collider in visual.GetComponentsInChildren<Collider>()) Destroy(collider);
            var animator = visual.GetComponentInChildren<Animator>();
            // With root motion off, the animation cannot move the transform; AlwaysAnimate keeps
            // it updating while off screen.
            if (animator) { animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
            return animator;
        }
        /// <summary>
        /// Exits early when the shown code already matches. On a change, it drops the hand visuals
        /// and clears the shown caches so they are rebuilt for the new model. It also updates
        /// heroAnimator and resets the class and death flags.
        /// </summary>
        void TickOwnOutfit()
        {
            if (!player || !Outfits) return;
            // A code missing from the catalogue falls back to the default outfit.
            var code = Outfits.Find(OwnOutfitCode)?.code ?? "male_adventurer";
            var current = player.GetComponentInChildren<TownOutfitVisual>();
            if (current && current.Code == code) return;
            if (mainHandVisual) Destroy(mainHandVisual.gameObject);
            if (offHandVisual) Destroy(offHandVisual.gameObject);
            mainHandVisual = offHandVisual = null; shownMain = shownOff = null;
            heroAnimator = SetActorOutfit(player, code);
            shownClass = null; heroWasDead = false;
        }
        public void OpenOutfits()
        {
            if (!Outfits || Outfits.entries.Length == 0) { ShowCastNotice("No outfits are available in this build.", true); return; }
            if (!outfitWindow) BuildOutfitWindow();
            outfitWindow.gameObject.SetActive(true);
            outfitWindow.SetAsLastSibling();
            // The preview shows outfitActionCode first, then the player's own code if it is in the
            // catalogue, then the default.
            PreviewOutfit(outfitActionCode ?? Outfits.Find(OwnOutfitCode)?.code ?? "male_adventurer");
            RefreshOutfitHint();
            suppressWorldUntil = Time.frameCount + 2;
        }
        /// <summary>
        /// Tears down the preview stage, camera and render texture and nulls each field, so the
        /// next preview builds them again.
        /// </summary>
        void CloseOutfits()
        {
            if (outfitWindow) outfitWindow.gameObject.SetActive(false);
            if (outfitPreview) outfitPreview.texture = null;
            if (outfitStage) Destroy(outfitStage);
            outfitStage = outfitPreviewModel = null;
            outfitCamera = null;
            // Release frees the texture's GPU memory before the object itself is destroyed.
            if (outfitTexture) { outfitTexture.Release(); Destroy(outfitTexture); outfitTexture = null; }
            suppressWorldUntil = Time.frameCount + 2;
        }
    }
}

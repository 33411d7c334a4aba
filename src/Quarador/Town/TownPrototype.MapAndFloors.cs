/*
 * Builds the map page of the in-game panel, made of a toolbar, the atlas graphic, a legend with
 * waypoints and a list of known destinations, and it also runs the stair transition, floor
 * lighting and some procedural geometry. The floor transition keeps its state in the
 * floorTransition fields. BeginFloorTransition freezes a camera snapshot at full opacity, and
 * ConfirmFloorArrival starts a clock. Later TickFloorTransition calls fade the snapshot out until
 * ClearFloorTransition releases it. UseRegionInteraction turns the interaction key into a travel
 * command or a service panel. StopFloorEffects clears spell visuals and aiming state left over
 * from the previous floor.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Returns false for any page other than "Map", so the caller can try its other page
        /// builders. Otherwise it appends every map widget to mmoContent and returns true. The
        /// toolbar lambdas read explorationGraphic when clicked, not when built, so they act on
        /// whichever graphic was created last.
        /// </summary>
        public bool PopulateExplorationMap(string page)
        {
            if (page != "Map") return false;

            // Without a region the card falls back to "Quarador", floor 0, and the graphic's MapId
            // falls back to "local".
            string mapName = currentRegion?.name ?? "Quarador";
            int floor = currentRegion?.floor ?? 0;
            Card(mapName + " · Floor " + floor,
                "Your field atlas · Left-click to walk · Drag to pan · Scroll to zoom · Right-click to mark. Unknown ground stays concealed; town services form a public directory.");
            // Records the player's own tile as explored before the atlas is built, so the current
            // position is never drawn as unknown.
            if (player != null && currentRegion != null)
                RecordExploration(currentRegion.id, player.position.x, player.position.z);

            RectTransform toolbar = UIRect(mmoContent, "Map controls", Vector2.zero, Vector2.zero, Vector2.zero,
                new Vector2(0, 34));
            // The LayoutElement repeats the 34px height of the rect so a parent layout keeps the
            // toolbar at that height.
            toolbar.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
            // The buttons sit at x 0, 42, 86 and 194 with widths 36, 36, 100 and 144, which leaves
            // gaps of 6, 8 and 8 px. The "−" button passes 1 to Zoom and "+" passes -1.
            UIButton(toolbar, "−", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, 0), new Vector2(36, 30),
                () => {
                    if (explorationGraphic) explorationGraphic.Zoom(1); });
            UIButton(toolbar, "+", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(42, 0), new Vector2(36, 30),
                () => {
                    if (explorationGraphic) explorationGraphic.Zoom(-1); });
            UIButton(toolbar, "Recenter", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(86, 0), new Vector2(100, 30),
                () => {
                    if (explorationGraphic) explorationGraphic.Recenter(); });
            UIButton(toolbar, "World overview", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(194, 0), new Vector2(144, 30),
                () => {
                    if (explorationGraphic) {
                        // Marking the vertices dirty makes the Graphic rebuild its mesh on the
                        // next canvas update, so the overview flag shows without waiting for other
                        // input.
                        explorationGraphic.Overview = true;
                        explorationGraphic.SetVerticesDirty();
                    }
                });

            RectTransform row = UIRect(mmoContent, "Exploration map row", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 360));
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 360;
            // The plate stretches across the row. The -166 right offset leaves room for the 156px
            // legend plus a 10px gap.
            RectTransform plate = UIRect(row, "Map plate", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            plate.anchorMax = Vector2.one;
            plate.offsetMin = Vector2.zero;
            // Always reserve the legend column. Hiding it caused the
            // legend/row sizers to fight for scarce scroll-content height, which
            // collapsed the atlas itself and left "Recenter" firing into blank space.
            plate.offsetMax = new Vector2(-166, 0);
            plate.gameObject.AddComponent<Image>().color = new Color(.027f, .032f, .042f, 1);
            RectTransform tiles = UIRect(plate, "Map tiles", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            tiles.anchorMax = Vector2.one;
            // Tiles are inset 8px from the plate's sides and top and 30px from its bottom, which
            // clears the 22px status row placed 4px above the bottom edge.
            tiles.offsetMin = new Vector2(8, 30); tiles.offsetMax = new Vector2(-8, -8);
            explorationGraphic = tiles.gameObject.AddComponent<TownExplorationMapGraphic>();
            explorationGraphic.Host = this;
            explorationGraphic.MapId = currentRegion?.id ?? "local";
            explorationGraphic.Floor = floor;
            explorationGraphic.ToggleWaypoint = ToggleExplorationWaypoint;
            // A fixed pool of LabelBudget Text objects is created up front and handed to the
            // graphic through Labels.
            explorationGraphic.Labels = new Text[TownAtlasPresentation.LabelBudget];
            for (int i = 0; i < explorationGraphic.Labels.Length; i++) {
                Text label = UIText(UIRect(tiles, "Atlas label " + i, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(128, 30)), "", 11);
                label.alignment = TextAnchor.MiddleCenter;
                label.supportRichText = false; // names such as "B&B" are literal, not markup.
                // Labels ignore raycasts so clicks and drags reach the map graphic, which turns
                // raycasts on for itself further down.
                label.raycastTarget = false;
                label.gameObject.AddComponent<Outline>().effectColor = new Color(.025f, .035f, .045f, .95f);
                explorationGraphic.Labels[i] = label;
            }
            // A single compact status row keeps the atlas clear while preserving
            // the exact readable precision needed under 1280×720 scaling.
            explorationGraphic.Status = UIText(UIRect(plate, "Map status", new Vector2(0, 0), new Vector2(1, 0), new Vector2(8, 4), new Vector2(-16, 22)), "", 11);
            explorationGraphic.Status.alignment = TextAnchor.MiddleLeft;
            explorationGraphic.Status.color = Paper;
            explorationGraphic.raycastTarget = true;
            // Recenter runs only after Host, MapId, Floor, the labels and Status have all been
            // assigned.
            explorationGraphic.Recenter();

            RectTransform legend = UIRect(row, "Map legend", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-156, 0), new Vector2(156, 0));
            legend.anchorMin = new Vector2(1, 0); legend.anchorMax = new Vector2(1, 1);
            // A stretch anchor measures its size delta from the centre.  Both the
            // minimum and maximum anchors are on the right edge, so the 156px width
            // must be expressed off that edge.
            legend.offsetMin = new Vector2(-156, 0); legend.offsetMax = Vector2.zero;
            legend.gameObject.AddComponent<Image>().color = new Color(.055f, .065f, .079f);
            UIText(UIRect(legend, "Legend heading", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(140, 22)),
                "LEGEND", 12).fontStyle = FontStyle.Bold;
            // Reserve the information density instead of growing outside the panel.
            UIText(UIRect(legend, "Legend body", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -36), new Vector2(140, 258)),
                "+  Sanctuary / heal\n◆  Supplies\n▲  Training\n□  Depot / bank\n!  Quest contact\n≡  Stairs / exit\n◇  Discovery\n\nTeal · you\nDashed gold · quest lead\nGold square · known focus\nGold dot · waypoint\n\nBlue · river\nPale timber · bridge\nSand · road\nCharcoal · obstacle\nSolid dark · unknown",
                11).color = Muted;
            // The legend body spans from -36 to -294 below the legend's top. Ending the waypoint
            // list 300px from the top leaves a 6px gap, and the list stretches down to 8px above
            // the bottom.
            RectTransform waypointList = UIRect(legend, "Waypoint list", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            waypointList.anchorMax = Vector2.one;
            waypointList.offsetMin = new Vector2(8, 8); waypointList.offsetMax = new Vector2(-8, -300);
            waypointListText = UIText(waypointList, "", 11);
            waypointListText.color = Paper; waypointListText.alignment = TextAnchor.UpperLeft;
            // Runs after waypointListText is assigned, so the refresh has a target to write into.
            RefreshWaypointList();

            // A Cell equal to its default (0, 0) is treated as unknown, and no position card is
            // shown for it.
            if (Cell != default) Card("YOUR POSITION", Cell.x + ", " + Cell.y + " · " + WorldArea);
            PopulateExplorationDestinations();
            return true;
        }

        /// <summary>
        /// Returns the current region's landmarks, filtered through an exploration check on that
        /// region's id and floor for each tile.
        /// </summary>
        public List<TownMapGuidance.Landmark> ExplorationLandmarks() {
            return TownMapGuidance.Landmarks(currentRegion,
                (x, z) => IsExplored(currentRegion.id, currentRegion.floor, x, z));
        }

        void PopulateExplorationDestinations() {
            List<TownMapGuidance.Landmark> known = ExplorationLandmarks();
            // With no known landmarks, only a hint card is added and the destination list is
            // skipped.
            if (known.Count == 0) {
                Card("DISCOVERIES", "Explore the surrounding roads to reveal services, stairs and points of interest. Right-click to save your own waypoint.");
                return;
            }
            Card("DESTINATIONS", "Choose a known destination below to approach it. Town services are public knowledge; other landmarks appear after discovery. Coordinates use world tiles. Quest NPC markers show where to ask for work, not guaranteed available quests.");
            // Distances are measured from the player's world x/z when a player exists, otherwise
            // from Cell.
            Vector2 origin = player
                ? new Vector2(player.position.x, player.position.z)
                : new Vector2(Cell.x, Cell.y);
            // Sorts by category priority first and then by squared distance. Squared distance
            // keeps the same order as true distance without a square root.
            known.Sort((a, b) => {
                int category = TownMapGuidance.SortPriority(a.kind).CompareTo(TownMapGuidance.SortPriority(b.kind));
                if (category != 0) return category;
                return (new Vector2(a.x,a.z) - origin).sqrMagnitude.CompareTo((new Vector2(b.x,b.z) - origin).sqrMagnitude);
            });
            // Keep the UI bounded while still making older discoveries usable.
            // The atlas marker remains available for every known landmark.
            int shown = Mathf.Min(24, known.Count);
            for (int i = 0; i < shown; i++) {
                var destination = known[i];
                int distance = Mathf.RoundToInt(Vector2.Distance(origin, new Vector2(destination.x, destination.z)));
                string label = TownMapGuidance.KindLabel(destination.kind) + " · " + destination.name +
                    " · " + distance + " tiles " + TownMapGuidance.Direction(origin, destination.x, destination.z) +
                    " (" + destination.x + ", " + destination.z + ")";
                // Destinations more than 256 tiles away get a plain card instead of a clickable
                // row.
                if (distance > 256) {
                    Card(label, "Too far to walk in one route. Follow the roads closer, then choose this destination again.");
                    continue;
                }
                // The map id is captured when the row is built, so a click after a map change
                // shows a notice instead of routing across maps.
                string map = currentRegion.id;
                Setting(label, () => {
                    if (currentRegion?.id != map) { ShowCastNotice("That destination belongs to another map.", true); return; }
                    CloseMmo();
                    // Stand in front of fixed town services; wander-patterned
                    // NPCs may have moved since the service list last refreshed.
                    var service = System.Array.Find(currentRegion.npcs ?? Array.Empty<TownNpc>(), n => n.id == destination.id);
                    // If the destination id matches one of the region's NPCs, it goes through the
                    // service interaction. Otherwise it approaches the tile, passing a check that
                    // the map has not changed and a notice to show.
                    if (service != null) InteractTownService(service);
                    else ApproachInteraction(new Vector2Int(destination.x, destination.z), () => currentRegion?.id == map,
                        () => ShowCastNotice(destination.name + " · right-click it or use your interaction key.", false));
                });
            }
            if (known.Count > shown) Card("MORE DISCOVERIES", "Showing the closest destinations in each category. Other discovered landmarks remain on the map.");
        }

        /// <summary>
        /// Does nothing until the network is ready and the first snapshot has arrived, and also
        /// does nothing with no current region or when the destination is the current region. Any
        /// previous transition is cleared first so its render texture is released.
        /// </summary>
        void BeginFloorTransition(TownRegion destination) {
            if (!networkReady || firstSnapshot || currentRegion == null || currentRegion.id == destination.id) return;
            ClearFloorTransition();
            // The overlay is built once and reused. Making it the first sibling draws it behind
            // the canvas's other UI, and with raycasts blocked off, input passes through it.
            if (!floorTransitionImage) {
                RectTransform overlay = UIRect(canvas.transform, "Floor transition", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                overlay.anchorMax = Vector2.one;
                overlay.offsetMin = overlay.offsetMax = Vector2.zero;
                overlay.SetAsFirstSibling();
                floorTransitionImage = overlay.gameObject.AddComponent<RawImage>();
                floorTransitionImage.raycastTarget = false;
                floorTransitionGroup = overlay.gameObject.AddComponent<CanvasGroup>();
                floorTransitionGroup.blocksRaycasts = false; floorTransitionGroup.interactable = false;
                RectTransform titleRect = UIRect(overlay, "Stair destination", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,150), new Vector2(560,32));
                floorTransitionLabel = UIText(titleRect, "", 16);
                floorTransitionLabel.alignment = TextAnchor.MiddleCenter;
                floorTransitionLabel.color = new Color(.9f,.83f,.65f);
                floorTransitionLabel.raycastTarget = false;
                floorTransitionLabel.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(1,-1);
            }
            // The capture is capped at 1440px wide and keeps the screen's aspect ratio. For
            // example, 2560×1440 gives 1440×810. The Max(1, …) calls keep both sizes at least 1
            // when the screen reports zero.
            int width = Mathf.Min(Screen.width, 1440);
            int height = Mathf.Max(1, Mathf.RoundToInt((float)width * Screen.height / Mathf.Max(1, Screen.width)));
            floorTransitionFrame = new RenderTexture(Mathf.Max(1, width), height, 24);
            floorTransitionFrame.name = "Previous floor view";
            // The camera target, the active render texture and the canvas state are saved so the
            // finally block can restore them even if Render throws. The canvas is off during the
            // render so no UI is baked into the snapshot.
            RenderTexture oldTarget = View.targetTexture;
            RenderTexture oldActive = RenderTexture.active;
            bool oldCanvas = canvas.enabled;
            try { canvas.enabled = false; View.targetTexture = floorTransitionFrame; View.Render(); }
            finally { canvas.enabled = oldCanvas; View.targetTexture = oldTarget; RenderTexture.active = oldActive; }
            floorTransitionImage.texture = floorTransitionFrame;
            floorTransitionGroup.alpha = 1;
            // Equal floors read "Entering", a higher destination floor reads "Ascending" and a
            // lower one reads "Descending".
            floorTransitionLabel.text = (destination.floor == currentRegion.floor ? "Entering · " :
                destination.floor > currentRegion.floor ? "Ascending · " : "Descending · ") + destination.name;
            floorTransitionImage.gameObject.SetActive(true);
            // While the transition is waiting, a fade time of -1 keeps TickFloorTransition from
            // fading, so the frozen frame stays at full opacity until arrival is confirmed.
            floorTransitionWaiting = true; floorTransitionFadeAt = -1;
        }

        /// <summary>
        /// Only acts while a transition is waiting. It starts the fade on unscaled time, so the
        /// fade still runs when timeScale is zero, and it relabels the overlay with the new
        /// region's name.
        /// </summary>
        void ConfirmFloorArrival() {
            if (!floorTransitionWaiting) return;
            floorTransitionWaiting = false; floorTransitionFadeAt = Time.unscaledTime;
            if (floorTransitionLabel) floorTransitionLabel.text = currentRegion?.name ?? "";
        }

        void TickFloorTransition() {
            if (floorTransitionFadeAt < 0 || !floorTransitionImage) return;
            // The fade lasts 0.22 s. At 0.11 s progress is 0.5, SmoothStep returns 0.5 and alpha
            // is 0.5. Once progress reaches 1, the transition is cleared.
            float progress = (Time.unscaledTime - floorTransitionFadeAt) / .22f;
            floorTransitionGroup.alpha = 1 - Mathf.SmoothStep(0, 1, progress);
            if (progress >= 1) ClearFloorTransition();
        }

        /// <summary>
        /// Resets both state fields, hides the overlay and releases and destroys the captured
        /// texture, so the overlay can be reused by the next transition.
        /// </summary>
        void ClearFloorTransition() {
            floorTransitionWaiting = false; floorTransitionFadeAt = -1;
            if (floorTransitionImage) { floorTransitionImage.texture = null; floorTransitionImage.gameObject.SetActive(false); }
            if (floorTransitionFrame) { floorTransitionFrame.Release(); Destroy(floorTransitionFrame); floorTransitionFrame = null; }
        }

        /// <summary>
        /// Bumps floorPresentationRevision, then disables and schedules for destruction, after 8 s,
        /// every child named with the "Hovl ·" prefix or "Confirmed spell target".
        /// </summary>
        void StopFloorEffects() {
            floorPresentationRevision++;
            foreach (Transform child in transform)
                if (child.name.StartsWith("Hovl ·") || child.name == "Confirmed spell target") {
                    // Disable immediately too: a delayed Destroy call would keep a
                    // loop burst visible until Unity removes it.
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject, 8f);
                }
            // Clears rune aiming, any rune drag and the selected loot event, so no targeting state
            // carries over to the new floor.
            aimedRune = null; runeDragActive = false; if (runeBag) runeBag.CancelItemDrag(); HideRuneAim();
            selectedLootEvent = null;
            if (targetRing) targetRing.enabled = false;
            // Every other LineRenderer under this object is switched off. targetRing is disabled
            // separately above, and runePreview is skipped.
            foreach (LineRenderer line in GetComponentsInChildren<LineRenderer>()) if (line != targetRing && line != runePreview) line.enabled = false;
        }

        /// <summary>
        /// Ignored while offline, without own state, while moving, during route planning, at zero
        /// or less health, or before the stair cooldown ends.
        /// </summary>
        void UseRegionInteraction() {
            if (!networkReady || ownState == null || ownState.moving || RoutePlanning || PlayerHealth <= 0 ||
                Time.unscaledTime < nextStairUse) return;
            if (interactionPortal) {
                // A portal sets a 0.6 s cooldown and then sends a travel command for
                // interactionId.
                nextStairUse = Time.unscaledTime + .6f;
                SendWorld(new TownCommand { type = "travel", target_id = interactionId });
            }
            else {
                TownNpc service = System.Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(),
                    npc => npc.id == interactionId);
                // A depot NPC opens the depot service. Any other id, including one that matches no
                // NPC, opens the panel page "NPC: " plus the id.
                if (service?.role == "depot") OpenDepotService(System.Array.Find(currentRegion.npcs,
                    npc => npc.id == interactionId));
                else OpenMmo("NPC: " + interactionId);
            }
            // A keyboard press is also a Button.onClick; don't let the same frame
            // close/reopen the panel.
            suppressWorldUntil = Time.frameCount + 2;
        }

        /// <summary>
        /// Negative floors count as underground and get cooler, dimmer ambient light, lower
        /// reflections, a dark background and a weak bluish sun. Floor 0 and above get the daylight
        /// values. The ground ambient colour is the same for both.
        /// </summary>
        void SetFloorLighting(int floor) {
            bool below = floor < 0;
            RenderSettings.ambientGroundColor = new Color(.11f, .1f, .085f);
            RenderSettings.ambientSkyColor = below ? new Color(.14f,.18f,.25f) : new Color(.26f,.31f,.37f);
            RenderSettings.ambientEquatorColor = below ? new Color(.075f,.1f,.14f) : new Color(.2f,.23f,.25f);
            RenderSettings.reflectionIntensity = below ? .25f : .65f; View.backgroundColor = below ? new Color(.025f,.03f,.05f) : new Color(.15f,.23f,.25f);
            Light sun = transform.Find("Afternoon sun")?.GetComponent<Light>();
            if (sun) { sun.intensity = below ? .45f : 1.5f; sun.color = below ? new Color(.58f,.65f,.85f) : new Color(1,.94f,.85f); }
            // Underground, each renderer named "Lantern" gets an unshadowed orange point light
            // 0.15 above it, parented to regionEnvironment.
            if (below) foreach (Renderer renderer in regionEnvironment.GetComponentsInChildren<Renderer>()) {
                if (renderer.name != "Lantern") continue;
                Light lamp = new GameObject("Crypt lamplight").AddComponent<Light>();
                lamp.transform.SetParent(regionEnvironment, false); lamp.transform.position = renderer.transform.position + Vector3.up * .15f;
                lamp.type = LightType.Point; lamp.color = new Color(1,.65f,.28f); lamp.range = 5; lamp.intensity = 2; lamp.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Gateway portals are handed to BuildCapitalGateway. Every other portal gets a flat
        /// landing and five stone treads.
        /// </summary>
        void BuildStairVisual(TownPortal portal, int floor) {
            if (portal.kind == "gateway") { BuildCapitalGateway(portal); return; }
            GameObject landing = Shape("Stairwell landing", PrimitiveType.Cube, new Vector3(portal.x,.025f,portal.z), new Vector3(1.5f,.05f,1.7f), darkStone);
            for (int step = 0; step < 5; step++) {
                // Below ground the tread heights rise from 0.10 to 0.58 in steps of 0.12. Above
                // ground they fall from 0.44 to 0.08 in steps of 0.09. Each tread is centred at
                // half its height so it rests on the ground, and the treads run from z-0.65 to
                // z+0.47 in 0.28 steps.
                float height = floor < 0 ? .1f+step*.12f : .08f+(4-step)*.09f;
                Shape("Stone stair tread", PrimitiveType.Cube, new Vector3(portal.x,height*.5f,portal.z-.65f+step*.28f), new Vector3(1.35f,height,.27f), stone);
            }
            // Present the expected level on the destination landing without
            // requiring a live network snapshot to have reached this floor yet.
            TextAsset destinationWorld = Resources.Load<TextAsset>("World/" + portal.to.Replace("-v1", ""));
            int destinationFloor = destinationWorld ? JsonUtility.FromJson<AuthoredWorld>(destinationWorld.text)?.floor ?? floor : floor;
            AddRegionLabel(landing.transform, portal.name + (destinationFloor > floor ? " ↑" : " ↓"));
        }

        /// <summary>
        /// Builds a tapered tube of 6 rings with 12 points each, giving 72 vertices and 120
        /// triangles. Each ring's radius goes from baseRadius to tipRadius, and each centre bows
        /// sideways by sin(u·π)·baseRadius·0.4, which peaks near the middle rings.
        /// </summary>
        void OrganicBranch(string name, Vector3 from, Vector3 to, float baseRadius, float tipRadius, Transform parent) {
            var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            Vector3 along = (to-from).normalized; Vector3 side = Vector3.Cross(along,Vector3.forward).normalized;
            // When the branch runs along Vector3.forward, the cross product is zero and "side"
            // falls back to Vector3.right, so the ring frame never collapses.
            if (side.sqrMagnitude<.1f) side=Vector3.right; Vector3 normal=Vector3.Cross(side,along).normalized;
            for (int ring=0; ring<6; ring++) {
                float u=ring/5f,r=Mathf.Lerp(baseRadius,tipRadius,u); Vector3 centre=Vector3.Lerp(from,to,u)+side*(Mathf.Sin(u*Mathf.PI)*baseRadius*.4f);
                // The V coordinate is u·2, so the texture repeats twice along the branch.
                for (int point=0; point<12; point++) { float angle=point*Mathf.PI*2/12; vertices.Add(centre+(side*Mathf.Cos(angle)+normal*Mathf.Sin(angle))*r); uvs.Add(new Vector2(point/12f,u*2)); }
            }
            for (int ring=0; ring<5; ring++) for (int point=0; point<12; point++) {
                // The modulo joins point 11 back to point 0, closing each ring of quads around the
                // tube.
                int a=ring*12+point,b=ring*12+(point+1)%12;
                triangles.AddRange(new []{a,a+12,b,b,a+12,b+12});
            }
            Mesh mesh=new Mesh{name=name}; mesh.SetVertices(vertices); mesh.SetUVs(0,uvs); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            // The mesh is kept in architectureMeshes alongside the region's other generated
            // meshes.
            architectureMeshes.Add(mesh);
            GameObject row=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer)); row.transform.SetParent(parent,false);
            row.GetComponent<MeshFilter>().sharedMesh=mesh;
            // The bark material is created once, on first use, and then shared by every branch.
            if (!oakBark) oakBark=TownMaterial("Bark", new Color(.65f,.57f,.46f), Vector2.one);
            row.GetComponent<MeshRenderer>().sharedMaterial=oakBark;
        }
    }
}

/*
 * Builds the town's enterable houses and capital landmarks out of primitive shapes, hides each
 * house's facade when the player is near, and handles keyboard camera zoom.
 * BuildEnterableHouseShell returns, through its cutaway list, the renderers created for a house.
 * TickBuildingInteriors reads each building's cutaway renderers and its cutawayActive flag, and
 * turns those renderers off or on as the player crosses a distance threshold. Zoom state lives in
 * cameraZoomDirection, cameraZoomHoldStarted and cameraZoomNextRepeat. ReadCameraZoomShortcuts,
 * StepCameraZoom, ResetCameraZoomHold and OnDisable all share these fields. The remaining capital
 * builders place river edges, lighting, lanterns, landmarks and the sanctuary furniture.
 */
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// The house is centred on (x, z), with width w along x and depth d along z, and its door
        /// sits in the south wall at doorX. The list passed in is replaced at the end, so the
        /// TrackCutaway calls only affect it until the final diff runs.
        /// </summary>
        private void BuildEnterableHouseShell(string name, int x, int z, int w, int d, Material unused, int doorX, int doorZ, List<Renderer> cutaway)
        {
            // Renderers that existed before this house are kept out of its cutaway set.
            var existingState = new HashSet<Renderer>(environmentParent.GetComponentsInChildren<Renderer>());
            // This is the z of the south face. For example, z = 10 and d = 6 give south = 7.
            float south = z - d * 0.5f;
            // Only these three exact names count as civic and get stone walls.
            bool civic = name == "Temple of the First Lantern" || name == "The Crown Hall" || name == "The Bridgeward Library";
            // The wall tint is chosen by the first test that matches: civic, then "Apothecary",
            // then "Stone", then the default plaster.
            Material wall = TownMaterial(civic ? "Stone" : "Plaster",
                civic ? new Color(.82f,.79f,.68f) : name.Contains("Apothecary") ? new Color(.66f,.74f,.62f) : name.Contains("Stone") ? new Color(.75f,.65f,.52f) : new Color(.86f,.78f,.62f),
                new Vector2(2f,2f));
            // "Stone" is tested before "Copper", so a name containing both gets the first tint.
            Material slate = TownMaterial("Slate",
                name.Contains("Stone") ? new Color(.56f,.28f,.18f) : name.Contains("Copper") ? new Color(.40f,.30f,.23f) : new Color(.25f,.39f,.43f), new Vector2(2f,2f));

            // A stone plinth beneath the walls.
            Shape(name + " stone plinth", PrimitiveType.Cube, new Vector3(x, -.08f, z), new Vector3(w + .14f, .16f, d + .14f), darkStone);
            float wallH = 2.5f;
            // th is the wall thickness. The walls are centred at y 1.8 with height 2.5, so they
            // span y 0.55 to 3.05.
            float halfW = w*.5f, halfD = d*.5f, th=.22f;

            // Client-owned facade cutaway. The front wall and opaque roof are grouped
            // and disabled by proximity, while stone and foundation remain identifiable.
            TrackCutaway(Shape(name + " north wall", PrimitiveType.Cube, new Vector3(x, 1.8f, z + halfD), new Vector3(w, wallH, th), wall), cutaway);
            TrackCutaway(Shape(name + " west wall", PrimitiveType.Cube, new Vector3(x - halfW, 1.8f, z), new Vector3(th, wallH, d), wall), cutaway);
            TrackCutaway(Shape(name + " east wall", PrimitiveType.Cube, new Vector3(x + halfW, 1.8f, z), new Vector3(th, wallH, d), wall), cutaway);
            // The door gap is 2 × 0.62 = 1.24 wide.
            float doorHalf = 0.62f;
            // This is the distance from the west wall line to the door's left edge, with a floor
            // of 0.2. For x = 10, w = 6 and doorX = 10, it gives 10 − 0.62 − 7 = 2.38. For doorX =
            // 7.5 it gives −0.12, which is raised to 0.2.
            float leftWidth = Mathf.Max(.2f, doorX - doorHalf - (x - halfW));
            float rightWidth = Mathf.Max(.2f, (x + halfW) - (doorX + doorHalf));
            if (leftWidth > .25f) TrackCutaway(Shape(name + " south wall left", PrimitiveType.Cube, new Vector3(x - halfW + leftWidth*.5f, 1.8f, south), new Vector3(leftWidth, wallH, th), wall), cutaway);
            if (rightWidth > .25f) TrackCutaway(Shape(name + " south wall right", PrimitiveType.Cube, new Vector3(x + halfW - rightWidth*.5f, 1.8f, south), new Vector3(rightWidth, wallH, th), wall), cutaway);
            // The lintel spans the gap plus 0.1 on each side, 1.44 wide, and covers y 2.275 to
            // 2.825 above the doorway.
            TrackCutaway(Shape(name + " doorway lintel", PrimitiveType.Cube, new Vector3(doorX, 2.55f, south), new Vector3(doorHalf*2 + .2f, .55f, th + .04f), wall), cutaway);
            // The three belt heights sit at the base, just above the top of the wall, and at the
            // eave line.
            foreach (float beltY in new[]{0.12f, 2.65f, 3.04f})
            {
                TrackCutaway(Shape("Timber north belt", PrimitiveType.Cube, new Vector3(x, beltY, z + halfD), new Vector3(w + .12f, .12f, .14f), wood), cutaway);
                TrackCutaway(Shape("Timber west belt", PrimitiveType.Cube, new Vector3(x - halfW, beltY, z), new Vector3(.14f, .12f, d + .12f), wood), cutaway);
                TrackCutaway(Shape("Timber east belt", PrimitiveType.Cube, new Vector3(x + halfW, beltY, z), new Vector3(.14f, .12f, d + .12f), wood), cutaway);
                TrackCutaway(Shape("Timber south belt left", PrimitiveType.Cube, new Vector3(x - halfW + leftWidth*.5f, beltY, south), new Vector3(leftWidth, .12f, .14f), wood), cutaway);
                TrackCutaway(Shape("Timber south belt right", PrimitiveType.Cube, new Vector3(x + halfW - rightWidth*.5f, beltY, south), new Vector3(rightWidth, .12f, .14f), wood), cutaway);
            }
            // side −1 builds the west half and side +1 the east half: two corner posts, two
            // braces, one roof slope and one eave beam per side.
            for (int side=-1; side<=1; side+=2)
            {
                foreach (float postZ in new[]{south - .055f, z + halfD + .055f})
                {
                    Shape("Corner post", PrimitiveType.Cube, new Vector3(x + side*(halfW - .065f), 1.83f, postZ), new Vector3(.16f,2.5f,.16f), wood);
                    Beam("Diagonal brace", new Vector3(x + side*(halfW - .14f), 1.2f, postZ), new Vector3(x + side*(halfW - .95f), 2.6f, postZ), .11f, wood);
                }
                float roofHalfW = w*.5f + .30f;
                float roofRise = 1.4f;
                // roofRun is the slope length from eave to ridge. For w = 6, roofHalfW = 3.3 and
                // roofRun = √(10.89 + 1.96) ≈ 3.58.
                float roofRun = Mathf.Sqrt(roofHalfW*roofHalfW + roofRise*roofRise);
                var slope = Shape("Shingled roof", PrimitiveType.Cube,
                    new Vector3(x + side*roofHalfW*.5f, 3.65f, z), new Vector3(roofRun, .14f, d + .65f), slate);
                // Rotating by −side × atan2(rise, run), about 23° for w = 6, lowers each slope's
                // outer edge so both slopes meet under the ridge cap.
                slope.transform.rotation = Quaternion.Euler(0, 0, -side * Mathf.Atan2(roofRise, roofHalfW) * Mathf.Rad2Deg);
                TrackCutaway(slope, cutaway);
                TrackCutaway(Shape("Eave beam", PrimitiveType.Cube, new Vector3(x + side*roofHalfW, 2.98f, z), new Vector3(.16f,.2f,d + .7f), wood), cutaway);
            }
            TrackCutaway(Shape("Ridge cap", PrimitiveType.Cube, new Vector3(x, 4.38f, z), new Vector3(.22f,.18f,d + .8f), wood), cutaway);
            // The gables are set 0.025 outside the south and north wall faces.
            foreach (float gableZ in new[]{south - .025f, z + halfD + .025f})
            {
                Gable("Timbered gable", x, gableZ, w, wall);
                Beam("Gable left frame", new Vector3(x - w*.5f, 3.06f, gableZ-.05f), new Vector3(x, 4.32f, gableZ-.05f), .14f, wood);
                Beam("Gable right frame", new Vector3(x, 4.32f, gableZ-.05f), new Vector3(x + w*.5f, 3.06f, gableZ-.05f), .14f, wood);
                Shape("Gable king post", PrimitiveType.Cube, new Vector3(x, 3.68f, gableZ-.06f), new Vector3(.13f,1.25f,.13f), wood);
            }

            // Stone threshold and two shuttered windows.
            Shape("Threshold", PrimitiveType.Cube, new Vector3(doorX,.13f,south-.26f), new Vector3(1.3f,.18f,.45f), curb);
            // The two front windows sit at ±0.31 w from the centre, so they scale with the house
            // width.
            foreach (int side in new[]{-1,1})
            {
                float wx = x + side*w*.31f;
                Shape("Recessed window", PrimitiveType.Cube, new Vector3(wx, 1.86f,south-.085f), new Vector3(.98f,1.12f,.12f), wood);
                Shape("Amber window panes", PrimitiveType.Cube, new Vector3(wx, 1.86f,south-.16f), new Vector3(.76f,.9f,.025f), windowGlass);
                Shape("Window mullion", PrimitiveType.Cube, new Vector3(wx, 1.86f,south-.19f), new Vector3(.05f,.95f,.04f), wood);
                Shape("Window crossbar", PrimitiveType.Cube, new Vector3(wx, 1.88f,south-.19f), new Vector3(.8f,.055f,.04f), wood);
                Shape("Stone sill", PrimitiveType.Cube, new Vector3(wx, 1.29f,south-.22f), new Vector3(1.12f,.13f,.30f), curb);
                // The shutters hang 0.60 to either side of each window centre.
                foreach (int hinge in new[]{-1,1})
                    Shape("Window shutter", PrimitiveType.Cube, new Vector3(wx + hinge*.60f, 1.84f, south - .10f), new Vector3(.25f,.99f,.07f), wood);
            }
            // The chimney offset from the centre is fixed and is not scaled by w or d.
            TrackCutaway(Shape("Masonry chimney", PrimitiveType.Cube, new Vector3(x + 1.15f, 3.95f, z + .6f), new Vector3(.62f,1.85f,.72f), darkStone), cutaway);
            Shape("Chimney cap", PrimitiveType.Cube, new Vector3(x + 1.15f, 4.93f, z + .6f), new Vector3(.85f,.16f,.94f), curb);
            Shape("Chimney opening", PrimitiveType.Cube, new Vector3(x + 1.15f, 5.02f, z + .6f), new Vector3(.5f,.025f,.6f), wood);
            Shape("Carved signboard", PrimitiveType.Cube, new Vector3(x,2.66f,south-.23f), new Vector3(w*.68f,.38f,.15f), wood);
            var canopy = Shape("Door canopy", PrimitiveType.Cube, new Vector3(x,2.36f,south-.40f), new Vector3(1.45f,.1f,.80f), slate);
            canopy.transform.rotation = Quaternion.Euler(-12,0,0);
            TrackCutaway(canopy, cutaway);
            Shape("Roof doorway opening", PrimitiveType.Cube, new Vector3(doorX, 4.05f, south - .02f), new Vector3(1.35f, .08f, 1.05f), slate);

            // Renderers created by AddHouseModernDetails are also picked up by the diff below.
            AddHouseModernDetails(name, x, z, w, d, doorX, doorZ);
            // The cutaway list is rebuilt as every renderer under environmentParent that did not
            // exist at the start of this call. Only the plinth and the threshold are left out.
            // This also captures the posts, gables, windows and chimney cap, which were never
            // passed to TrackCutaway.
            cutaway.Clear();
            foreach (Renderer renderer in environmentParent.GetComponentsInChildren<Renderer>())
                if (!existingState.Contains(renderer) && renderer.name != name + " stone plinth" && renderer.name != "Threshold") cutaway.Add(renderer);
        }

        /// <summary>
        /// Partitions are inset by t = 0.38 inside the shell lines. Non-civic houses get
        /// HouseInteriorDetails first and the generic furniture last. Civic interiors get the same
        /// partitions, then defer to BuildCapitalInterior.
        /// </summary>
        private void BuildHouseInteriorRoom(string name, int x, int z, int w, int d, int doorX, int doorZ)
        {
            // Visible interiors turn facades into rooms.
            bool temple = name == "Temple of the First Lantern";
            bool civic = IsCapitalInterior(name);
            if (!civic) HouseInteriorDetails(name, x, z, w, d);
            float south = z - d*.5f;
            float halfW = w*.5f, halfD = d*.5f;
            Material floor = temple ? CastlePaving : TownMaterial("Timber", new Color(.34f,.24f,.14f), new Vector2(3,3));
            // The floor is 0.55 smaller than the footprint on each axis, which leaves 0.275 clear
            // at each wall.
            Shape("Interior floor", PrimitiveType.Cube, new Vector3(x,.06f,z), new Vector3(w-.55f,.12f,d-.55f), floor);
            Material partition = TownMaterial(temple ? "Stone" : "Plaster", temple ? new Color(.76f,.73f,.65f) : new Color(.78f,.70f,.55f), new Vector2(2,2));
            // The partitions are 2.15 tall and raised 0.08, so their tops sit at 2.23, below the
            // shell's 3.05.
            float wallH = 2.15f, t=.38f;

            // The south partition leaves a doorway opening.
            Shape("Interior north partition", PrimitiveType.Cube, new Vector3(x,wallH*.5f + .08f,z + halfD - t), new Vector3(w - .7f,wallH,.14f), partition);
            Shape("Interior west partition", PrimitiveType.Cube, new Vector3(x-halfW + t,wallH*.5f + .08f,z), new Vector3(.14f,wallH,d - .7f), partition);
            Shape("Interior east partition", PrimitiveType.Cube, new Vector3(x+halfW - t,wallH*.5f + .08f,z), new Vector3(.14f,wallH,d - .7f), partition);
            // The interior door gap is 1.10 wide, narrower than the shell's 1.24 gap.
            float doorHalf = 1.10f*.5f;
            // Measured from the inset wall line. For x = 10, w = 6 and doorX = 10, left = 10 −
            // 0.55 − 7.38 = 2.07. The 0.3 floor always passes the 0.25 test below, so both
            // segments are always built.
            float left = Mathf.Max(.3f, doorX - doorHalf - (x-halfW+t));
            float right = Mathf.Max(.3f, (x+halfW-t) - (doorX + doorHalf));
            if (left > .25f) Shape("Interior south partition left", PrimitiveType.Cube, new Vector3(x-halfW+t+left*.5f,wallH*.5f + .08f,south+t), new Vector3(left,wallH,.14f), partition);
            if (right > .25f) Shape("Interior south partition right", PrimitiveType.Cube, new Vector3(x+halfW-t-right*.5f,wallH*.5f + .08f,south+t), new Vector3(right,wallH,.14f), partition);
            // Civic rooms return here, before the hearth, table, rug and door frame.
            if (civic)
            {
                BuildCapitalInterior(name, x, z, w, d);
                return;
            }
            Shape("Interior hearth", PrimitiveType.Cube, new Vector3(x+1.1f,.42f,z+.55f), new Vector3(1.1f,.55f,.9f), darkStone);
            Shape("Interior table", PrimitiveType.Cube, new Vector3(x-.4f,.58f,z+.1f), new Vector3(1.35f,.12f,.8f), wood);
            Shape("Interior bench", PrimitiveType.Cube, new Vector3(x-.4f,.36f,z-.55f), new Vector3(1.2f,.22f,.42f), wood);
            Shape("Interior shelf", PrimitiveType.Cube, new Vector3(x+halfW-.55f,1.25f,z-.2f), new Vector3(.22f,1.1f,1.2f), wood);
            Shape("Interior rug", PrimitiveType.Cube, new Vector3(x,.11f,z-.05f), new Vector3(2.1f,.03f,1.6f), Mat("Worn rug", new Color(.42f,.24f,.16f)));
            // The posts sit at ±0.62 from doorX, matching the shell's door half-width rather than
            // this room's 0.55.
            Shape("Interior doorway left post", PrimitiveType.Cube, new Vector3(doorX-.62f,1.12f,south+.08f), new Vector3(.12f,2.2f,.12f), wood);
            Shape("Interior doorway right post", PrimitiveType.Cube, new Vector3(doorX+.62f,1.12f,south+.08f), new Vector3(.12f,2.2f,.12f), wood);
            Shape("Interior doorway header", PrimitiveType.Cube, new Vector3(doorX,2.28f,south+.08f), new Vector3(1.36f,.16f,.12f), wood);
        }

        // Interior cutaway is local presentation only. It cannot alter ownership,
        // source truth, or persistence; removing and restoring visuals is enough.
        public void TickBuildingInteriors()
        {
            if (buildingInteriors.Count == 0) return;
            // In network mode the player's own state position wins over the transform. With
            // neither, the origin is used.
            Vector3 position = player != null ? player.position : Vector3.zero;
            if (networkMode && ownState != null) position = new Vector3(ownState.x, 0f, ownState.z);
            foreach (BuildingInteriorPresentation building in buildingInteriors)
            {
                Bounds bounds = building.interiorBounds;
                // This is the distance outside the bounds along x, and 0 anywhere inside. For
                // centre 10, extent 3 and position 14.5, it is 0.5.
                float x = Mathf.Max(0f, Mathf.Abs(position.x - bounds.center.x) - bounds.extents.x);
                float z = Mathf.Max(0f, Mathf.Abs(position.z - bounds.center.z) - bounds.extents.z);
                // Taking the larger axis makes the test a square ring. The threshold is 2.25 to
                // switch on and 2.75 to switch off. At a distance of 2.5 the current state holds,
                // so the facade does not flicker at the edge.
                bool near = Mathf.Max(x,z) <= (building.cutawayActive ? 2.75f : 2.25f);
                // Renderers are only touched when the state changes.
                if (near == building.cutawayActive) continue;
                building.cutawayActive = near;
                // Destroyed renderers compare equal to null and are skipped.
                foreach (Renderer renderer in building.cutawayRenderers)
                    if (renderer != null) renderer.enabled = !near;
            }
        }

        // The exact multiplier (1.0x-2.0x in 0.1x increments) is the human-facing
        // contract. It is stored as the camera's orthographic size.
        private float CameraZoomMultiplier => View.orthographicSize / ClosestCameraSize;

        /// <summary>
        /// Clamps first, then stores the resulting orthographic size, not the multiplier, under the
        /// preference key. The slider is set without notify so its callback does not re-enter here.
        /// Preferences are not saved in this method; StepCameraZoom saves them.
        /// </summary>
        private void SetCameraZoomMultiplier(float multiplier)
        {
            multiplier = Mathf.Clamp(multiplier, MinCameraZoomMultiplier, MaxCameraZoomMultiplier);
            View.orthographicSize = multiplier * ClosestCameraSize;
            LocalPreferences.SetFloat("quarador.town.zoom", View.orthographicSize);
            if (cameraZoomSlider) cameraZoomSlider.SetValueWithoutNotify(multiplier);
            if (cameraZoomValue) cameraZoomValue.text = multiplier.ToString("0.0") + "×";
        }

        /// <summary>
        /// cameraZoomHoldStarted is left as is. Zeroing the direction is what makes the next key
        /// press take the fresh-press branch.
        /// </summary>
        private void ResetCameraZoomHold()
        {
            cameraZoomDirection = 0;
            cameraZoomNextRepeat = 0f;
        }

        /// <summary>
        /// Clearing the hold on disable stops a held key from resuming repeats after re-enable.
        /// </summary>
        private void OnDisable() => ResetCameraZoomHold();

        /// <summary>
        /// Rounding to four decimals removes drift from repeated float adds before clamping. The
        /// return value says whether another step in that direction can still change anything. With
        /// the 2.0× maximum, stepping up from 1.9 gives 2.0 and returns false.
        /// </summary>
        private bool StepCameraZoom(int direction)
        {
            float old = CameraZoomMultiplier;
            float next = Mathf.Clamp(Mathf.Round((old + direction * CameraZoomStep) * 10000f) / 10000f, MinCameraZoomMultiplier, MaxCameraZoomMultiplier);
            // At a limit nothing is written or saved, so holding the key there does not rewrite
            // preferences.
            if (!Mathf.Approximately(old, next))
            {
                SetCameraZoomMultiplier(next);
                LocalPreferences.Save();
            }
            return direction > 0 ? next < MaxCameraZoomMultiplier : next > MinCameraZoomMultiplier;
        }

        /// <summary>
        /// Called with the current time. It steps once on a new press, then repeats on a schedule
        /// while the same direction stays held.
        /// </summary>
        private void ReadCameraZoomShortcuts(float now)
        {
            Keyboard keyboard = Keyboard.current;
            // Require explicit 3D-world focus so text input never reads the shortcut
            // as camera input.
            if (!View || !cameraZoomFocused || BlocksBindingActions || keyboard == null || !keyboard.ctrlKey.isPressed
                || keyboard.shiftKey.isPressed || keyboard.altKey.isPressed || keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed)
            {
                ResetCameraZoomHold();
                return;
            }
            // Plus and minus held together cancel to 0 and reset the hold.
            int requested = (keyboard.numpadPlusKey.isPressed ? 1 : 0) - (keyboard.numpadMinusKey.isPressed ? 1 : 0);
            if (requested == 0)
            {
                ResetCameraZoomHold();
                return;
            }
            // A new or changed direction steps at once and schedules the first repeat after
            // CameraZoomHoldDelay. If that step already hit a limit, the repeat is parked at
            // infinity.
            if (requested != cameraZoomDirection)
            {
                cameraZoomDirection = requested;
                cameraZoomHoldStarted = now;
                cameraZoomNextRepeat = StepCameraZoom(requested) ? now + CameraZoomHoldDelay : float.PositiveInfinity;
                return;
            }
            // Hold acceleration accrues from the previous scheduled tick. Catch up on
            // missed repeats without counting elapsed frames.
            while (now >= cameraZoomNextRepeat)
            {
                // Reaching a limit parks the schedule until the keys change or are released.
                if (!StepCameraZoom(requested)) { cameraZoomNextRepeat = float.PositiveInfinity; break; }
                // Progress runs from 0 at the first scheduled repeat to 1 after a further 1.5 s,
                // measured on scheduled times rather than frames. The interval shrinks from 0.2 s
                // to 0.04 s: at progress 0.5 it is 0.12 s.
                float holdProgress = Mathf.Clamp01((cameraZoomNextRepeat - cameraZoomHoldStarted - CameraZoomHoldDelay) / 1.5f);
                cameraZoomNextRepeat += Mathf.Lerp(0.2f, 0.04f, holdProgress);
            }
        }

        /// <summary>
        /// Water cells test only their x ± 1 neighbours. Bridge decks test only their z ± 1
        /// neighbours.
        /// </summary>
        private void BuildCapitalRiverEdges(List<TownPoint> water, List<TownPoint> bridges)
        {
            // Embankments are drawn only where a river cell borders land.
            foreach (TownPoint cell in water)
            foreach (int side in new[]{-1,1})
            {
                // An embankment is placed 0.47 toward any side whose neighbour is not a river
                // cell.
                if (!capitalRiverCells.Contains(new Vector2Int(cell.x + side, cell.z)))
                    BatchStone("River Hert embankment", new Vector3(cell.x + side*.47f,.06f,cell.z), new Vector3(.20f,.22f,1f), stone, .93f);
            }
            foreach (TownPoint deck in bridges)
            foreach (int side in new[]{-1,1})
            {
                // A railing goes where the neighbour across the deck is river but not bridge, so
                // it lines the edges of the crossing over water.
                if (!capitalBridgeCells.Contains(new Vector2Int(deck.x, deck.z + side)) && capitalRiverCells.Contains(new Vector2Int(deck.x, deck.z + side)))
                {
                    BatchStone("Bridge balustrade", new Vector3(deck.x,.65f,deck.z+side*.44f), new Vector3(1,.14f,.13f), stone);
                    // Uprights only go on even x. Negative odd x gives a remainder of −1, so those
                    // are skipped too.
                    if (deck.x % 2 == 0) BatchStone("Bridge upright", new Vector3(deck.x,.36f,deck.z+side*.44f), new Vector3(.14f,.68f,.14f), stone);
                }
            }
        }

        private void ApplyCapitalLighting()
        {
            // If no child named this exists, only the ambient settings below change.
            Light sun = transform.Find("Afternoon sun")?.GetComponent<Light>();
            if (sun)
            {
                sun.color = new Color(1f,.93f,.82f);
                sun.intensity = 1.35f;
                sun.shadowStrength = .72f;
                sun.transform.rotation = Quaternion.Euler(48,-38,0);
            }
            RenderSettings.ambientSkyColor = new Color(.28f,.34f,.40f);
            RenderSettings.ambientEquatorColor = new Color(.23f,.25f,.26f);
            RenderSettings.ambientGroundColor = new Color(.12f,.11f,.095f);
            RenderSettings.reflectionIntensity = .50f;
        }

        /// <summary>
        /// The first match wins: a brazier by name, then PlaceMeshyTest, then the LanternPier
        /// resource, then ModernLantern if the resource does not load.
        /// </summary>
        private void CapitalLantern(AuthoredProp p)
        {
            if (p.name.Contains("brazier"))
            {
                // A cast-bronze bowl reads more formally than a wrought-iron candle holder.
                Shape("Civic fire plinth", PrimitiveType.Cube, new Vector3(p.x,.12f,p.z), new Vector3(.84f,.24f,.84f), darkStone);
                Shape("Carved brazier pedestal", PrimitiveType.Cube, new Vector3(p.x,.54f,p.z), new Vector3(.55f,.68f,.55f), stone);
                Shape("Bronze brazier bowl", PrimitiveType.Cylinder, new Vector3(p.x,.97f,p.z), new Vector3(.92f,.12f,.92f), CapitalBrass());
                Shape("Dark charcoal bed", PrimitiveType.Cylinder, new Vector3(p.x,1.10f,p.z), new Vector3(.75f,.025f,.75f), WroughtIron());
                // Three flames sit at −0.19, 0 and +0.19 in x, scaled 1.05, 1.3 and 1.05, so the
                // centre one is tallest.
                for (int i=0;i<3;i++) WorldFlame(new Vector3(p.x + (i-1)*.19f,1.13f,p.z), null, 1.3f - Mathf.Abs(i-1)*.25f);
                var light = new GameObject("Dunmere civic fire").AddComponent<Light>();
                light.transform.SetParent(environmentParent, false); light.transform.position = new Vector3(p.x,1.5f,p.z);
                light.color = new Color(1f,.51f,.19f); light.type=LightType.Point; light.range=5f; light.intensity=1.5f; light.shadows=LightShadows.None;
                TownFirelight animation = light.gameObject.AddComponent<TownFirelight>();
                animation.Light = light;
                animation.BaseIntensity = 1.5f;
                // Seeding from position gives braziers at different spots different flicker.
                animation.Seed = p.x + p.z;
                BudgetCapitalLight(light);
              return;
            }
            if (PlaceMeshyTest("Lamppost", p.x,p.z,p.yaw,1f)) { MeshyLampLight(p.x,p.z); return; }
            var prefab = Resources.Load<GameObject>("DunmereCivic/LanternPier");
            if (!prefab) { ModernLantern(p.x,p.z); return; }
            var lantern = Instantiate(prefab, environmentParent);
            lantern.transform.position = new Vector3(p.x,0,p.z);
            // The flame sits 0.12 below this anchor and the point light sits on it, so both follow
            // the prefab's lantern height.
            Transform anchor = CapitalAnchor(lantern.transform, "CivicLanternPier_LanternLightAnchor");
            WorldFlame(anchor.position - Vector3.up*.12f,null,.25f);
            var glow = new GameObject("Civic lantern amber light").AddComponent<Light>();
            glow.transform.SetParent(environmentParent,false); glow.transform.position = anchor.position;
            glow.type = LightType.Point; glow.color = new Color(1,.68f,.35f); glow.range=4f; 
             glow.intensity=1.1f; glow.shadows=LightShadows.None;
            BudgetCapitalLight(glow);
        }

        // The capital's public edifices are deliberately more authored than ordinary
        // dwellings: stepped plinths, engaged/columnar motifs, medieval silhouettes,
        // and camera-facade cutaway with measurable interiors.
        private void BuildCapitalLandmarks(List<AuthoredProp> props)
        {
            foreach (AuthoredProp p in props)
            {
                if (p.kind == "fountain" && p.x == 6256) CapitalSquareInlay(6252f,3188f);
                if (p.kind != "house") continue;
                if (p.name == "Temple of the First Lantern") CapitalTemple(p);
                else if (p.name == "The Crown Hall") CapitalCrownHall(p);
                else if (p.name.Contains("Warehouse") || p.name == "The Grain Factors") CapitalWarehouse(p);
            }
        }

        /// <summary>
        /// The altar sits at z + 4 and the aisle runner is centred at z − 1. Pews stand at x ± 3,
        /// columns at x ± 6 and rows z ± 3.
        /// </summary>
        private void BuildCapitalSanctuaryInterior(int x, int z)
        {
            Material runner = CapitalCloth();
            Shape("Sanctuary altar foot", PrimitiveType.Cube, new Vector3(x,.14f,z+4), new Vector3(3.5f,.28f,1.6f), darkStone);
            Shape("Carved sanctuary altar", PrimitiveType.Cube, new Vector3(x,.61f,z+4), new Vector3(2.8f,.82f,1.05f), stone);
            Shape("Altar marble top", PrimitiveType.Cube, new Vector3(x,1.07f,z+4), new Vector3(3.05f,.12f,1.25f), curb);
            Shape("Altar bronze face", PrimitiveType.Cube, new Vector3(x,.64f,z+3.46f), new Vector3(.34f,.45f,.03f), CapitalBrass());
            Shape("Sanctuary woven aisle", PrimitiveType.Cube, new Vector3(x,.14f,z-1), new Vector3(1.65f,.025f,7.8f), runner);
            foreach (int side in new[]{-1,1})
            {
                Shape("Runner gold stitch", PrimitiveType.Cube, new Vector3(x + side*.76f,.157f,z-1), new Vector3(.025f,.008f,7.6f), CapitalBrass());
                Shape("Sanctuary candle pedestal", PrimitiveType.Cylinder, new Vector3(x+side,1.19f,z+4), new Vector3(.22f,.14f,.22f), CapitalBrass());
                Shape("Sanctuary candle", PrimitiveType.Cylinder, new Vector3(x+side,1.42f,z+4), new Vector3(.12f,.18f,.12f), plaster);
                WorldFlame(new Vector3(x+side,1.60f,z+4), null, .40f);
                foreach (int row in new[]{-2,0,2})
                {
                    // The east side gets pews in rows −2, 0 and 2. The west side gets only rows 0
                    // and 2.
                    if (side>=0 || row!=-2)
                    {
                        float px = x + side*3;
                        Shape("Pew oak seat", PrimitiveType.Cube, new Vector3(px,.46f,z+row), new Vector3(2.2f,.10f,.64f), wood);
                        // The back is offset 0.26 toward −z, behind the seat.
                        Shape("Pew oak back", PrimitiveType.Cube, new Vector3(px,.76f,z+row-.26f), new Vector3(2.2f,.60f,.10f), wood);
                        foreach (float foot in new[]{-.85f,.85f})
                            Shape("Carved pew foot", PrimitiveType.Cube, new Vector3(px+foot,.26f,z+row), new Vector3(.13f,.43f,.53f), wood);
                    }
                }
                foreach (int row in new[]{-3,3})
                {
                    Shape("Temple engaged column", PrimitiveType.Cylinder, new Vector3(x+side*6,1.5f,z+row), new Vector3(.36f,1.4f,.36f), stone);
                    Shape("Temple column capital", PrimitiveType.Cube, new Vector3(x+side*6,2.8f,z+row), new Vector3(.6f,.15f,.6f), curb);
                }
            }
        }
    }
}

/*
 * Builds the town's static scenery from an authored world resource and keeps the local set of
 * blocked navigation cells. It also tracks a combat command from the moment it is sent until a
 * server snapshot acknowledges its sequence. BuildAuthoredTown loads and validates the JSON, and
 * BuildAuthoredGeometry turns each road, floor and scenery entry into shapes before rebuilding
 * `blocked` from the authored list. Enterable houses block their wall ring and then carve
 * doorways. Carving splits nearby wall-like renderers around each opening. The renderers an
 * interior can cut away, with its walkable bounds, are stored in `buildingInteriors`.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>Local presentation override for documented detailed Medieval manors.</summary>
        void DetailedHouse(string name, int x, int z, int w, int d, Material unused)
        {
            // Marks every cell of the footprint as blocked, using integer halves, so odd and even
            // sizes both span w/2 either side. For example, x=10 and w=4 covers columns 8 to 12,
            // five cells.
            for (int tx = x - w / 2; tx <= x + w / 2; tx++)
                for (int tz = z - d / 2; tz <= z + d / 2; tz++) blocked.Add(new Vector2Int(tx, tz));
            // The front face is the minimum-z side; the door, windows, sign and canopy are all
            // offset toward negative z from here.
            float frontZ = z - d * 0.5f;
            // The tint comes from substrings of the name, and the first match wins, so a name
            // containing both "Apothecary" and "Stone" gets the green plaster.
            Material plaster = TownMaterial("Plaster", name.Contains("Apothecary") ? new Color(0.66f, 0.74f, 0.62f) : name.Contains("Stone") ? new Color(0.75f, 0.65f, 0.52f) : new Color(0.86f, 0.78f, 0.62f), new Vector2(2f, 2f));
            Material shingles = TownMaterial("Shingles", name.Contains("Stone") ? new Color(0.56f, 0.28f, 0.18f) : name.Contains("Copper") ? new Color(0.4f, 0.3f, 0.23f) : new Color(0.25f, 0.39f, 0.43f), new Vector2(2f, 2f));

            // Stone plinth and authored wall construction.
            Shape(name + " stone plinth", PrimitiveType.Cube, new Vector3(x, 0.32f, z), new Vector3(w + 0.14f, 0.64f, d + 0.14f), darkStone);
            Shape(name + " plaster walls", PrimitiveType.Cube, new Vector3(x, 1.8f, z), new Vector3(w, 2.5f, d), plaster);
            foreach (float beltY in new[] { 0.68f, 2.65f, 3.04f })
                Shape("Timber belt", PrimitiveType.Cube, new Vector3(x, beltY, z), new Vector3(w + 0.12f, 0.12f, d + 0.12f), wood);
            // side takes only -1 and 1, so posts, braces, roof planes and eaves are mirrored
            // across the centre line.
            for (int side = -1; side <= 1; side += 2)
            {
                // Posts sit just outside the front and back faces, so they show in front of the
                // wall cube instead of overlapping it.
                foreach (float postZ in new[] { frontZ - 0.055f, z + d * 0.5f + 0.055f })
                {
                    Shape("Corner post", PrimitiveType.Cube, new Vector3(x + side * (w * 0.5f - 0.065f), 1.83f, postZ), new Vector3(0.16f, 2.5f, 0.16f), wood);
                    Beam("Diagonal brace", new Vector3(x + side * (w * 0.5f - 0.14f), 1.2f, postZ), new Vector3(x + side * (w * 0.5f - 0.95f), 2.6f, postZ), 0.11f, wood);
                }

                // Two angled roof planes with separate gable hips and a deep ridge cap.
                float hipX = w * 0.5f + 0.3f;
                float hipY = 1.4f;
                // The roof plane's length is the hypotenuse of the horizontal run and the rise.
                // For w=6, hipX=3.3 and hipY=1.4 give a slope of about 3.58.
                float slope = Mathf.Sqrt(hipX * hipX + hipY * hipY);
                var roofPlane = Shape("Shingled roof", PrimitiveType.Cube, new Vector3(x + side * hipX * 0.5f, 3.65f, z), new Vector3(slope, 0.14f, d + 0.65f), shingles);
                // Tilts each plane by atan2(rise, run), about 23 degrees when w=6. The sign is
                // flipped per side so both planes rise toward the centre ridge.
                roofPlane.transform.rotation = Quaternion.Euler(0f, 0f, -side * Mathf.Atan2(hipY, hipX) * Mathf.Rad2Deg);
                Shape("Eave beam", PrimitiveType.Cube, new Vector3(x + side * hipX, 2.98f, z), new Vector3(0.16f, 0.2f, d + 0.7f), wood);
            }
            Shape("Ridge cap", PrimitiveType.Cube, new Vector3(x, 4.38f, z), new Vector3(0.22f, 0.18f, d + 0.8f), wood);
            // Gables are placed at both the front and the back, nudged slightly outward from each
            // face.
            foreach (float gableZ in new[] { frontZ - 0.025f, z + d * 0.5f + 0.025f })
            {
                Gable("Timbered gable", x, gableZ, w, plaster);
                Beam("Gable left frame", new Vector3(x - w * 0.5f, 3.06f, gableZ - 0.05f), new Vector3(x, 4.32f, gableZ - 0.05f), 0.14f, wood);
                Beam("Gable right frame", new Vector3(x, 4.32f, gableZ - 0.05f), new Vector3(x + w * 0.5f, 3.06f, gableZ - 0.05f), 0.14f, wood);
                Shape("Gable king post", PrimitiveType.Cube, new Vector3(x, 3.68f, gableZ - 0.06f), new Vector3(0.13f, 1.25f, 0.13f), wood);
            }

            // Weighty recessed oak door with iron straps and a forged latch.
            Shape("Door recess", PrimitiveType.Cube, new Vector3(x, 1.29f, frontZ - 0.09f), new Vector3(1.15f, 2.15f, 0.12f), darkStone);
            Shape("Oak door", PrimitiveType.Cube, new Vector3(x, 1.26f, frontZ - 0.17f), new Vector3(0.88f, 1.9f, 0.1f), wood);
            foreach (float strapY in new[] { 0.65f, 1.7f })
                Shape("Door iron strap", PrimitiveType.Cube, new Vector3(x, strapY, frontZ - 0.24f), new Vector3(0.8f, 0.065f, 0.025f), steel);
            Shape("Threshold", PrimitiveType.Cube, new Vector3(x, 0.13f, frontZ - 0.26f), new Vector3(1.3f, 0.18f, 0.45f), curb);
            Shape("Door handle", PrimitiveType.Sphere, new Vector3(x + 0.27f, 1.2f, frontZ - 0.28f), Vector3.one * 0.085f, gold);

            // Recessed paired frames, coloured diamond panes, crossbars, sills, and hinged shutters.
            foreach (int side in new[] { -1, 1 })
            {
                float wx = x + side * w * 0.31f;
                Shape("Recessed window", PrimitiveType.Cube, new Vector3(wx, 1.86f, frontZ - 0.085f), new Vector3(0.98f, 1.12f, 0.12f), wood);
                Shape("Amber window panes", PrimitiveType.Cube, new Vector3(wx, 1.86f, frontZ - 0.16f), new Vector3(0.76f, 0.9f, 0.025f), windowGlass);
                Shape("Window mullion", PrimitiveType.Cube, new Vector3(wx, 1.86f, frontZ - 0.19f), new Vector3(0.05f, 0.95f, 0.04f), wood);
                Shape("Window crossbar", PrimitiveType.Cube, new Vector3(wx, 1.88f, frontZ - 0.19f), new Vector3(0.8f, 0.055f, 0.04f), wood);
                Shape("Stone sill", PrimitiveType.Cube, new Vector3(wx, 1.29f, frontZ - 0.22f), new Vector3(1.12f, 0.13f, 0.3f), curb);
                foreach (int shutter in new[] { -1, 1 })
                    Shape("Window shutter", PrimitiveType.Cube, new Vector3(wx + shutter * 0.6f, 1.84f, frontZ - 0.1f), new Vector3(0.25f, 0.99f, 0.07f), wood);
            }
            Shape("Masonry chimney", PrimitiveType.Cube, new Vector3(x + 1.15f, 3.95f, z + 0.6f), new Vector3(0.62f, 1.85f, 0.72f), darkStone);
            Shape("Chimney cap", PrimitiveType.Cube, new Vector3(x + 1.15f, 4.93f, z + 0.6f), new Vector3(0.85f, 0.16f, 0.94f), curb);
            Shape("Chimney opening", PrimitiveType.Cube, new Vector3(x + 1.15f, 5.02f, z + 0.6f), new Vector3(0.5f, 0.025f, 0.6f), wood);

            // Signboard with hand-carved wood plaque.
            Shape("Carved signboard", PrimitiveType.Cube, new Vector3(x, 2.66f, frontZ - 0.23f), new Vector3(w * 0.68f, 0.38f, 0.15f), wood);
            // The sign text is a TextMesh built directly rather than through Shape, so it is
            // parented to the environment by hand.
            var sign = new GameObject(name + " sign").AddComponent<TextMesh>();
            sign.transform.SetParent(environmentParent);
            sign.transform.position = new Vector3(x, 2.66f, frontZ - 0.32f); sign.text = name;
            sign.fontSize = 48; sign.characterSize = 0.055f; sign.anchor = TextAnchor.MiddleCenter; sign.color = new Color(0.94f, 0.8f, 0.5f);

            // Separate wooden canopy over the entrance and porch.
            var canopy = Shape("Door canopy", PrimitiveType.Cube, new Vector3(x, 2.36f, frontZ - 0.4f), new Vector3(1.45f, 0.1f, 0.8f), shingles);
            // Tips the canopy 12 degrees about the x axis so it slopes rather than lying flat.
            canopy.transform.rotation = Quaternion.Euler(-12f, 0f, 0f);
        }

        /// <summary>
        /// RememberCombatIntent stores a null target for any command that is not "attack", so this
        /// is true while a cancel is waiting for acknowledgement.
        /// </summary>
        bool AttackStopPending
        {
            get { return attackIntentPending && attackIntentTarget == null; }
        }

        /// <summary>
        /// Reports whether the weapon is engaged on the given target and kind. It is false when the
        /// network is not ready, the player is dead or the id is empty.
        /// </summary>
        bool IsWeaponAttacking(string id, string kind)
        {
            if (!networkReady || PlayerHealth <= 0 || string.IsNullOrEmpty(id)) return false;
            // While an intent is unacknowledged, the locally sent command wins over server state,
            // so the UI reflects the click at once.
            if (attackIntentPending) return attackIntentTarget == id && attackIntentKind == kind;
            // A missing target kind in the server state counts as "monster".
            return ownState != null && ownState.target_id == id && (ownState.target_kind ?? "monster") == kind;
        }

        /// <summary>
        /// Returns true only if SendWorld actually advanced commandSequence. An unchanged sequence
        /// means nothing was sent, and no intent is recorded.
        /// </summary>
        bool SendCombatIntent(TownCommand command)
        {
            // Pending movement retries and approach interactions are dropped first, so they cannot
            // issue commands that override the combat intent.
            CancelBusyMoveRetry();
            CancelApproachInteraction();
            int sentSequence = commandSequence;
            SendWorld(command);
            if (commandSequence == sentSequence) return false;
            RememberCombatIntent(command);
            return true;
        }

        void RememberCombatIntent(TownCommand command)
        {
            attackIntentPending = true;
            attackIntentTarget = command.type == "attack" ? command.target_id : null;
            attackIntentKind = command.type == "attack" ? command.target_kind : null;
            // Keeps the sequence the server must echo back in last_seq before the local intent is
            // released.
            attackIntentSequence = command.seq;
        }

        void SyncCombatIntent(TownPlayerState self)
        {
            // Clears the pending intent on the first snapshot, on death, or once the server has
            // processed the command. With an intent sequence of 42, last_seq 41 keeps it pending
            // and 42 clears it.
            if (firstSnapshot || self.hp <= 0 || self.last_seq >= attackIntentSequence)
                attackIntentPending = false;
        }

        void StopWeaponAttack()
        {
            if (!networkReady) return;
            var command = new TownCommand();
            command.type = "cancel_attack";
            // Selection, pursuit and the notice change only if the cancel command was really sent.
            if (!SendCombatIntent(command)) return;
            selected = pursuing = false;
            ShowCastNotice("Attack stopped.", false);
            suppressWorldUntil = Time.frameCount + 2;
        }

        void BuildAuthoredTown()
        {
            // The world must be present as a Resources text asset; a missing asset or an
            // unexpected schema throws instead of building an empty town.
            var asset = Resources.Load<TextAsset>("World/quarador-main");
            if (!asset) throw new InvalidOperationException("Authored world missing. Run World/tools/compile_world.py.");
            authoredWorld = JsonUtility.FromJson<AuthoredWorld>(asset.text);
            if (authoredWorld.schema != 1) throw new InvalidOperationException("Unsupported world schema");
            // When the bounds reach z 1000 or more, a reduced copy keeps only roads, floors and
            // scenery with z below 25. Blockers and objects are still copied whole.
            var graveyardPreview = authoredWorld.bounds.max_z >= 1000 ? new AuthoredWorld {
                schema = 1, floor = 0, bounds = authoredWorld.bounds,
                roads = Array.FindAll(authoredWorld.roads, p => p.z < 25),
                floors = Array.FindAll(authoredWorld.floors ?? new TownPoint[0], p => p.z < 25),
                scenery = Array.FindAll(authoredWorld.scenery, p => p.z < 25),
                blocked = authoredWorld.blocked, objects = authoredWorld.objects
            } : authoredWorld;
            BuildAuthoredGeometry(graveyardPreview);
        }

        void BuildAuthoredGeometry(AuthoredWorld definition)
        {
            // Drops interior records whose renderers were all destroyed before new houses are
            // registered.
            ClearBuildingInteriors();
            authoredRoads.Clear();
            // Every road cell is recorded before any tile is drawn, so the set is complete when
            // RoadTile runs.
            foreach (var p in definition.roads) authoredRoads.Add(new Vector2Int(p.x, p.z));
            foreach (var p in definition.roads) RoadTile(p.x, p.z);
            foreach (var p in definition.floors ?? new TownPoint[0]) Shape("Crypt flagstone", PrimitiveType.Cube, new Vector3(p.x, -0.01f, p.z), new Vector3(.99f, .08f, .99f), darkStone);
            foreach (var p in definition.scenery)
            {
                // Only scenery scoped to "town" is drawn here, and kinds not listed below are
                // skipped silently.
                if (p.scope != "town") continue;
                switch (p.kind)
                {
                case "grave_wall": Shape("Graveyard stone fence", PrimitiveType.Cube, new Vector3(p.x, 0.38f, p.z), new Vector3(.96f, .76f, .96f), darkStone); Shape("Fence cap", PrimitiveType.Cube, new Vector3(p.x, .8f, p.z), new Vector3(1.04f, .12f, 1.04f), stone); break;
                case "crypt_wall": Shape("Crypt masonry", PrimitiveType.Cube, new Vector3(p.x, .8f, p.z), new Vector3(1,1.6f,1), darkStone); Shape("Crypt coping", PrimitiveType.Cube, new Vector3(p.x, 1.62f, p.z), new Vector3(1.04f,.12f,1.04f), stone); break;
                case "grave":
                    Shape("Grave slab", PrimitiveType.Cube, new Vector3(p.x, .07f, p.z - .1f), new Vector3(.72f, .14f, .9f), darkStone);
                    Shape("Headstone", PrimitiveType.Cube, new Vector3(p.x, .55f, p.z + .26f), new Vector3(.6f, 1, .2f), stone);
                    Shape("Headstone crown", PrimitiveType.Sphere, new Vector3(p.x, 1.02f, p.z + .26f), new Vector3(.61f, .34f, .22f), stone);
                    Shape("Inscription", PrimitiveType.Cube, new Vector3(p.x, .65f, p.z + .145f), new Vector3(.32f, .035f, .02f), darkStone);
                    break;
                case "crypt_gate": for (int side=-1;side<=1;side+=2){ Shape("Crypt gate pillar", PrimitiveType.Cube, new Vector3(p.x + side*2, 1.25f, p.z), new Vector3(1,2.5f,1), stone); Shape("Gate capital", PrimitiveType.Cube, new Vector3(p.x + side*2, 2.5f, p.z), new Vector3(1.15f,.2f,1.15f), darkStone);} Shape("Crypt lintel", PrimitiveType.Cube, new Vector3(p.x,2.75f,p.z),new Vector3(5,.5f,1), darkStone); break;
                case "house":
                    // int.MinValue stands for "no second door" and is what EnterableHouse tests
                    // for.
                    if (p.enterable) EnterableHouse(p.name, p.x, p.z, p.width, p.depth, roof, p.door_x, p.door_z, p.has_second_door ? p.second_door_x : int.MinValue, p.has_second_door ? p.second_door_z : int.MinValue);
                    else House(p.name, p.x, p.z, p.width, p.depth, roof);
                    break;
                case "landmark":
                    PlaceProvinceLandmark(p);
                    break;
                case "tree": Tree(p.x,p.z); break;
                case "wall": ModernWall(p.x, p.z, false); break;
                case "lantern": ModernLantern(p.x, p.z); break;
                case "rock": ModernBoulder(p.x, p.z); break;
                case "fountain": ModernFountain(p.x, p.z); break;
                }
            }
            StreetFinishing(definition);
            LayerTownVegetation(definition);
            // Batches are flushed after all scenery and finishing shapes are created.
            FlushVisualBatches();
            // Any cells added to `blocked` by the builders above, such as house perimeters, are
            // discarded. Only the authored blocker list remains.
            blocked.Clear();
            //Every server-authored navigation blocker must be represented locally before the first snapshot.
            foreach (var p in definition.blocked) blocked.Add(new Vector2Int(p.x, p.z));
            BuildWorldObjects(definition.objects);
        }

        void ClearBuildingInteriors()
        {
            // Unity's overloaded bool treats destroyed renderers as false. TrueForAll is also true
            // for an empty list, so entries with no renderers are removed as well.
            buildingInteriors.RemoveAll(entry => entry.cutawayRenderers.TrueForAll(renderer => !renderer));
        }

        /// <summary>A separate interior cuboid dormant until the server grants the resident entry.</summary>
        void EnterableHouse(string name, int x, int z, int w, int d, Material top, int doorX, int doorZ,
            int secondDoorX = int.MinValue, int secondDoorZ = int.MinValue)
        {
            // Order matters here. The wall ring is blocked first, the shell and room are built,
            // and only then are doorways carved, so the carve finds the shell's renderers.
            ResolveDoorCell(x, z, d, ref doorX, ref doorZ);
            BlockHousePerimeter(x, z, w, d, doorX, doorZ);
            var entry = new BuildingInteriorPresentation();
            BuildEnterableHouseShell(name, x, z, w, d, top, doorX, doorZ, entry.cutawayRenderers);
            BuildHouseInteriorRoom(name, x, z, w, d, doorX, doorZ);
            CarveAuthoredDoorway(x, z, w, d, doorX, doorZ, entry.cutawayRenderers);
            if (secondDoorX != int.MinValue && secondDoorZ != int.MinValue)
            {
                // BlockHousePerimeter exempts only the first door, so the second door cell has to
                // be unblocked here.
                blocked.Remove(new Vector2Int(secondDoorX, secondDoorZ));
                CarveAuthoredDoorway(x, z, w, d, secondDoorX, secondDoorZ, entry.cutawayRenderers);
            }
            entry.interiorBounds = InteriorBounds(x, z, w, d);
            buildingInteriors.Add(entry);
        }

        void CarveAuthoredDoorway(int x, int z, int w, int d, int doorX, int doorZ,
            List<Renderer> cutaway)
        {
            // A door on the westmost or eastmost column means the opening is cut in an east or
            // west wall; otherwise it is cut in a north or south wall.
            bool eastWest = doorX == x - w / 2 || doorX == x + w / 2;
            // This is the coordinate of that wall plane. For x=10, w=6 and doorX=13, the wall lies
            // at x=13.
            float wall = eastWest ? x + (doorX < x ? -w : w) * 0.5f : z + (doorZ < z ? -d : d) * 0.5f;
            // The opening spans 0.66 on each side of the door cell along the wall, 1.32 in total.
            float a = (eastWest ? doorZ : doorX) - 0.66f;
            float b = (eastWest ? doorZ : doorX) + 0.66f;
            // Scans every active renderer under the environment, including those of other
            // buildings. Renderers hidden by an earlier carve are inactive and are not returned
            // again.
            var renderers = environmentParent.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                var bounds = renderer.bounds;
                // Skips anything wholly above the 2.5 opening height or below 0.16.
                if (bounds.min.y > 2.5f || bounds.max.y < 0.16f) continue;
                float plane = eastWest ? bounds.min.x : bounds.min.z;
                float farPlane = eastWest ? bounds.max.x : bounds.max.z;
                float start = eastWest ? bounds.min.z : bounds.min.x;
                float finish = eastWest ? bounds.max.z : bounds.max.x;
                // Keeps only renderers within 0.55 of the wall plane that overlap the opening
                // span.
                if (plane > wall + .55f || farPlane < wall - .55f || start >= b || finish <= a) continue;
                string text = renderer.name.ToLowerInvariant();
                // Only renderers whose names look like wall-type parts are cut. Doors, posts and
                // other trim stay intact.
                if (!(text.Contains("wall") || text.Contains("partition") || text.Contains("belt") || text.Contains("window") || text.Contains("foundation") || text.Contains("shrub") || text.Contains("sill"))) continue;

                var gameObject = renderer.gameObject;
                var mat = renderer.sharedMaterial;
                // The bounds were read above, before the object is destroyed. Whether it was a
                // cutaway part is remembered so its replacement pieces can inherit that role.
                bool wasCutaway = cutaway.Remove(renderer);
                // Destroy takes effect at frame end, so deactivating first hides the object
                // immediately.
                gameObject.SetActive(false);
                UnityEngine.Object.Destroy(gameObject);

                void Segment(float from, float to)
                {
                    if (to - from < 0.05f) return;
                    var center = bounds.center; var size = bounds.size;
                    if (eastWest) { center.z = (from + to) * 0.5f; size.z = to - from; }
                    else { center.x = (from + to) * 0.5f; size.x = to - from; }
                    var piece = Shape("Doorway trimmed " + renderer.name, PrimitiveType.Cube, center, size, mat);
                    if (wasCutaway) TrackCutaway(piece, cutaway);
                }
                // Rebuilds the parts on either side of the opening. With wall bounds from 7 to 13
                // and a door at 10, the pieces span 7 to 9.34 and 10.66 to 13. Pieces thinner than
                // 0.05 are skipped.
                Segment(start, Mathf.Min(a, finish));
                Segment(Mathf.Max(b, start), finish);
                // Objects taller than the opening get a lintel that fills the span between 2.5 and
                // their original top.
                if (bounds.max.y <= 2.5f) continue;
                var lintelCenter = bounds.center; var lintelSize = bounds.size;
                lintelCenter.y = (bounds.max.y + 2.5f) * .5f;
                lintelSize.y = bounds.max.y - 2.5f;
                if (eastWest) { lintelCenter.z = doorZ; lintelSize.z = b - a; }
                else { lintelCenter.x = doorX; lintelSize.x = b - a; }
                var lintel = Shape("Authored entrance lintel", PrimitiveType.Cube, lintelCenter, lintelSize, mat);
                if (wasCutaway) TrackCutaway(lintel, cutaway);
            }
            var threshold = new Vector3(doorX, 0.1f, doorZ);
            // The threshold is rotated to lie across the opening in either orientation.
            Shape("Authored entrance threshold", PrimitiveType.Cube, threshold, eastWest ? new Vector3(.8f, .12f, 1.3f) : new Vector3(1.3f, .12f, .8f), curb);
        }

        static void ResolveDoorCell(int cx, int cz, int d, ref int doorX, ref int doorZ)
        {
            //Compatibility fallback is load-time/plugin construction only, never a gameplay RPC.
            if (doorX == 0 && doorZ == 0) {
                doorX = cx;
                doorZ = cz - d / 2;
            }
        }

        /// <summary>Conservative visitable floor bounds, retaining generous head-height clearance inside walls.</summary>
        static Bounds InteriorBounds(int cx, int cz, int w, int d)
        {
            // Insets each side by 0.35 and then pads the size by 0.2. For cx=10 and w=6, that
            // gives x from 7.35 to 12.65 and a width of 5.5.
            float minX = cx - w * .5f + .35f, maxX = cx + w * .5f - .35f;
            float minZ = cz - d * .5f + .35f, maxZ = cz + d * .5f - .35f;
            // Vertically the box runs from -0.25 to 2.95.
            return new Bounds(new Vector3((minX + maxX) * .5f, 1.35f, (minZ + maxZ) * .5f), new Vector3(maxX - minX + .2f, 3.2f, maxZ - minZ + .2f));
        }

        void BlockHousePerimeter(int cx, int cz, int w, int d, int doorX, int doorZ)
        {
            int minX=cx-w/2,maxX=cx+w/2,minZ=cz-d/2,maxZ=cz+d/2;
            // Blocks only the outer ring of the footprint, leaving the inside walkable. The door
            // is exempt only if it lies exactly on that ring.
            for(int x=minX;x<=maxX;x++)for(int z=minZ;z<=maxZ;z++) if(x<=minX||x>=maxX||z<=minZ||z>=maxZ) if(!(x==doorX&&z==doorZ)) blocked.Add(new Vector2Int(x,z));
        }

        void TrackCutaway(GameObject piece, ICollection<Renderer> cutaway)
        {
            // Pieces that are missing or have no Renderer are ignored rather than added to the
            // list.
            if (!piece) return;
            var renderer = piece.GetComponent<Renderer>();
            if (renderer) cutaway.Add(renderer);
        }
    }
}

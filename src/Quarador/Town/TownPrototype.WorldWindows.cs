/*
 * Draws short combat and torch effects in the world, fades scenery that hides the player from the
 * camera, and closes windows once the player can no longer reach what opened them. Strike is a
 * coroutine that animates throwaway line renderers and destroys them when done. WorldFlame and
 * HouseSconce build torch meshes and point lights under the environment. TickWorldOcclusion keeps
 * per-renderer fade levels in cutawayLevels and writes them through the _Cutaway property.
 * BindWorldPanel and BindContainerSource record a WorldWindowSource for each open window.
 * TickWorldWindowReach then checks those sources with WorldWindowWithinReach and closes any window
 * whose source fails.
 */
using System.Collections;
using ArMmo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Timing uses unscaled delta time, so the effect still plays while timeScale is zero. A
        /// gap over 2.3 units draws a flying arrow; a shorter one draws a melee crescent. Both
        /// paths end with the same spark burst at the target.
        /// </summary>
        private System.Collections.IEnumerator Strike(Vector3 from, Vector3 to)
        {
            Vector3 forward = (to - from).normalized;
            // If from and to differ only in height, forward is parallel to up and side comes out
            // as a zero vector.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            if (Vector3.Distance(from, to) > 2.3f)
            {
                LineRenderer arrow = WeaponLine("Weapon arrow", 3, 0.055f);
                // Flight time is distance divided by 18, kept between 0.08 and 0.26 seconds: 3
                // units gives about 0.167 s, and 9 units would give 0.5 s, clamped to 0.26 s.
                float duration = Mathf.Clamp(Vector3.Distance(from, to) / 18f, 0.08f, 0.26f);
                for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
                {
                    Vector3 head = Vector3.Lerp(from, to, t / duration);
                    // The three points trail the moving head by 0.55 and 0.12 units, so the arrow
                    // keeps a fixed length as it flies.
                    arrow.SetPosition(0, head - forward * 0.55f);
                    arrow.SetPosition(1, head - forward * 0.12f);
                    arrow.SetPosition(2, head);
                    yield return null;
                }
                Destroy(arrow.gameObject);
            }
            else
            {
                LineRenderer arc = WeaponLine("Weapon crescent", 17, 0.095f);
                // The slash always lasts 0.2 s while its width shrinks linearly to zero.
                for (float t = 0f; t < 0.2f; t += Time.unscaledDeltaTime)
                {
                    float phase = t / 0.2f;
                    arc.widthMultiplier = 0.095f * (1f - phase);
                    for (int i = 0; i < 17; i++)
                    {
                        // Angles span -1.2 to 1.2 radians across the 17 points, and the whole span
                        // turns a further 0.6 radians over the slash, so the crescent sweeps as it
                        // fades.
                        float angle = Mathf.Lerp(-1.2f, 1.2f, i / 16f) + phase * 0.6f;
                        // The crescent is centred 65% of the way to the target. It reaches 0.65
                        // units to each side and 0.28 units forward, and tilts over 0.45 units of
                        // height from first point to last.
                        arc.SetPosition(i, Vector3.Lerp(from, to, 0.65f) +
                            side * Mathf.Sin(angle) * 0.65f +
                            forward * Mathf.Cos(angle) * 0.28f +
                            Vector3.up * ((i / 16f - 0.5f) * 0.45f));
                    }
                    yield return null;
                }
                Destroy(arc.gameObject);
            }
            LineRenderer[] sparks = new LineRenderer[5];
            for (int i = 0; i < sparks.Length; i++) sparks[i] = WeaponLine("Impact spark", 2, 0.045f);
            for (float t = 0f; t < 0.16f; t += Time.unscaledDeltaTime)
            {
                float phase = t / 0.16f;
                for (int i = 0; i < sparks.Length; i++)
                {
                    // Each spark's angle steps by a fixed 2.39996 radians, which spreads the five
                    // directions around the side–up plane.
                    float angle = i * 2.39996f;
                    // The small forward term tilts every spark slightly away from the attacker.
                    Vector3 direction = (side * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle) + forward * 0.2f).normalized;
                    sparks[i].widthMultiplier = 0.045f * (1f - phase);
                    // Over 0.16 s each spark's base moves 0.35 units outward while its tail length
                    // shrinks from 0.12 to zero.
                    sparks[i].SetPosition(0, to + direction * phase * 0.35f);
                    sparks[i].SetPosition(1, to + direction * (phase * 0.35f + 0.12f * (1f - phase)));
                }
                yield return null;
            }
            foreach (LineRenderer spark in sparks) Destroy(spark.gameObject);
        }

        /// <summary>
        /// Builds a new upright quad, 0.32 wide and 0.43 tall times scale, with its base at the
        /// given position and a 25° yaw. Each call creates its own mesh and adds it to
        /// architectureMeshes. The flame material is loaded once and then reused.
        /// </summary>
        private void WorldFlame(Vector3 position, Transform parent = null, float scale = 1f)
        {
            if (!flameSurface) flameSurface = Resources.Load<Material>("TownArt/Flame");
            Mesh mesh = new Mesh { name = "Living torch flame" };
            mesh.vertices = new[]
            {
                new Vector3(-0.16f, 0f, 0f) * scale, new Vector3(-0.16f, 0.43f, 0f) * scale,
                new Vector3(0.16f, 0.43f, 0f) * scale, new Vector3(0.16f, 0f, 0f) * scale
            };
            mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            mesh.triangles = new[] { 0,1,2, 0,2,3 }; mesh.RecalculateBounds();
            architectureMeshes.Add(mesh);
            GameObject flame = new GameObject("Living flame", typeof(MeshFilter), typeof(MeshRenderer));
            // When no parent is given, the flame goes under environmentParent.
            flame.transform.SetParent(parent ? parent : environmentParent, false);
            flame.transform.position = position; flame.transform.rotation = Quaternion.Euler(0f, 25f, 0f);
            flame.GetComponent<MeshFilter>().sharedMesh = mesh; flame.GetComponent<MeshRenderer>().sharedMaterial = flameSurface;
            flame.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
        }

        private void HouseSconce(float x, float z)
        {
            // The bracket sits at the wall point. The mount, cup, flame and light stand 0.25 units
            // out toward negative z, with the light a further 0.1 units out and above the flame.
            Shape("Torch bracket", PrimitiveType.Cube, new Vector3(x, 1.72f, z), new Vector3(0.14f, .48f, .1f), WroughtIron(), null);
            Beam("Torch mount", new Vector3(x, 1.61f, z), new Vector3(x, 1.68f, z-0.25f), 0.045f, WroughtIron());
            Shape("Torch cup", PrimitiveType.Cylinder, new Vector3(x, 1.76f, z-0.25f), new Vector3(0.2f,0.12f,0.2f), WroughtIron(), null);
            WorldFlame(new Vector3(x, 1.83f, z-0.25f));
            Light l = new GameObject("Warm torchlight").AddComponent<Light>(); l.transform.SetParent(environmentParent, false);
            l.transform.position = new Vector3(x,1.97f,z-0.35f); l.color=new Color(1f,0.43f,0.12f); l.type=LightType.Point;
            l.range=3f; l.intensity=1.9f; l.shadows=LightShadows.None;
            // The flicker seed is taken from the sconce position, and the base intensity matches
            // the light's starting 1.9.
            TownFirelight flicker = l.gameObject.AddComponent<TownFirelight>(); flicker.Light=l; flicker.BaseIntensity=1.9f; flicker.Seed=x+z;
        }
        private void TickWorldOcclusion(bool force = false)
        {
            if (!player || !View) return;
            // A loaded region's environment takes priority over the town environment.
            Transform root = regionEnvironment ? regionEnvironment : townEnvironment;
            if (!root) return;
            if (root != occlusionRoot)
            {
                // Restore the outgoing roof before rebuilding the surface list;
                // otherwise one invisible building leaks into the next dungeon.
                foreach (System.Collections.Generic.KeyValuePair<Renderer, float> oldRoof in cutawayLevels)
                    if (oldRoof.Key)
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        oldRoof.Key.GetPropertyBlock(block);
                        block.SetFloat("_Cutaway", 1f);
                        oldRoof.Key.SetPropertyBlock(block);
                    }
                occlusionRoot = root;
                // The true argument also collects renderers on inactive objects, so the list stays
                // valid when they are turned on later.
                var surfaces = new System.Collections.Generic.List<Renderer>(root.GetComponentsInChildren<Renderer>(true));
                if (townEnvironment && townEnvironment != root && townEnvironment.gameObject.activeSelf)
                    surfaces.AddRange(townEnvironment.GetComponentsInChildren<Renderer>(true));
                // Only renderers whose shared material uses one of these three shaders can be
                // faded.
                occlusionSurfaces = surfaces.FindAll(r => r && r.sharedMaterial && (
                    r.sharedMaterial.shader.name == "Quarador/World Surface" ||
                    r.sharedMaterial.shader.name == "Quarador/Layered Foliage" ||
                    r.sharedMaterial.shader.name == "Quarador/Civic Atlas")).ToArray();
                // Resetting nextOcclusion lets this same call run a full pass at once.
                cutawayLevels.Clear(); nextOcclusion = 0f;
            }
            // Without force, passes run at most every 0.1 s of unscaled time.
            if (!force && Time.unscaledTime < nextOcclusion) return;
            nextOcclusion = Time.unscaledTime + 0.1f;
            Vector3 anchor = player.position + Vector3.up * 1.05f;
            // Builds the camera ray that passes through the player's chest anchor, so anything it
            // hits before the anchor is between camera and player.
            Ray cameraRay = View.ScreenPointToRay(View.WorldToScreenPoint(anchor));
            float cameraDistance = Vector3.Distance(anchor, cameraRay.origin);
            foreach (Renderer roof in occlusionSurfaces)
            {
                if (!roof) continue;
                // A renderer counts as blocking only if it is enabled and over 0.18 units tall.
                // Its bounds must be within 10 units of the anchor and be hit by the ray at least
                // 0.15 units before the anchor.
                bool blocksLineOfSight = roof.enabled && roof.bounds.size.y > 0.18f &&
                    roof.bounds.SqrDistance(anchor) < 10f * 10f &&
                    roof.bounds.IntersectRay(cameraRay, out float roofDistance) &&
                    roofDistance < cameraDistance - 0.15f;
                // A renderer with no stored level is treated as fully shown (1).
                float current = cutawayLevels.TryGetValue(roof, out float stored) ? stored : 1f;
                float target = blocksLineOfSight ? 0.12f : 1f;
                // Each pass moves 0.35 toward the target. Going from 1 to 0.12 steps 0.65, 0.30,
                // 0.12, which takes three passes or about 0.3 s. With force the level jumps
                // straight to the target.
                float next = force ? target : Mathf.MoveTowards(current, target, 0.35f);
                if (!Mathf.Approximately(current, next))
                {
                    cutawayLevels[roof] = next;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    roof.GetPropertyBlock(block);
                    block.SetFloat("_Cutaway", next);
                    roof.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// A null NPC gives a null source, which WorldWindowWithinReach treats as always in reach.
        /// </summary>
        private WorldWindowSource NpcWindowSource(TownNpc npc)
        {
            return npc == null ? null : new WorldWindowSource
            {
                map = currentRegion?.id, floor = currentRegion?.floor ?? 0,
                kind = "npc", id = npc.id, tile = new Vector2Int(npc.x, npc.z)
            };
        }

        /// <summary>
        /// Finds the closest NPC with the role that is strictly under 2.101 tiles from the player.
        /// For the trainer role, the NPC with id warden also counts.
        /// </summary>
        private TownNpc NearbyService(string role)
        {
            if (ownState == null) return null;
            TownNpc nearest = null;
            float nearestDistance = 2.101f;
            foreach (TownNpc npc in currentRegion?.npcs ?? System.Array.Empty<TownNpc>())
            {
                if (npc.role != role && !(role == "trainer" && npc.id == "warden")) continue;
                float distance = Vector2.Distance(new Vector2(ownState.x, ownState.z), new Vector2(npc.x, npc.z));
                if (distance < nearestDistance) { nearest = npc; nearestDistance = distance; }
            }
            return nearest;
        }

        private void BindWorldPanel(string page)
        {
            // Clearing first means any page that matches no branch below gets no reach check.
            panelSource = null;
            if (!networkMode || currentRegion == null) return;
            if (page.StartsWith("NPC: "))
            {
                // The text after the five-character "NPC: " prefix is the NPC id.
                TownNpc npc = System.Array.Find(currentRegion.npcs ?? System.Array.Empty<TownNpc>(), n => n.id == page.Substring(5));
                panelSource = NpcWindowSource(npc);
            }
            else if (page == "Loot" && !string.IsNullOrEmpty(selectedLootEvent))
            {
                TownReward reward = SelectedLoot;
                TownCorpse corpse = worldCorpses.TryGetValue(selectedLootEvent, out WorldCorpse view) ? view.state : null;
                // Position and map come from the reward when there is one, and from the corpse
                // only when there is no reward.
                if (reward != null || corpse != null)
                    panelSource = new WorldWindowSource {
                        map = reward?.map_id ?? corpse.map_id, floor = currentRegion.floor,
                        kind = "corpse", id = selectedLootEvent, tile = new Vector2Int(reward?.x ?? corpse.x, reward?.z ?? corpse.z) };
            }
            else if (page.StartsWith("Use With: "))
            {
                // The text after the ten-character "Use With: " prefix is the world object id.
                TownWorldObject world = System.Array.Find(worldObjects, o => o.id == page.Substring(10));
                if (world != null)
                    panelSource = new WorldWindowSource { map = currentRegion.id, floor = currentRegion.floor,
                        kind = "object", id = world.id, tile = new Vector2Int(world.x, world.z) };
            }
            else if (page == "Bank" || page == "Mail" || page == "Mailbox" || page == "Depot")
                panelSource = NpcWindowSource(NearbyService("depot"));
            else if (page == "Training" || page == "Trainer")
                panelSource = NpcWindowSource(NearbyService("trainer"));
        }

        private bool WorldWindowWithinReach(WorldWindowSource source)
        {
            // Windows with no world source never close for distance.
            if (source == null) return true;
            if (!networkReady || ownState == null || PlayerHealth <= 0 ||
                source.map != currentRegion?.id || source.floor != currentRegion?.floor) return false;
            if (source.kind == "npc")
            {
                TownNpc npc = System.Array.Find(currentRegion.npcs ?? System.Array.Empty<TownNpc>(), n => n.id == source.id);
                // NPCs use a 2.101-tile radius plus a clear line rather than BesideInteraction,
                // which fits NearbyService's search radius.
                return npc != null && Vector2.Distance(new Vector2(ownState.x, ownState.z), new Vector2(npc.x, npc.z)) <= 2.101f &&
                    ClearLineBetween(new Vector2Int(Mathf.RoundToInt(ownState.x), Mathf.RoundToInt(ownState.z)), new Vector2Int(npc.x, npc.z));
            }
            if (source.kind == "corpse")
            {
                TownReward reward = System.Array.Find(townRewards, r => r.event_id == source.id);
                TownCorpse corpse = worldCorpses.TryGetValue(source.id, out WorldCorpse view) ? view.state : null;
                if (reward == null && corpse == null) return false;
                // The stored tile is refreshed here, using the corpse's position ahead of the
                // reward's, before the final adjacency check.
                source.tile = new Vector2Int(corpse?.x ?? reward.x, corpse?.z ?? reward.z);
                double expiresAt = corpse?.expires_at_ms ?? reward.expires_at_ms;
                // An expiry of zero or less means the loot never expires.
                if (expiresAt > 0 && EstimatedWorldTime >= expiresAt) return false;
            }
            else if (source.kind == "object" && !System.Array.Exists(worldObjects, o => o.id == source.id)) return false;
            return BesideInteraction(source.tile);
        }

        /// <summary>
        /// Walks parent_id links up to backpack or depot. It returns null when an id is missing or
        /// unknown, or when the seen set finds a loop.
        /// </summary>
        private string ContainerRoot(string id)
        {
            var seen = new System.Collections.Generic.HashSet<string>();
            var containers = townProfile?.loadout?.containers;
            while (!string.IsNullOrEmpty(id) && seen.Add(id))
            {
                if (id == "backpack" || id == "depot") return id;
                ArMmo.InventoryView.Container container = System.Array.Find(containers ?? System.Array.Empty<ArMmo.InventoryView.Container>(), c => c.id == id);
                if (container == null) return null;
                id = container.parent_id;
            }
            return null;
        }

        private void BindContainerSource(string id)
        {
            // Only containers under the depot are bound. They reuse the depot's recorded source
            // when there is one, otherwise the nearest depot NPC.
            if (ContainerRoot(id) != "depot") return;
            if (containerSources.TryGetValue("depot", out WorldWindowSource depot)) containerSources[id] = depot;
            else if (NpcWindowSource(NearbyService("depot")) is WorldWindowSource source) containerSources[id] = source;
        }

        private void TickWorldWindowReach()
        {
            if (!networkMode) return;
            if (MerchantOpen && !WorldWindowWithinReach(merchantSource)) CloseMerchant();
            if (menuVisible && !WorldWindowWithinReach(panelSource)) CloseMmo();
            // Walks a copy of the keys so windows can be closed during the loop.
            foreach (string id in new System.Collections.Generic.List<string>(containerWindows.Keys))
            {
                string root = ContainerRoot(id);
                if (root == "backpack") containerSources.Remove(id);
                else if (root == "depot")
                {
                    if (!containerSources.ContainsKey(id)) BindContainerSource(id);
                    if (!containerSources.TryGetValue(id, out WorldWindowSource source) || !WorldWindowWithinReach(source)) CloseContainerWindow(id);
                }
                else if (townProfile?.loadout?.containers != null) CloseContainerWindow(id);
            }
        }
    }
}

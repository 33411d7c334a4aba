/*
 * Plays a timed lightning spell from the caster to a target tile, built from line renderers, two
 * ground quads, optional point lights and throttled one-shot sounds. The file also holds
 * serializable placement records for ambient and festival worlds, a hover hint for loot, and
 * static wayfinding helpers. Play creates the effect and Initialize builds its children once;
 * Update then advances age by unscaled time and calls Evaluate, which repositions and recolours
 * every element mostly from age alone. Static counters, checked together with
 * TownSpellcraftEffect's, cap simultaneous effects and lights, and OnDestroy releases them.
 * Wayfinding turns a region's NPCs, portals and objects into landmarks filtered by bounds,
 * exploration and safe zones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Quarador.Town
{
    public sealed class TownLightningBoltEffect : MonoBehaviour
    {
        /// <summary>
        /// Phase timings in seconds: charging ends at 0.20, the bolt then flies for 0.07, so its
        /// tip reaches the target exactly at ImpactTime 0.27. The tile aura fades over 0.44 after
        /// impact, and the whole object is removed at 1.30.
        /// </summary>
        public const float ChargeTime = .20f, FlightTime = .07f, ImpactTime = .27f, AuraTime = .44f, Lifetime = 1.30f;
        /// <summary>
        /// Both caps are checked against this class's count plus TownSpellcraftEffect's, so the two
        /// spell presentations share one budget.
        /// </summary>
        private const int MaximumEffects = 16, MaximumLights = 4;
        /// <summary>
        /// Components above 1 make these HDR colours; ColorLine clamps only alpha, never RGB.
        /// </summary>
        private static readonly Color Blue = new Color(.08f, .40f, 1.8f), White = new Color(1.8f, 1.95f, 2.0f), Violet = new Color(.40f, .16f, 1.25f);
        /// <summary>
        /// Shared by every instance; incremented in Awake and PointLight, decremented in OnDestroy.
        /// </summary>
        private static int activeEffects, activeLights;
        /// <summary>
        /// Built lazily by the first Ground call and then reused by every aura of every instance.
        /// </summary>
        private static Mesh groundMesh;
        /// <summary>
        /// Starting at -10 lets the first charge and thunder sounds pass their throttles.
        /// </summary>
        private static float lastThunder = -10f, lastCharge = -10f;
        private readonly List<Light> lights = new List<Light>();
        private readonly List<LineRenderer> allLines = new List<LineRenderer>();
        private MaterialPropertyBlock groundBlock;
        private LineRenderer bolt, core, fringe, flare;
        private LineRenderer[] charge, branches, sparks, groundArcs;
        private MeshRenderer casterAura, tileAura;
        private Light casterLight, hitLight;
        private AudioSource sound;
        private Transform source, target, viewer;
        private Vector3 fallback, from, end, impact;
        private Material ribbon, aura;
        private int seed;
        private float age;
        private bool initialized, hit, reduced, chargedSound;

        public float Age { get { return age; } }
        public Vector3 ImpactPoint { get { return impact; } }
        public static int ActiveEffects { get { return activeEffects; } }
        public static int ActiveLights { get { return activeLights; } }
        /// <summary>
        /// Returns null when the caster is gone or a cap is reached, so callers must handle a
        /// missing effect.
        /// </summary>
        public static TownLightningBoltEffect Play(Transform parent, Transform caster, Transform victim, Vector3 confirmedPoint, Transform listener, int variation, bool reducedEffects)
        {
            // Example: with MaximumEffects reached by three lightning effects plus the rest as
            // spellcraft effects, the sum check refuses a new one even though this class alone is
            // under 16.
            if (!caster || activeEffects >= MaximumEffects || activeEffects + TownSpellcraftEffect.ActiveEffects >= TownSpellcraftEffect.MaximumEffects) return null;
            var go = new GameObject("Mage presentation · Lightning Bolt"); go.transform.SetParent(parent, false);
            var component = go.AddComponent<TownLightningBoltEffect>(); component.Initialize(caster, victim, confirmedPoint, listener, variation, reducedEffects); return component;
        }
        /// <summary>
        /// AddComponent runs Awake at once, so the effect is counted even if Initialize then
        /// destroys it; OnDestroy balances the count.
        /// </summary>
        void Awake() { activeEffects++; groundBlock = new MaterialPropertyBlock(); }
        private void Initialize(Transform caster, Transform victim, Vector3 confirmedPoint, Transform listener, int variation, bool reducedEffects)
        {
            source = caster; target = victim; viewer = listener; fallback = confirmedPoint; seed = variation; reduced = reducedEffects;
            ribbon = Resources.Load<Material>("TownArt/SpellRibbon"); aura = Resources.Load<Material>("TownArt/Lightning/Aura");
            // initialized stays false on this path, so Evaluate does nothing until the deferred
            // Destroy removes the object.
            if (!ribbon || !aura) { Debug.LogError("Lightning presentation materials missing."); Destroy(gameObject); return; }
            bolt = Line("Electric blue corona", 25); core = Line("White hot core", 25); fringe = Line("Violet fringe", 25); flare = Line("Release flare", 2);
            // Reduced mode cuts the number of arcs, branches, sparks and tile currents; the last
            // argument is points per line.
            charge = Lines("Caster electrical arc", reduced ? 2 : 5, 13); branches = Lines("Forked discharge", reduced ? 2 : 6, 9); sparks = Lines("Impact sparks", reduced ? 5 : 14, 3); groundArcs = Lines("Tile current", reduced ? 3 : 7, 9);
            casterAura = Ground("Caster blue aura", true); tileAura = Ground("Target tile blue aura", false);
            // Lights are made only at full effects, and PointLight may still return null at the
            // light cap, so every later use checks them.
            if (!reduced) { casterLight = PointLight("Caster blue illumination", 3.2f); hitLight = PointLight("Impact blue illumination", 3.5f); }
            // Spatial blend 0 plays the sound as 2D; distance is instead applied through Hearing
            // as a volume factor.
            sound = gameObject.AddComponent<AudioSource>(); sound.playOnAwake = false; sound.spatialBlend = 0; sound.priority = 110;
            // Evaluating at age 0 places and shows the first frame before the first Update.
            initialized = true; Evaluate(0);
        }
        private LineRenderer[] Lines(string name, int count, int points) { var result = new LineRenderer[count]; for (int i = 0; i < count; i++) result[i] = Line(name + " " + i, points); return result; }
        private LineRenderer Line(string name, int points)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            // Widths of 1 make widthMultiplier, set in ColorLine, the actual width; lines stay
            // hidden until ColorLine enables them.
            var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = ribbon; line.positionCount = points; line.useWorldSpace = true; line.startWidth = line.endWidth = 1; line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.enabled = false; allLines.Add(line); return line;
        }
        private MeshRenderer Ground(string name, bool round)
        {
            if (!groundMesh)
            {
                // A unit quad on the XZ plane centred on the origin, so a localScale of (size, 1,
                // size) makes it size units across.
                groundMesh = new Mesh { name = "Lightning ground quad" }; groundMesh.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) };
                groundMesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right }; groundMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; groundMesh.RecalculateNormals();
            }
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(transform, false); go.GetComponent<MeshFilter>().sharedMesh = groundMesh;
            var renderer = go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = aura; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.enabled = false; return renderer;
        }
        private Light PointLight(string name, float range)
        {
            // Returns null at the shared cap; each created light adds one to activeLights and to
            // this instance's list.
            if (activeLights + TownSpellcraftEffect.ActiveLights >= MaximumLights) return null;
            var go = new GameObject(name); go.transform.SetParent(transform, false); var light = go.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(.12f, .42f, 1); light.range = range; light.intensity = 0;
            light.shadows = LightShadows.None; light.renderMode = LightRenderMode.ForcePixel; lights.Add(light); activeLights++; return light;
        }
        /// <summary>
        /// A line shows only when opacity exceeds 0.005, so faded layers stop drawing instead of
        /// rendering invisibly.
        /// </summary>
        private static void ColorLine(LineRenderer line, Color tint, float width, float opacity) { line.enabled = opacity > .005f; line.widthMultiplier = width; line.startColor = line.endColor = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(opacity)); }
        private float Noise(float i, float t)
        {
            // Hashes the truncated index, the seed and time quantised to 1/48 second, so a given
            // point's offset holds steady within each 1/48 s step and the pattern differs per
            // seed.
            int hash = (int)i * 374761393 ^ seed * 668265263 ^ Mathf.FloorToInt(t * 48f) * 1274126177; uint x = (uint)(hash ^ (hash >> 13)) * 1274126177u;
            // The low 16 bits span 0 to 65535; dividing by 32767.5 gives 0 to 2, and subtracting 1
            // gives roughly -1 to 1.
            return ((x & 65535u) / 32767.5f) - 1;
        }
        private void Zigzag(LineRenderer line, Vector3 a, Vector3 b, float spread, float time)
        {
            // Side is the horizontal perpendicular of the path; when a and b are vertically
            // aligned the cross product normalises to zero, so world right is used instead.
            var side = Vector3.Cross((b - a).normalized, Vector3.up).normalized; if (side.sqrMagnitude < .1f) side = Vector3.right;
            for (int point = 0; point < line.positionCount; point++)
            {
                // edge is 0 at the first and last point, pinning the line to a and b; with 25
                // points, point 12 has t = 0.5, the midpoint.
                float t = point / (float)(line.positionCount - 1), edge = point == 0 || point == line.positionCount - 1 ? 0 : 1;
                // Noise at point and point + 31 gives independent sideways and vertical jitter,
                // each scaled by spread.
                line.SetPosition(point, Vector3.Lerp(a, b, t) + (side * Noise(point, time) + Vector3.up * Noise(point + 31, time)) * spread * edge);
            }
        }
        private void GroundGlow(MeshRenderer renderer, Vector3 point, float size, float opacity, bool round, float time)
        {
            // The quad is raised 0.065 above the point so it sits over the ground surface.
            renderer.enabled = opacity > .005f; renderer.transform.position = point + Vector3.up * .065f; renderer.transform.localScale = new Vector3(size, 1, size);
            // One property block per instance serves both auras; each SetPropertyBlock applies the
            // values current at that call.
            var block = groundBlock; block.SetColor("_Tint", Blue); block.SetFloat("_Fade", opacity); block.SetFloat("_Phase", time); block.SetFloat("_Round", round ? 1 : 0); renderer.SetPropertyBlock(block);
        }
        private float Hearing()
        {
            // With no listener the volume factor is 1; otherwise distance is measured to whichever
            // end of the bolt is nearer.
            if (!viewer) return 1; float nearest = Mathf.Min(Vector3.Distance(viewer.position, from), Vector3.Distance(viewer.position, end));
            // Linear falloff to silence at 18 units; a listener 9 units away gets 0.5.
            return Mathf.Clamp01(1 - nearest / 18);
        }
        public void Evaluate(float elapsed)
        {
            // age comes from the caller, so the effect can be driven externally, but hit and
            // chargedSound only ever turn on.
            if (!initialized) return; age = elapsed;
            // Every line is hidden first; only those re-enabled by ColorLine below show in this
            // frame.
            foreach (LineRenderer line in allLines) line.enabled = false;
            // Losing the caster before impact removes the effect; after impact it keeps the last
            // from position and plays out. This also keeps source non-null for the charge loop
            // below.
            if (!source && age < ImpactTime) { Destroy(gameObject); return; }
            if (source) from = source.position + Vector3.up * 1.15f + source.forward * .22f;
            // The end follows the target, or the confirmed point, until the hit, then stays fixed.
            if (!hit) end = (target ? target.position : fallback) + Vector3.up * .85f;
            // Smoothstep rise from 0 to 1 over the charge, then a linear fade over 0.13 s; at age
            // 0.265 it is 1 - 0.065/0.13 = 0.5, and it reaches 0 at 0.33.
            float chargeAlpha = age < ChargeTime ? Mathf.SmoothStep(0, 1, age / ChargeTime) : Mathf.Clamp01(1 - (age - ChargeTime) / .13f);
            // The caster light peaks at intensity 6 together with the charge.
            if (source) { GroundGlow(casterAura, source.position, 1.05f, chargeAlpha * .9f, true, age); if (casterLight) { casterLight.transform.position = from; casterLight.intensity = (reduced ? 0 : 6) * chargeAlpha; } }
            if (age < ImpactTime)
            {
                for (int index = 0; index < charge.Length; index++)
                {
                    // Arcs orbit the caster at 8 radians per second, offset from each other by
                    // about 2.4 radians and stacked 0.13 higher per arc, each zigzagging up to the
                    // release point.
                    float angle = age * 8 + index * 2.399f; Vector3 point = source.position + Vector3.up * (.7f + index * .13f) + new Vector3(Mathf.Cos(angle) * .36f, .25f, Mathf.Sin(angle) * .36f);
                    Zigzag(charge[index], point, from, .1f, age + index); ColorLine(charge[index], index % 2 == 0 ? Blue : White, .025f, chargeAlpha);
                }
                // The charge sound is attempted once per effect; the shared 0.04 s throttle keeps
                // overlapping casts from stacking it.
                if (!chargedSound)
                {
                    chargedSound = true;
                    if (Time.unscaledTime - lastCharge > .04f)
                    {
                        lastCharge = Time.unscaledTime;
                        sound.PlayOneShot(Resources.Load<AudioClip>("TownArt/Lightning/Charge"), .38f * Hearing());
                    }
                }
            }
            // The bolt window runs from 0.20 to 0.43, when the flare has faded to zero.
            if (age >= ChargeTime && age < .43f)
            {
                // f is the flight fraction; at age 0.235, f = 0.5 and the tip is midway.
                // flareAlpha holds at 1 until impact, then fades to 0 over 0.16 s.
                float f = Mathf.Clamp01((age - ChargeTime) / FlightTime); Vector3 tip = Vector3.Lerp(from, end, f); float flareAlpha = age < ImpactTime ? 1 : Mathf.Clamp01(1 - (age - ImpactTime) / .16f);
                // After impact the bolt flickers: full until 0.315, down to 0.15 until about
                // 0.345, then 0.75 while the flare fades.
                float forkAlpha = age < ImpactTime ? 1 : (age < .315f ? 1 : (age < .34500003f ? .15f : .75f));
                // Time is quantised to the same 1/48 s steps as Noise, so the bolt shape changes
                // only on those steps.
                Zigzag(bolt, from, tip, .17f, Mathf.Floor(age * 48f) / 48f);
                // Core and fringe copy the corona's positions so the three colour layers trace one
                // shared path; all three have 25 points.
                for (int i = 0; i < bolt.positionCount; i++) { core.SetPosition(i, bolt.GetPosition(i)); fringe.SetPosition(i, bolt.GetPosition(i)); }
                ColorLine(fringe, Violet, .42f, flareAlpha * .2f); ColorLine(bolt, Blue, .24f, flareAlpha * .7f * forkAlpha); ColorLine(core, White, .048f, flareAlpha * forkAlpha);
                flare.SetPosition(0, from - Vector3.up * .14f); flare.SetPosition(1, from + Vector3.up * .22f); ColorLine(flare, White, .22f, flareAlpha);
                for (int index = 0; index < branches.Length; index++)
                {
                    // Branches start 15% along the bolt and step 11.5% each; six branches end at
                    // 72.5%. Even indices go to one side and odd ones to the other.
                    float split = .15f + index * .115f; Vector3 start = Vector3.Lerp(from, tip, split); float sign = (index % 2 == 0 ? 1 : -1);
                    // Branch length cycles 0.35, 0.48, 0.61 by index % 3, and odd branches are
                    // lifted 0.14.
                    Vector3 side = Vector3.Cross((tip - from).normalized, Vector3.up), branchEnd = start + side * sign * (.35f + .13f * (index % 3)) + Vector3.up * (.14f * (index % 2));
                    Zigzag(branches[index], start, branchEnd, .065f, age + index); ColorLine(branches[index], index % 2 == 0 ? Blue : Violet, .042f, flareAlpha * .8f);
                }
            }
            if (age >= ImpactTime && !hit)
            {
                // The hit latches once; impact drops the 0.85 lift so it lies at ground height of
                // the end point.
                hit = true; impact = end - Vector3.up * .85f;
                // A shared 0.07 s throttle stops simultaneous impacts from stacking thunder; for
                // non-negative seeds the pitch ranges from 0.97 to 1.03.
                if (Time.unscaledTime - lastThunder > .07f)
                {
                    lastThunder = Time.unscaledTime; sound.pitch = .97f + (seed % 7) * .01f;
                    sound.PlayOneShot(Resources.Load<AudioClip>("TownArt/Lightning/Thunder"), .68f * Hearing());
                }
            }
            // Seconds since impact, negative before it; only used once hit is set.
            float impactAlpha = age - ImpactTime;
            if (hit)
            {
                // The tile aura snaps to the nearest whole x and z and fades linearly over
                // AuraTime; 0.22 s after impact it is at 0.5.
                float a = Mathf.Clamp01(1 - impactAlpha / AuraTime); GroundGlow(tileAura, new Vector3(Mathf.Round(impact.x), impact.y, Mathf.Round(impact.z)), .98f, a, false, impactAlpha);
                if (hitLight)
                {
                    // Exponential decay: 8 at impact and about 1.8 after 0.1 s.
                    hitLight.transform.position = impact + Vector3.up * .8f; hitLight.intensity = 8 * Mathf.Exp(-impactAlpha * 15f);
                }
                for (int i = 0; i < sparks.Length; i++)
                {
                    // Sparks spread by about 2.4 radians each; their upward component cycles 0.2,
                    // 0.4, 0.6, 0.8 over every four sparks.
                    float angle = i * 2.39996f; Vector3 direction = new Vector3(Mathf.Cos(angle), .2f + i % 4 * .2f, Mathf.Sin(angle));
                    // Sparks travel 2.8 units per second along their direction from 0.65 above the
                    // impact, with a tail that lengthens over time; they fade out after 0.23 s.
                    Vector3 spark = impact + Vector3.up * .65f + direction * impactAlpha * 2.8f, tail = spark - direction * (.1f + impactAlpha * .3f);
                    sparks[i].SetPosition(0, tail); sparks[i].SetPosition(1, spark); sparks[i].SetPosition(2, spark + Vector3.down * .07f); ColorLine(sparks[i], i % 3 == 0? White : Blue, .024f, Mathf.Clamp01(1 - impactAlpha / .23f));
                }
                for (int i = 0; i < groundArcs.Length; i++)
                {
                    // Each current runs from a 0.1 radius to a 0.43 radius around the impact, with
                    // its outer end bobbing vertically.
                    float angle = i * 2.39996f; Vector3 a0 = impact + new Vector3(Mathf.Cos(angle) * 0.1f, .09f, Mathf.Sin(angle)*.1f), a1 = impact + new Vector3(Mathf.Cos(angle) * .43f, .08f + Mathf.Sin(impactAlpha * 14 + i) * .07f, Mathf.Sin(angle) * .43f);
                    // The shape is reshaped 30 times per second, and opacity follows the tile aura
                    // at 55%.
                    Zigzag(groundArcs[i], a0, a1, .045f, Mathf.Floor(impactAlpha * 30) / 30); ColorLine(groundArcs[i], Blue, .018f, a * .55f);
                }
            }
        }
        void Update()
        {
            // Unscaled delta keeps the effect playing when the game's time scale is changed or
            // paused.
            Evaluate(age + Time.unscaledDeltaTime);
            if (age >= Lifetime) Destroy(gameObject);
        }
        /// <summary>
        /// Each light counted in PointLight is released here; both counters are clamped so they
        /// never drop below zero.
        /// </summary>
        void OnDestroy() { activeEffects = Mathf.Max(0, activeEffects - 1); activeLights = Mathf.Max(0, activeLights - lights.Count); }
    }

    /// <summary>
    /// Serializable placement for one ambient object; Unity's serializer reads and writes these
    /// public fields by name.
    /// </summary>
    [Serializable] public sealed class LocalAmbientPlacement { public string id, kind, prefab, effect, animation, source_layer; public bool cosmetic_only, source_visible; public int anchor_x, anchor_z; public float x, y, z, yaw, scale, landing_dx, landing_dz, start_offset, delay_min, delay_max, active_seconds, cycle_seconds, degrees_per_second; }
    /// <summary>
    /// One ambient world: its schema, chunk size, world id, water height and all placements.
    /// </summary>
    [Serializable] public sealed class LocalAmbientWorld { public int schema, chunk_size; public string world_id; public float water_y; public LocalAmbientPlacement[] placements; }

    /// <summary>Small hover box for loot.</summary>
    public sealed class TownLootHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        /// <summary>
        /// Must be set before pointer events arrive; only OnDisable checks it for null.
        /// </summary>
        public TownPrototype Owner;
        public string Caption;
        /// <summary>
        /// The cast requires this component to sit on a UI object with a RectTransform, which
        /// anchors the hint.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { Owner.ShowLootHint(Caption, (RectTransform)transform); }
        public void OnPointerExit(PointerEventData e) { Owner.HideInterfaceHint(); }
        /// <summary>
        /// Pressing hides the hint as well as leaving.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { Owner.HideInterfaceHint(); }
        /// <summary>
        /// Hides the hint if the element is disabled while hovered, since no exit event would
        /// follow.
        /// </summary>
        void OnDisable() { if (Owner) Owner.HideInterfaceHint(); }
    }

    /// <summary>Human-facing wayfinding data.</summary>
    public static class TownMapGuidance
    {
        /// <summary>
        /// Null or blank names give a generic label; listed names map to fixed two-line labels, and
        /// anything else falls through to automatic wrapping.
        /// </summary>
        public static string SignLabel(string name) { if (string.IsNullOrWhiteSpace(name)) return "WAYFINDER"; switch (name) { case "Welcome to Dunmere": return "DUNMERE\nFirst Lantern"; case "Lantern Square": return "LANTERN\nSQUARE"; case "The Old Hert Bridge": return "OLD HERT\nBRIDGE"; case "Adventurers Guild": return "ADVENTURERS\nGUILD"; case "Riverward Quay": return "RIVERWARD\nQUAY"; case "Northgate Commons Hunting Board": return "NORTHGATE\nHUNT · 1–5"; case "Eastbank Orchards Hunting Board": return "EASTBANK\nHUNT · 1–5"; case "First Lantern Burial Road Hunting Board": return "BURIAL ROAD\nHUNT · 6–10"; case "Alderfield Estate Hunting Board": return "ALDERFIELD\nHUNT · 6–10"; case "Woodcutters Reach Hunting Board": return "WOODCUTTERS\nHUNT · 6–10"; case "Hert Quarry Hunting Board": return "HERT QUARRY\nHUNT · 11–15"; case "Mossfang Thickets Hunting Board": return "MOSSFANG\nHUNT · 11–15"; case "Hertwatch Garrison Hunting Board": return "HERTWATCH\nHUNT · 16–20"; case "Riverhead Fen Hunting Board": return "RIVERHEAD\nHUNT · 16–20"; case "Alder Boundary Shrine Hunting Board": return "ALDER SHRINE\nHUNT · 16–20"; case "Stonehollow Uplands Hunting Board": return "STONEHOLLOW\nHUNT · 21–25"; case "The Silent Reach Hunting Board": return "SILENT REACH\nHUNT · 26–30"; case "First Patrol · Start Here": return "FIRST PATROL\nSTART HERE"; case "Warden Maelis · Patrol Briefing": return "WARDEN MAELIS\nPATROL BRIEFING"; case "Northgate · First Hunt 1–5": return "FIRST HUNT\nNORTH · 1–5"; case "North Road Shelter · Hunt and Return": return "NORTH SHELTER\nHUNT & RETURN"; case "Northern Riverlands": return "NORTH ROAD\nCOMMONS · 1–5"; case "Eastern Riverlands": return "EAST ROAD\nORCHARDS · 1–5"; case "First Lantern Burial Grounds": return "FIRST LANTERN\nBURIAL GROUNDS"; case "Hertwatch Field Record": return "HERTWATCH\nFIELD RECORD"; case "West Gate · Riverlands": return "WEST GATE\nRIVERLANDS"; }
            // Drops the " Hunting Board" suffix, uppercases, and splits on single spaces.
            var words = name.Replace(" Hunting Board", "").ToUpperInvariant().Split(' ');
            var lines = new List<string>(); string line = "";
            // Greedy wrap at 14 characters: "Old Mill Road East" gives OLD MILL ROAD (13) and then
            // EAST, since adding it would reach 18. A single word longer than 14 stays whole on
            // its own line.
            foreach (string word in words) { if (line.Length > 0 && line.Length + word.Length + 1 > 14) { lines.Add(line); line = ""; } line += (line.Length > 0 ? " " : "") + word; }
            if (line.Length > 0) lines.Add(line); return string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// Plain landmark record with tile coordinates x and z.
        /// </summary>
        public sealed class Landmark
        {
            public string id, name, kind;
            public int x, z;
            public Landmark(string id, string name, string kind, int x, int z) { this.id = id; this.name = name; this.kind = kind; this.x = x; this.z = z; }
        }
        /// <summary>
        /// Roles outside these five give null, which Landmarks uses to skip that NPC.
        /// </summary>
        public static string NpcKind(string role) { switch (role) { case "healer": return "sanctuary"; case "merchant": return "supplies"; case "trainer": return "training"; case "depot": return "depot"; case "quest": return "quest"; } return null; }
        public static string KindLabel(string kind) { switch (kind) { case "sanctuary": return "Sanctuary"; case "supplies": return "Supplies"; case "training": return "Training"; case "depot": return "Depot"; case "quest": return "Quest contact"; case "exit": return "Stairs / exit"; default: return "Discovery"; } }
        /// <summary>
        /// Lower sorts first: quest contacts first, unknown kinds last at 6.
        /// </summary>
        public static int SortPriority(string kind) { switch (kind) { case "quest": return 0; case "sanctuary": return 1; case "supplies": return 2; case "training": return 3; case "depot": return 4; case "exit": return 5; default: return 6; } }
        public static Color MarkerColor(string kind) { switch (kind) { case "sanctuary": return new Color(1.0f, .95f, .72f); case "supplies": return new Color(.5f, 1, .5f); case "training": return new Color(.4f, .65f, 1); case "depot": return new Color(.75f, .5f, 1); case "quest": return new Color(1, .55f, .2f); case "exit": return Color.white; default: return new Color(1, .5f, .75f); } }
        /// <summary>
        /// from.y holds the z coordinate. Within 2 on both axes gives "nearby"; otherwise each axis
        /// contributes a letter beyond 2, so dx = 5, dz = -3 gives "SE".
        /// </summary>
        public static string Direction(Vector2 from, int x, int z) { float dx = x - from.x, dz = z - from.y; if (Mathf.Abs(dx) < 2 && Mathf.Abs(dz) < 2) return "nearby"; string northSouth = dz > 2 ? "N" : dz < -2 ? "S" : ""; string eastWest = dx > 2 ? "E" : dx < -2 ? "W" : ""; return northSouth + eastWest; }
        /// <summary>
        /// Bounds are inclusive on all sides; a null bounds contains nothing.
        /// </summary>
        private static bool Inside(TownPrototype.TownBounds b, int x, int z) { return b != null && x >= b.min_x && x <= b.max_x && z >= b.min_z && z <= b.max_z; }
        public static List<Landmark> Landmarks(TownPrototype.TownRegion region, Func<int, int, bool> explored)
        {
            // hasDepot lets only the first visible depot NPC appear.
            var result = new List<Landmark>(); if (region == null) return result; bool hasDepot = false;
            // Anything outside the region bounds is hidden. Explored cells are shown, and services
            // also show inside any safe zone even if unexplored; with no exploration callback only
            // those safe-zone services appear.
            Func<int, int, bool, bool> visible = delegate(int x, int z, bool service) { if (region.bounds != null && !Inside(region.bounds, x, z)) return false; if (explored != null && explored(x, z)) return true; if (service) foreach (var zone in region.safe_zones ?? new TownPrototype.TownBounds[0]) if (Inside(zone, x, z)) return true; return false; };
            foreach (var npc in region.npcs ?? new TownPrototype.TownNpc[0]) { if (npc == null) continue; var kind = NpcKind(npc.role); if (kind != null && visible(npc.x, npc.z, true) && !(kind == "depot" && hasDepot)) { if (kind == "depot") hasDepot = true; result.Add(new Landmark(npc.id, npc.name, kind, npc.x, npc.z)); } }
            // Portals need exploration, and any whose name contains "Authorized Testers", ignoring
            // case, is left out.
            foreach (var portal in region.portals ?? new TownPrototype.TownPortal[0]) if (portal != null && visible(portal.x, portal.z, false) && !(portal.name != null && portal.name.IndexOf("Authorized Testers", StringComparison.OrdinalIgnoreCase) >= 0)) result.Add(new Landmark(portal.id, portal.name, "exit", portal.x, portal.z));
            // Only signs, chests, levers and resources become discovery landmarks.
            foreach (var obj in region.objects ?? new TownPrototype.TownWorldObject[0]) if (obj != null && visible(obj.x, obj.z, false) && (obj.kind == "sign" || obj.kind == "chest" || obj.kind == "lever" || obj.kind == "resource")) result.Add(new Landmark(obj.id, obj.name, "discovery", obj.x, obj.z));
            return result;
        }
    }

    /// <summary>
    /// Serializable festival placement with a horizontal position, yaw and an x scale.
    /// </summary>
    [Serializable] public sealed class FestivalPlacement { public string id, model, prefab; public float x, z, yaw, scale_x; }
    /// <summary>
    /// One festival world: its schema, chunk size, world id, placements and blocked base points.
    /// </summary>
    [Serializable] public sealed class FestivalWorld { public int schema, chunk_size; public string world_id; public FestivalPlacement[] placements; public TownPrototype.TownPoint[] blocked_bases; }
    /// <summary>
    /// Attached to a spawned festival object to keep the placement it was made from.
    /// </summary>
    public sealed class FestivalInstance : MonoBehaviour { public FestivalPlacement Placement; }
}

using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Ends every running combat visual: the generation bump stops the flights and impacts that
        /// watch it (their finally blocks clean up), pending impact times are forgotten and the
        /// spellcraft and lightning effects are removed.
        /// </summary>
        void ClearCombatPresentation()
        {
            combatVisualGeneration++;
            visualImpactTimes.Clear();
            foreach (TownSpellcraftEffect effect in GetComponentsInChildren<TownSpellcraftEffect>(true)) Destroy(effect.gameObject);
            foreach (TownLightningBoltEffect effect in GetComponentsInChildren<TownLightningBoltEffect>(true)) Destroy(effect.gameObject);
        }

        /// <summary>
        /// Remembers when a confirmed spell visually reaches its target: visualImpactTimes
        /// ["source|target|ability"] = Time.unscaledTime + delay, so hit reactions can wait for the
        /// projectile.
        /// </summary>
        void RegisterImpact(string sourceId, string targetId, string abilityCode, float delay)
        {
            if (string.IsNullOrEmpty(targetId)) return;
            visualImpactTimes[sourceId + "|" + targetId + "|" + abilityCode] = Time.unscaledTime + delay;
        }

        /// <summary>
        /// The single-target elemental hunting spells (fire, ice, energy, earth, death).
        /// </summary>
        static bool ElementalHuntingSpell(string abilityCode) => abilityCode is "firebolt" or "frost_shard" or "ice_bolt" or "lightning_bolt" or "earth_spike" or "death_bolt";

        static Color HuntingElementColor(string abilityCode) => abilityCode switch
        {
            "firebolt" => new Color(1f, .55f, .25f),
            "frost_shard" or "ice_bolt" => new Color(.6f, .88f, 1f),
            "lightning_bolt" => new Color(.7f, .78f, 1f),
            "earth_spike" => new Color(.8f, .66f, .38f),
            "death_bolt" => new Color(.7f, .42f, .92f),
            _ => new Color(.82f, .86f, 1f)
        };

        /// <summary>
        /// Seconds from cast to hit for a hunting spell: the lightning bolt's strike time, the
        /// spellcraft profile's charge + flight, otherwise the flight time of HuntingSpellFlight.
        /// </summary>
        float HuntingTravelTime(string abilityCode, Vector3 from, Vector3 to)
        {
            if (abilityCode == "lightning_bolt") return TownLightningBoltEffect.ImpactTime;
            if (TownSpellcraftEffect.Supports(abilityCode)) return TownSpellcraftEffect.ImpactDelay(abilityCode);
            return SpellTravelTime(from + Vector3.up * 1.15f, to + Vector3.up);
        }

        IEnumerator HuntingSpellFlight(TownEvent evt, Transform source, Transform target)
        {
            if (!source || !target) yield break;
            string code = evt.ability_code;
            string impact = code == "firebolt" ? "fire" : code == "frost_shard" || code == "ice_bolt" ? "ice_hit" : code == "lightning_bolt" ? "lightning" : code == "earth_spike" ? "stone" : code == "death_bolt" ? "death_smoke" : "sparks";
            yield return ArcaneFlight(source.position + Vector3.up * 1.15f, target.position + Vector3.up, target, HuntingTravelTime(code, source.position, target.position), HuntingElementColor(code), impact);
        }

        /// <summary>
        /// A glowing bolt from from to to over duration seconds, homing on target while it exists,
        /// then an arcane impact and the magic library's impactKind burst where it lands.
        /// </summary>
        IEnumerator ArcaneFlight(Vector3 from, Vector3 to, Transform target, float duration, Color color, string impactKind)
        {
            int floor = floorPresentationRevision, generation = combatVisualGeneration;
            Vector3 offset = target ? to - target.position : Vector3.zero, end = to;
            var glow = ArcaneLine("spell flight · " + impactKind, 12, .22f, color);
            var core = ArcaneLine("spell core · " + impactKind, 12, .06f, Color.Lerp(color, Color.white, .75f));
            glow.widthCurve = core.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
            var sparks = TravelSparks(from, color, "arcane_travel");
            try
            {
                for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
                {
                    if (floor != floorPresentationRevision || generation != combatVisualGeneration) yield break;
                    if (target) end = target.position + offset;
                    float progress = Mathf.Clamp01(time / duration);
                    if (sparks) sparks.transform.position = Vector3.Lerp(from, end, progress);
                    // The 12 points trail the head by 0.02 of the path each, a streak of about a fifth
                    // of the flight.
                    for (int index = 0; index < 12; index++) { var point = Vector3.Lerp(from, end, Mathf.Clamp01(progress - index * .02f)); glow.SetPosition(index, point); core.SetPosition(index, point); }
                    yield return null;
                }
                if (floor != floorPresentationRevision || generation != combatVisualGeneration) yield break;
                StartCoroutine(ArcaneImpact(end, color));
                if (!magicLibrary) magicLibrary = Resources.Load<TownMagicLibrary>("QuaradorMagic");
                if (magicLibrary && !string.IsNullOrEmpty(impactKind)) Burst(impactKind, end);
            }
            finally { if (glow) Destroy(glow.gameObject); if (core) Destroy(core.gameObject); if (sparks) Destroy(sparks); }
        }

        /// <summary>
        /// A short flash where a spell lands: an expanding ring, eight rays and a point light that
        /// fade over 0.45 s.
        /// </summary>
        IEnumerator ArcaneImpact(Vector3 point, Color tint)
        {
            int floor = floorPresentationRevision, generation = combatVisualGeneration;
            var ring = ArcaneLine("arcane impact ring", 33, .08f, tint);
            var rays = new LineRenderer[8];
            for (int index = 0; index < rays.Length; index++) rays[index] = ArcaneLine("arcane impact ray", 2, .05f, Color.Lerp(tint, Color.white, .5f));
            var lamp = new GameObject("Mage presentation · arcane impact light"); lamp.transform.SetParent(transform); lamp.transform.position = point;
            var light = lamp.AddComponent<Light>(); light.type = LightType.Point; light.color = tint; light.range = 3f; light.shadows = LightShadows.None;
            try
            {
                for (float time = 0f; time < .45f; time += Time.unscaledDeltaTime)
                {
                    if (floor != floorPresentationRevision || generation != combatVisualGeneration) yield break;
                    float progress = time / .45f, radius = Mathf.Lerp(.15f, .9f, progress);
                    light.intensity = 2.4f * (1 - progress);
                    ring.widthMultiplier = .08f * (1 - progress);
                    // 33 points at π/16 spacing close the ring.
                    for (int index = 0; index < 33; index++) { float angle = index * Mathf.PI / 16f; ring.SetPosition(index, point + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius)); }
                    for (int index = 0; index < rays.Length; index++)
                    {
                        float angle = index * Mathf.PI / 4f; var direction = new Vector3(Mathf.Cos(angle), .6f, Mathf.Sin(angle));
                        rays[index].SetPosition(0, point + direction * radius * .5f); rays[index].SetPosition(1, point + direction * radius * 1.1f);
                        rays[index].widthMultiplier = .05f * (1 - progress);
                    }
                    yield return null;
                }
            }
            finally { if (ring) Destroy(ring.gameObject); foreach (var ray in rays) if (ray) Destroy(ray.gameObject); if (lamp) Destroy(lamp); }
        }

        /// <summary>
        /// An even-width glowing world-space line of the given point count under the town, drawn
        /// with the shared spell accent material tinted through a property block.
        /// </summary>
        LineRenderer ArcaneLine(string name, int points, float width, Color color)
        {
            var go = new GameObject(name); go.transform.SetParent(transform);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = SpellAccent(); line.useWorldSpace = true; line.positionCount = points; line.numCapVertices = 2;
            line.startWidth = line.endWidth = 1; line.widthMultiplier = width; line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); block.SetColor("_EmissionColor", color * 2f); line.SetPropertyBlock(block);
            return line;
        }

        /// <summary>
        /// The glow that rides with a projectile: the magic library's kind prefab tinted, or a
        /// small point light when the library has none.
        /// </summary>
        GameObject TravelSparks(Vector3 position, Color tint, string kind)
        {
            if (!magicLibrary) magicLibrary = Resources.Load<TownMagicLibrary>("QuaradorMagic");
            var entry = magicLibrary ? magicLibrary.Find(kind) : null;
            GameObject sparks;
            if (entry?.prefab)
            {
                sparks = Instantiate(entry.prefab, position, Quaternion.identity, transform);
                sparks.transform.localScale = Vector3.one * entry.scale;
                foreach (var particle in sparks.GetComponentsInChildren<ParticleSystem>(true)) { var main = particle.main; main.startColor = tint; }
            }
            else
            {
                sparks = new GameObject(); sparks.transform.SetParent(transform); sparks.transform.position = position;
                var light = sparks.AddComponent<Light>(); light.type = LightType.Point; light.color = tint; light.range = 2f; light.intensity = 1.6f; light.shadows = LightShadows.None;
            }
            sparks.name = "Mage presentation · " + kind;
            return sparks;
        }

        /// <summary>
        /// Bolt flight time: distance at 20 units per second, held to 0.16–0.6 s.
        /// </summary>
        static float SpellTravelTime(Vector3 from, Vector3 to) => Mathf.Clamp(Vector3.Distance(from, to) / 20f, .16f, .6f);
    }
}

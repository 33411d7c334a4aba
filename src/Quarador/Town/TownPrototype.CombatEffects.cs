using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using ArMmo.Presentation;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        static bool IsCreatureBody(Renderer renderer)
        {
            return renderer && renderer.enabled && renderer.gameObject.activeInHierarchy && (renderer is SkinnedMeshRenderer || renderer is MeshRenderer);
        }

        Bounds CorpseBounds(Renderer renderer)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            if (skinned == null)
            {
                return renderer.bounds;
            }
            var baked = new Mesh();
            skinned.BakeMesh(baked, false);
            baked.RecalculateBounds();
            var localBounds = baked.bounds;
            Object.Destroy(baked);
            var localCenter = localBounds.center;
            var extents = localBounds.extents;
            var result = new Bounds(renderer.transform.TransformPoint(localCenter), Vector3.zero);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        result.Encapsulate(renderer.transform.TransformPoint(localCenter + Vector3.Scale(extents, new Vector3(sx, sy, sz))));
            return result;
        }

        void ClearWorldCorpses()
        {
            CancelCorpseDrag();
            foreach (var corpse in worldCorpses.Values)
            {
                DestroyMonster(corpse.actor);
            }
            worldCorpses.Clear();
        }

        void ClearCreatureEffects()
        {
            ClearCombatPresentation();
            ClearMagicWalls();
            foreach (var effect in creatureEffectRoots)
                if (effect) UnityEngine.Object.Destroy(effect);
            creatureEffectRoots.Clear();
            // Also reap any orphaned creature visual; names are namespaced so
            // no hunter FX can match.
            foreach (Transform child in transform)
                if (child.name.StartsWith("Creature attack"))
                    UnityEngine.Object.Destroy(child.gameObject);
        }

        void TintGraveBolt(GameObject effect)
        {
            var color = new Color(0.38f, 0.78f, 0.48f);
            foreach (var particle in effect.GetComponentsInChildren<ParticleSystem>())
            {
                var main = particle.main;
                main.startColor = color;
            }
            var tint = new MaterialPropertyBlock();
            tint.SetColor("_Color", color);
            tint.SetColor("_EmissionColor", color * 1.5f);
            foreach (var renderer in effect.GetComponentsInChildren<Renderer>())
                renderer.SetPropertyBlock(tint);
            foreach (var light in effect.GetComponentsInChildren<Light>())
                light.color = color;
        }

        void PlayCreatureAttack(TownEvent evt)
        {
            var source = ResolveCombatActor(evt.source_id);
            var target = ResolveCombatActor(evt.target_id);
            var impact = new Vector3(evt.x, 0, evt.z);
            if (impact == Vector3.zero && target) impact = new Vector3(target.position.x, 0, target.position.z);
            StartCoroutine(CreatureAttackVisual(evt.ability_code, source, impact, target));
        }

        Transform ResolveCombatActor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id == worldSelf || id == ArMmo.OnlineSession.Character?.id) return player;
            var monster = MonsterRoot(id);
            if (monster) return monster;
            return visitors.TryGetValue(id, out var visitor) ? visitor.root : null;
        }

        static bool HasAnimatorParameter(Animator animator, string name, AnimatorControllerParameterType type)
        {
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == name && parameter.type == type) return true;
            }
            return false;
        }

        IEnumerator CreatureAttackVisual(string ability, Transform source, Vector3 impact, Transform target)
        {
			var floorRevision = floorPresentationRevision;
            var from = source ? source.position + Vector3.up * 1.1f : impact + Vector3.up * 1.1f;
            var end = impact + Vector3.up * 0.9f;
            if (ability == "arrow")
            {
                var arrow = WeaponLine("Creature attack · arrow", 3, 0.045f);
                creatureEffectRoots.Add(arrow.gameObject);
                var duration = Mathf.Clamp(Vector3.Distance(from, end) / 18f, 0.08f, 0.3f);
                for (var t = 0f; t < duration; t += Time.unscaledDeltaTime)
                {
                    if (floorRevision != floorPresentationRevision || !source || !target || !arrow)
                    {
                        if (arrow) Destroy(arrow.gameObject);
                        yield break;
                    }
                    var p = Vector3.Lerp(from, end, t / duration);
                    var dir = (end - from).normalized;
                    arrow.SetPosition(0, p - dir * 0.5f);
                    arrow.SetPosition(1, p - dir * 0.12f);
                    arrow.SetPosition(2, p);
                    yield return null;
                }
                if (arrow)
                {
                    creatureEffectRoots.Remove(arrow.gameObject);
                    Destroy(arrow.gameObject);
                }
                if (floorRevision == floorPresentationRevision)
                    yield return SpellAura(impact, new Color(0.8f, 0.72f, 0.52f), 0.2f);
                yield break;
            }
            if (ability == "grave_bolt")
            {
                // Player/monster casting remains fire; attacking monsters are
                // deliberately cold so they do not reuse the hunter's palette.
                var grave = ability == "grave_bolt";
                var prefab = grave ? frostSpell : fireSpell;
                if (prefab)
                {
                    var instance = Instantiate(prefab, from, Quaternion.identity, transform);
                    instance.name = "Creature attack · " + ability;
                    creatureEffectRoots.Add(instance);
                    EnhanceSpell(instance);
                    TintGraveBolt(instance);
                    var effect = instance.GetComponent<SpellEffect>();
                    var duration = Mathf.Clamp(Vector3.Distance(from, end) / 14f, 0.1f, 0.38f);
                    for (var t = 0f; t < duration; t += Time.unscaledDeltaTime)
                    {
                        if (floorRevision != floorPresentationRevision || !instance || !source || !target)
                        {
                            if (instance)
                            {
                                creatureEffectRoots.Remove(instance);
                                Destroy(instance);
                            }
                            yield break;
                        }
                        if (target) end = target.position + Vector3.up * 0.9f;
                        if (effect)
                            effect.SetTravel(from, end, t / duration);
                        else
                            instance.transform.position = Vector3.Lerp(from, end, t / duration);
                        yield return null;
                    }
                    if (instance)
                    {
                        creatureEffectRoots.Remove(instance);
                        Destroy(instance);
                    }
                    if (floorRevision != floorPresentationRevision) yield break;
                    var burstPrefab = grave ? frostSpellImpact : fireSpellImpact;
                    if (burstPrefab)
                    {
                        var burst = Instantiate(burstPrefab, end, Quaternion.identity, transform);
                        burst.name = "Creature attack · impact";
                        EnhanceSpell(burst);
                        TintGraveBolt(burst);
                        Destroy(burst, 2.5f);
                    }
                    StartCoroutine(SpellAura(end - Vector3.up, grave ? new Color(0.35f, 0.75f, 0.55f) : new Color(1f, 0.55f, 0.2f), 0.35f));
                    yield break;
                }
            }
            if (source && floorRevision == floorPresentationRevision)
                yield return SpellAura(impact, ability == "bite" ? new Color(0.45f, 0.9f, 0.35f) : new Color(0.9f, 0.65f, 0.35f), 0.22f);
            else
            {
                var fallback = new GameObject("Creature attack · " + ability);
                fallback.transform.SetParent(transform);
                creatureEffectRoots.Add(fallback);
                yield return SpellAura(
                    impact,
                    ability == "bite" ? new Color(0.45f, 0.9f, 0.35f) : new Color(1f, 0.75f, 0.45f),
                    0.28f);
                creatureEffectRoots.Remove(fallback);
                Destroy(fallback);
            }
        }

        IEnumerator EnergyBeam(TownEvent evt, Transform source)
        {
            var floor = floorPresentationRevision;
            var generation = combatVisualGeneration;
            var origin = new Vector3(evt.source_x, 1.05f, evt.source_z);
            var end = new Vector3(evt.x, 1.05f, evt.z);
            var forward = Quaternion.Euler(0, evt.facing, 0) * Vector3.forward;
            origin += forward * 0.42f;
            var sideways = Vector3.Cross(forward, Vector3.up);
            var right = sideways.normalized;
            var core = ArcaneLine("Energy Beam · white core", 2, 0.48f, new Color(0.82f, 0.97f, 1f));
            var glow = ArcaneLine("Energy Beam · blue sheath", 2, 1.15f, new Color(0.08f, 0.5f, 1f, 0.7f));
            var ribbons = new[] { ArcaneLine("Energy Beam · helix", 33, 0.045f, new Color(0.18f, 0.8f, 1f)), ArcaneLine("Energy Beam · helix", 33, 0.045f, new Color(0.18f, 0.8f, 1f)), ArcaneLine("Energy Beam · helix", 33, 0.045f, new Color(0.18f, 0.8f, 1f)) };
            core.widthCurve = AnimationCurve.Linear(0, 1, 1, 0.65f);
            glow.widthCurve = AnimationCurve.Linear(0, 1, 1, 0.65f);
            var charge = ArcaneLine("Energy Beam · charge", 49, 0.09f, new Color(0.35f, 0.85f, 1f));
            const int ChargeCountShared = 49;
            if (!beamOrbMaterial)
            {
                beamOrbMaterial = Mat("Energy beam radiance", new Color(0.45f, 0.82f, 1f));
                beamOrbMaterial.EnableKeyword("_EMISSION");
                beamOrbMaterial.SetColor("_EmissionColor", new Color(1.5f, 3.0f, 4.0f));
            }
            var orb = Shape("Mage presentation · Energy Beam wavefront", PrimitiveType.Sphere, end, Vector3.one * 0.75f, beamOrbMaterial, transform);
            orb.transform.position = end;
            orb.SetActive(false);
            var lamp = new GameObject("Mage presentation · Energy Beam light");
            lamp.transform.SetParent(transform);
            lamp.transform.position = origin;
            var light = lamp.AddComponent<Light>();
            light.color = new Color(0.12f, 0.55f, 1f);
            light.range = 3f;
            light.shadows = LightShadows.None;
            try
            {
            for (var t = 0f; t < 0.85f; t += Time.unscaledDeltaTime)
            {
                if (floor != floorPresentationRevision || generation != combatVisualGeneration) yield break;
                var release = Mathf.Clamp01((t - 0.2f) / 0.1f);
                var fade = Mathf.Clamp01((0.85f - t) / 0.25f);
                var radius = t < 0.2f ? Mathf.Lerp(0.08f, 0.32f, t / 0.2f) : 0.32f * fade;
                light.intensity = (t < 0.2f ? t * 12f : 2.5f) * fade;
                for (var i = 0; i < ChargeCountShared; i++)
                {
                    var angle = i * Mathf.PI / 24f;
                    charge.SetPosition(i, origin + right * Mathf.Cos(angle) * radius + Vector3.up * Mathf.Sin(angle) * radius);
                }
                core.enabled = glow.enabled = t >= 0.2f;
                core.widthMultiplier = 0.48f * release * fade;
                glow.widthMultiplier = (1.15f + Mathf.Sin(t * 52f) * 0.05f) * release * fade;
                orb.SetActive(t >= 0.2f);
                orb.transform.localScale = Vector3.one * (0.65f + Mathf.Sin(t * 40f) * 0.05f) * release * fade;
                core.SetPosition(0, origin); core.SetPosition(1, end);
                glow.SetPosition(0, origin); glow.SetPosition(1, end);
                foreach (var ring in ribbons) { ring.enabled = t >= 0.2f; ring.widthMultiplier = 0.04f * fade; }
                for (var m = 0; m < 3; m++) for (var i = 0; i < 33; i++) {
                    var p = i / 32f; var angle = p * 24f - t * 28f + m * Mathf.PI * 2f / 3f; var radiusAlongBeam = 0.42f * Mathf.Sin(p * Mathf.PI) * fade;
                    ribbons[m].SetPosition(i, Vector3.Lerp(origin, end, p) + right * Mathf.Cos(angle) * radiusAlongBeam + Vector3.up * Mathf.Sin(angle) * radiusAlongBeam);
                }
                yield return null;
            }
            }
            finally
            {
            foreach (var ring in ribbons) if (ring) Destroy(ring.gameObject);
            if (core) Destroy(core.gameObject); if (glow) Destroy(glow.gameObject); if (charge) Destroy(charge.gameObject);
            if (lamp) Destroy(lamp);
            if (orb) Destroy(orb);
            }
        }

        static bool AttackRuneCode(string code)
        {
            return code != null && code.EndsWith("_rune", System.StringComparison.Ordinal) && code != "mending_rune";
        }

        static float RuneTravelTime(string code)
        {
            if (code == "death_rune") return 0.38f;
            if (code == "light_magic_missile_rune") return 0.24f;
            return 0.32f;
        }

        static Color RuneColor(string code)
        {
            if (code == "death_rune") return new Color(0.48f, 0.16f, 0.65f);
            if (code == "light_magic_missile_rune") return new Color(0.28f, 0.78f, 1f);
            if (code == "heavy_magic_missile_rune") return new Color(0.65f, 0.45f, 1f);
            if (code.Contains("frost")) return new Color(0.28f, 0.8f, 1f);
            if (code.Contains("mending") || code == "renew") return new Color(0.3f, 1f, 0.6f);
            if (code == "cleanse") return new Color(0.9f, 0.95f, 1f);
            if (code == "chain_lightning") return new Color(0.65f, 0.55f, 1f);
            return new Color(1f, 0.35f, 0.08f);
        }

        LineRenderer SpellStroke(string name, int count, Color color, float width)
        {
            var line = WeaponLine(name, count, width);
            line.sharedMaterial = SpellAccent();
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            block.SetColor("_EmissionColor", color * 1.8f);
            line.SetPropertyBlock(block);
            return line;
        }

        bool ExpandedSpell(TownEvent evt, Transform source, Transform target)
        {
            var code = evt.ability_code;
            var color = RuneColor(code);
            var impact = AttackRuneCode(code) ? new Vector3(evt.x, 0, evt.z) : target ? target.position : new Vector3(evt.x, 0, evt.z);
            if (code == "flame_wave") StartCoroutine(ElementalWave(source.position, target ? target.position : source.position + source.forward * 3f, false));
            else if (code == "frost_nova") StartCoroutine(ElementalWave(source.position, source.position, true));
            else if (code == "chain_lightning")
            {
                var fromPoint = source.position + Vector3.up;
                if (evt.target_ids != null && evt.target_ids.Length > 0)
                {
                    foreach (var id in evt.target_ids)
                    {
                        var to = SpellTargetPoint(evt, id) + Vector3.up;
                        StartCoroutine(LightningLink(fromPoint, to));
                        fromPoint = to;
                    }
                }
                else if (target)
                {
                    StartCoroutine(LightningLink(fromPoint, impact + Vector3.up));
                }
            }
            else if (code == "renew") StartCoroutine(RestorationRibbon(target ? target : source, color, 2f));
            else if (code == "cleanse") StartCoroutine(RestorationRibbon(target ? target : source, color, 0.8f));
            else if (code == "shield_bash") StartCoroutine(TechniqueImpact(source.position, impact, new Color(0.75f, 0.85f, 1f), false));
            else if (code == "hamstring") StartCoroutine(TechniqueImpact(source.position, impact, new Color(1f, 0.25f, 0.25f), false));
            else if (code == "piercing_shot") StartCoroutine(TechniqueImpact(source.position, impact, new Color(0.8f, 1f, 0.65f), true));
            else if (code == "mending_rune") StartCoroutine(RestorationRibbon(target ? target : source, color, 1f));
            else if (code == "death_rune" || code == "light_magic_missile_rune" || code == "heavy_magic_missile_rune") StartCoroutine(MagicRuneMissile(code, source.position, impact));
            else if (code == "ember_rune") StartCoroutine(RuneMissile(source.position, impact, color, false));
            else if (code == "frostburst_rune") StartCoroutine(RuneMissile(source.position, impact, color, true));
            else if (code == "fireburst_rune") StartCoroutine(RuneMissile(source.position, impact, color, true));
            else return false;
            return true;
        }

        IEnumerator ElementalWave(Vector3 origin, Vector3 target, bool frost)
        {
            var color = frost ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.32f, 0.035f);
            var count = frost ? 24 : 9;
            var lines = new LineRenderer[count];
            var direction = target - origin; direction.y = 0; if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward; direction.Normalize();
            for (var line = 0; line < count; line++) lines[line] = SpellStroke(frost ? "Frost nova shard" : "Flame wave tongue", 5, color, 0.12f);
            for (var time = 0f; time < 0.6f; time += Time.unscaledDeltaTime)
            {
                var progress = time / 0.6f;
                for (var line = 0; line < count; line++)
                {
                    var yaw = frost ? line * 360f / count : Mathf.Lerp(-30f, 30f, line / (float)(count - 1));
                    var dir = Quaternion.Euler(0f, yaw, 0f) * direction;
                    for (var point = 0; point < 5; point++)
                    {
                        var reach = (point / 4f * 0.5f + 0.5f) * progress * (frost ? 2.5f : 3f);
                        lines[line].SetPosition(point, origin + dir * reach + Vector3.up * (0.12f + Mathf.Sin(point / 4f * Mathf.PI) * (0.5f + 0.2f * Mathf.Sin(line * 2f)) * progress));
                    }
                    lines[line].widthMultiplier = 0.16f * (1 - progress);
                }
                yield return null;
            }
            foreach (var line in lines) if (line) Destroy(line.gameObject);
        }

        IEnumerator LightningLink(Vector3 from, Vector3 to)
        {
            var line = SpellStroke("Chain lightning arc", 13, new Color(0.6f, 0.65f, 1f), 0.085f);
            var core = SpellStroke("Lightning white core", 13, new Color(0.9f, 0.95f, 1f), 0.025f);
            for (var t = 0f; t < 0.28f; t += Time.unscaledDeltaTime)
            {
                for (var point = 0; point < 13; point++)
                {
                    var p = Vector3.Lerp(from, to, point / 12f);
                    if (point > 0 && point < 12) p += new Vector3(Mathf.Sin(point * 13 + t * 97), Mathf.Cos(point * 7 + t * 61), Mathf.Sin(point * 9 + t * 83)) * 0.13f;
                    line.SetPosition(point, p); core.SetPosition(point, p);
                }
                line.widthMultiplier = 0.085f * (1 - t / 0.28f);
                yield return null;
            }
            Destroy(line.gameObject); Destroy(core.gameObject);
            StartCoroutine(SpellAura(to - Vector3.up, new Color(0.6f, 0.65f, 1f), 0.35f));
        }

        IEnumerator RestorationRibbon(Transform target, Color color, float duration)
        {
            if (!target) yield break;
            var ribbons = new[] { SpellStroke("Restoration spiral", 25, color, 0.06f), SpellStroke("Restoration spiral", 25, color, 0.06f), SpellStroke("Restoration spiral", 25, color, 0.06f) };
            StartCoroutine(SpellAura(target.position, color, 0.65f));
            for (var time = 0f; time < duration && target; time += Time.unscaledDeltaTime)
            {
                var progress = time / duration;
                for (var strand = 0; strand < 3; strand++)
                {
                    ribbons[strand].widthMultiplier = 0.06f * Mathf.Sin(progress * Mathf.PI);
                    for (var point = 0; point < 25; point++)
                    {
                        var p = point / 24f;
                        var angle = p * 4f + progress * 7f + strand * Mathf.PI * 2f / 3f;
                        ribbons[strand].SetPosition(point, target.position + new Vector3(Mathf.Cos(angle) * 0.55f, p * 1.8f + 0.1f, Mathf.Sin(angle) * 0.55f));
                    }
                }
                yield return null;
            }
            foreach (var ribbon in ribbons) if (ribbon) Destroy(ribbon.gameObject);
        }

        IEnumerator TechniqueImpact(Vector3 from, Vector3 to, Color color, bool piercing)
        {
            from += Vector3.up; to += Vector3.up;
            var direction = (to - from).normalized;
            if (piercing)
            {
                var line = SpellStroke("Piercing arrow streak", 3, color, 0.09f);
                for (var t = 0f; t < 0.25f; t += Time.unscaledDeltaTime)
                {
                    var p = Vector3.Lerp(from, to + direction * 2, t / 0.25f);
                    line.SetPosition(0, p - direction * 0.8f); line.SetPosition(1, p - direction * 0.2f); line.SetPosition(2, p);
                    yield return null;
                }
                Destroy(line.gameObject);
            }
            else yield return Strike(from, to);
            StartCoroutine(SpellAura(to - Vector3.up, color, 0.35f));
        }

        IEnumerator RuneMissile(Vector3 from, Vector3 to, Color color, bool area)
        {
			var floorRevision = floorPresentationRevision;
            var line = SpellStroke("Runic projectile", 9, color, 0.12f);
            from += Vector3.up;
            for (var t = 0f; t < 0.32f; t += Time.unscaledDeltaTime)
            {
                var p01 = t / 0.32f;
                for (var point = 0; point < 9; point++)
                {
                    var pp = Mathf.Clamp01(p01 - point * 0.012f);
                    line.SetPosition(point, Vector3.Lerp(from, to + Vector3.up * 0.2f, pp) + Vector3.up * Mathf.Sin(pp * Mathf.PI) * 0.6f);
                }
                yield return null;
            }
            Destroy(line.gameObject);
			if (floorRevision != floorPresentationRevision) yield break;
            StartCoroutine(SpellAura(to, color, 0.6f));
            if (area)
            {
                var ring = SpellStroke("Rune blast boundary", 49, color, 0.12f);
                var shards = new LineRenderer[12];
                for (var c = 0; c < 12; c++) shards[c] = SpellStroke("Rune blast spark", 2, color, 0.07f);
                for (var t = 0f; t < 0.55f; t += Time.unscaledDeltaTime)
                {
                    var p = t / 0.55f;
                    for (var point = 0; point < 49; point++)
                    {
                        var angle = point * Mathf.PI / 24f; ring.SetPosition(point, to + new Vector3(Mathf.Cos(angle) * p * 2f, 0.12f, Mathf.Sin(angle) * p * 2f));
                    }
                    ring.widthMultiplier = 0.12f * (1 - p);
                    for (var c = 0; c < 12; c++)
                    {
                        var angle = c * Mathf.PI / 6f;
                        var start = to + new Vector3(Mathf.Cos(angle) * p * 1.8f, Mathf.Sin(p * Mathf.PI) * 0.7f + 0.1f, Mathf.Sin(angle) * p * 1.8f);
                        shards[c].SetPosition(0, start); shards[c].SetPosition(1, start + Vector3.up * 0.2f * (1 - p));
                    }
                    yield return null;
                }
                Destroy(ring.gameObject);
                foreach (var shard in shards) Destroy(shard.gameObject);
            }
        }
    }
}

using UnityEngine;
using UnityEngine.Rendering;

namespace Quarador.Town
{
    /// <summary>
    /// Ground impact flash drawn as a flat decal turned to the nearest of the four directions the
    /// hit came from, with four short streaks, fading out by itself.
    /// </summary>
    public static class TownFourDirectionalSpell
    {
        static Mesh quad;
        static Material sigil;

        /// <summary>
        /// Plays the flash at position under parent for duration seconds. caster sets the facing
        /// (snapped to 90°); material replaces the spellcraft sigil; reduced effects drop the streaks.
        /// </summary>
        public static void ImpactSprite(Transform parent, Vector3 position, Color color, float duration, Transform caster, Material material, bool reducedEffects)
        {
            var root = new GameObject("Impact sprite"); root.transform.SetParent(parent, false); root.transform.position = position;
            Vector3 from = caster ? position - caster.position : Vector3.forward; from.y = 0;
            float yaw = from.sqrMagnitude > .0001f ? Mathf.Round(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg / 90f) * 90f : 0;
            root.transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (!material) { if (!sigil) sigil = Resources.Load<Material>("TownArt/Spellcraft/Sigil"); material = sigil; }
            var decal = new GameObject("Impact decal", typeof(MeshFilter), typeof(MeshRenderer)); decal.transform.SetParent(root.transform, false);
            decal.GetComponent<MeshFilter>().sharedMesh = Quad();
            var renderer = decal.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            var streaks = new LineRenderer[reducedEffects ? 0 : 4];
            for (int index = 0; index < streaks.Length; index++)
            {
                var streak = new GameObject("Impact streak").AddComponent<LineRenderer>(); streak.transform.SetParent(root.transform, false);
                streak.sharedMaterial = material; streak.useWorldSpace = false; streak.positionCount = 2; streak.startWidth = streak.endWidth = 1; streak.startColor = streak.endColor = color;
                streak.shadowCastingMode = ShadowCastingMode.Off; streak.receiveShadows = false; streaks[index] = streak;
            }
            var fade = root.AddComponent<Fade>(); fade.decal = renderer; fade.streaks = streaks; fade.color = color; fade.duration = Mathf.Max(.01f, duration);
            fade.Update();
        }

        /// <summary>
        /// Unit quad in the XZ plane facing up, lifted a little above the ground.
        /// </summary>
        static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "Four-directional impact quad" };
            quad.vertices = new[] { new Vector3(-.5f, .02f, -.5f), new Vector3(-.5f, .02f, .5f), new Vector3(.5f, .02f, .5f), new Vector3(.5f, .02f, -.5f) };
            quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateNormals(); return quad;
        }

        /// <summary>
        /// Grows the decal, pushes the streaks out along the four local axes and fades both, then
        /// destroys the flash.
        /// </summary>
        sealed class Fade : MonoBehaviour
        {
            public Renderer decal; public LineRenderer[] streaks; public Color color; public float duration;
            float age; MaterialPropertyBlock block;
            public void Update()
            {
                float progress = Mathf.Clamp01(age / duration), fade = 1 - progress;
                if (block == null) block = new MaterialPropertyBlock();
                Color tint = color; tint.a *= fade; block.SetColor("_Color", tint); block.SetColor("_EmissionColor", color * 1.6f * fade);
                decal.SetPropertyBlock(block); decal.transform.localScale = Vector3.one * Mathf.Lerp(.35f, 1.3f, Mathf.Sqrt(progress));
                for (int index = 0; index < streaks.Length; index++)
                {
                    float angle = index * Mathf.PI / 2f; var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    streaks[index].SetPosition(0, direction * (.15f + .6f * progress) + Vector3.up * .03f); streaks[index].SetPosition(1, direction * (.35f + .9f * progress) + Vector3.up * .03f);
                    streaks[index].widthMultiplier = .06f * fade; streaks[index].SetPropertyBlock(block);
                }
                if (age >= duration) Destroy(gameObject);
                age += Time.unscaledDeltaTime;
            }
        }
    }

    /// <summary>
    /// Throwing dagger built from primitive boxes: blade, crossguard, leather grip and pommel.
    /// </summary>
    public static class TownThrowingDaggerArtwork
    {
        static Material steel;

        /// <summary>
        /// A new dagger root named name. A projectile points its tip along +Z, so a LookRotation
        /// along the flight aims it, and casts no shadow; otherwise the tip points up for holding.
        /// </summary>
        public static GameObject CreateModel(string name, bool projectile)
        {
            if (!steel) steel = Resources.Load<Material>("TownArt/Spellcraft/Steel");
            var parts = new DaggerParts { dagger = new GameObject(name) };
            Color blade = new Color(.82f, .84f, .88f), brass = new Color(.62f, .52f, .34f);
            Part("Blade", new Vector3(0, 0, .2f), new Vector3(.055f, .012f, .34f), blade, projectile, ref parts);
            Part("Blade tip", new Vector3(0, 0, .39f), new Vector3(.028f, .01f, .05f), blade, projectile, ref parts);
            Part("Crossguard", new Vector3(0, 0, .02f), new Vector3(.14f, .025f, .025f), brass, projectile, ref parts);
            Part("Leather grip", new Vector3(0, 0, -.07f), new Vector3(.03f, .03f, .15f), new Color(.28f, .17f, .1f), projectile, ref parts);
            Part("Pommel", new Vector3(0, 0, -.155f), new Vector3(.045f, .045f, .03f), brass, projectile, ref parts);
            if (!projectile) parts.dagger.transform.rotation = Quaternion.Euler(-90, 0, 0);
            return parts.dagger;
        }

        static void Part(string name, Vector3 position, Vector3 scale, Color color, bool projectile, ref DaggerParts parts)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parts.dagger.transform, false);
            box.transform.localPosition = position; box.transform.localScale = scale;
            // Decorative pieces take no part in physics or raycasts.
            Object.Destroy(box.GetComponent<Collider>());
            var renderer = box.GetComponent<Renderer>();
            if (steel) renderer.sharedMaterial = steel;
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); renderer.SetPropertyBlock(block);
            if (projectile) renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}

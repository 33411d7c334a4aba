using ArMmo;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Quarador
{
    /// <summary>The encounter scene as its scene file holds it: the AR session, the XR origin with its camera and managers, and the encounter with the art its inspector names.</summary>
    public static partial class Program
    {
        /// <summary>The location-based mode: the encounter builds its HUD and the world map itself; the scene gives it the AR objects, materials and (placeholder) prefabs.</summary>
        static void BuildEncounter()
        {
            new GameObject("AR Session").AddComponent<ARSession>();
            var origin = new GameObject("XR Origin");
            var camera = new GameObject("AR Camera") { tag = "MainCamera" };
            camera.transform.SetParent(origin.transform, false);
            camera.transform.localPosition = new Vector3(0, 1.4f, 0);
            var view = camera.AddComponent<Camera>();
            camera.AddComponent<ARCameraManager>();
            origin.AddComponent<ARPlaneManager>();
            var raycasts = origin.AddComponent<ARRaycastManager>();
            var anchors = origin.AddComponent<ARAnchorManager>();
            new GameObject("Sun").AddComponent<Light>().type = LightType.Directional;

            var root = new GameObject("Encounter");
            root.SetActive(false);
            var encounter = root.AddComponent<Encounter>();
            encounter.raycasts = raycasts; encounter.anchors = anchors; encounter.view = view;
            encounter.goblinMaterial = Material("Goblin skin"); encounter.clothMaterial = Material("Cloth");
            encounter.eyeMaterial = Material("Eye"); encounter.spellMaterial = Material("Spell");
            encounter.goblinPrefab = Prefab("Goblin"); encounter.skeletonPrefab = Prefab("Skeleton");
            encounter.ghoulPrefab = Prefab("Ghoul"); encounter.spiderPrefab = Prefab("Spider");
            encounter.fireEffect = Prefab("Fire effect"); encounter.frostEffect = Prefab("Frost effect");
            encounter.fireImpact = Prefab("Fire impact"); encounter.frostImpact = Prefab("Frost impact");
            encounter.coinPrefab = Prefab("Coin");
            root.SetActive(true);
        }

        /// <summary>A material asset the scene file would reference, on the standard shader.</summary>
        static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };
    }
}

/*
 * Loads named test-only prefabs from Resources and places them under a parent. Lookups are cached
 * per key, and Place reports whether the prefab existed.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Quarador.Town
{
    public static class MeshyTestModels
    {
        public const string ResourceRoot = "MeshyCompleteProjectTestOnly/";
        /// <summary>
        /// Each key is a prefab name under ResourceRoot.
        /// </summary>
        public static readonly string[] Keys = {"AxeRack","BlacksmithWorkbench","Bed","Forge","Bookshelf","Table","ScholarChest","GrainMill","Kiln","TwinBarrels","FlowerBox","GrainSacks","TimberStack","RosemaryPlanter","MarketStall","Fountain","StoneLion","Bench","Lamppost","Signboard","SupplyCart","Oak","Pine","CherryBlossom","Birch","Willow"};
        static readonly Dictionary<string,GameObject> Cache=new();
        public static GameObject Prefab(string key)
        {
            if(!Cache.TryGetValue(key,out var prefab))
            {
                prefab=Resources.Load<GameObject>(ResourceRoot+key);
                // Misses are cached too, so a missing key is not loaded again on later calls.
                Cache[key]=prefab;
            }
            return prefab;
        }

        public static bool Place(string key, Transform parent, Vector3 position, float yaw = 0f, float scale = 1f)
        {
            var prefab = Prefab(key);
            // Unity's object test also treats a cached but destroyed prefab as missing.
            if (!prefab) return false;
            // Position, rotation and scale are then set relative to the parent, because world
            // position is not kept.
            var instance = Object.Instantiate(prefab, parent, false);
            instance.name = "Meshy test only · " + key;
            instance.transform.localPosition = position;
            instance.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            instance.transform.localScale = Vector3.one * scale;
            return true;
        }
    }
}

/*
 * An asset mapping string keys to prefabs with a scale; Find returns the first entry whose key
 * matches, or null.
 */
using System;
using UnityEngine;
namespace Quarador.Town {
    public sealed class TownMagicLibrary : ScriptableObject { public Entry[] entries; public Entry Find(string key)=>System.Array.Find(entries,e=>e.key==key);
        [Serializable] public sealed class Entry { public string key; public GameObject prefab; public float scale=1; }
}}

using UnityEngine;

namespace Quarador.Town
{
    /// <summary>The pieces of a throwing dagger model as they are built: the root every part hangs under.</summary>
    public struct DaggerParts { public GameObject dagger; }
    /// <summary>The pieces of a primitive-built shape: the transform its parts hang under.</summary>
    public struct ShapeParts { public Transform root; }
}

/*
 * Each frame scales the assigned Light by 0.92 plus two sines, so intensity wanders between about
 * 0.835 and 1.005 of BaseIntensity.
 */
using UnityEngine;

namespace Quarador.Town {
/// <summary>Subtle animated firelight flicker.</summary>
public sealed class TownFirelight : MonoBehaviour {
    public Light Light;
    public float BaseIntensity = 1f;
    public float Seed;
    void Update() {
        if (Light) Light.intensity = BaseIntensity * (.92f + .06f * Mathf.Sin(Time.time * 7f + Seed) + .025f * Mathf.Sin(Time.time * 13f + Seed));
    }
} }

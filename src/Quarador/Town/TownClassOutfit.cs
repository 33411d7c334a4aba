/*
 * Awake collects every child whose name starts with a class prefix such as "Mage_" and enlarges
 * chosen bones of the animated rig. ApplyClass then shows only the parts matching the current
 * code.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Quarador.Town {
/// <summary>Keeps the avatar's body and head shared while its player-facing gear matches the deployed class.</summary>
public sealed class TownClassOutfit : MonoBehaviour {
    public string ClassCode = "mage";
    readonly List<Transform> parts = new List<Transform>();
    /// <summary>
    /// Each entry holds a base scale and a multiplier. Base is always one here, so the final scale
    /// equals the multiplier.
    /// </summary>
    readonly List<(Transform transform, Vector3 baseScale, Vector3 scale)> proportions = new List<(Transform, Vector3, Vector3)>();
    string applied;
    void Awake() {
        // Inactive children are included so hidden gear is found, and the break adds each
        // transform at most once.
        foreach (var transform in GetComponentsInChildren<Transform>(true))
            foreach (string code in new[] { "Warrior", "Cleric", "Mage", "Ranger", "Rogue" })
                if (transform.name.StartsWith(code + "_")) { parts.Add(transform); break; }
        var animator = GetComponentInChildren<Animator>();
        if (animator) foreach (var transform in animator.GetComponentsInChildren<Transform>())
            switch (transform.name) {
                case "head": proportions.Add((transform, Vector3.one, Vector3.one * 1.14f)); break;
                case "hand.L": case "hand.R": proportions.Add((transform, Vector3.one, Vector3.one * 1.12f)); break;
                case "chest": proportions.Add((transform, Vector3.one, new Vector3(1.13f, 1.015f, 1.10f))); break;
                case "foot.L": case "foot.R": proportions.Add((transform, Vector3.one, new Vector3(1.06f, 1f, 1.06f))); break;
            }
        ApplyClass(ClassCode);
    }
    public void ApplyClass(string code) {
        // Null or empty falls back to "mage". Lowercasing keeps the applied check consistent, and
        // matching below ignores case, so "Mage_" matches "mage".
        ClassCode = string.IsNullOrEmpty(code) ? "mage" : code.ToLowerInvariant();
        if (applied == ClassCode) return;
        applied = ClassCode;
        // Parts that have been destroyed are skipped.
        foreach (var transform in parts)
            if (transform) transform.gameObject.SetActive(transform.name.StartsWith(ClassCode + "_", System.StringComparison.OrdinalIgnoreCase));
    }
    /* Animator processes after Update, so anchor after its pose each rendered frame. */
    void LateUpdate() { foreach (var proportion in proportions)
        if (proportion.transform) proportion.transform.localScale = Vector3.Scale(proportion.baseScale, proportion.scale); }
}}

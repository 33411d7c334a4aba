/*
 * Runs a spawned spell visual: it counts its own age each frame, spins its core, fades and widens
 * a beam when it is not a projectile, and destroys itself once lifetime is reached. Pausing
 * freezes the age, the particles and the trail emission. Travel positions come from outside
 * through SetTravel.
 */
using UnityEngine;

namespace ArMmo.Presentation
{
    public sealed class SpellEffect : MonoBehaviour
    {
        public bool projectile; public Transform core; public ParticleSystem[] particles; public TrailRenderer trail;
        public float lifetime = 1.4f; public bool paused; float age;
        void Update()
        {
            // While paused the age stops, so the lifetime countdown also stops. The core turns
            // 180°/s about y, and projectiles also turn 120°/s about z.
            if (paused) return; age += Time.deltaTime; if (core) core.Rotate(0, 180 * Time.deltaTime, projectile ? 120 * Time.deltaTime : 0, Space.Self);
            if (!projectile && core)
            {
                var beam = core.GetComponent<LineRenderer>();
                // With lifetime 1.4, alpha stays 1 until age 0.7 and then falls to 0 at 1.4. Scale
                // grows 18% per second.
                if (beam) { var color = beam.startColor; color.a = Mathf.Clamp01((lifetime - age) / .7f); beam.startColor = beam.endColor = color; core.localScale = Vector3.one * (1 + age * .18f); }
            }
            if (age >= lifetime) Destroy(gameObject);
        }
        public void SetPaused(bool value)
        {
            // Returning on an unchanged value avoids restarting Play or Pause on the particles
            // every call.
            if (paused == value) return; paused = value;
            // particles must be assigned, because foreach over a null array throws.
            foreach (var item in particles) { if (value) item.Pause(); else item.Play(); }
            if (trail) trail.emitting = !value;
        }
        public void SetTravel(Vector3 from, Vector3 to, float progress)
        {
            transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(progress));
            // A near-zero direction has no usable facing, so the previous rotation is kept.
            if ((to - from).sqrMagnitude > .0001f) transform.rotation = Quaternion.LookRotation(to - from);
        }
        /// <summary>
        /// Restarts each system with its children and fast-forwards it to the given time in one
        /// step.
        /// </summary>
        public void Sample(float seconds) { foreach (var item in particles) item.Simulate(seconds, true, true, false); }
    }
}

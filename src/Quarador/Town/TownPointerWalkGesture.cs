/*
 * Tracks a press-and-hold gesture from per-frame input: once held past Delay seconds while
 * allowed, Active turns on and Step returns the normalized direction. Any frame with allowed false
 * cancels the hold until the next press.
 */
using UnityEngine;

namespace Quarador.Town
{
    public sealed class TownPointerWalkGesture
    {
        public const float Delay = 3f;
        public bool Active { get; private set; }
        public bool ConsumedRelease { get; private set; }
        private bool tracking, cancelled, activated;
        private float pressedAt;
        public Vector2 Step(float time, bool pressed, bool held, bool released, bool allowed, Vector2 direction)
        {
            ConsumedRelease = false;
            if (pressed) { tracking = true; cancelled = !allowed; activated = false; pressedAt = time; }
            if (tracking && !allowed) cancelled = true;
            if (released || !held)
            {
                // Tells the caller the release ended an activated or cancelled hold, so it
                // shouldn't count as a plain tap.
                ConsumedRelease = tracking && (activated || cancelled);
                tracking = activated = cancelled = Active = false;
                return Vector2.zero;
            }
            Active = tracking && !cancelled && time - pressedAt > Delay;
            activated |= Active;
            // Directions of length .35 or less (.35² = .1225) give no movement.
            if (!Active || direction.sqrMagnitude <= .1225f) return Vector2.zero;
            return direction.normalized;
        }
        public void Reset() => Active = tracking = ConsumedRelease = activated = cancelled = false;
    }
}

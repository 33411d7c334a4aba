/*
 * Estimates the phone's compass heading relative to true north from the input system's magnetic
 * field sensor and a down vector, taken from a gravity sensor or, if there is none, the raw
 * accelerometer. Read is meant to be called repeatedly. It looks up and enables the current
 * devices at most once a second, refuses samples older than three seconds, and turns the field and
 * down vectors into a magnetic heading with TryHeading. It then adds a declination from a dipole
 * model, refreshed at most once a minute. Status describes the latest outcome for display, and
 * Stop disables only the devices this instance switched on.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
namespace ArMmo
{
    ///Approximates a map's north using phone motion sensors
    public sealed class MapHeadingSensor
    {
        public string Status { get; private set; } = "Starting sensors";
        /// <summary>
        /// lastField holds the field vector from the last fully successful Read, so ReadWorldNorth
        /// pairs it with the same declination.
        /// </summary>
        MagneticFieldSensor magnetic; GravitySensor gravity; Accelerometer acceleration; Vector3 lastField;
        /// <summary>
        /// The owns flags record which devices Enable turned on, so Stop leaves alone any sensor
        /// that was already enabled.
        /// </summary>
        bool ownsMagnetic, ownsGravity, ownsAcceleration; float nextDiscovery, nextDeclination, declination; bool hasDeclination;
        /// <summary>The geomagnetic north pole of the dipole field (IGRF 2020), in degrees.</summary>
        const double PoleLatitude = 80.65, PoleLongitude = -72.68;
        /// <summary>
        /// Ownership is claimed only when this call actually enables the device. Once set, the flag
        /// stays true until Stop clears it.
        /// </summary>
        static void Enable(InputDevice device, ref bool owned)
        {
            if (device != null && !device.enabled) {
                InputSystem.EnableDevice(device);
                owned = true;
            }
        }
        public void Start()
        {
            // Zeroing both timers makes the next Read look up devices and recompute the
            // declination at once.
            nextDiscovery = nextDeclination = 0f;
        }
        public void Stop()
        {
            // The added check avoids disabling a device that has since been removed from the input
            // system.
            if (ownsMagnetic && magnetic != null && magnetic.added) InputSystem.DisableDevice(magnetic, false);
            if (ownsGravity && gravity != null && gravity.added) InputSystem.DisableDevice(gravity, false);
            if (ownsAcceleration && acceleration != null && acceleration.added) InputSystem.DisableDevice(acceleration, false);
            ownsMagnetic = ownsGravity = ownsAcceleration = false;
            magnetic = null; gravity = null; acceleration = null;
            hasDeclination = false;
        }
        public bool Read(double latitude, double longitude, bool locationValid, out float heading)
        {
            heading = 0f;
            // Device lookup is repeated each second so that sensors appearing later are picked up.
            // The accelerometer is only consulted when there is no gravity sensor.
            if (Time.unscaledTime >= nextDiscovery) {
                nextDiscovery = Time.unscaledTime + 1f;
                magnetic = MagneticFieldSensor.current;
                gravity = GravitySensor.current;
                Enable(magnetic, ref ownsMagnetic);
                Enable(gravity, ref ownsGravity);
                if (gravity == null) {
                    acceleration = Accelerometer.current;
                    Enable(acceleration, ref ownsAcceleration);
                }
            }
            if (magnetic == null || (gravity == null && acceleration == null)) { Status = "Compass sensor unavailable";
return false; }
            InputDevice motion = gravity ?? (InputDevice)acceleration;
            double start = InputState.currentTime;
            // Both devices must be enabled and have reported at least once, and each latest sample
            // must be within 3 seconds of the input clock.
            bool fresh = magnetic.enabled && motion.enabled
                && magnetic.lastUpdateTime > 0 && motion.lastUpdateTime > 0
                && start - magnetic.lastUpdateTime <= 3 && start - motion.lastUpdateTime <= 3;
            if (!fresh) { Status = "Waiting for compass samples"; return false; }
            Vector3 field = magnetic.magneticField.ReadUnprocessedValue();
            Vector3 gravityVector = gravity != null ? gravity.gravity.ReadUnprocessedValue() : acceleration.acceleration.ReadUnprocessedValue();
            if (!TryHeading(field, gravityVector, Screen.orientation, out heading))
            {
                Status = "Hold phone steady, away from magnets"; return false;
            }
            // The declination comes from a centred dipole field: magnetic north lies along the
            // great circle towards the geomagnetic north pole. It is worked out again at most once
            // a minute, which is far more often than it drifts as the player walks.
            if (locationValid && Time.unscaledTime >= nextDeclination)
            {
                nextDeclination = Time.unscaledTime + 60f;
                // DeltaAngle folds the bearing into a signed correction; for example, a bearing of
                // 350 becomes -10.
                declination = Mathf.DeltaAngle(0f, MapDirection.Bearing(latitude, longitude, PoleLatitude, PoleLongitude));
                hasDeclination = true;
            }
            // Without any valid location there is no declination, so no heading is reported until
            // one arrives.
            if (!locationValid || !hasDeclination) { Status = "Waiting for true north correction";
return false; }
            lastField = field;
            // Example: a magnetic heading of 5 with a declination of -10 gives -5, which wraps to
            // 355.
            heading = Mathf.Repeat(heading + declination, 360f);
            Status = "Approximate heading";
            return true;
        }
        public bool ReadWorldNorth(double latitude, double longitude, Quaternion cameraRotation, out Vector3 north)
        {
            north = Vector3.zero;
            // Read runs only to refresh lastField and the declination; its heading is discarded.
            if (!Read(latitude, longitude, true, out _)) return false;
            north = GeoEncounterMath.TrueNorth(cameraRotation, lastField, declination);
            // Near-zero results are rejected: a squared length above .5 means a length above about
            // 0.71.
            return north.sqrMagnitude > .5f;
        }
        /// <summary>
        /// Returns the angle in degrees, in [0,360), from horizontal magnetic north to the
        /// horizontal direction of the screen's top edge, both taken in the sensor frame.
        /// </summary>
        public static bool TryHeading(Vector3 field, Vector3 gravity, ScreenOrientation orientation, out float heading)
        {
            heading = 0;
            // Vectors that are NaN or infinite, or whose lengths fall outside these bands, are
            // rejected. This covers, for example, a shaken phone whose acceleration no longer
            // resembles gravity.
            if (!Finite(field) || !Finite(gravity) || field.magnitude < 10 || field.magnitude > 120
                || gravity.magnitude < 5 || gravity.magnitude > 15) return false;
            Vector3 down = gravity.normalized;
            Vector3 horizontalField = Vector3.ProjectOnPlane(field, down);
            // When the field is nearly parallel to gravity, too little horizontal part remains to
            // fix north.
            if (horizontalField.magnitude < 5) return false;
            horizontalField.Normalize();
            Vector3 eastHorizontal = Vector3.Cross(horizontalField, down).normalized;
            // This picks the device axis that is the screen's top in the current orientation.
            // Portrait and any other value use up.
            Vector3 top = orientation switch
            {
                ScreenOrientation.LandscapeLeft => Vector3.left,
                ScreenOrientation.LandscapeRight => Vector3.right,
                ScreenOrientation.PortraitUpsideDown => Vector3.down,
                _ => Vector3.up
            };
            Vector3 horizontalTop = Vector3.ProjectOnPlane(top, down);
            // When the top edge points nearly straight up or down, its horizontal projection is
            // shorter than 0.3, so the axis through the screen is used instead. Below 0.1 the
            // method gives up.
            if (horizontalTop.sqrMagnitude < .09f)
                horizontalTop = Vector3.ProjectOnPlane(Vector3.back, down);
            if (horizontalTop.sqrMagnitude < .01f) return false;
            horizontalTop.Normalize();
            // Example: a top edge aligned with the horizontal field gives atan2(0,1) = 0, and one
            // aligned with eastHorizontal gives 90.
            heading = Mathf.Repeat(Mathf.Atan2(Vector3.Dot(horizontalTop, eastHorizontal),
                Vector3.Dot(horizontalTop, horizontalField)) * Mathf.Rad2Deg, 360);
            return true;
        }
        static bool Finite(Vector3 v)
        {
            // The squared length is NaN or infinite whenever any component is, and it is also
            // infinite when squaring overflows.
            return !float.IsNaN(v.sqrMagnitude) && !float.IsInfinity(v.sqrMagnitude);
        }
    }
}

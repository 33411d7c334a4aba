// Stand-in for the Unity engine: Animator as a holder of its settings, parameter values and the state it was told to play; AnimationCurve, Keyframe and Gradient evaluated for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Enums and types that Animator, AnimationCurve and Gradient share; the Animator part only
    /// records the calls it gets, while curves and gradients compute values from their keys sorted
    /// by time.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum HumanBodyBones { LeftHand = 17, RightHand = 18 }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>The parameters and state names the controller declares; none unless someone fills them.</summary>
        internal readonly List<AnimatorControllerParameter> parameters = new();
        internal readonly HashSet<string> states = new();
    }

    public class AnimatorControllerParameter
    {
        public string name { get; internal set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>Keeps parameter values in dictionaries and the last state played; nothing is animated.</summary>
    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, float> floats = new();
        internal readonly Dictionary<string, bool> bools = new();
        internal readonly HashSet<string> triggers = new();
        internal (string state, int layer, float normalizedTime) playing;
        internal float time;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// isHuman is fixed at false and GetBoneTransform always gives null here; Unity gives true
        /// and the bone's transform for a humanoid avatar.
        /// </summary>
        public bool isHuman => false;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        /// <summary>
        /// layerIndex is ignored, and a state declared anywhere counts; Unity looks only in the
        /// given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController && runtimeAnimatorController.states.Any(s => StringToHash(s) == stateID);
        public void Play(string stateName, int layer, float normalizedTime) => playing = (stateName, layer, normalizedTime);
        public void Rebind() { floats.Clear(); bools.Clear(); triggers.Clear(); playing = default; time = 0; }
        /// <summary>
        /// Only the running time advances; no state, transition or curve is evaluated, unlike
        /// Unity's Animator.Update.
        /// </summary>
        public void Update(float deltaTime) => time += deltaTime * speed;
        public void SetBool(string name, bool value) => bools[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        /// <summary>CRC-32 of the UTF-8 name, as the engine hashes state and parameter names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1; }
            return unchecked((int)~crc);
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>Hermite segments between keys (flat tangents unless given); constant before the first key and after the last.</summary>
    public class AnimationCurve
    {
        readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, slope), new Keyframe(timeEnd, valueEnd, slope, 0));
        }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                var a = keys[i - 1]; var b = keys[i]; if (time > b.time) continue;
                float dt = b.time - a.time; if (dt <= 0) return b.value;
                float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return keys[^1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    /// <summary>Colours and alphas blended linearly between keys.</summary>
    public class Gradient
    {
        GradientColorKey[] colors = { new(Color.white, 0), new(Color.white, 1) };
        GradientAlphaKey[] alphas = { new(1, 0), new(1, 1) };
        public Gradient() { }
        /// <summary>
        /// Any number of keys is accepted here, where Unity allows at most eight colour keys and
        /// eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { colors = colorKeys.OrderBy(k => k.time).ToArray(); alphas = alphaKeys.OrderBy(k => k.time).ToArray(); }
        public Color Evaluate(float time)
        {
            static T Pick<T>(T[] keys, float t, Func<T, float> at, Func<T, T, float, T> blend)
            {
                if (t <= at(keys[0])) return keys[0];
                for (int i = 1; i < keys.Length; i++) if (t <= at(keys[i])) { float span = at(keys[i]) - at(keys[i - 1]); return blend(keys[i - 1], keys[i], span > 0 ? (t - at(keys[i - 1])) / span : 1); }
                return keys[^1];
            }
            var c = Pick(colors, time, k => k.time, (a, b, t) => new GradientColorKey(Color.Lerp(a.color, b.color, t), 0)).color;
            c.a = Pick(alphas, time, k => k.time, (a, b, t) => new GradientAlphaKey(Mathf.Lerp(a.alpha, b.alpha, t), 0)).alpha;
            return c;
        }
    }
}

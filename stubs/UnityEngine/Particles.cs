// Stand-in for the Unity engine: ParticleSystem as a holder of its module settings (the module structs write through to their system, as in the engine) that counts the particles it emits until their lifetime ends. Nothing is simulated or drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Particles are only counted, each by the time its lifetime ends; unlike Unity, nothing is
    /// simulated, moved or emitted by rate or bursts, so the emission, shape, size and color
    /// settings are stored and read back but change nothing, and only Emit adds particles.
    /// </summary>
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        internal override Bounds? LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>Every module's settings, with the engine's defaults for a new system.</summary>
        internal sealed class Settings
        {
            public float duration = 5; public bool loop = true, playOnAwake = true, useUnscaledTime; public int maxParticles = 1000;
            public ParticleSystemCullingMode cullingMode; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxGradient startColor = Color.white; public MinMaxCurve startLifetime = 5, startSize = 1, startSpeed = 5;
            public bool emissionEnabled = true; public int burstCount; public MinMaxCurve rateOverTime = 10;
            public bool shapeEnabled = true; public float radius = 1; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public bool sizeEnabled; public MinMaxCurve size = 1;
            public bool colorEnabled; public MinMaxGradient color = Color.white;
            internal Settings Copy() => (Settings)MemberwiseClone();
        }
        internal Settings settings = new();
        readonly List<float> ends = new();
        internal bool playing, paused;
        float Now => settings.useUnscaledTime ? Time.unscaledTime : Time.time;
        /// <summary>Particles emitted whose lifetime has not run out.</summary>
        internal int particleCount { get { ends.RemoveAll(t => t <= Now); return ends.Count; } }
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        /// <summary>
        /// Unlike Unity, playing only sets the flags: the system emits nothing over time, whatever
        /// its emission rate or bursts.
        /// </summary>
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; } }
        public void Pause() { foreach (var s in Systems(true)) { s.playing = false; s.paused = true; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var s in Systems(withChildren)) { s.playing = s.paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.ends.Clear(); } }
        /// <summary>
        /// Unity fast-forwards the system by t seconds before pausing it; here t and fixedTimeStep
        /// are ignored, so particles neither appear nor age, and only a restart clears them.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { foreach (var s in Systems(withChildren)) { if (restart) s.ends.Clear(); s.playing = false; s.paused = true; } }
        public void Emit(int count) => Add(count, settings.startLifetime.Sample());
        /// <summary>
        /// Only the lifetime of emitParams is used; Unity also applies its position, velocity,
        /// start color and start size, which are ignored here.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams.lifetimeSet ? emitParams.startLifetime : settings.startLifetime.Sample());
        void Add(int count, float lifetime) { float now = Now; ends.RemoveAll(t => t <= now); for (int i = 0; i < count && ends.Count < settings.maxParticles; i++) ends.Add(now + lifetime); }
        internal override void CloneFrom(Component source, System.Func<Object, Object> remap) => settings = ((ParticleSystem)source).settings.Copy();

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float duration { get => s.settings.duration; set => s.settings.duration = value; }
            public bool loop { get => s.settings.loop; set => s.settings.loop = value; }
            public int maxParticles { get => s.settings.maxParticles; set => s.settings.maxParticles = value; }
            public bool playOnAwake { get => s.settings.playOnAwake; set => s.settings.playOnAwake = value; }
            public bool useUnscaledTime { get => s.settings.useUnscaledTime; set => s.settings.useUnscaledTime = value; }
            public ParticleSystemCullingMode cullingMode { get => s.settings.cullingMode; set => s.settings.cullingMode = value; }
            public ParticleSystemScalingMode scalingMode { get => s.settings.scalingMode; set => s.settings.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.settings.simulationSpace; set => s.settings.simulationSpace = value; }
            public MinMaxGradient startColor { get => s.settings.startColor; set => s.settings.startColor = value; }
            public MinMaxCurve startLifetime { get => s.settings.startLifetime; set => s.settings.startLifetime = value; }
            public MinMaxCurve startSize { get => s.settings.startSize; set => s.settings.startSize = value; }
            public MinMaxCurve startSpeed { get => s.settings.startSpeed; set => s.settings.startSpeed = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.emissionEnabled; set => s.settings.emissionEnabled = value; }
            public int burstCount { get => s.settings.burstCount; set => s.settings.burstCount = value; }
            public MinMaxCurve rateOverTime { get => s.settings.rateOverTime; set => s.settings.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.shapeEnabled; set => s.settings.shapeEnabled = value; }
            public float radius { get => s.settings.radius; set => s.settings.radius = value; }
            public ParticleSystemShapeType shapeType { get => s.settings.shapeType; set => s.settings.shapeType = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.sizeEnabled; set => s.settings.sizeEnabled = value; }
            public MinMaxCurve size { get => s.settings.size; set => s.settings.size = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.colorEnabled; set => s.settings.colorEnabled = value; }
            public MinMaxGradient color { get => s.settings.color; set => s.settings.color = value; }
        }

        public struct MinMaxCurve
        {
            float min, max, multiplier; AnimationCurve curve;
            public MinMaxCurve(float constant) { min = max = constant; multiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; multiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = 0; this.multiplier = multiplier; this.curve = curve; }
            public float constantMax { get => max; set => max = value; }
            /// <summary>A value the system starts a particle with: the curve's start, or between the constants.</summary>
            internal float Sample() => curve != null ? multiplier * curve.Evaluate(0) : min == max ? max : Random.Range(min, max);
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
        public struct EmitParams
        {
            Vector3 pos, vel; Color32 colour; float life, size;
            internal bool lifetimeSet;
            public Vector3 position { get => pos; set => pos = value; }
            public Vector3 velocity { get => vel; set => vel = value; }
            public Color32 startColor { get => colour; set => colour = value; }
            public float startLifetime { get => life; set { life = value; lifetimeSet = true; } }
            public float startSize { get => size; set => size = value; }
        }
    }
}

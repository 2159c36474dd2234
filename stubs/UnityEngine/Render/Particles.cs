// Stand-in for UnityEngine.ParticleSystem (with the modules the plug-in sets) and ParticleSystemRenderer: keeps the settings and a live particle count that emission raises and lifetime lowers each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public float constant { get => constantMax; set => constantMax = value; }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0; constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Sample() => mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(constantMin, constantMax) : constantMax;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public Color color { get => colorMax; set => colorMax = value; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = default(Color); colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = default(Color); this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            /// <summary>
            /// A burst emits its count's constantMax value, even for a two-constant count, where
            /// Unity picks a random count in the range.
            /// </summary>
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public abstract class Module { internal object Copy() => MemberwiseClone(); }

        // Modules are views on the system in Unity; here each is one object the system keeps, so a copied handle still writes through.
        public sealed class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public sealed class EmissionModule : Module
        {
            internal Burst[] bursts = new Burst[0];
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public int burstCount => bursts.Length;
            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])bursts.Clone();
        }

        public sealed class ShapeModule : Module
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 position, scale = Vector3.one;
            public float radius = 1f;
        }

        public sealed class VelocityOverLifetimeModule : Module { public bool enabled; }
        public sealed class NoiseModule : Module { public bool enabled; public MinMaxCurve strength = 1f; }
        public sealed class ColorOverLifetimeModule : Module { public bool enabled; public MinMaxGradient color = Color.white; }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();

        List<float> left = new List<float>();   // remaining life of each live particle
        bool playing, emitting;
        float t, owed;

        public bool isPlaying => playing && (emitting || left.Count > 0);
        public int particleCount => left.Count;

        protected internal override void StandInAwake()
        {
            // An Instantiate copy arrives with the original's modules and particles; it gets its own.
            main = (MainModule)main.Copy(); emission = (EmissionModule)emission.Copy(); shape = (ShapeModule)shape.Copy();
            velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.Copy(); noise = (NoiseModule)noise.Copy();
            colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy(); left = new List<float>(left);
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (main.playOnAwake) Play();
        }

        public void Play() { if (!emitting) { t = 0; owed = 0; Fire(-1, 0); } playing = emitting = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// withChildren is ignored, so child systems keep running, where Unity stops them too.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) left.Clear();
        }
        public void Clear() => left.Clear();
        /// <summary>
        /// A particle here is only its remaining life: no position, speed, size or colour is kept,
        /// and the shape, noise, velocity and colour modules are never read.
        /// </summary>
        public void Emit(int count) { for (int i = 0; i < count && left.Count < main.maxParticles; i++) left.Add(main.startLifetime.Sample()); }

        // Bursts whose time lies in (from, to].
        void Fire(float from, float to)
        {
            if (!emission.enabled) return;
            foreach (var b in emission.bursts) if (b.time > from && b.time <= to) Emit((int)b.count.constant);
        }

        protected internal override void StandInFrame()
        {
            float dt = Time.deltaTime;
            for (int i = left.Count - 1; i >= 0; i--) if ((left[i] -= dt) <= 0) left.RemoveAt(i);
            if (!emitting) return;
            float from = t; t += dt;
            if (emission.enabled) { owed += emission.rateOverTime.Sample() * dt; int n = (int)owed; owed -= n; Emit(n); }
            Fire(from, Mathf.Min(t, main.duration));
            if (t < main.duration) return;
            if (main.loop) { t -= main.duration; Fire(-1, t); }
            else emitting = false;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}

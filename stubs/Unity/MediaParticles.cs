// Stand-in for the Unity engine's particle system (UnityEngine.ParticleSystemModule): settings and play state only, no particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    /// <summary>
    /// Settings live in the system's own fields; the modules are views on them (as in the engine, a module copy writes through).
    /// Play/Stop/Clear keep isPlaying, isEmitting and isStopped; Play and Stop reach child systems when withChildren is true.
    /// </summary>
    public partial class ParticleSystem : Component
    {
        private bool playing, emitting, paused;
        private float startedAt;

        // MainModule
        private ParticleSystemScalingMode scalingModeValue = ParticleSystemScalingMode.Local;
        private bool playOnAwakeValue = true, loopValue = true;
        private float durationValue = 5f, simulationSpeedValue = 1f;
        private int maxParticlesValue = 1000;
        private MinMaxGradient startColorValue = new MinMaxGradient(Color.white);
        private MinMaxCurve startSizeValue = new MinMaxCurve(1f), startSpeedValue = new MinMaxCurve(5f), startLifetimeValue = new MinMaxCurve(5f), gravityModifierValue = new MinMaxCurve(0f);
        private ParticleSystemSimulationSpace simulationSpaceValue = ParticleSystemSimulationSpace.Local;
        // EmissionModule
        private bool emissionEnabled = true;
        private MinMaxCurve rateOverTimeValue = new MinMaxCurve(10f);
        // Colour modules
        private bool colorOverLifetimeEnabled, colorBySpeedEnabled;
        private MinMaxGradient colorOverLifetimeValue = new MinMaxGradient(Color.white), colorBySpeedValue = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        public bool isPlaying => playing && !paused;
        public bool isEmitting => playing && emitting && !paused;
        public bool isStopped => !playing && !paused;
        public bool isPaused => paused;
        public int particleCount => 0;
        public float time => playing ? Time.time - startedAt : 0f;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (!system.playing || system.paused) system.startedAt = Time.time;
                system.playing = true;
                system.emitting = true;
                system.paused = false;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.emitting = false;
                system.paused = false;
                // No live particles are simulated, so nothing keeps a stopped system alive.
                system.playing = false;
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem system in Systems(withChildren)) if (system.playing) system.paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }

        private ParticleSystem[] Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public partial struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemScalingMode scalingMode { get => system.scalingModeValue; set => system.scalingModeValue = value; }
            public bool playOnAwake { get => system.playOnAwakeValue; set => system.playOnAwakeValue = value; }
            public bool loop { get => system.loopValue; set => system.loopValue = value; }
            public float duration { get => system.durationValue; set => system.durationValue = value; }
            public float simulationSpeed { get => system.simulationSpeedValue; set => system.simulationSpeedValue = value; }
            public int maxParticles { get => system.maxParticlesValue; set => system.maxParticlesValue = value; }
            public MinMaxGradient startColor { get => system.startColorValue; set => system.startColorValue = value; }
            public MinMaxCurve startSize { get => system.startSizeValue; set => system.startSizeValue = value; }
            public MinMaxCurve startSpeed { get => system.startSpeedValue; set => system.startSpeedValue = value; }
            public MinMaxCurve startLifetime { get => system.startLifetimeValue; set => system.startLifetimeValue = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifierValue; set => system.gravityModifierValue = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpaceValue; set => system.simulationSpaceValue = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTimeValue; set => system.rateOverTimeValue = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.colorOverLifetimeValue; set => system.colorOverLifetimeValue = value; }
        }

        public partial struct ColorBySpeedModule
        {
            private readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.colorBySpeedEnabled; set => system.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => system.colorBySpeedValue; set => system.colorBySpeedValue = value; }
        }

        /// <summary>A colour, a gradient, or a random pick between two of either.</summary>
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return color;
                    case ParticleSystemGradientMode.Gradient: return gradient != null ? gradient.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                    default: return gradient != null ? gradient.Evaluate(lerpFactor) : Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float minParticleSize, maxParticleSize = 0.5f;
        public Mesh mesh;
        public Material trailMaterial;
    }
}

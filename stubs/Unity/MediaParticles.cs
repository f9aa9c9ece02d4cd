// Stand-in for the Unity engine's particle system (UnityEngine.ParticleSystemModule): settings and play state only, no particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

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
        private bool playOnAwakeValue = true;
        private MinMaxGradient startColorValue = new MinMaxGradient(Color.white);
        // Colour modules
        private bool colorOverLifetimeEnabled, colorBySpeedEnabled;
        private MinMaxGradient colorOverLifetimeValue = new MinMaxGradient(Color.white), colorBySpeedValue = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        public bool isPlaying => playing && !paused;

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

        /// <summary>
        /// stopBehavior is ignored, and both behaviours end playback at once. In the engine,
        /// StopEmitting leaves the system playing until its live particles have expired.
        /// </summary>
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

        private ParticleSystem[] Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public partial struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemScalingMode scalingMode { get => system.scalingModeValue; set => system.scalingModeValue = value; }
            public bool playOnAwake { get => system.playOnAwakeValue; set => system.playOnAwakeValue = value; }
            public MinMaxGradient startColor { get => system.startColorValue; set => system.startColorValue = value; }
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
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }
}

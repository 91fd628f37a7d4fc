// Stand-in for Unity's particle systems (UnityEngine: ParticleSystem and its modules, gradients, curves):
// the settings the plug-in reads and writes, kept as plain values; nothing is simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientMode mode { get; set; }
        /// <summary>
        /// A new gradient has no keys here, while Unity's starts with two white, fully opaque keys
        /// at times 0 and 1.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // The arrays given are kept as they are, so later changes to them show through; Unity
            // copies the keys in.
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class AnimationCurve
    {
        public float timeStart, valueStart, timeEnd, valueEnd;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(0, 0) { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public class ShapeModule
        {
            /// <summary>
            /// Left unset, the shape is Sphere here, while a new particle system in Unity starts as
            /// a cone.
            /// </summary>
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalX { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public class CustomDataModule
        {
            private readonly MinMaxGradient[] colors = new MinMaxGradient[2];
            private readonly ParticleSystemCustomDataMode[] modes = new ParticleSystemCustomDataMode[2];
            public bool enabled { get; set; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => modes[(int)stream];
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => colors[(int)stream];

            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient)
            {
                modes[(int)stream] = ParticleSystemCustomDataMode.Color;
                colors[(int)stream] = gradient;
            }
        }

        public class TrailModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient colorOverLifetime { get; set; }
            public MinMaxGradient colorOverTrail { get; set; }
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public CustomDataModule customData { get; private set; } = new CustomDataModule();
        public TrailModule trails { get; private set; } = new TrailModule();
        public bool isPlaying { get; private set; } = true;

        // A copy gets its own modules.
        internal override void CopyFieldsTo(Component copy)
        {
            base.CopyFieldsTo(copy);
            var c = (ParticleSystem)copy;
            c.main = (MainModule)main.MemberwiseCloneOf();
            c.emission = (EmissionModule)emission.MemberwiseCloneOf();
            c.shape = (ShapeModule)shape.MemberwiseCloneOf();
            c.velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.MemberwiseCloneOf();
            c.colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.MemberwiseCloneOf();
            c.sizeOverLifetime = (SizeOverLifetimeModule)sizeOverLifetime.MemberwiseCloneOf();
            c.trails = (TrailModule)trails.MemberwiseCloneOf();
        }

        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored here and only the flag drops. Unity also stops the child
        /// systems when withChildren is true, and clears live particles with StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }
}

// Stand-in for the Unity engine's particle system, curves and gradients: modules as plain settable state (module structs write through to their system), particles as a plain list.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12,
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }

    public enum ParticleSystemForceFieldShape
    {
        Sphere,
        Hemisphere,
        Cylinder,
        Box,
    }

    public enum GradientMode
    {
        Blend,
        Fixed,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set => m_keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        }

        // Piecewise-linear between keys; constant beyond the ends.
        public float Evaluate(float time)
        {
            if (m_keys.Length == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            for (int i = 1; i < m_keys.Length; i++)
            {
                if (time > m_keys[i].time) continue;
                Keyframe a = m_keys[i - 1];
                Keyframe b = m_keys[i];
                float span = b.time - a.time;
                return span <= 0f ? b.value : Mathf.LerpUnclamped(a.value, b.value, (time - a.time) / span);
            }
            return m_keys[m_keys.Length - 1].value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_colorKeys.Clone();
            set => m_colorKeys = (value ?? Array.Empty<GradientColorKey>()).OrderBy(k => k.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_alphaKeys.Clone();
            set => m_alphaKeys = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(k => k.time).ToArray();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_colorKeys, k => k.time, k => k.color, Color.white, time, Color.LerpUnclamped);
            c.a = Sample(m_alphaKeys, k => k.time, k => k.alpha, 1f, time, Mathf.LerpUnclamped);
            return c;
        }

        private T Sample<TKey, T>(TKey[] keys, Func<TKey, float> at, Func<TKey, T> value, T none, float time, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return none;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > at(keys[i])) continue;
                if (mode == GradientMode.Fixed) return value(keys[i]);
                float span = at(keys[i]) - at(keys[i - 1]);
                return span <= 0f ? value(keys[i]) : lerp(value(keys[i - 1]), value(keys[i]), (time - at(keys[i - 1])) / span);
            }
            return value(keys[keys.Length - 1]);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Material trailMaterial { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            internal bool m_hasPosition, m_hasVelocity, m_hasLifetime, m_hasSize, m_hasColor;
            private Vector3 m_position, m_velocity;
            private float m_startLifetime, m_startSize;
            private Color32 m_startColor;

            public Vector3 position { get => m_position; set { m_position = value; m_hasPosition = true; } }
            public Vector3 velocity { get => m_velocity; set { m_velocity = value; m_hasVelocity = true; } }
            public float startLifetime { get => m_startLifetime; set { m_startLifetime = value; m_hasLifetime = true; } }
            public float startSize { get => m_startSize; set { m_startSize = value; m_hasSize = true; } }
            public Color32 startColor { get => m_startColor; set { m_startColor = value; m_hasColor = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        // The module state lives in one object per system; each module struct reads and writes it.
        internal sealed class State
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float shapeRadius = 1f;
            public float shapeRadiusThickness = 1f;
            public float shapeAngle = 25f;
            public Vector3 shapeRotation;
            public Vector3 shapeScale = Vector3.one;
            public Vector3 shapePosition;

            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public MinMaxCurve noiseScrollSpeed = 0f;

            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeOverLifetimeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;

            public bool rotationOverLifetimeEnabled;
            public MinMaxCurve rotationOverLifetimeZ = 0f;

            public bool velocityOverLifetimeEnabled;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;
            public MinMaxCurve orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;
            public ParticleSystemSimulationSpace velocitySpace;

            public bool textureSheetEnabled;

            /// <summary>
            /// The shallow copy still shares the AnimationCurve and Gradient objects held in curves
            /// and gradients, so editing one of those in place shows in both systems; a copied
            /// Unity system keeps its own serialized curves.
            /// </summary>
            public State Copy() => (State)MemberwiseClone();
        }

        public struct MainModule
        {
            internal State s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSize.constantMax; set => s.startSize = ScaleCurve(s.startSize, value); }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            internal State s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set => s.rateOverTime = ScaleCurve(s.rateOverTime, value); }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            internal State s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float radiusThickness { get => s.shapeRadiusThickness; set => s.shapeRadiusThickness = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
        }

        public struct NoiseModule
        {
            internal State s;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.sizeOverLifetimeEnabled; set => s.sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.rotationOverLifetimeEnabled; set => s.rotationOverLifetimeEnabled = value; }
            public MinMaxCurve z { get => s.rotationOverLifetimeZ; set => s.rotationOverLifetimeZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.velocityOverLifetimeEnabled; set => s.velocityOverLifetimeEnabled = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
            public MinMaxCurve orbitalX { get => s.orbitalX; set => s.orbitalX = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => s.orbitalZ; set => s.orbitalZ = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal State s;
            public bool enabled { get => s.textureSheetEnabled; set => s.textureSheetEnabled = value; }
        }

        private static MinMaxCurve ScaleCurve(MinMaxCurve curve, float value)
        {
            if (curve.mode == ParticleSystemCurveMode.Constant) curve.constantMax = value;
            else curve.curveMultiplier = value;
            return curve;
        }

        private State m_state = new State();
        /// <summary>
        /// Nothing in this stub advances time, so particles never move, age or die, and the
        /// emission rate never adds any; they change only through Emit, SetParticles, Stop or
        /// Clear.
        /// </summary>
        private List<Particle> m_particles = new List<Particle>();
        private bool m_playing;
        private bool m_emitting;

        public MainModule main => new MainModule { s = m_state };
        public EmissionModule emission => new EmissionModule { s = m_state };
        public ShapeModule shape => new ShapeModule { s = m_state };
        public NoiseModule noise => new NoiseModule { s = m_state };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_state };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = m_state };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = m_state };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = m_state };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = m_state };

        // A copied system gets its own module state and particles.
        internal void Detach()
        {
            m_state = m_state.Copy();
            m_particles = new List<Particle>(m_particles);
        }

        public int particleCount => m_particles.Count;

        public void Play() => Play(true);

        /// <summary>
        /// Only the flags are set and no simulation starts, unlike Unity, where Play begins
        /// emitting at the emission rate and ageing particles each frame.
        /// </summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.m_playing = true; ps.m_emitting = true; }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles.Clear();
                if (ps.m_particles.Count == 0) ps.m_playing = false;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_particles.Clear();
        }

        /// <summary>
        /// New particles start at the transform (World space) or the origin with zero velocity. The
        /// shape module and startSpeed are ignored, whereas Unity places each particle on the shape
        /// and sets its speed from startSpeed. Each start value is drawn with a fresh Random.value
        /// at curve time 0. Emission stops once maxParticles is reached, so with 998 live particles
        /// and a cap of 1000, Emit(5) adds only 2.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_particles.Count < m_state.maxParticles; i++)
            {
                float life = m_state.startLifetime.Evaluate(0f, Random.value);
                m_particles.Add(new Particle
                {
                    position = m_state.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = m_state.startSize.Evaluate(0f, Random.value),
                    startColor = m_state.startColor.Evaluate(0f, Random.value),
                    rotation = m_state.startRotation.Evaluate(0f, Random.value),
                });
            }
        }

        /// <summary>
        /// Each field that was set on emitParams overrides the freshly emitted particles.
        /// applyShapeToPosition is stored but never read, since Emit applies no shape; in Unity it
        /// offsets a given position by the shape.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            int start = m_particles.Count;
            Emit(count);
            for (int i = start; i < m_particles.Count; i++)
            {
                Particle p = m_particles[i];
                if (emitParams.m_hasPosition) p.position = emitParams.position;
                if (emitParams.m_hasVelocity) p.velocity = emitParams.velocity;
                if (emitParams.m_hasLifetime) { p.startLifetime = emitParams.startLifetime; p.remainingLifetime = emitParams.startLifetime; }
                if (emitParams.m_hasSize) p.startSize = emitParams.startSize;
                if (emitParams.m_hasColor) p.startColor = emitParams.startColor;
                m_particles[i] = p;
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_particles[i];
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) m_particles.Add(particles[i]);
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}

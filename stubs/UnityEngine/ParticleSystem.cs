// Stand-in for Unity's particle system: its modules are views onto one settings object, as in the
// engine, so "var main = particles.main; main.loop = true;" changes the system. Play, Stop and
// Emit keep a plain count of live particles; nothing is simulated or drawn.
namespace UnityEngine
{
    /// <summary>
    /// Play and Stop ignore withChildren here. In Unity, passing true also plays or stops the child
    /// particle systems.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public float duration = 5f, gravityModifier, rateOverTime = 10f, radius = 1f;
            public bool loop = true, prewarm, playOnAwake = true, emissionEnabled = true, colorEnabled, velocityEnabled;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, velocityX, velocityY, velocityZ;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace, velocitySpace;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Sphere;
            public Vector3 scale = Vector3.one, position;
            public Burst[] bursts = new Burst[0];
        }

        internal Settings m_settings = new Settings();

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public MainModule main => new MainModule(m_settings);
        public EmissionModule emission => new EmissionModule(m_settings);
        public ShapeModule shape => new ShapeModule(m_settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_settings);

        public void Play() => Play(true);
        public void Play(bool withChildren) => isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>
        /// Emit ignores emitParams and only raises the count, capped at maxParticles. For example,
        /// 995 plus 10 gives 1000. Unity creates real particles at the given position and rotation,
        /// and they die after their lifetime. Here the count never falls, except when Stop clears
        /// it.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Mathf.Min(particleCount + count, m_settings.maxParticles);

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public float rotation { get; set; }
        }

        public struct Burst
        {
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings settings) { s = settings; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public float gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings settings) { s = settings; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            /// <summary>
            /// The setter keeps only constantMax, so a range of 2 to 8 reads back as 8 to 8. Unity
            /// stores the whole curve.
            /// </summary>
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constantMax; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts;
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings settings) { s = settings; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
            public Vector3 position { get => s.position; set => s.position = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }
    }
}

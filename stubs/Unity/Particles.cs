// Stand-in for Unity's particle system (UnityEngine.ParticleSystem and its renderer): the modules
// hold the settings the mod writes, and Play/Stop only track whether the system emits.
namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public MinMaxCurve(float c) { constantMin = constantMax = c; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color c) { color = c; gradient = null; }
            public MinMaxGradient(Gradient g) { color = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct Burst { public float time; public MinMaxCurve count; }
        public class Module { public bool enabled { get; set; } }
        public class MainModule
        {
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public bool startSize3D { get; set; }
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
        }
        public class EmissionModule : Module
        {
            public Burst[] bursts = new Burst[0];
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constant; set => rateOverDistance = value; }
            public void SetBursts(Burst[] b) => bursts = (Burst[])b.Clone();
        }
        public class NoiseModule : Module { public bool separateAxes { get; set; } public MinMaxCurve strength { get; set; } = 1f; public float frequency { get; set; } = 0.5f; public MinMaxCurve scrollSpeed { get; set; } }
        public class TrailModule : Module { public bool worldSpace { get; set; } public MinMaxCurve lifetime { get; set; } = 1f; public bool dieWithParticles { get; set; } = true; public float minVertexDistance { get; set; } = 0.2f; }
        public class ColorOverLifetimeModule : Module { public MinMaxGradient color { get; set; } = new Gradient(); }
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule { enabled = true };
        public Module shape { get; private set; } = new Module { enabled = true };
        public Module velocityOverLifetime { get; private set; } = new Module();
        public Module forceOverLifetime { get; private set; } = new Module();
        public Module inheritVelocity { get; private set; } = new Module();
        public Module externalForces { get; private set; } = new Module();
        public Module subEmitters { get; private set; } = new Module();
        public Module lights { get; private set; } = new Module();
        public Module collision { get; private set; } = new Module();
        public Module trigger { get; private set; } = new Module();
        public Module sizeOverLifetime { get; private set; } = new Module();
        public Module sizeBySpeed { get; private set; } = new Module();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public TrailModule trails { get; private set; } = new TrailModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This never rises above zero, since nothing in this stub emits particles; in Unity it
        /// counts the live ones.
        /// </summary>
        public int particleCount { get; private set; }
        /// <summary>
        /// Play only sets the isPlaying flags; unlike in Unity, no particles are made or simulated.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; if (withChildren) foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) s.isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            foreach (var s in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                s.isPlaying = false;
                if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particleCount = 0;
            }
        }
        // Unity adds the renderer with the system.
        internal override void OnAdded() { if (GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>(); }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }
    }
}

// Stand-in for the Unity engine: ParticleSystem and its modules, inert (nothing is simulated).
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }
        public struct MainModule
        {
            public int maxParticles { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public bool playOnAwake { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
        }
        public struct EmissionModule { public bool enabled { get; set; } }
        public struct ShapeModule { public bool enabled { get; set; } }
        public struct MinMaxCurve { public static implicit operator MinMaxCurve(float constant) => default; }
        /// <summary>
        /// Each module is a fresh default struct, so values set on it are lost and read back as
        /// defaults, while Unity's module writes through to its system.
        /// </summary>
        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public void Emit(EmitParams emitParams, int count) { }
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemRenderMode { Mesh }
    public sealed class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } public Mesh mesh { get; set; } }
}

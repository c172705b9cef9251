// Stand-in for the Unity engine: UnityEngine.Rendering enums and an inert CommandBuffer.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off }
    public enum CameraEvent { AfterForwardOpaque }
    public class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        /// <summary>
        /// This records nothing, while Unity queues an instanced draw.
        /// </summary>
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count) { }
    }
}

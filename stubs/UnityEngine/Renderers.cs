// Stand-in for the Unity engine: renderers, MeshFilter and Collider. Nothing is drawn; bounds and
// matrices follow the transform.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.LocalToWorld();
        public Matrix4x4 worldToLocalMatrix => transform.WorldToLocal();

        /// <summary>The world axis-aligned box around the eight corners of localBounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds, world = default;
                Vector3 lo = local.min, hi = local.max;
                var m = localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    if (i == 0) world.center = p; else world.Encapsulate(new Bounds(p, default));
                }
                return world;
            }
        }

        /// <summary>
        /// The getter returns the shared material itself, so edits reach every renderer using it,
        /// while Unity's material getter gives this renderer its own copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material sharedMaterial { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public UnityEngine.Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public UnityEngine.Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public void SetBlendShapeWeight(int index, float value) { } }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; }
        public void SetPosition(int index, Vector3 position) { }
    }
    public class Collider : Component { public bool enabled { get; set; } = true; }
}

// Stand-in for the Unity engine: Camera projection (orthographic and perspective) between world and
// screen (pixels, y up from the bottom, z = depth in front of the camera); Light and AudioSource inert.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        float? _aspect;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get => _aspect ?? (float)Screen.width / Screen.height; set => _aspect = value; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Command buffers are neither kept nor run here, whereas Unity attaches the buffer to the
        /// camera and executes it at the given event.
        /// </summary>
        public void AddCommandBuffer(UnityEngine.Rendering.CameraEvent evt, UnityEngine.Rendering.CommandBuffer buffer) { }
        public void RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent evt, UnityEngine.Rendering.CommandBuffer buffer) { }

        // Half the visible height in world units at depth z.
        float HalfHeight(float z) => orthographic ? orthographicSize : z * MathF.Tan(fieldOfView * MathF.PI / 360f);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(p.z), w = h * aspect;
            return new Vector3((p.x / w + 1) * 0.5f * Screen.width, (p.y / h + 1) * 0.5f * Screen.height, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z), w = h * aspect;
            var local = new Vector3((position.x / Screen.width * 2 - 1) * w, (position.y / Screen.height * 2 - 1) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>From the near plane, along the view (orthographic) or away from the camera.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.rotation * new Vector3(0, 0, 1) : origin - transform.position);
        }
    }

    public enum LightType { Directional }
    public enum LightShadows { Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        /// <summary>
        /// Always false, and Play, Pause and PlayOneShot do nothing, whereas Unity's source plays
        /// the clip and reports true while it sounds.
        /// </summary>
        public bool isPlaying => false;
        public void Play() { }
        public void Pause() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}

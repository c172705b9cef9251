// Stand-in for the Unity engine: assets (text, fonts, shaders, materials, meshes, audio) and
// Resources, which reads the Resources folder beside the built program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; }
        public byte[] bytes { get; internal set; }
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a shader, whereas Unity's Shader.Find returns null when no shader has
        /// that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;
    }

    // Inert: a material only remembers the properties set on it.
    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            enableInstancing = source.enableInstancing;
            _props = new Dictionary<string, object>(source._props);
        }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Color color { get => _props.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => _props["_Color"] = value; }
        public Texture mainTexture { get => _props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => _props["_MainTex"] = value; }
        public void SetVector(string name, Vector4 value) { _props[name] = value; }
        public void SetColor(string name, Color value) { _props[name] = value; }
        public void SetFloat(string name, float value) { _props[name] = value; }
        public void SetTexture(string name, Texture value) { _props[name] = value; }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        /// <summary>
        /// Does nothing, whereas Unity turns the keyword on for this material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Values are dropped here, whereas Unity's property block keeps them to override material
        /// properties per renderer.
        /// </summary>
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
    }

    // Inert: keeps the geometry it is given.
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        public int blendShapeCount => 0;
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { this.triangles = triangles.ToArray(); }
        /// <summary>
        /// UVs, normals and colors are discarded and normals are never computed, whereas Unity's
        /// mesh stores and recalculates them.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetColors(List<Color> inColors) { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void RecalculateNormals() { }
    }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
        /// <summary>
        /// Reports success without storing any samples, whereas Unity copies the data into the
        /// clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public class AsyncOperation : YieldInstruction { }

    public static class Resources
    {
        private static readonly string[] TextExtensions = { ".txt", ".bytes", ".json", ".tsv", ".csv", ".xml", ".yaml", ".html", ".htm", ".fnt" };

        // path is relative to Resources/ and has no extension; null when no matching file is there.
        public static T Load<T>(string path) where T : Object
        {
            string basePath = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string name = Path.GetFileName(path);
            Object asset = null;
            if (typeof(T) == typeof(TextAsset))
            {
                foreach (string ext in TextExtensions)
                    if (File.Exists(basePath + ext))
                    {
                        asset = new TextAsset { name = name, text = File.ReadAllText(basePath + ext), bytes = File.ReadAllBytes(basePath + ext) };
                        break;
                    }
            }
            else if (typeof(T) == typeof(Texture2D) && File.Exists(basePath + ".png"))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                if (tex.LoadImage(File.ReadAllBytes(basePath + ".png"))) asset = tex;
            }
            else if (typeof(T) == typeof(GameObject) && File.Exists(basePath + ".prefab"))
                asset = GameObject.CreatePrefabAsset(name);
            return asset as T;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => typeof(T) == typeof(Font) ? new Font { name = path } as T : null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}

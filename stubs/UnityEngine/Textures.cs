// Stand-in for the Unity engine: CPU-side textures (pixels kept as Color32, row 0 at the bottom as
// in Unity), PNG decoding and encoding through StbImageSharp / StbImageWriteSharp, and NativeArray.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, R8 = 63 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal TextureFormat format;
        internal Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here, and only one full-size level of pixels is kept.
        /// Unity allocates mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    Array.Fill(_white.pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // Raw data in the texture's own format (R8: 1 byte, RGB24: 3 bytes, RGBA32: 4 bytes a pixel).
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            // mipLevel is ignored and the data always fills the single level kept here. Unity
            // writes the mip level named.
            SetRaw(Bytes(data).Slice(sourceDataStartIndex * Unsafe.SizeOf<T>()));
        }
        public void LoadRawTextureData(byte[] data) { SetRaw(data); }
        private void SetRaw(ReadOnlySpan<byte> raw)
        {
            int bpp = format == TextureFormat.R8 ? 1 : format == TextureFormat.RGB24 ? 3 : 4;
            for (int i = 0; i < pixels.Length && (i + 1) * bpp <= raw.Length; i++)
            {
                int o = i * bpp;
                pixels[i] = bpp == 1 ? new Color32(raw[o], 0, 0, 255)
                    : new Color32(raw[o], raw[o + 1], raw[o + 2], bpp == 4 ? raw[o + 3] : (byte)255);
            }
        }
        // A writable view of the texture's own pixel store: writes through it reach the texture.
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct => new Unity.Collections.NativeArray<T>(pixels, pixels.Length * 4);

        // No screen to read from: the destination keeps its pixels.
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Both arguments are ignored, so the texture stays readable and GetPixels32 keeps working.
        /// Unity makes it unreadable when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        private static Span<byte> Bytes<T>(T[] array) =>
            MemoryMarshal.CreateSpan(ref Unsafe.As<T, byte>(ref MemoryMarshal.GetArrayDataReference(array)), array.Length * Unsafe.SizeOf<T>());
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored here. Unity keeps no readable copy after loading when it is
        /// true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The file's first row is the top of the image; Unity's row 0 is the bottom.
            for (int y = 0; y < h; y++)
                MemoryMarshal.Cast<byte, Color32>(image.Data.AsSpan((h - 1 - y) * w * 4, w * 4)).CopyTo(pixels.AsSpan(y * w, w));
            tex.width = w;
            tex.height = h;
            tex.pixels = pixels;
            bool alpha = image.SourceComp == StbImageSharp.ColorComponents.GreyAlpha || image.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha;
            tex.format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, comp = tex.format == TextureFormat.RGB24 ? 3 : 4;
            var data = new byte[w * h * comp];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[(h - 1 - y) * w + x];
                    int o = (y * w + x) * comp;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b;
                    if (comp == 4) data[o + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h,
                comp == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object { public Texture2D texture; }
}

namespace Unity.Collections
{
    // A view over an existing array's memory, read and written as elements of T.
    public struct NativeArray<T> where T : struct
    {
        private readonly Array _store;
        private readonly int _byteLength;
        internal NativeArray(Array store, int byteLength) { _store = store; _byteLength = byteLength; }
        private Span<T> Items => MemoryMarshal.Cast<byte, T>(MemoryMarshal.CreateSpan(ref MemoryMarshal.GetArrayDataReference(_store), _byteLength));
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
    }
}

// Stand-in for the Unity engine: Color and Color32 with Unity's constants, HSV and conversions.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f) return new Color(V, V, V);
            if (V == 0f) return new Color(0f, 0f, 0f);
            float h = H * 6f;
            int sector = (int)Math.Floor(h);
            float f = h - sector;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: case 6: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                case 5: case -1: return new Color(V, p, q);
                default: return new Color(0f, 0f, 0f);
            }
        }
        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            // The largest channel decides the hue sector: red 0, green 2, blue 4 (in sixths).
            if (rgbColor.b > rgbColor.g && rgbColor.b > rgbColor.r) HSV(4f, rgbColor.b, rgbColor.r, rgbColor.g, out H, out S, out V);
            else if (rgbColor.g > rgbColor.r) HSV(2f, rgbColor.g, rgbColor.b, rgbColor.r, out H, out S, out V);
            else HSV(0f, rgbColor.r, rgbColor.g, rgbColor.b, out H, out S, out V);
        }
        private static void HSV(float offset, float dominant, float c1, float c2, out float H, out float S, out float V)
        {
            V = dominant;
            if (V == 0f) { S = 0f; H = 0f; return; }
            float diff = V - Math.Min(c1, c2);
            if (diff != 0f) { S = diff / V; H = offset + (c1 - c2) / diff; }
            else { S = 0f; H = offset + (c1 - c2); }
            H /= 6f;
            if (H < 0f) H += 1f;
        }
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static bool operator ==(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b, da = a.a - b.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        private static byte B(float v) => (byte)Mathf.Round(Mathf.Clamp01(v) * 255f);
    }
}

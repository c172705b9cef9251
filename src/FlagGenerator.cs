/*
 * Draws a small flag texture for each nation tag and caches it. A stable hash of the tag picks one
 * of twelve field patterns, an optional emblem and an accent hue. The base colour supplies the
 * main, dark and light tones. The pixels then get a left-to-right brightness ramp and a dark
 * one-pixel frame. A separate flat grey tile serves places that belong to no country.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public static class FlagGenerator
    {
        /// <summary>
        /// Keyed by tag only, so the colour passed on the first request for a tag decides that
        /// texture until it is destroyed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();

        public static Texture2D Get(string tag, Color baseColor)
        {
            if (string.IsNullOrEmpty(tag)) tag = "NONE";
            // Unity's overloaded null check also treats a destroyed texture as null, so it is
            // rebuilt instead of returned.
            if (_cache.TryGetValue(tag, out var t) && t != null) return t;
            t = Build(tag, baseColor);
            _cache[tag] = t;
            return t;
        }

        private const int W = 64, H = 42;

        private static Texture2D _blank;
        /// <summary>Neutral grey tile for the sea, the independent tribes and unclaimed land -
        ///     everything that is not yet somebody's country.</summary>
        public static Texture2D Blank
        {
            get
            {
                // Built lazily once; all four pixels share one colour, so the tile stretches to
                // any size without visible detail.
                if (_blank == null)
                {
                    _blank = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    var col = new Color32(90, 90, 96, 255);
                    var px = new Color32[4];
                    for (int i = 0; i < 4; i++) px[i] = col;
                    _blank.SetPixels32(px);
                    _blank.Apply(false);
                }
                return _blank;
            }
        }

        /// <summary>
        /// Rows are stored bottom-up in Unity textures, so every write goes to (H - 1 - y) and y =
        /// 0 is the top row of the flag.
        /// </summary>
        private static Texture2D Build(string tag, Color baseColor)
        {
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // The hash is masked non-negative, so pattern stays in 0..11 and emblem in 0..4; the
            // accent hue shift is 0.42, 0.60 or 0.78.
            int h = StableHash(tag);
            int pattern = h % 12;                 // 0..11
            int emblem = (h >> 5) % 5;            // 0 none, 1 circle, 2 diamond, 3 cross, 4 crescent
            var main = ToC32(baseColor);
            var dark = ToC32(Shade(baseColor, 0.55f));
            var light = ToC32(Shade(baseColor, 1.3f));
            var white = new Color32(243, 241, 233, 255);
            var accent = ToC32(ShiftHue(baseColor, 0.42f + 0.18f * ((h >> 7) % 3)));

            var px = new Color32[W * H];

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    Color32 c;
                    switch (pattern)
                    {
                        case 0: c = y < 14 ? white : (y < 28 ? main : dark); break;
                        case 1: c = x < 21 ? main : (x < 42 ? white : dark); break;
                        case 2: c = Cross(x, y, 0.34f, 0.44f, 0.42f, 0.60f) ? white : main; break;
                        // Diagonal from the top-left to the bottom-right corner: x*H > y*W
                        // compares the pixel against that line without division.
                        case 3: c = (x * H > y * W) ? main : dark; break;
                        case 4: c = (x < 28.16f && y < 21.84f) ? accent : main; break; // canton
                        case 5: c = y > 27.72f ? dark : light; break;
                        case 6:  // thin X on centre
                            // Both diagonals are tested in the same scaled units; 210 sets the
                            // stroke width, about 210/64 rows either side of each line.
                            c = (Mathf.Abs(x * H - y * W) < 210 || Mathf.Abs(x * H - (H - 1 - y) * W) < 210)
                                ? white : main; break;
                        case 7:  // main wedge on white
                            // Main forms a wedge that narrows upward: on the bottom row (y = 41)
                            // |x - 32| may reach 26.9, so x runs 6..58; on the top row only x
                            // 31..33.
                            double md = Math.Abs((x - 32d) * 1.6) + (H - y); c = md > 44.1 ? white : main; break;
                        case 8:  // white vertical band
                            c = (x > 19.2f && x < 26.88f) ? white : (y > 21 ? dark : main); break;
                        case 9:  // checker quarter
                            c = ((x < 32) == (y < 21)) ? main : white; break;
                        case 10: // main field with white border
                            c = (x < 3 || y < 3 || x > 60 || y > 38) ? white : main; break;
                        default: // accent bands at both edges
                            c = (y < 8 || y > 33) ? accent : main; break;
                    }
                    px[(H - 1 - y) * W + x] = c;
                }
            }

            // Emblem
            if (emblem != 0) DrawEmblem(px, emblem, (pattern == 0 || pattern == 2 || pattern == 7 || pattern == 10) ? main : white);

            // Subtle cloth folds
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    int i = (H - 1 - y) * W + x;
                    // Brightness factor runs from 0.90 at x = 0 to 1.06 at x = 63; a channel at
                    // 250 becomes 265 and is clamped to 255.
                    float fold = 0.90f + 0.16f * (x / 63f);
                    var p = px[i];
                    px[i] = new Color32(
                        (byte)Mathf.Clamp(p.r * fold, 0, 255),
                        (byte)Mathf.Clamp(p.g * fold, 0, 255),
                        (byte)Mathf.Clamp(p.b * fold, 0, 255), 255);
                }
            }

            // 1‑px dark border
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (x == 0 || y == 0 || x == 63 || y == 41)
                        px[(H - 1 - y) * W + x] = new Color32(26, 26, 32, 255);

            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        private static bool Cross(int x, int y, float x0, float x1, float y0, float y1)
        {
            // Fractions scale to the flag size: the vertical bar covers x 22..28 and the
            // horizontal bar covers y 18..25.
            bool v = x >= W * x0 && x <= W * x1, hr = y >= H * y0 && y <= H * y1;
            return v || hr;
        }

        private static void DrawEmblem(Color32[] px, int kind, Color32 col)
        {
            // Centre (32, 21) with radius 10.08. Shape 4 joins a rectangle above the centre to a
            // disc below that is cut off at 0.6 r.
            float cx = W / 2f, cy = H / 2f, r = 10.08f;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    bool inShape = kind switch
                    {
                        1 => dx * dx + dy * dy <= r * r,
                        2 => Mathf.Abs(dx) + Mathf.Abs(dy) <= r,
                        3 => Mathf.Abs(dx) <= r * 0.55f || Mathf.Abs(dy) <= r * 0.55f,
                        4 => (dy < 0 && Mathf.Abs(dx) < r * 0.7f) || (dy >= 0 && dx * dx + dy * dy <= r * r && dy < r * 0.6f),
                        _ => false,
                    };
                    if (inShape) px[(H - 1 - y) * W + x] = col;
                }
        }

        private static Color32 ToC32(Color c) =>
            new Color32((byte)Mathf.Clamp(c.r * 255f, 0, 255), (byte)Mathf.Clamp(c.g * 255f, 0, 255),
                        (byte)Mathf.Clamp(c.b * 255f, 0, 255), 255);

        private static Color Shade(Color c, float f) =>
            new Color(Mathf.Clamp01(c.r * f), Mathf.Clamp01(c.g * f), Mathf.Clamp01(c.b * f), 1f);

        private static Color ShiftHue(Color c, float delta)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Hue wraps modulo 1, and saturation is raised to at least 0.1 so a grey base still
            // yields a coloured accent.
            h = (h + delta) % 1f;
            return Color.HSVToRGB(h, Mathf.Clamp01(s * 0.9f + 0.1f), Mathf.Clamp01(v));
        }

        /// <summary>
        /// Uses the FNV-1a 32-bit constants over UTF-16 chars. The result depends only on the tag
        /// text, so the same tag always gets the same design.
        /// </summary>
        private static int StableHash(string s)
        {
            unchecked
            {
                int h = (int)2166136261;
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                return h & int.MaxValue;
            }
        }
    }
}

/*
 * Draws a nation's flag and, when one applies, a small seal in its bottom-right corner, only
 * during IMGUI repaints. Draw gets the flag through Flag, turns government or house into an
 * integer key with SealKey, and passes it to Seal, which builds a 13x11 texture once per key and
 * caches it in Seals. Title builds the display name separately.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public static class NationalBanner
    {
        public static Texture2D Flag(string tag, Color color)
        {
            return AssetProvider.FlagFor(tag, color, () => FlagGenerator.Get(tag, color));
        }

        /// <summary>
        /// Keys run 0 to 191: kind times 48 plus an FNV-1a hash remainder, or -1 for no seal; e.g.
        /// kind 2 with remainder 7 gives 103.
        /// </summary>
        public static int SealKey(string government, string house)
        {
            int kind;
            switch (government)
            {
                case "共和国":
                case "城邦民主":
                    kind = 1;
                    break;
                case "城邦":
                case "城邦联盟":
                case "商业城邦":
                    kind = 2;
                    break;
                case "部落":
                case "酋邦":
                    kind = 3;
                    break;
                default:
                    // Unlisted governments get a seal only through a ruling house.
                    if (string.IsNullOrEmpty(house)) return -1;
                    kind = 0;
                    break;
            }
            uint hash = 2166136261u;
            string source = kind == 0 ? house : government;
            foreach (char ch in source) hash = (hash ^ ch) * 16777619u;
            return kind * 48 + (int)(hash % 48u);
        }

        public static string Title(Nation n)
        {
            string name = string.IsNullOrEmpty(n.NameZh) ? n.BannerTag : n.NameZh;
            string house = RoyalHouse.Eligible(n) ? n.Court?.house : null;
            if (!string.IsNullOrEmpty(house)) return name + " · " + house;
            string government = n.Government;
            // The suffix is skipped when the name already ends with the government.
            if (!string.IsNullOrEmpty(government) && !name.EndsWith(government)) return name + " · " + government;
            return name;
        }

        static Texture2D Seal(int key)
        {
            // The null test also rebuilds a cached texture that Unity has destroyed.
            if (Seals.TryGetValue(key, out var tex) && tex != null) return tex;
            tex = new Texture2D(13, 11, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Hue cycles every 24 keys and ink switches every 24, so each kind's 48 keys differ in
            // color; key / 48 picks the pattern.
            Color ground = Color.HSVToRGB(key % 24 / 24f, 0.69f, 0.4f);
            Color ink = key % 48 < 24 ? new Color32(255, 217, 127, 255) : new Color32(242, 243, 227, 255);
            string[] mark = Marks[key / 48];
            for (int y = 0; y < 11; y++)
            {
                for (int x = 0; x < 13; x++)
                {
                    bool frame = x == 0 || x == 12 || y == 0 || y == 10;
                    bool inner = x >= 2 && x < 11 && y >= 2 && y < 8 && mark[y - 2][x - 2] == '1';
                    // Rows are flipped because texture y counts from the bottom.
                    tex.SetPixel(x, 10 - y, frame || inner ? ink : ground);
                }
            }
            // Frees the CPU copy, so the texture can't be read back.
            tex.Apply(false, true);
            Seals[key] = tex;
            return tex;
        }

        static readonly string[][] Marks = {
            new[]{"100010001","110111011","111111111","011111110","000000000","011111110"}, // ord=0
            new[]{"000010000","001111100","111111111","010010010","010010010","111111111"}, // ord=1
            new[]{"110111011","111111111","011111110","011101110","011000110","111000111"}, // ord=2
            new[]{"000010000","001111100","011101110","001111100","000010000","001111100"}}; // ord=3

        static readonly Dictionary<int, Texture2D> Seals = new();

        public static void Draw(Rect r, string tag, Color color, string government, string house)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Flag(tag, color));
            int key = SealKey(government, house);
            if (key < 0) return;
            // Height 40 gives h 18 and w 21, keeping the 13:11 ratio.
            float h = Mathf.Round(r.height * 0.45f), w = Mathf.Round(h * 13 / 11f);
            GUI.DrawTexture(new Rect(r.xMax - w, r.yMax - h, w, h), Seal(key));
        }
    }
}

/*
 * Gathers view-side helpers: per-troop-kind model names, equipment notes and lazily loaded
 * textures; one UI scale factor; an IMGUI theme drawn in code; and the loading and placing of
 * building prefabs. Troop data sits in parallel arrays indexed by the integer value of TroopKind,
 * so the kind order must match the Names order. Theme styles are built fresh on each call, but
 * their background textures are generated once per colour set and kept in a shared cache keyed by
 * formatted colour values. Building prefabs are resolved through a cache of Resources paths that
 * also records misses, and every placed instance shares one lazily created material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    internal static class TroopPresentation
    {
        /// <summary>
        /// Index i belongs to (TroopKind)i. Each name serves both as the model name and as the
        /// Resources file name for that kind's icon, portrait and preview.
        /// </summary>
        private static readonly string[] Names = { "Spearman", "Archer", "Cavalry", "TangCavalry", "HorseArcher", "SongCrossbow", "EnglishLongbow", "RomanLegion" };
        /// <summary>
        /// Each array has one slot per kind, filled on the first request. A null slot whose loaded
        /// flag is set means the asset is absent, and it is not searched for again.
        /// </summary>
        private static readonly Texture2D[] Icons = new Texture2D[Names.Length], Portraits = new Texture2D[Names.Length], ModelPreviews = new Texture2D[Names.Length];
        /// <summary>
        /// These flags are needed because a null cache slot alone cannot tell "not tried yet" from
        /// "tried and not found".
        /// </summary>
        private static readonly bool[] IconLoaded = new bool[Names.Length], PortraitLoaded = new bool[Names.Length], PreviewLoaded = new bool[Names.Length];
        private static Texture2D _mountedPortrait;
        private static bool _mountedPortraitLoaded;
        /// <summary>
        /// Equipment descriptions in the same order as Names. They are returned as they stand and
        /// do not pass through TermsZh.
        /// </summary>
        private static readonly string[] Equipment =
        {
            "长枪、盾和带护鼻的头盔。",
            "步弓、箭囊和轻便护甲。",
            "单手剑、木盾、宽檐盔与锁甲。",
            "骑枪、镜甲、顿项兜鍪与红缨。",
            "复合弓、毛边帽盔、袍服与骑射马具。",
            "弩机、宽檐笠与扎甲。",
            "长弓、皮檐铁盔、护颈锁甲与箭囊。",
            "弧面大盾、短剑、红披风与护颊盔。"
        };

        /// <summary>
        /// The kind is cast straight to an index with no range check, so it must lie within 0 to
        /// Names.Length - 1 or the array access throws.
        /// </summary>
        internal static string ModelName(TroopKind kind) { return Names[(int)kind]; }
        internal static string EquipmentNotes(TroopKind kind) { return Equipment[(int)kind]; }
        internal static Texture2D Icon(TroopKind kind) { return Load(kind, "Icons", Icons, IconLoaded); }
        internal static Texture2D Portrait(TroopKind kind) { return Load(kind, "Portraits", Portraits, PortraitLoaded); }
        internal static Texture2D ModelPreview(TroopKind kind) { return Load(kind, "ModelPreviews", ModelPreviews, PreviewLoaded); }
        internal static Texture2D MountedPortrait()
        {
            // The polished portrait is tried first, and the plain Portraits folder is tried only
            // when that load returns null. The result is cached after the first call, even when it
            // is null.
            if (!_mountedPortraitLoaded)
            {
                _mountedPortrait = Resources.Load<Texture2D>("SandboxBattle/PolishedPortraits/HorseArcherMounted")
                    ?? Resources.Load<Texture2D>("SandboxBattle/Portraits/HorseArcherMounted");
                _mountedPortraitLoaded = true;
            }
            return _mountedPortrait;
        }

        /// <summary>
        /// Returns the kind with the largest roster count, scanning kinds in Names order and
        /// skipping the index given as exclude. For example, counts 3, 5, 5 and zeros return index
        /// 1, and with exclude 1 they return index 2. When every non-excluded count is zero, the
        /// result stays TroopKind.Infantry whatever exclude is.
        /// </summary>
        internal static TroopKind Dominant(TroopRoster roster, int exclude = -1)
        {
            int best = 0;
            TroopKind kind = TroopKind.Infantry;
            for (int i = 0; i < Names.Length; i++)
            {
                int count = roster.Count((TroopKind)i);
                // The comparison is strict, so on a tie the earlier kind wins. A zero count never
                // replaces the default.
                if (i == exclude || count <= best) continue;
                kind = (TroopKind)i; best = count;
            }
            return kind;
        }

        /// <summary>
        /// Only Portraits checks the PolishedPortraits folder first. Every folder then falls back
        /// to SandboxBattle/&lt;folder&gt;/&lt;name&gt;. For example, Icon((TroopKind)1) loads
        /// "SandboxBattle/Icons/Archer".
        /// </summary>
        private static Texture2D Load(TroopKind kind, string folder, Texture2D[] cache, bool[] loaded)
        {
            int i = (int)kind;
            if (!loaded[i])
            {
                cache[i] = folder == "Portraits" ? Resources.Load<Texture2D>("SandboxBattle/PolishedPortraits/" + Names[i]) : null;
                cache[i] = cache[i] ?? Resources.Load<Texture2D>("SandboxBattle/" + folder + "/" + Names[i]);
                // The flag is set even when both loads return null, so a missing asset costs one
                // Resources lookup in total instead of one per call.
                loaded[i] = true;
            }
            return cache[i];
        }
    }
    // UI scale. Every menu measures text and rows with UiMetrics.FS /
    // LineHeight at its own default size, so a single factor covers the
    // whole surface instead of per-menu editing.
    public static class UiMetrics
    {
        /// <summary>
        /// Every size derives from this factor. Mathf.RoundToInt returns the even integer on a .5
        /// result, so FS(13) = 16.25 → 16, FS(22) = 27.5 → 28 and FS(10) = 12.5 → 12.
        /// </summary>
        public const float Scale = 1.25f;

        public static int FS(int baseSize) { return Mathf.RoundToInt(baseSize * Scale); }
        public static int BaseFontSize { get { return Mathf.RoundToInt(16 * Scale); } }
        /// <summary>
        /// Unlike the font sizes, this value is not rounded: it is 23.75 at a scale of 1.25.
        /// </summary>
        public static float LineHeight { get { return 19f * Scale; } }
    }

    // One visual vocabulary so panels, bars, rows and HUD items read as one
    // interface. Nothing here changes behaviour.
    public static class UiTheme
    {
        public static readonly Color Ink0 = Hex(0x0B0B0C, 1f); // deepest well
        public static readonly Color Ink1 = Hex(0x101D22, 0.98f); // panel
        public static readonly Color Ink2 = Hex(0x1A2D32, 0.99f); // raised
        public static readonly Color Ink3 = Hex(0x30484B, 0.99f); // hover
        public static readonly Color Scrim = Hex(0x050505, 0.58f); // modal dimmer

        public static readonly Color BevelHi = Hex(0x917D57, 0.88f); // top/left bright edge
        public static readonly Color BevelHiSoft = Hex(0x566760, 0.80f); // flat panel sides
        public static readonly Color BevelLo = Hex(0x070708, 0.92f); // bottom/right shade edge
        public static readonly Color BevelLoSoft = Hex(0x101011, 0.80f); // flat panel sides
        public static readonly Color Hairline = Hex(0x415657, 0.88f); // faint divider
        public static readonly Color HairlineStrong = Hex(0x6A796D, 0.95f);

        public static readonly Color Paper = Hex(0xF1E6CD, 1f); // primary text
        public static readonly Color PaperDim = Hex(0xD4D3BF, 1f); // secondary text
        public static readonly Color PaperMute = Hex(0xBCBFAD, 1f); // tertiary: headers, column titles
        public static readonly Color PapyrusInk = Hex(0x2B211A, 1f); // dark vellum text
        public static readonly Color PapyrusRule = Hex(0x866745, 0.52f);
        public static readonly Color OnAccent = Hex(0x141310, 1f); // text sitting on a brass fill

        public static readonly Color TitleGold = Hex(0xF6D699, 1f); // panel titles
        public static readonly Color Brass = Hex(0xDEB875, 1f);
        public static readonly Color BrassDeep = Hex(0x8B7238, 1f);
        public static readonly Color Terracotta = Hex(0x8A4A36, 1f); // ochre
        public static readonly Color Vermilion = Hex(0x973D2D, 1f); // seal red
        public static readonly Color Jade = Hex(0x5A9A76, 1f); // celadon
        public static readonly Color Azure = Hex(0x5A85A8, 1f);
        public static readonly Color Stone = Hex(0x8C8679, 1f);
        public static readonly Color StoneDark = Hex(0x6B6659, 1f);
        public static readonly Color Timber = Hex(0x4A3A29, 1f);
        public static readonly Color Plaster = Hex(0xD7D0BF, 1f);

        /// <summary>
        /// Shared by Solid, Bevel, LedgerFrame and Papyrus. Every key carries a prefix for its
        /// generator ("s", "b" plus flags, "ledger", "papyrus"), so the same colours used for
        /// different shapes never collide. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Splits a 0xRRGGBB integer into three channels of 0 to 1; alpha is passed separately.
        /// </summary>
        private static Color Hex(int rgb, float alpha = 1f)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f, alpha);
        }

        /// <summary>
        /// Interpolates all four channels linearly without clamping t. t = 0 gives a, t = 1 gives
        /// b, and Mix(black, white, 0.55) gives a 0.55 grey.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        private static Color WithAlpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        // Typography, in UI pixels at the current scale. Body text must never fall
        // under ~12px or the hierarchy collapses into noise.
        public static int SizeDisplay { get { return UiMetrics.FS(22); } } // screen titles
        public static int SizeTitle { get { return UiMetrics.FS(17); } } // panel titles
        public static int SizeSection { get { return UiMetrics.FS(15); } }
        public static int SizeBody { get { return UiMetrics.FS(13); } }
        public static int SizeSmall { get { return UiMetrics.FS(12); } }
        public static int SizeMicro { get { return UiMetrics.FS(11); } }

        // Spacing scale, 4 px grid.
        public const int GapXSmall = 4, GapSmall = 6, GapBase = 8, GapLarge = 12, GapXLarge = 16;

        public const bool UseExternalPanelSkin = false;

        /// <summary>
        /// Each channel is formatted with three decimals and channels are joined with commas,
        /// colours with "|". Colours that differ by less than about 0.0005 in every channel
        /// therefore share one cached texture.
        /// </summary>
        private static string Key(params Color[] cs)
        {
            var sb = new System.Text.StringBuilder(64);
            for (int i = 0; i < cs.Length; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(cs[i].r.ToString("F3")).Append(',').Append(cs[i].g.ToString("F3"))
                  .Append(',').Append(cs[i].b.ToString("F3")).Append(',').Append(cs[i].a.ToString("F3"));
            }
            return sb.ToString();
        }

        public static Texture2D Solid(Color c)
        {
            string key = "s" + Key(c);
            Texture2D t;
            // The null check also catches a texture that was destroyed elsewhere while its
            // reference stayed in the cache; such a texture is rebuilt and the entry replaced.
            if (_texCache.TryGetValue(key, out t) && t != null) return t;
            t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            _texCache[key] = t;
            return t;
        }

        // A fill with a single one-pixel edge in the line colour on every side.
        public static Texture2D Frame(Color fill, Color line)
        {
            // Bevel receives line for both hi and lo with twoStep off, so only the one-pixel outer
            // ring takes the line colour and the interior stays a plain fill.
            return Bevel(fill, line, line, raised: true, twoStep: false);
        }

        public static Texture2D Papyrus()
        {
            Texture2D cached;
            if (_texCache.TryGetValue("papyrus", out cached) && cached != null) return cached;
            // A 192x128 texture, generated once and cached under "papyrus". DrawPapyrusPage
            // stretches it over whatever rect it is given.
            var pixels = new Color32[192 * 128];
            Color paper = Hex(0xEFDFBB, 1f);
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 192; x++)
            {
                // Low-frequency weaving and a tiny lamination ripple read as paper, not static.
                float weave = Mathf.PerlinNoise(x * 0.49f, y * 0.014f + 4f);
                float grain = Mathf.PerlinNoise(x * 0.022f + 9f, y * 0.45f);
                // Each Perlin sample lies roughly in 0 to 1, so the sum minus 1 lies roughly in -1
                // to 1, which scales to about ±0.026 per channel. For example, weave 0.7 and grain
                // 0.6 lighten the base by 0.0078.
                float delta = (weave + grain - 1f) * 0.026f;
                // Adding to paper can push a channel past 1. The implicit conversion to Color32
                // clamps each channel to 0–255.
                pixels[y * 192 + x] = paper + new Color(delta, delta, delta);
            }
            var tex = new Texture2D(192, 128, TextureFormat.RGBA32, false) { name = "Province papyrus" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            // No mipmaps are built, and makeNoLongerReadable frees the CPU copy, so the pixels of
            // this texture cannot be read or changed afterwards.
            tex.Apply(false, true);
            _texCache["papyrus"] = tex;
            return tex;
        }

        public static void DrawPapyrusPage(Rect rect, Color accent)
        {
            // Draws only in Repaint events and does nothing during Layout or input events, so
            // OnGUI code can call it for every event.
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(rect, Papyrus());
            // Below 26 by 24 pixels only the paper texture is drawn, because the accent bar and
            // the rules inset 5 to 6 pixels would crowd together.
            if (rect.width < 26f || rect.height < 24f) return;
            // The accent is a top edge wash; the inner rules are paper-toned so the page
            // stays papyrus regardless of which tradition claims the selection.
            Fill(new Rect(rect.x, rect.y, rect.width, 3f), accent);
            // These four one-pixel rules form a rectangle inset 5 to 6 pixels from each edge of
            // the page.
            Fill(new Rect(rect.x + 5f, rect.y + 6f, rect.width - 10f, 1f), PapyrusRule);
            Fill(new Rect(rect.x + 5f, rect.yMax - 5f, rect.width - 10f, 1f), PapyrusRule);
            Fill(new Rect(rect.x + 5f, rect.y + 6f, 1f, rect.height - 10f), PapyrusRule);
            Fill(new Rect(rect.xMax - 6f, rect.y + 6f, 1f, rect.height - 10f), PapyrusRule);
        }

        public static void Fill(Rect rect, Color tint)
        {
            // The built-in white texture is tinted through GUI.color, and the previous colour is
            // restored so later draws keep their own tint. Unlike DrawPapyrusPage, this draws in
            // every event type.
            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Generates a 16x16 tile meant to be nine-sliced with a 4-pixel border. It is cached by
        /// fill, hi, lo and the two flags packed into bits 0 and 1. The outer ring takes the top
        /// colour on its top and left sides and the bottom colour on its bottom and right sides.
        /// With twoStep, a second ring uses 55% blends toward those edge colours, and the interior
        /// carries a vertical sheen.
        /// </summary>
        public static Texture2D Bevel(Color fill, Color hi, Color lo, bool raised = true, bool twoStep = true)
        {
            int flags = (raised ? 1 : 0) | (twoStep ? 2 : 0);
            string key = "b" + flags + Key(fill, hi, lo);
            Texture2D t;
            if (_texCache.TryGetValue(key, out t) && t != null) return t;
            const int n = 16;
            // raised: bright top/left, dark bottom/right. pressed swaps them.
            Color top = raised ? hi : lo;
            Color bottom = raised ? lo : hi;
            Color soft = Mix(fill, top, 0.55f);
            Color softR = Mix(fill, bottom, 0.55f);
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                // GPU textures are stored bottom-up. The GUI y here is from the
                // bottom, so row 0 is the visual bottom edge.
                int fy = (n - 1) - y;
                // fy counts rows from the visual top: y = 15 gives fy = 0, the top edge row.
                for (int x = 0; x < n; x++)
                {
                    Color c = fill;
                    if (twoStep)
                    {
                        // Slight top-left enamel sheen.
                        float sheen = fy / 15f;
                        // When raised, the top row (fy 0) moves 5.5% toward white and the bottom
                        // row (fy 15) moves 10.5% toward black; pressed swaps white and black.
                        // Alpha is then reset to the fill's, so the sheen never changes
                        // transparency.
                        c = Mix(fill, raised ? Color.white : Color.black, (1f - sheen) * 0.055f);
                        c = Mix(c, raised ? Color.black : Color.white, sheen * 0.105f);
                        c.a = fill.a;
                    }
                    bool topE = fy == 0, leftE = x == 0;
                    bool botE = fy == 15, rightE = x == 15;
                    bool topS = twoStep && fy == 1, botS = twoStep && fy == 14;
                    bool leftS = twoStep && x == 1, rightS = twoStep && x == 14;
                    // The outer edge is checked before the inner ring, and top/left before
                    // bottom/right, so the top-right and bottom-left corner pixels take the top
                    // colour.
                    if (topE || leftE) c = top;
                    else if (botE || rightE) c = bottom;
                    else if (topS || leftS) c = soft;
                    else if (botS || rightS) c = softR;
                    px[y * n + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            _texCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Each pixel's ring is its distance to the nearest edge (wear). Ring 0 is a dark edge,
        /// ring 1 a brass gradient, ring 2 the deepest ink and ring 4 the rule colour. Ring 3 and
        /// the interior blend from Ink1 in the bottom row (y 0) to fill in the top row (y 39).
        /// </summary>
        private static Texture2D LedgerFrame(Color fill, Color rule)
        {
            string key = "ledger" + Key(fill, rule);
            Texture2D cached;
            if (_texCache.TryGetValue(key, out cached) && cached != null) return cached;

            // A 40px frame: dark outer edge, brass line, inner rule and corner studs,
            // nine-sliced by the panel style.
            var pixels = new Color32[40 * 40];
            for (int y = 0; y < 40; y++)
            for (int x = 0; x < 40; x++)
            {
                int inset = Mathf.Min(x, 39 - x), above = Mathf.Min(y, 39 - y);
                int wear = Mathf.Min(inset, above);
                Color c = Mix(fill, Ink1, 1f - y / 39f);
                if (wear == 0) c = BevelLo;
                else if (wear == 1) c = Mix(BrassDeep, Brass, y / 39f);
                else if (wear == 2) c = Ink0;
                else if (wear == 4) c = rule;
                // Four small corner studs.
                bool stud = (inset == 4 && above < 15) || (above == 4 && inset < 15) ||
                    (inset == 8 && above >= 4 && above <= 8) || (above == 8 && inset >= 4 && inset <= 8);
                // Ring 4 turns brass within 15 pixels of each corner, and a small square outline
                // lies on ring 8 between insets 4 and 8. Studs override every ring colour. All
                // stud pixels fall inside the 15-pixel border that Panel sets, so nine-slicing
                // never stretches them.
                if (stud) c = Brass;
                pixels[y * 40 + x] = c;
            }
            var tex = new Texture2D(40, 40, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return _texCache[key] = tex;
        }

        /// <summary>
        /// Each access returns a new instance, so no two styles share one RectOffset.
        /// </summary>
        private static RectOffset Border4 { get { return new RectOffset(4, 4, 4, 4); } }
        private static RectOffset None { get { return new RectOffset(0, 0, 0, 0); } }

        public static RectOffset NonePadding() { return new RectOffset(0, 0, 0, 0); }

        /// <summary>
        /// Copies GUI.skin.label, which Unity only allows inside OnGUI. The text keeps one colour
        /// in normal, hover and active, never wraps, clips at the rect and has zero padding and
        /// margin.
        /// </summary>
        public static GUIStyle Text(int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft,
            bool bold = false)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = color }, hover = { textColor = color },
                active = { textColor = color }, alignment = anchor, wordWrap = false,
                clipping = TextClipping.Clip, padding = None, margin = None
            };
        }

        /// <summary>
        /// Every call returns a new style. The 15-pixel border keeps the LedgerFrame's outer rings
        /// and corner studs at their drawn size, while only the middle 10 pixels of the 40-pixel
        /// texture stretch.
        /// </summary>
        public static GUIStyle Panel(Color fill, Color line, int padX = 12, int padY = 8)
        {
            // The ledger frame texture, drawn in code and nine-sliced.
            var s = new GUIStyle(GUI.skin.box)
            {
                normal = { background = LedgerFrame(fill, line), textColor = Paper },
                border = new RectOffset(15, 15, 15, 15),
                padding = new RectOffset(padX, padX, padY, padY), margin = None
            };
            return s;
        }

        // Cheap flat fill with a subtle inset bevel, for dense lists and HUD chips.
        public static GUIStyle Flat(Color fill)
        {
            // With raised: false the soft shade edge goes to the top and left and the soft
            // highlight to the bottom and right. Border4 covers the bevel's two edge rings.
            return new GUIStyle(GUI.skin.box)
            {
                normal = { background = Bevel(fill, BevelHiSoft, BevelLoSoft, raised: false, twoStep: true), textColor = Paper },
                border = Border4, fontSize = SizeSmall, alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                padding = new RectOffset(7, 7, 0, 0), margin = None
            };
        }

        /// <summary>
        /// A primary button ignores accent and uses brass fills throughout. Otherwise accent tints
        /// only the hover background and edge and the text colour while pressed.
        /// </summary>
        public static GUIStyle Button(Color accent, bool primary = false)
        {
            var s = new GUIStyle(GUI.skin.button)
            {
                fontSize = SizeBody, alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip, padding = new RectOffset(7, 7, 3, 3), margin = None
            };
            if (primary)
            {
                s.normal.background = Bevel(Brass, Mix(Brass, Color.white, 0.35f), BrassDeep);
                s.normal.textColor = OnAccent;
                s.hover.background = Bevel(Mix(Brass, Color.white, 0.12f), Mix(Brass, Color.white, 0.5f), BrassDeep);
                s.hover.textColor = OnAccent;
                // raised: false swaps the edges, so the lighter brass mix lands on the bottom and
                // right and the button reads as pressed.
                s.active.background = Bevel(BrassDeep, BrassDeep, Mix(Brass, Color.white, 0.25f), raised: false);
                s.active.textColor = OnAccent;
                s.focused.background = s.hover.background;
                s.focused.textColor = OnAccent;
            }
            else
            {
                s.normal.background = Bevel(Mix(Ink2, Ink3, 0.38f), BevelHi, BevelLo);
                s.normal.textColor = Paper;
                s.hover.background = Bevel(Mix(Ink3, accent, 0.16f), WithAlpha(accent, 0.95f), BevelLo);
                s.hover.textColor = Paper;
                s.active.background = Bevel(Ink1, BevelHiSoft, BevelLo, raised: false);
                s.active.textColor = accent;
                s.focused.background = Bevel(Ink3, HairlineStrong, BevelLo);
                s.focused.textColor = Paper;
            }
            s.border = Border4;
            // The on-states copy the off-states, so a toggle drawn with this style looks the same
            // when it is on.
            s.onNormal = s.normal; s.onHover = s.hover; s.onActive = s.active;
            return s;
        }

        // Left-aligned button row used for a selectable list entry.
        public static GUIStyle ListRow(Color accent)
        {
            // Keeps every state colour of the non-primary Button and changes only alignment and
            // padding.
            GUIStyle s = Button(accent);
            s.alignment = TextAnchor.MiddleLeft;
            s.padding = new RectOffset(9, 5, 0, 0);
            return s;
        }

        public static GUIStyle Tab(bool active)
        {
            var s = Button(Brass);
            s.alignment = TextAnchor.MiddleCenter;
            s.padding = new RectOffset(GapSmall, GapSmall, 0, 0);
            if (active)
            {
                // The active tab uses the primary brass look, and hover shows the same background
                // so the selected tab does not react to the mouse. The pressed and focused states
                // still come from Button.
                s.normal.background = Bevel(Brass, Mix(Brass, Color.white, 0.35f), BrassDeep);
                s.normal.textColor = OnAccent;
                s.hover.background = s.normal.background;
                s.hover.textColor = OnAccent;
            }
            else
            {
                // Passing BevelLo as hi together with raised: false swaps the colours twice. The
                // edges end up bright on the top and left and dark on the bottom and right, while
                // the sheen follows the pressed direction.
                s.normal.background = Bevel(Ink1, BevelLo, BevelHiSoft, raised: false);
                s.normal.textColor = PaperDim;
            }
            return s;
        }

        // Centred label for map text.
        public static GUIStyle MapLabel(Color color, bool bold = true)
        {
            var s = Text(SizeBody, color, TextAnchor.MiddleCenter, bold);
            s.alignment = TextAnchor.MiddleCenter;
            return s;
        }

        /// <summary>
        /// Shares its name with the drawing overload below but only returns the cached 1x1 texture
        /// for c.
        /// </summary>
        public static Texture2D Rule(Color c) { return Solid(c); }

        // Etched divider: dark line over a faint highlight, not a flat gray stroke.
        public static void Rule(Rect r)
        {
            // Draws two one-pixel lines starting at r's top edge; r.height is ignored. It draws in
            // every event type and restores GUI.color afterwards.
            Color old = GUI.color;
            GUI.color = WithAlpha(BevelLo, 0.9f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), Texture2D.whiteTexture);
            GUI.color = WithAlpha(BevelHi, 0.45f);
            GUI.DrawTexture(new Rect(r.x, r.y + 1, r.width, 1), Texture2D.whiteTexture);
            GUI.color = old;
        }

        // A 2px brass rule over a 1px deeper line, under a major section header.
        public static void BrassRule(Rect r)
        {
            // Draws three pixels in all from r.y (two brass, one deeper); r.height is ignored.
            Color old = GUI.color;
            GUI.color = WithAlpha(Brass, 0.85f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2), Texture2D.whiteTexture);
            GUI.color = WithAlpha(BrassDeep, 0.9f);
            GUI.DrawTexture(new Rect(r.x, r.y + 2, r.width, 1), Texture2D.whiteTexture);
            GUI.color = old;
        }

        // Signed delta tint: positive reads jade, negative reads vermilion.
        public static Color ForSigned(double v) { return v >= 0 ? Jade : Vermilion; }

        // The player's own realm is marked in brass.
        public static Color PlayerColor { get { return Brass; } }
    }
    // 3D building models loaded from Resources; view-side only, a missing model
    // comes back as null.
    internal static class BuildingModels
    {
        private const string ProvincePath = "models/";
        private const string BattlePath = "SandboxBattle/Buildings/";
        /// <summary>
        /// Keyed by the full Resources path. A failed load is stored as null too, so a missing
        /// prefab is searched for only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static Material _paint;

        // One lit material from the BuildingLit shader, shared by every placed model.
        internal static Material Paint
        {
            get
            {
                // A missing shader returns null without caching anything, so later calls try
                // Resources.Load again, and Place then leaves the prefab's own materials in place.
                if (_paint != null) return _paint;
                Shader shader = Resources.Load<Shader>("SandboxBattle/BuildingLit");
                if (shader == null) return null;
                _paint = new Material(shader) { name = "Building vertex colors" };
                return _paint;
            }
        }

        // Tries each level variant from the given level down to 2, the culture-specific
        // prefab first, then falls back to the plain family prefab.
        internal static GameObject Province(BuildingId id, int level, string culture)
        {
            // For level 3 and culture "ea" the search order is family_l3_ea, family_l3,
            // family_l2_ea, family_l2 and finally family itself. A level below 2 goes straight to
            // the plain family prefab.
            string family = ProvincePath + "province_" + id.ToString().ToLowerInvariant();
            for (int l = level; l >= 2; l--)
            {
                string pyramid = family + "_l" + l;
                // culture must not be null. The empty string from CultureSet skips the
                // culture-specific variants.
                if (culture.Length > 0)
                {
                    GameObject yours = Load(pyramid + "_" + culture);
                    if (yours != null) return yours;
                }
                GameObject any = Load(pyramid);
                if (any != null) return any;
            }
            return Load(family);
        }

        internal static GameObject Battlefield(string name) { return Load(BattlePath + name); }

        private static GameObject Load(string path)
        {
            GameObject prefab;
            if (!Prefabs.TryGetValue(path, out prefab))
                Prefabs[path] = prefab = Resources.Load<GameObject>(path);
            return prefab;
        }

        internal static GameObject Place(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation, float scale)
        {
            // With worldPositionStays false, the prefab's local transform is kept relative to
            // parent. Position is then replaced, while rotation is applied on top of the prefab's
            // own rotation and scale multiplies the prefab's scale. Resetting the name drops the
            // "(Clone)" suffix.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = prefab.name;
            instance.transform.localPosition = position;
            instance.transform.localRotation = rotation * instance.transform.localRotation;
            instance.transform.localScale *= scale;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>())
            {
                // Every renderer casts and receives shadows and skips light and reflection probes,
                // and it takes the shared Paint material only when the shader loaded.
                if (Paint != null) renderer.sharedMaterial = Paint;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            // Disabled colliders take no part in physics or raycasts, so placed models never block
            // picking or movement.
            foreach (Collider c in instance.GetComponentsInChildren<Collider>()) c.enabled = false;
            return instance;
        }

        // East Asian cultures get the "ea" kit, Middle Eastern ones the "me" kit;
        // other cultures fall back to the generic kit.
        internal static string CultureSet(Province province)
        {
            // Matches substrings of the lowercased culture, except "han" and "bai", which must
            // match exactly. For example, "Korean" gives "ea". The East Asian list is checked
            // first, so a name that matches both lists gives "ea". The empty result makes Province
            // skip the culture-specific variants.
            if (province == null || string.IsNullOrEmpty(province.Culture)) return "";
            string culture = province.Culture.ToLowerInvariant();
            if (culture.Contains("manchu") || culture.Contains("tibetan") || culture.Contains("khalkha")
                || culture.Contains("mongol") || culture.Contains("chihan") || culture == "han"
                || culture.Contains("japanese") || culture.Contains("togoku") || culture.Contains("kyushuan")
                || culture.Contains("ryukyuan") || culture.Contains("korean") || culture.Contains("vietnamese")
                || culture.Contains("zhuang") || culture.Contains("miao") || culture.Contains("yi_")
                || culture.Contains("thai") || culture.Contains("lao") || culture.Contains("khmer")
                || culture.Contains("burmese") || culture.Contains("malay") || culture.Contains("sumatran")
                || culture.Contains("bornean") || culture.Contains("javan") || culture.Contains("filipino")
                || culture.Contains("taiwan_indigenous") || culture.Contains("polynesian") || culture.Contains("tungus")
                || culture.Contains("yakut") || culture.Contains("chukchi") || culture == "bai") return "ea";
            if (culture.Contains("turkish") || culture.Contains("arabic") || culture.Contains("persian")
                || culture.Contains("berber") || culture.Contains("kurdish") || culture.Contains("azerbaijani")
                || culture.Contains("uzbec") || culture.Contains("khazak") || culture.Contains("uyghur")
                || culture.Contains("afghani") || culture.Contains("baluchi") || culture.Contains("tatar")
                || culture.Contains("turkmen") || culture.Contains("syrian") || culture.Contains("iraqi")
                || culture.Contains("hejazi") || culture.Contains("yemeni") || culture.Contains("omani")
                || culture.Contains("moroccan") || culture.Contains("tunisian") || culture.Contains("algerian")
                || culture.Contains("somali")) return "me";
            return "";
        }
    }
}

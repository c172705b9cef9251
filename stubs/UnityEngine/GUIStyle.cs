// Stand-in for the Unity engine: IMGUI styles and skin. Nothing is rendered; text is measured from the character
// count (CJK about fontSize wide, other characters about 0.55 fontSize), so sizes are deterministic.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        /// <summary>
        /// Each read builds a new empty content in this stub, so two reads give two different
        /// objects; Unity's none is a single shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
        }
        public static GUIStyle none { get; } = new GUIStyle();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        float Size => fontSize > 0 ? fontSize : 13f;                  // 13: the default font's size
        float LineHeight => (float)Math.Ceiling(Size * 1.3f);
        static bool Wide(char c) => c >= '\u2E80';                    // CJK, kana, hangul, full-width forms
        /// <summary>
        /// Width depends only on the character and fontSize, so font and fontStyle (bold, italic)
        /// never change a measured size here, unlike Unity, which measures with the glyphs of the
        /// actual font.
        /// </summary>
        float Width(char c) => !Wide(c) ? Size * 0.55f : char.IsSurrogate(c) ? Size * 0.5f : Size;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            float w = 0;
            foreach (string line in lines)
            {
                float lw = 0;
                foreach (char c in line) lw += Width(c);
                w = Math.Max(w, lw);
            }
            return new Vector2((float)Math.Ceiling(w) + padding.left + padding.right, lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            float avail = width - padding.left - padding.right;
            int n = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                // Greedy wrap: a Latin word moves to the next line whole; CJK breaks between any two characters.
                float w = 0, word = 0;
                n++;
                foreach (char c in line)
                {
                    float cw = Width(c);
                    bool gap = c == ' ' || Wide(c);
                    if (w + cw > avail && w > 0)
                    {
                        n++;
                        w = gap || word >= w ? 0 : word;
                        if (c == ' ') { word = 0; continue; }
                    }
                    w += cw;
                    word = gap ? 0 : word + cw;
                }
            }
            return n * LineHeight + padding.top + padding.bottom;
        }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = Style(TextAnchor.UpperLeft, true, 2, 2, 1, 2);
        public GUIStyle button { get; set; } = Style(TextAnchor.MiddleCenter, false, 6, 6, 3, 3);
        public GUIStyle box { get; set; } = Style(TextAnchor.UpperCenter, true, 4, 4, 4, 4);
        public GUIStyle textField { get; set; } = Style(TextAnchor.UpperLeft, false, 3, 3, 3, 3);
        public GUIStyle textArea { get; set; } = Style(TextAnchor.UpperLeft, true, 3, 3, 3, 3);
        public GUIStyle toggle { get; set; } = Style(TextAnchor.UpperLeft, false, 15, 0, 3, 0);
        public GUIStyle window { get; set; } = Style(TextAnchor.UpperCenter, false, 8, 8, 18, 8);
        public GUIStyle scrollView { get; set; } = Style(TextAnchor.UpperLeft, false, 0, 0, 0, 0);
        public GUIStyle verticalScrollbar { get; set; } = Style(TextAnchor.UpperLeft, false, 0, 0, 0, 0);
        public GUIStyle horizontalScrollbar { get; set; } = Style(TextAnchor.UpperLeft, false, 0, 0, 0, 0);

        /// <summary>
        /// Only alignment, wrapping and padding are set on these styles; Unity's built-in skin also
        /// gives its styles names, margins and background textures, which all stay empty or zero
        /// here.
        /// </summary>
        static GUIStyle Style(TextAnchor alignment, bool wrap, int l, int r, int t, int b) =>
            new GUIStyle { alignment = alignment, wordWrap = wrap, padding = new RectOffset(l, r, t, b) };
    }
}

// Stand-in for the Unity engine: immediate-mode GUI controls. Nothing is drawn: each control handles the current
// Event as Unity's does (hot control, keyboard focus, groups and scroll views that offset and clip), and every
// control met during a Repaint is recorded (kind, screen rect, enabled, text) for the player's screen listing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        internal struct Shown { public string Kind, Text; public Rect Rect; public bool Enabled; }
        internal static readonly List<Shown> Drawn = new List<Shown>();   // filled during Repaint passes

        class Clip { public Vector2 Offset; public Rect Area; public int Id; public Rect Screen; public Vector2 Scroll, Max; }
        static readonly List<Clip> Stack = new List<Clip>();
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        static readonly Dictionary<int, Vector2> Wheeled = new Dictionary<int, Vector2>();  // scroll view id -> position after the wheel
        static int nextId;
        static string nextName, focusName;
        static GUISkin defaultSkin;

        public static Color color { get; set; }
        public static Color contentColor { get; set; }
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// Kept but used for nothing here, whereas Unity orders drawing and input among OnGUI
        /// scripts by depth.
        /// </summary>
        public static int depth { get; set; }
        /// <summary>
        /// Only stored: recorded rects and the mouse mapping ignore it, whereas Unity transforms
        /// both drawing and input by GUI.matrix.
        /// </summary>
        public static Matrix4x4 matrix { get; set; }
        public static GUISkin skin { get; set; }

        /// <summary>Called by the player before each OnGUI call; control ids then count from idBase in call order.</summary>
        internal static void Begin(int idBase)
        {
            enabled = true; color = contentColor = new Color(1f, 1f, 1f, 1f); matrix = Matrix4x4.identity;
            skin = defaultSkin ??= new GUISkin();
            Stack.Clear();
            Stack.Add(new Clip { Area = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height) });
            nextId = idBase; nextName = null;
        }

        internal static Vector2 ToLocal(Vector2 s)
        {
            if (Stack.Count == 0) return s;
            Clip top = Stack[Stack.Count - 1];
            // Outside the visible area the mouse is put far away, so no clipped control is hit.
            return top.Area.Contains(s) ? new Vector2(s.x - top.Offset.x, s.y - top.Offset.y) : new Vector2(-10000f, -10000f);
        }
        internal static Vector2 ToScreen(Vector2 p)
        {
            Vector2 o = Stack.Count == 0 ? new Vector2(0, 0) : Stack[Stack.Count - 1].Offset;
            return new Vector2(p.x + o.x, p.y + o.y);
        }
        static Rect Cut(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.x + a.width, b.x + b.width) - x), Math.Max(0f, Math.Min(a.y + a.height, b.y + b.height) - y));
        }
        static Rect OnScreen(Rect r) { Vector2 p = ToScreen(new Vector2(r.x, r.y)); return new Rect(p.x, p.y, r.width, r.height); }

        static void Record(string kind, Rect r, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Rect s = Cut(OnScreen(r), Stack[Stack.Count - 1].Area);
            if (s.width > 0 && s.height > 0) Drawn.Add(new Shown { Kind = kind, Rect = s, Enabled = enabled, Text = text ?? "" });
        }
        static string Text(GUIContent c) => c == null ? "" : string.IsNullOrEmpty(c.text) ? c.tooltip ?? "" : c.text;

        static int NextId()
        {
            int id = ++nextId;
            if (nextName == null) Names.Remove(id);
            else
            {
                foreach (var old in new List<KeyValuePair<int, string>>(Names)) if (old.Value == nextName) Names.Remove(old.Key);   // a name moves with its control
                Names[id] = nextName;
                if (focusName == nextName) { GUIUtility.keyboardControl = id; focusName = null; }
                nextName = null;
            }
            return id;
        }

        /// <summary>The event type as control `id` sees it: input reads Ignore while disabled or while another control is hot.</summary>
        static EventType TypeFor(int id)
        {
            EventType t = Event.current.type;
            if (t > EventType.ScrollWheel) return t;
            if (!enabled) return EventType.Ignore;
            if (t <= EventType.MouseDrag && GUIUtility.hotControl != 0 && GUIUtility.hotControl != id) return EventType.Ignore;
            return t;
        }

        static bool Press(Rect r, string text, string kind)
        {
            int id = NextId();
            Record(kind, r, text);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return r.Contains(e.mousePosition);
            }
            return false;
        }

        public static void Label(Rect position, string text) => Label(position, text, null);
        public static void Label(Rect position, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) Record("Label", position, text); }
        public static void Label(Rect position, GUIContent content) => Label(position, Text(content), null);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, Text(content), style);
        public static void Box(Rect position, string text) => Box(position, text, null);
        public static void Box(Rect position, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) Record("Box", position, text); }
        public static bool Button(Rect position, string text) => Press(position, text, "Button");
        public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text, "Button");
        public static bool Button(Rect position, GUIContent content) => Press(position, Text(content), "Button");
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, Text(content), "Button");
        public static bool Toggle(Rect position, bool value, string text) => Press(position, text, value ? "Toggle[x]" : "Toggle[ ]") ? !value : value;

        public static int Toolbar(Rect position, int selected, string[] texts)
        {
            float w = position.width / texts.Length;
            for (int i = 0; i < texts.Length; i++)
                if (Press(new Rect(position.x + i * w, position.y, w, position.height), texts[i], i == selected ? "Toolbar[x]" : "Toolbar[ ]")) selected = i;
            return selected;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength)
        {
            int id = NextId();
            text ??= "";
            Record("TextField", position, text);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition)) { GUIUtility.hotControl = GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                // Editing happens only at the end of the text: there is no caret, selection, arrow
                // keys or Delete, all of which Unity's text field supports.
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    // Return is not taken: the game reads it after the field.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character >= ' ' && e.character != '\u007f')
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
            }
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NextId();
            Record("Slider", position, value.ToString("0.##"));
            Event e = Event.current;
            EventType t = TypeFor(id);
            if (t == EventType.MouseDown && position.Contains(e.mousePosition)) GUIUtility.hotControl = id;
            else if (GUIUtility.hotControl != id || t != EventType.MouseDrag && t != EventType.MouseUp) return value;
            float f = Math.Clamp((e.mousePosition.x - position.x) / Math.Max(1f, position.width), 0f, 1f);
            if (t == EventType.MouseUp) GUIUtility.hotControl = 0;
            e.Use();
            return leftValue + (rightValue - leftValue) * f;
        }

        /// <summary>
        /// Draws nothing, whereas Unity draws the image into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void BeginGroup(Rect position)
        {
            Clip top = Stack[Stack.Count - 1];
            Rect s = OnScreen(position);
            Stack.Add(new Clip { Offset = new Vector2(s.x, s.y), Area = Cut(top.Area, s) });
        }
        public static void EndGroup() { if (Stack.Count > 1) Stack.RemoveAt(Stack.Count - 1); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);
        /// <summary>
        /// The scrollbars here cannot be clicked or dragged as Unity's can, so only the mouse wheel
        /// changes the position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = NextId();
            if (Wheeled.TryGetValue(id, out Vector2 wheeled)) { scrollPosition = wheeled; Wheeled.Remove(id); }
            // Scrollbars (15 px, none for GUIStyle.none) take room from the visible area when the content overflows.
            float vBar = verticalScrollbar == GUIStyle.none ? 0 : 15, hBar = horizontalScrollbar == GUIStyle.none ? 0 : 15;
            bool v = alwaysShowVertical || viewRect.height > position.height;
            bool h = alwaysShowHorizontal || viewRect.width > position.width - (v ? vBar : 0);
            if (h && !v) v = viewRect.height > position.height - hBar;
            float w = position.width - (v ? vBar : 0), ht = position.height - (h ? hBar : 0);
            var max = new Vector2(Math.Max(0f, viewRect.width - w), Math.Max(0f, viewRect.height - ht));
            scrollPosition = new Vector2(Math.Clamp(scrollPosition.x, 0f, max.x), Math.Clamp(scrollPosition.y, 0f, max.y));
            Rect s = OnScreen(new Rect(position.x, position.y, w, ht));
            Stack.Add(new Clip
            {
                Offset = new Vector2(s.x - scrollPosition.x - viewRect.x, s.y - scrollPosition.y - viewRect.y),
                Area = Cut(Stack[Stack.Count - 1].Area, s), Id = id, Screen = OnScreen(position), Scroll = scrollPosition, Max = max
            });
            return scrollPosition;
        }
        public static void EndScrollView()
        {
            Clip c = Stack[Stack.Count - 1];
            if (Stack.Count > 1) Stack.RemoveAt(Stack.Count - 1);
            Event e = Event.current;
            // The wheel scrolls the view under the mouse; the new position comes back from the next BeginScrollView.
            if (e.type == EventType.ScrollWheel && Stack[Stack.Count - 1].Area.Contains(e.screen) && c.Screen.Contains(e.screen))
            {
                Wheeled[c.Id] = new Vector2(Math.Clamp(c.Scroll.x + e.delta.x * 20f, 0f, c.Max.x), Math.Clamp(c.Scroll.y + e.delta.y * 20f, 0f, c.Max.y));
                e.Use();
            }
        }

        public static void FocusControl(string name)
        {
            focusName = null;
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            foreach (var n in Names) if (n.Value == name) { GUIUtility.keyboardControl = n.Key; return; }
            focusName = name;   // not drawn yet: focus it when it is
        }
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() => Names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        /// <summary>Sets GUI.matrix to a rotation about the pivot (the game calls it only on the identity matrix).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, angle);
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            // Replaces GUI.matrix outright, whereas Unity multiplies the rotation into the current
            // matrix.
            GUI.matrix = Matrix4x4.TRS(p - q * p, q, Vector3.one);
        }
    }
}

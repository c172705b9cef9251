// Stand-in for the Unity player: starts the game and runs its frames (engine-standin.md, "Start and frame loop").
// Program.cs drives it from standard input; tests can drive it directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Player
{
    public class Host
    {
        const float Step = 1f / 60f;   // simulated frame time
        readonly Dictionary<MonoBehaviour, int> _ids = new Dictionary<MonoBehaviour, int>();
        readonly Dictionary<MonoBehaviour, int> _depths = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<Type, bool> HasGui = new Dictionary<Type, bool>();
        static readonly Assembly Game = typeof(RiverOfHistory.GameBootstrap).Assembly;

        /// <summary>The controls of the last Repaint, back to front: "Kind  x y w h  enabled|disabled  text".</summary>
        public List<string> Screen { get; private set; } = new List<string>();
        List<GUI.Shown> _shown = new List<GUI.Shown>();

        static Host()
        {
            // user32.dll and shcore.dll are the Windows host's: served by the stand-in built from ../Windows.
            NativeLibrary.SetDllImportResolver(Game, (name, asm, path) => name == "user32.dll" || name == "shcore.dll"
                ? NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "libwinhost.so")) : IntPtr.Zero);
        }

        /// <summary>Hands the switches to the game (it reads Environment.GetCommandLineArgs) and runs its
        /// [RuntimeInitializeOnLoadMethod] methods. The mouse rests at the screen's centre.</summary>
        public void Start(string[] args)
        {
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, new[] { Environment.GetCommandLineArgs()[0] }.Concat(args).ToArray());
            Move(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);
            foreach (var m in Game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                    Guard(() => m.Invoke(null, null));
        }

        public void Frame()
        {
            Time.Advance(Step);
            Loop("TimeUpdate", "Initialization", "EarlyUpdate", "FixedUpdate", "PreUpdate", "Update");
            foreach (var b in SceneRuntime.ActiveBehaviours()) Guard(() => SceneRuntime.Send(b, "Update"));
            Guard(() => SceneRuntime.ResumeCoroutines(false));
            Loop("PreLateUpdate");
            foreach (var b in SceneRuntime.ActiveBehaviours()) Guard(() => SceneRuntime.Send(b, "LateUpdate"));
            Loop("PostLateUpdate");
            OnGui();
            Guard(() => SceneRuntime.ResumeCoroutines(true));
            Guard(SceneRuntime.FlushDestroyed);
            Input.EndFrame();
        }

        // The update delegates of a player loop the game set (PlayerLoop.SetPlayerLoop), in tree order, in the
        // frame's place of their top-level phases; the engine's own systems have none here.
        static void Loop(params string[] phases)
        {
            if (UnityEngine.LowLevel.PlayerLoop.current is not { subSystemList: { } top }) return;
            foreach (var s in top) if (Array.IndexOf(phases, s.type?.Name) >= 0) Guard(() => Run(s));
        }

        static void Run(UnityEngine.LowLevel.PlayerLoopSystem s)
        {
            s.updateDelegate?.Invoke();
            foreach (var c in s.subSystemList ?? Array.Empty<UnityEngine.LowLevel.PlayerLoopSystem>()) Run(c);
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public void Quit() => Guard(SceneRuntime.Quit);

        // One pass per queued input event (front handlers first, lower GUI.depth is in front), then Layout + Repaint.
        void OnGui()
        {
            var handlers = SceneRuntime.ActiveBehaviours().Where(HasOnGui).ToList();
            foreach (Event e in Input.Events.ToList())
            {
                EventType type = e.type;
                var front = handlers.OrderBy(h => Depth(h)).ToList();
                foreach (var h in front) Call(h, new Event(EventType.Layout, e));
                foreach (var h in front) Call(h, e);
                if (type == EventType.MouseDown && e.type != EventType.Used) GUIUtility.keyboardControl = 0;
                if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            var back = handlers.OrderByDescending(h => Depth(h)).ToList();
            var now = new Event { screen = Mouse };
            foreach (var h in back) Call(h, new Event(EventType.Layout, now));
            GUI.Drawn.Clear();
            foreach (var h in back) Call(h, new Event(EventType.Repaint, now));
            _shown = GUI.Drawn.ToList();
            Screen = _shown.Select(s => $"{s.Kind}\t{s.Rect.x:0} {s.Rect.y:0} {s.Rect.width:0} {s.Rect.height:0}\t{(s.Enabled ? "enabled" : "disabled")}\t{s.Text.Replace("\n", "\\n")}").ToList();
        }

        int Depth(MonoBehaviour h) => _depths.TryGetValue(h, out int d) ? d : 0;

        void Call(MonoBehaviour h, Event e)
        {
            if (!_ids.TryGetValue(h, out int id)) _ids[h] = id = _ids.Count + 1;
            Event.current = e;
            GUI.Begin(id << 20);   // each handler counts its control ids from its own base
            GUI.depth = Depth(h);
            Guard(() => SceneRuntime.Send(h, "OnGUI"));
            _depths[h] = GUI.depth;
            Event.current = null;
        }

        static bool HasOnGui(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!HasGui.TryGetValue(t, out bool has))
            {
                for (Type k = t; k != null && !has; k = k.BaseType)
                    has = k.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null;
                HasGui[t] = has;
            }
            return has;
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Console.Error.WriteLine((e is TargetInvocationException t ? t.InnerException : e).ToString()); }
        }

        // ---- input: coordinates are screen pixels from the top left; Unity's Input counts y from the bottom.
        static Vector2 Mouse => new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);

        static Event Queue(EventType type, int button = 0)
        {
            var e = new Event
            {
                type = type, screen = Mouse, button = button,
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            };
            Input.Events.Add(e);
            return e;
        }

        public void Move(float x, float y) { Input.mousePosition = new Vector3(x, UnityEngine.Screen.height - y, 0f); }

        // A real pointer rests over a spot before it presses there: when it moves, one frame lets the game see it hover.
        void Reach(float x, float y)
        {
            bool moved = Mouse != new Vector2(x, y);
            Move(x, y);
            if (moved) Frame();
        }

        /// <summary>Press on one frame and release on the next (after a hover frame when the pointer moves there).
        /// Button 0 left, 1 right, 2 middle.</summary>
        public void Click(float x, float y, int button = 0)
        {
            Reach(x, y);
            Input.MouseHeld[button] = Input.MouseDown[button] = true;
            Queue(EventType.MouseDown, button);
            Frame();
            Input.MouseHeld[button] = false;
            Queue(EventType.MouseUp, button);
            Frame();
        }

        /// <summary>Clicks the centre of the last drawn enabled control whose text holds `text` (buttons, toggles and
        /// fields before labels); false when there is none.</summary>
        public bool ClickText(string text)
        {
            var hits = _shown.Where(s => s.Enabled && s.Text.Contains(text)).ToList();
            if (hits.Count == 0) return false;
            var pick = hits.LastOrDefault(s => s.Kind != "Label" && s.Kind != "Box");
            Rect r = pick.Kind != null ? pick.Rect : hits[hits.Count - 1].Rect;
            Click(r.x + r.width / 2f, r.y + r.height / 2f);
            return true;
        }

        /// <summary>Drag (button 0 left, 2 middle): press at the start, move in steps over several frames, release at the end.</summary>
        public void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            const int steps = 5;
            Reach(x1, y1);
            Input.MouseHeld[button] = Input.MouseDown[button] = true;
            Queue(EventType.MouseDown, button);
            Frame();
            for (int i = 1; i <= steps; i++)
            {
                Vector2 from = Mouse;
                Move(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
                Queue(EventType.MouseDrag, button).delta = new Vector2(Mouse.x - from.x, Mouse.y - from.y);
                Frame();
            }
            Input.MouseHeld[button] = false;
            Queue(EventType.MouseUp, button);
            Frame();
        }

        /// <summary>The wheel at (x, y): n notches, positive up (away from the user), as Input.mouseScrollDelta.y.</summary>
        public void Scroll(float x, float y, int n)
        {
            Reach(x, y);
            Input.mouseScrollDelta = new Vector2(0f, n);
            Queue(EventType.ScrollWheel).delta = new Vector2(0f, -3f * n);
            Frame();
        }

        /// <summary>A key by its KeyCode name, with optional "ctrl+" and "shift+" prefixes: down on one frame, up on the next.</summary>
        public void Key(string name)
        {
            var keys = new List<KeyCode>();
            for (int plus; (plus = name.IndexOf('+')) > 0; name = name.Substring(plus + 1))
                keys.Add(name.Substring(0, plus).ToLowerInvariant() == "ctrl" ? KeyCode.LeftControl : KeyCode.LeftShift);
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            keys.Add(key);
            foreach (var k in keys) { Input.Held.Add(k); Input.Down.Add(k); }
            Event e = Queue(EventType.KeyDown);
            e.keyCode = key;
            if (!e.control) e.character = Character(key, e.shift);
            Frame();
            foreach (var k in keys) Input.Held.Remove(k);
            Queue(EventType.KeyUp).keyCode = key;
            Frame();
        }

        static char Character(KeyCode k, bool shift) =>
            k >= KeyCode.A && k <= KeyCode.Z ? (char)(shift ? k - 32 : k)
            : k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space ? (char)k : '\0';

        /// <summary>Typed text: one character event per character, all in one frame.</summary>
        public void Type(string text)
        {
            foreach (char c in text) Queue(EventType.KeyDown).character = c;
            Frame();
        }

        /// <summary>Runs one command line of the player's script; false on quit.</summary>
        public bool Run(string line)
        {
            string[] p = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith("#")) return true;
            int plus = p[0].IndexOf('+');
            if (plus > 0)   // "shift+click X Y", "ctrl+rclick X Y": the modifier is held through the command
            {
                var held = p[0].Substring(0, plus).ToLowerInvariant() == "ctrl" ? KeyCode.LeftControl : KeyCode.LeftShift;
                Input.Held.Add(held);
                try { return Run(line.Trim().Substring(plus + 1)); } finally { Input.Held.Remove(held); }
            }
            string rest = line.Trim().Substring(p[0].Length).Trim();
            float F(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
            bool xy = p.Length == 3 && float.TryParse(p[1], out _) && float.TryParse(p[2], out _);
            switch (p[0])
            {
                case "frames": Frames(int.Parse(p[1])); break;
                case "move": Move(F(1), F(2)); break;
                case "click" when xy: Click(F(1), F(2)); break;
                case "click": if (!ClickText(rest)) Console.Error.WriteLine("click: no enabled control shows \"" + rest + "\""); break;
                case "rclick": Click(F(1), F(2), 1); break;
                case "mclick": Click(F(1), F(2), 2); break;
                case "drag": Drag(F(1), F(2), F(3), F(4)); break;
                case "mdrag": Drag(F(1), F(2), F(3), F(4), 2); break;
                case "scroll": Scroll(F(1), F(2), int.Parse(p[3])); break;
                case "key": Key(p[1]); break;
                case "type": Type(rest); break;
                case "screen": foreach (string s in Screen) Console.WriteLine(s); break;
                case "quit": return false;
                default: Console.Error.WriteLine("unknown command: " + line); break;
            }
            return true;
        }
    }
}

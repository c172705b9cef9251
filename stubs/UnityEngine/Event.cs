// Stand-in for the Unity engine: the IMGUI event; its mouse position is read in the current group's space (y down).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    public class Event
    {
        public static Event current { get; set; }
        internal Vector2 screen;   // the mouse in screen pixels from the top left

        public Event() { }
        internal Event(EventType type, Event from)
        {
            this.type = type; screen = from.screen; button = from.button; shift = from.shift; control = from.control;
        }
        public EventType type { get; set; }
        public Vector2 mousePosition { get => GUI.ToLocal(screen); set => screen = GUI.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }
}

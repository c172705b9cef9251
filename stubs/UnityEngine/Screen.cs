// Stand-in for the Unity engine: a fixed 1920x1080 display; the game's SetResolution and fullScreen choices are kept.
namespace UnityEngine
{
    public static class Cursor { public static bool visible { get; set; } = true; }
    public struct Resolution { public int width { get; set; } public int height { get; set; } }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once here, while in Unity a resolution switch takes effect
            // only after the current frame finishes.
            Screen.width = width; Screen.height = height;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }
    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.currentResolution.width;
        public int systemHeight => Screen.currentResolution.height;
    }
}

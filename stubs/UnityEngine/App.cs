// Stand-in for the Unity engine: application paths, logging, settings storage and device facts.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class Application
    {
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static string productName => "RiverOfHistory";
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        // RIVER_PERSISTENT_DATA points the folder elsewhere (tests); otherwise a folder under the
        // user's local application data. The folder is created on first use, as Unity does.
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("RIVER_PERSISTENT_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    // Integer settings kept as "key<TAB>value" lines in a file under persistentDataPath. They are
    // read on first use and written by Save and when the process ends, as Unity saves on quit.
    public static class PlayerPrefs
    {
        private static Dictionary<string, int> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
        private static Dictionary<string, int> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, int>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.LastIndexOf('\t');
                        if (tab > 0 && int.TryParse(line.Substring(tab + 1), out int v)) _values[line.Substring(0, tab)] = v;
                    }
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
                return _values;
            }
        }
        internal static void Reload() { _values = null; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void Save()
        {
            if (_values == null) return;
            var lines = new List<string>();
            foreach (var kv in _values) lines.Add(kv.Key + "\t" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class SystemInfo
    {
        public static int maxTextureSize => 16384;
        public static bool supportsInstancing => false;
        public static bool SupportsTextureFormat(TextureFormat format) => false;
    }

    // No renderer: a screenshot is a blank image of the screen's size.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = Math.Max(1, superSize);
            File.WriteAllBytes(filename, new Texture2D(Screen.width * k, Screen.height * k, TextureFormat.RGB24, false).EncodeToPNG());
        }
    }
}

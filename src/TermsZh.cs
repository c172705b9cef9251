/*
 * Translates English terms to Chinese for display through a case-insensitive dictionary that is
 * built from a tab-separated file on the first call to Lookup or Count. If the file is missing or
 * cannot be read, the dictionary stays empty and every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    // Display-time translation table, loaded from terms_zh.tsv in the data folder.
    // The file is plain tab-separated Key<TAB>Zh with a header line. A missing
    // entry degrades to the English text.
    public static class TermsZh
    {
        private static Dictionary<string, string> _map;

        // English(lowercase)=>Chinese. Null when there is no known translation, so
        // the caller can keep the original rather than hide information.
        public static string Lookup(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (_map == null) Load();
            string zh;
            return _map.TryGetValue(key, out zh) ? zh : null;
        }

        public static int Count { get { if (_map == null) Load(); return _map.Count; } }

        private static void Load()
        {
            // The map is created before any file access, so a missing file or a read failure is
            // not retried later; the empty map stays for the rest of the session.
            _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = Path.Combine(WorldMap.DataDir, "terms_zh.tsv");
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                // First line is the header; a later duplicate replaces the earlier entry.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    // Only the first two tab fields are used, so a row "cavalry<TAB>X<TAB>note"
                    // stores X under "cavalry" and drops the note.
                    string[] t = lines[i].Split('\t');
                    if (t.Length < 2) continue;
                    if (t[0].Length == 0 || t[1].Length == 0) continue;
                    _map[t[0]] = t[1];
                }
            }
            catch { }
        }
    }
}

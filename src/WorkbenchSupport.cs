/*
 * Loads the bundled markdown history documents once from streaming assets. Each document is
 * stripped of markup, hard-wrapped into display lines and tagged with an era guessed from its name
 * or opening lines. The other methods then return positions in that ordered list: documents per
 * era, lookup by title or file-name prefix, first matching line and capped full-text search. Place
 * search is separate: it ranks nations and land provinces by how well a name or alias matches the
 * query and returns them in that ranked order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    public class HistoryDoc
    {
        public string Title = "";
        public string FileName = "";
        public string[] Lines = new string[0];
        /// <summary>
        /// -1 marks a document with no inferred era; such documents are offered for every era.
        /// </summary>
        public int EraTag = -1;
    }

    public static class HistoryLibrary
    {
        private static readonly List<HistoryDoc> _docs = new List<HistoryDoc>();
        public static List<HistoryDoc> Docs => _docs;
        public static bool Loaded;
        const int MaxLineChars = 56;

        public static string Dir => Path.Combine(Application.streamingAssetsPath, "history");

        public static void Load()
        {
            // Loaded is set before any work, so a missing folder or a failed load is not retried
            // on later calls.
            if (Loaded) return;
            Loaded = true;
            try
            {
                if (!Directory.Exists(Dir)) return;
                var files = Directory.GetFiles(Dir, "*.md");
                // Sorting fixes document order, which every index returned by this class depends
                // on.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var path in files)
                {
                    string raw;
                    // Unreadable files are skipped without aborting the rest.
                    try { raw = File.ReadAllText(path, new UTF8Encoding(false)); }
                    catch { continue; }
                    var doc = new HistoryDoc();
                    doc.FileName = Path.GetFileNameWithoutExtension(path);
                    doc.Title = doc.FileName;
                    var wrapped = new List<string>();
                    var parts = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string line = Clean(parts[i]);
                        // The title comes from the first heading within the first six raw lines
                        // that is longer than two characters after cleaning; later headings never
                        // replace it.
                        if (i < 6 && doc.Title == doc.FileName && line.Length > 2 && parts[i].TrimStart().StartsWith("#"))
                            doc.Title = line.Trim();
                        foreach (var w in Wrap(line, MaxLineChars)) wrapped.Add(w);
                    }
                    doc.Lines = wrapped.ToArray();
                    doc.EraTag = InferEra(doc.FileName, wrapped);
                    _docs.Add(doc);
                }
                Debug.Log("[HistoryLibrary] loaded " + _docs.Count + " documents from " + Dir);
            }
            catch (Exception e)
            {
                Debug.LogError("[HistoryLibrary] load failed: " + e);
            }
        }

        /// <summary>
        /// Checks for the early-modern marker before the broader modern one, since the latter is
        /// contained in the former. File names win over content, and only the first 50 wrapped
        /// lines are scanned.
        /// </summary>
        static int InferEra(string fileName, List<string> lines)
        {
            string n = fileName ?? "";
            if (n.Contains("青铜")) return (int)Era.Bronze;
            if (n.Contains("铁器")) return (int)Era.IronAge;
            if (n.Contains("古典")) return (int)Era.Classical;
            if (n.Contains("中世纪")) return (int)Era.Medieval;
            if (n.Contains("近代早期")) return (int)Era.EarlyModern;
            if (n.Contains("近代")) return (int)Era.Modern;
            int scan = Mathf.Min(50, lines != null ? lines.Count : 0);
            for (int i = 0; i < scan; i++)
            {
                string x = lines[i];
                if (string.IsNullOrEmpty(x)) continue;
                if (x.Contains("中世纪")) return (int)Era.Medieval;
                if (x.Contains("古典时代")) return (int)Era.Classical;
                if (x.Contains("铁器时代")) return (int)Era.IronAge;
                if (x.Contains("近代早期")) return (int)Era.EarlyModern;
            }
            return -1;
        }

        public static List<int> DocsForEra(Era e)
        {
            var list = new List<int>();
            for (int i = 0; i < _docs.Count; i++)
            {
                int tag = _docs[i].EraTag;
                // Untagged documents are included for every era, while EraRecommendation lists
                // only documents tagged with that exact era.
                if (tag == (int)e || tag == -1) list.Add(i);
            }
            return list;
        }

        public static string EraRecommendation(Era e)
        {
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < _docs.Count; i++)
                if (_docs[i].EraTag == (int)e) { if (n++ > 0) sb.Append("、"); sb.Append("《").Append(_docs[i].Title).Append("》"); }
            return sb.ToString();
        }

        public static int FindDocByTitle(string sub)
        {
            if (string.IsNullOrEmpty(sub)) return -1;
            for (int i = 0; i < _docs.Count; i++)
                if (_docs[i].Title.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        public static int FindDocByPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return -1;
            string p = prefix.Trim();
            if (p.Length == 0) return -1;
            for (int i = 0; i < _docs.Count; i++)
            {
                string f = _docs[i].FileName;
                if (f.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return i;
                // A single-character prefix also matches a zero-padded name, so "3" finds "03…" if
                // no earlier file starts with "3".
                if (p.Length == 1 && f.StartsWith("0" + p, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public static int FirstLineIn(int docIndex, string term)
        {
            if (docIndex < 0 || docIndex >= _docs.Count) return -1;
            var l = _docs[docIndex].Lines;
            // An empty term returns the top line of a valid document, while an invalid index
            // returns -1.
            if (string.IsNullOrEmpty(term)) return 0;
            for (int i = 0; i < l.Length; i++)
                if (l[i].IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        static string Clean(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            bool codeFence = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Backticks are dropped entirely; the enclosed text is kept.
                if (c == '`') { codeFence = !codeFence; continue; }
                // Only a doubled asterisk is removed, so single asterisks survive.
                if (c == '*' && i + 1 < s.Length && s[i + 1] == '*') { i++; continue; }
                if (c == '|') { sb.Append("  "); continue; }
                // Leading hashes are stripped only while nothing has been written yet, so indented
                // text keeps a following hash.
                if (c == '#' && sb.Length == 0) continue;
                // A line that starts with three dashes is replaced as a whole by a fixed rule and
                // the rest is discarded.
                if (c == '-' && sb.Length == 0 && i + 2 < s.Length && s[i + 1] == '-' && s[i + 2] == '-')
                {    // horizontal rule
                    sb.Append("────────");
                    i = s.Length;
                    break;
                }
                sb.Append(c);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Cuts at fixed character counts without regard to word boundaries: with max 56, a
        /// 130-character line gives 56, 56 and 18. An empty line yields one empty string, which
        /// keeps blank lines.
        /// </summary>
        static IEnumerable<string> Wrap(string s, int max)
        {
            if (s.Length <= max) { yield return s; yield break; }
            int start = 0;
            while (start < s.Length)
            {
                int len = Math.Min(max, s.Length - start);
                yield return s.Substring(start, len);
                start += len;
            }
        }

        public static List<HistoryHit> Search(string term, int max)
        {
            var hits = new List<HistoryHit>();
            if (string.IsNullOrEmpty(term)) return hits;
            string needle = term.Trim().ToLowerInvariant();
            if (needle.Length == 0) return hits;
            for (int d = 0; d < _docs.Count; d++)
            {
                var lines = _docs[d].Lines;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lower-invariant matching is case-insensitive, and empty lines are skipped.
                    if (lines[i].Length == 0 || lines[i].ToLowerInvariant().IndexOf(needle) < 0) continue;
                    hits.Add(new HistoryHit { DocIndex = d, LineIndex = i, Text = lines[i] });
                    // The limit is checked after adding, so a max of zero or less still returns
                    // the first hit.
                    if (hits.Count >= max) return hits;
                }
            }
            return hits;
        }

        public static int TotalLines
        {
            // Recomputed on every access by summing the wrapped line counts.
            get { int t = 0; for (int i = 0; i < _docs.Count; i++) t += _docs[i].Lines.Length; return t; }
        }
    }

    public static class MapPlaceSearch
    {
        // Capitals whose present-day names were changed, and historical names
        // whose cities the modern label would not suggest at all.
        private static readonly Dictionary<int, string[]> Aliases = new Dictionary<int, string[]>
        {
            [695] = new[] { "燕京", "北平", "Peking" },
            [1821] = new[] { "金陵", "建康", "应天府", "Nanking" },
            [684] = new[] { "临安" },
            [688] = new[] { "汴京", "汴梁" },
            [4198] = new[] { "西安", "长安", "Xi'an", "Xian" },
        };

        public struct Hit
        {
            public int Id;          // Province static id.
            public int Rank;        // 0 exact, 1 prefix, 2 substring.
            public string NationId; // Non-null when a nation name matched.
            public string Alias;    // Non-null only when it was not visible on the map.
        }

        public static List<Hit> Find(WorldMap map, string query)
        {
            var hits = new List<Hit>();
            string q = (query ?? "").Trim();
            if (q.Length == 0) return hits;
            // A bare or #-prefixed number is a direct id lookup; a land province gives a single
            // exact hit, and the search ends here either way.
            if (int.TryParse(q.TrimStart('#'), out int provinceId))
            {
                var p = map.GetProvinceById(provinceId);
                if (p != null && !p.IsSea) hits.Add(new Hit { Id = p.Id });
                return hits;
            }

            // Chinese and English nation matches take precedence over same-named
            // provinces.
            foreach (var n in map.Nations.Values)
            {
                if (!n.IsAlive) continue;
                // The best score among the Chinese name, English name, id and formed tag sets the
                // nation's rank.
                int rank = Math.Min(Math.Min(Score(n.NameZh, q), Score(n.NameEn, q)),
                    Math.Min(Score(n.Id, q), Score(n.FormedTag, q)));
                if (rank == 3) continue;
                int center = Seat(map, n);
                // The hit points at the nation's seat, and nations without a seat are dropped.
                if (center > 0) hits.Add(new Hit { Id = center, NationId = n.Id, Rank = rank });
            }
            foreach (int id in map.LandProvinceIds)
            {
                var p = map.GetProvinceById(id);
                int rank = Math.Min(Score(p.NameZh, q), Score(p.Name, q));
                string alias = null;
                if (Aliases.TryGetValue(id, out var names))
                    foreach (string name in names)
                    {
                        int r = Score(name, q);
                        if (r < rank) { rank = r; alias = name; }
                    }
                if (rank < 3) hits.Add(new Hit { Id = id, Rank = rank, Alias = alias });
            }
            hits.Sort((a, b) =>
            {
                int c = a.Rank.CompareTo(b.Rank);
                // At equal rank nation hits come before province hits, because false sorts before
                // true; ids then break the remaining ties.
                if (c == 0) c = (a.NationId == null).CompareTo(b.NationId == null);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            return hits;
        }

        /// <summary>
        /// Prefers the capital if the nation still owns it and it is land; otherwise the first
        /// owned land province. 0 means no seat.
        /// </summary>
        public static int Seat(WorldMap map, Nation n)
        {
            if (n == null || !n.IsAlive) return 0;
            var capital = map.GetProvinceById(n.CapitalProvinceId);
            if (capital != null && !capital.IsSea && capital.OwnerId == n.Id) return capital.Id;
            foreach (int id in n.OwnedProvinceIds)
            {
                var p = map.GetProvinceById(id);
                if (p?.OwnerId == n.Id && !p.IsSea) return id;
            }
            return 0;
        }

        static int Score(string text, string q)
        {
            if (string.IsNullOrEmpty(text)) return 3;
            int i = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            // Case-insensitive: 0 exact, 1 prefix, 2 later substring, 3 no match or empty text.
            // Example: "rom" against "Rome" gives 1, and "ome" gives 2.
            return i == 0 ? (text.Length == q.Length ? 0 : 1) : i > 0 ? 2 : 3;
        }
    }
}

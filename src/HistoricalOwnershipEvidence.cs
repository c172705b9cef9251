/*
 * Loads a tab-separated table of province ownership records once, keyed by province id, and
 * answers which record covers a province in a given year. At returns a record only when its owner
 * matches the province's current owner, and picks the latest start year among the records covering
 * that year. Label then turns the record's confidence code into the prefix shown before the owner
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RiverOfHistory
{
    // 作者自筛的国家级归属查找表。
    public static class HistoricalOwnershipEvidence
    {
        public sealed class Entry
        {
            public int Year;
            public int EndYear;
            public int ProvinceId;
            public string Owner;
            public string Confidence;
            public string Note;
            public string Source;
        }

        /// <summary>
        /// Null until the first At call and filled from then on. A missing file therefore leaves it
        /// empty for the rest of the session, and the file is never read again.
        /// </summary>
        private static Dictionary<int, List<Entry>> rows;

        private static void Load()
        {
            if (rows != null) return;
            rows = new Dictionary<int, List<Entry>>();
            string path = Path.Combine(WorldMap.DataDir, "ownership_evidence.tsv");
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('\t');
                int y, e, p;
                // A row is kept only if it has exactly seven fields, three integer columns, an end
                // year not before its start year and an owner that is not a system identity. Every
                // other line, including a header, is dropped without notice.
                if (f.Length == 7 && int.TryParse(f[0], out y) && int.TryParse(f[1], out e) &&
                    int.TryParse(f[2], out p) && e >= y && !WorldMap.IsSystemIdentity(f[3]))
                {
                    List<Entry> list;
                    if (!rows.TryGetValue(p, out list)) { list = new List<Entry>(); rows[p] = list; }
                    list.Add(new Entry { Year=y, EndYear=e, ProvinceId=p,
                        Owner=f[3], Confidence=f[4], Note=f[5], Source=f[6] });
                }
            }
        }

        public static string Label(Entry entry)
        {
            if (entry == null) return "归属：";
            if (string.IsNullOrEmpty(entry.Owner)) return "归属：";
            // “有史料依据”只描述该区史料细密、证词较完整，不表示全省都是
            // 某国疆域。局部前沿需要另行写成 documented_centre。
            switch (entry.Confidence)
            {
            case "documented": return "归属（有史料依据）：";
            case "documented_centre": return "归属（地方权力有据／省界推定）：";
            case "uncertain": return "归属（待考）：";
            case "inferred_composite": return "归属（区域合并推定）：";
            default: return "归属（推定）：";
            }
        }

        public static Entry At(WorldMap map, int id, int year)
        {
            Load();
            List<Entry> own;
            Province province = map == null ? null : map.GetProvinceById(id);
            if (province == null || !rows.TryGetValue(id, out own)) return null;
            Entry best = null;
            foreach (Entry e in own) if (year >= e.Year && year <= e.EndYear)
            {
                if (province.OwnerId != e.Owner) continue;
                if (best == null || e.Year > best.Year) best = e;
            }
            return best;
        }
    }
}

/*
 * Replays a fixed table of dated historical acts against the live world, at most once per act.
 * Load reads the tab-separated table lazily on first use and indexes act positions by year. Tick,
 * called as time passes, applies that year's unfired acts through ApplyAct, which changes the map,
 * names or diplomacy and returns a line of news or null. The fired set prevents replays:
 * ExportFiredKeys turns it into content hashes for saving, RestoreFiredKeys maps them back to
 * positions, and ResetForNewRun clears it for a fresh game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RiverOfHistory
{
    public class HistoricalAct
    {
        public int Year;
        public string ActorTag;
        public string TargetTag;
        public string Action;
        public string Note;
        public string Source;
        public string Actor;
    }

    public class HistorySystem
    {
        public int LastTickApplied;
        /// <summary>
        /// Counts of acts that actually took effect, by kind, since the last reset.
        /// </summary>
        public int AppliedWarCount;
        public int AppliedAnnexCount;
        public int AppliedPeaceCount;
        public int AppliedAllyCount;
        public int AppliedFormCount;

        private readonly GameState _state;
        private readonly List<HistoricalAct> _acts = new List<HistoricalAct>();
        private readonly Dictionary<int, List<int>> _byYear = new Dictionary<int, List<int>>();
        /// <summary>
        /// Indices into _acts of every act already processed, whether or not it changed anything.
        /// </summary>
        private readonly HashSet<int> _fired = new HashSet<int>();
        private bool _loaded;
        /// <summary>
        /// Year of the last Tick; int.MinValue means no year has been ticked, so the next Tick
        /// always runs.
        /// </summary>
        public int LastTickYear = int.MinValue;
        public string LastAppliedText = "";

        private WorldMap Map { get { return _state.Map; } }
        private DiplomacySystem Dip { get { return _state.Diplomacy; } }
        private int Year { get { return _state.Time.Year; } }

        public HistorySystem(GameState state) { _state = state; }

        public bool Loaded { get { return _loaded; } }
        public int ActCount { get { Load(); return _acts.Count; } }
        public int ActYearCount { get { Load(); return _byYear.Count; } }
        public int FiredCount { get { return _fired.Count; } }
        public List<HistoricalAct> AllActs { get { Load(); return _acts; } }
        public HashSet<int> FiredRaw { get { return _fired; } }

        public void ResetForNewRun()
        {
            // fired set is restored from the save for a resumed run; a fresh game starts clean
            _fired.Clear(); AppliedWarCount = AppliedAnnexCount = AppliedPeaceCount = AppliedAllyCount = AppliedFormCount = 0;
            LastTickYear = int.MinValue; LastTickApplied = 0; LastAppliedText = "";
        }

        public void Load()
        {
            if (_loaded) return;
            // Set before reading, so a missing or unreadable file is not retried on every access;
            // the table simply stays empty.
            _loaded = true;
            try
            {
                // Load the CANONICAL file only. Never Directory.GetFiles: a stray draft in
                // StreamingAssets/Data would be merged into the canon log with no warning
                // and no way to tell which events came from where.
                string path = Path.Combine(WorldMap.DataDir, "history_events.tsv");
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    // Fields are year, actor, target, action, then an optional note and source;
                    // blank, comment, short, bad-year and actor-less or action-less rows are
                    // skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 4) continue;
                    int yr;
                    if (!int.TryParse(f[0].Trim(), out yr)) continue;
                    HistoricalAct a = new HistoricalAct
                    {
                        Year = yr,
                        ActorTag = f[1].Trim(),
                        TargetTag = f[2].Trim(),
                        Action = f[3].Trim().ToLowerInvariant(),
                        Note = f.Length > 4 ? f[4].Trim() : "",
                        Source = f.Length > 5 ? f[5].Trim() : ""
                    };
                    if (a.ActorTag.Length == 0 || a.Action.Length == 0) continue;
                    _acts.Add(a);
                }
                for (int i = 0; i < _acts.Count; i++)
                {
                    int yr = _acts[i].Year;
                    List<int> list;
                    if (!_byYear.TryGetValue(yr, out list)) { list = new List<int>(); _byYear[yr] = list; }
                    list.Add(i);
                }
                Debug.Log("[HistorySystem] acts=" + _acts.Count + " years=" + _byYear.Count);
            }
            catch (Exception e) { Debug.LogWarning("[HistorySystem] load failed: " + e.Message); }
        }

        public int ActsInYear(int year)
        {
            Load();
            List<int> list;
            return _byYear.TryGetValue(year, out list) ? list.Count : 0;
        }

        public bool HasPendingThisYear()
        {
            Load();
            List<int> idx;
            if (!_byYear.TryGetValue(Year, out idx)) return false;
            // True while any act of the current year is still unfired, even after Tick has already
            // run this year.
            for (int k = 0; k < idx.Count; k++) if (!_fired.Contains(idx[k])) return true;
            return false;
        }

        /// Apply this year's not-yet-fired acts exactly once.
        public int Tick()
        {
            Load();
            int year = Year;
            // Only the first call in a given year does work; later calls return 0 without
            // rescanning.
            if (LastTickYear == year) return 0;
            LastTickYear = year;
            LastTickApplied = 0;
            LastAppliedText = "";
            List<int> list;
            if (!_byYear.TryGetValue(year, out list) || list.Count == 0) return 0;
            var parts = new System.Text.StringBuilder();
            for (int k = 0; k < list.Count; k++)
            {
                int idx = list[k];
                if (_fired.Contains(idx)) continue;
                // Marked fired before applying, so an act that is refused or changes nothing is
                // never retried.
                _fired.Add(idx);
                string line = ApplyAct(_acts[idx]);
                if (!string.IsNullOrEmpty(line))
                {
                    LastTickApplied++;
                    // Each effective act adds one line, joined by a full-width semicolon; acts
                    // returning null or empty text are not counted.
                    if (parts.Length > 0) parts.Append('；');
                    parts.Append(line);
                }
            }
            if (parts.Length > 0)
            {
                LastAppliedText = parts.ToString();
                _state.LastNotice = "【史实 " + year + " 年】" + LastAppliedText;
            }
            return LastTickApplied;
        }

        public string ApplyAct(HistoricalAct a)
        {
            if (a == null) return null;
            Nation actor = Map.ResolveHistoricalNation(a.ActorTag);
            // Tags go through the map's historical resolver, so an act may land on whichever
            // nation now carries that identity; an empty target tag gives null.
            Nation target = string.IsNullOrEmpty(a.TargetTag) ? null : Map.ResolveHistoricalNation(a.TargetTag);
            string act = a.Action;

            if (act == "record")
            {
                // Record acts change nothing and only surface their note, ahead of the
                // system-identity check.
                return string.IsNullOrEmpty(a.Note) ? null : a.Note;
            }
            // A system identity on either side, as raw tag, resolved id or formed tag, makes the
            // act a no-op.
            if (WorldMap.IsSystemIdentity(a.ActorTag) || WorldMap.IsSystemIdentity(a.TargetTag) ||
                (actor != null && (WorldMap.IsSystemIdentity(actor.Id) || WorldMap.IsSystemIdentity(actor.FormedTag))) ||
                (target != null && (WorldMap.IsSystemIdentity(target.Id) || WorldMap.IsSystemIdentity(target.FormedTag))))
                return null;

            if (act == "rename")
            {
                // Era naming: same country, new name as history progresses.
                if (!Alive(actor)) return null;
                // Uses the formed tag when there is one, so a successor is renamed under its new
                // identity; no name for the year means no change.
                string tag = string.IsNullOrEmpty(actor.FormedTag) ? actor.Id : actor.FormedTag;
                string zh = Map.ChineseNameOfAt(tag, Year);
                if (string.IsNullOrEmpty(zh)) return null;
                actor.NameZh = zh;
                _state.MapDirty = true;
                return string.IsNullOrEmpty(a.Note) ? zh + " 更新国号" : a.Note;
            }
            if (act == "war")
            {
                if (!Alive(actor) || !Alive(target)) return null;
                if (actor.Id == target.Id) return null;
                // Already at war is a no-op, so this act changes nothing and is not counted.
                if (Dip.AtWar(actor.Id, target.Id)) return null;
                Dip.DeclareWarSilent(actor.Id, target.Id);
                AppliedWarCount++;
                return Name(actor) + " 向 " + Name(target) + " 宣战";
            }
            if (act == "annex")
            {
                if (!Alive(actor)) return null;
                if (!Alive(target) || target.OwnedProvinceIds.Count == 0) return null;
                if (actor.Id == target.Id) return null;
                string playerId = _state.PlayerNationId;
                // Iterates a copy of the province ids, so the loop is unaffected if transfers edit
                // the target's own list.
                List<int> ids = new List<int>(target.OwnedProvinceIds);
                int moved = 0;
                for (int k = 0; k < ids.Count; k++)
                {
                    Province p = Map.GetProvinceById(ids[k]);
                    if (p == null || p.IsSea) continue;
                    // Sea provinces and any province owned by the player are never transferred, so
                    // an annex can leave the target partly alive.
                    if (!string.IsNullOrEmpty(playerId) && p.OwnerId == playerId) continue;
                    Map.TransferProvince(ids[k], actor.Id);
                    moved++;
                }
                if (moved == 0) return null;
                // Ownership is rebuilt once after all transfers; an annex that moved nothing
                // returned null above and is not counted.
                Map.RebuildOwnership();
                _state.MapDirty = true;
                AppliedAnnexCount++;
                return Name(actor) + " 吞并 " + Name(target) + "（" + moved + " 省）";
            }
            if (act == "peace")
            {
                if (!Alive(actor) || !Alive(target)) return null;
                War w = Dip.WarBetween(actor.Id, target.Id);
                if (w == null) return null;
                Dip.ForcePeace(w, actor.Id, 5);
                AppliedPeaceCount++;
                return Name(actor) + " 与 " + Name(target) + " 缔结和约";
            }
            if (act == "ally")
            {
                if (!Alive(actor) || !Alive(target)) return null;
                if (actor.Id == target.Id) return null;
                if (Dip.IsAllied(actor.Id, target.Id)) return null;
                Dip.ForceAlliance(actor.Id, target.Id);
                AppliedAllyCount++;
                return Name(actor) + " 与 " + Name(target) + " 结盟";
            }
            if (act == "form")
            {
                // Rename a formable/eastern-state claim to the successor it became.
                if (!Alive(actor)) return null;
                if (target == null) return null;
                if (target.Id == actor.Id) return null;
                // Do not overwrite a LIVE country that already holds territory just because
                // an old successor tag fired (e.g. eastern_roman forming byzantium while
                // otto/ser/bul are mid-conquest). form must not resurrect/merge live states.
                if (target.IsAlive && target.OwnedProvinceIds.Count > 0) return null;
                string oldName = Name(actor);
                // The actor keeps its own id and provinces and takes on the target's identity
                // through FormedTag, which later renames resolve through.
                actor.FormedTag = target.Id;
                string zh = Map.ChineseNameOfAt(target.Id, Year);
                // Name for the year, falling back to the target's current name when missing or
                // equal to the raw tag, and to the tag itself last.
                if (string.IsNullOrEmpty(zh) || zh == target.Id) zh = target.NameZh;
                actor.NameZh = string.IsNullOrEmpty(zh) ? target.Id : zh;
                actor.NameEn = target.Id;
                // Colour is copied only if it is not fully zero, so an unset target colour does
                // not blank the actor's.
                if (target.Color.a > 0.01f || target.Color.r + target.Color.g + target.Color.b > 0.01f)
                    actor.Color = target.Color;
                if (target.CapitalProvinceId > 0) actor.CapitalProvinceId = target.CapitalProvinceId;
                _state.MapDirty = true;
                AppliedFormCount++;
                return oldName + " 改组为 " + actor.NameZh;
            }
            return null;
        }

        /// <summary>
        /// Alive here also requires owned provinces, so acts never apply to a nation holding no
        /// land.
        /// </summary>
        private static bool Alive(Nation n) { return n != null && n.IsAlive && n.OwnedProvinceIds.Count > 0; }
        private string Name(Nation n) { return n == null ? "无主" : (!string.IsNullOrEmpty(n.NameZh) ? n.NameZh : n.Id); }

        public string[] ExportFiredKeys()
        {
            Load();
            // Acts with identical year, tags and action share one key, so duplicates collapse;
            // ordinal sorting keeps the saved array stable.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (int idx in _fired) if (idx >= 0 && idx < _acts.Count) keys.Add(ActKey(_acts[idx]));
            var list = new List<string>(keys); list.Sort(StringComparer.Ordinal); return list.ToArray();
        }

        // IMPORTANT — save key stability:
        // The key identifies one canonical history act by its year, raw actor/target tags and
        // action. If this encoding changes, old saves would treat every prior act as unfired and
        // re-apply them on the next advance. Keep it stable, or add a versioned key migration.
        public static string ActKey(HistoricalAct act)
        {
            if (act == null) return "";
            // Keys must survive unrelated edits to history_events.tsv: never use _acts index.
            string[] fields = {
                act.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                (act.ActorTag??"").Trim(), (act.TargetTag??"").Trim(),
                (act.Action??"").Trim().ToLowerInvariant() };
            var payload=new System.Text.StringBuilder();
            foreach (string field in fields)
            {
                // Each field becomes its UTF-8 byte length, a colon and the text, so boundaries
                // cannot shift: actor ab with target c gives 2:ab1:c, while a with bc gives
                // 1:a2:bc.
                byte[] bytes=System.Text.Encoding.UTF8.GetBytes(field);
                payload.Append(bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                payload.Append(':').Append(field);
            }
            // The payload is hashed with SHA-256 and written as 64 lowercase hex characters.
            using (var sha=System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash=sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload.ToString()));
                var hex=new System.Text.StringBuilder(hash.Length*2);
                foreach (byte b in hash) hex.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        public void RestoreFiredKeys(string[] keys)
        {
            Load();
            _fired.Clear();
            // Resetting LastTickYear lets the next Tick rerun the loaded year, where only acts
            // missing from the saved set apply.
            LastTickYear = int.MinValue;
            LastTickApplied = 0;
            LastAppliedText = "";
            if (keys == null) return;
            var want = new HashSet<string>(keys, StringComparer.Ordinal);
            for (int i = 0; i < _acts.Count; i++)
                if (want.Contains(ActKey(_acts[i]))) _fired.Add(i);
        }
    }
}

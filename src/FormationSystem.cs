/*
 * Reads rename rules from a tab-separated table once, then decides whether a nation meets a rule
 * and carries out the rename for the player or for computer nations. Load runs lazily from the
 * public entry points and fills the shared rule list. CanForm checks one nation against one rule
 * and builds the reason text. Adopt rewrites the nation's names, tag, colour, capital and court.
 * ApplyFormation and TryAIFormations both call CanForm before Adopt and then add their own stat
 * bonuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// One table row: the target tag, its display name, an optional tech gate where -1 means none,
    /// the war and target-absence flags, province ids that must all be owned, and groups in which
    /// at least one id each must be owned.
    /// </summary>
    public class FormationRule
    {
        public string ToTag;
        public string NameZh;
        public bool NotAtWar;
        public bool TargetMissing;
        public int AdmTech = -1;
        public int[] Required = new int[0];
        public int[][] OrGroups = new int[0][];
    }

    public class FormationSystem
    {
        private readonly WorldMap _map;
        private readonly GameState _state;
        private readonly List<FormationRule> _rules = new List<FormationRule>();
        /// <summary>
        /// The seed is fixed, so the computer rename rolls repeat the same sequence whenever calls
        /// arrive in the same order.
        /// </summary>
        private readonly System.Random _rng = new System.Random(20240911);
        public bool Loaded;

        public FormationSystem(WorldMap map, GameState state) { _map = map; _state = state; }

        public void Load()
        {
            // The flag is set before reading, so a missing file or a failed parse is never
            // retried, and any rules added before an exception stay in the list.
            if (Loaded) return; Loaded = true;
            try
            {
                string path = Path.Combine(WorldMap.DataDir, "formation.tsv");
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                // Starts at 1 to skip the header row; rows with fewer than seven tab-separated
                // fields are ignored.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 7) continue;
                    var r = new FormationRule();
                    r.ToTag = f[0];
                    if (WorldMap.IsSystemIdentity(r.ToTag)) continue;
                    r.NameZh = f[1];
                    // When the name column is empty or only repeats the tag, the map's name is
                    // used, then the nation's own name if it differs from its id.
                    if (string.IsNullOrEmpty(r.NameZh) || r.NameZh == r.ToTag)
                    {
                        string nm = _map != null ? _map.ChineseNameOf(r.ToTag) : null;
                        if (string.IsNullOrEmpty(nm) && _map != null)
                        {
                            var nat = _map.GetNation(r.ToTag);
                            if (nat != null && !string.IsNullOrEmpty(nat.NameZh) && nat.NameZh != nat.Id) nm = nat.NameZh;
                        }
                        if (!string.IsNullOrEmpty(nm)) r.NameZh = nm;
                    }
                    // A value that does not parse leaves AdmTech at -1, which CanForm treats as no
                    // tech gate; 18, 10 and 8 are remapped to 6, 5 and 4, and any other number is
                    // used as is.
                    int tc; if (int.TryParse(f[2], out tc)) r.AdmTech = tc == 18 ? 6 : (tc == 10 ? 5 : (tc == 8 ? 4 : tc));
                    r.NotAtWar = f[3] == "1";
                    r.TargetMissing = f[4] == "1";
                    r.Required = ParseInts(f[5], ',');
                    var og = new List<int[]>();
                    // Groups are split on '|' and the ids inside a group on spaces, so "12 13|40"
                    // gives two groups, {12,13} and {40}.
                    if (f[6].Length > 0)
                    {
                        string[] parts = f[6].Split('|');
                        for (int k = 0; k < parts.Length; k++) og.Add(ParseInts(parts[k], ' '));
                    }
                    r.OrGroups = og.ToArray();
                    // A rule with no province condition is dropped, so every kept rule needs at
                    // least one province.
                    if (r.Required.Length > 0 || r.OrGroups.Length > 0) _rules.Add(r);
                }
                Debug.Log("[FormationSystem] rules=" + _rules.Count);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[FormationSystem] load failed: " + e.Message);
            }
        }

        /// <summary>
        /// Splits on sep and keeps only entries that parse to a positive integer, so "3, 0,x,7"
        /// gives [3,7]; null or empty input gives an empty array.
        /// </summary>
        private static int[] ParseInts(string s, char sep)
        {
            if (string.IsNullOrEmpty(s)) return new int[0];
            string[] p = s.Split(sep);
            var l = new List<int>(p.Length);
            for (int i = 0; i < p.Length; i++)
            {
                int v; if (int.TryParse(p[i].Trim(), out v) && v > 0) l.Add(v);
            }
            return l.ToArray();
        }

        public int RuleCount { get { Load(); return _rules.Count; } }
        /// <summary>
        /// Both properties force Load; AllRules hands out the live list, so changes made to it
        /// change the rules that Candidates and TryAIFormations see.
        /// </summary>
        public List<FormationRule> AllRules { get { Load(); return _rules; } }

        /// <summary>
        /// Checks stop at the first failure, in this order: system identity, current tag, target
        /// existence, historical year span, tech, war, then provinces. missing is never null; it
        /// lists each unowned required id plus the first id of every unmet group, and it stays
        /// empty unless the province check is reached.
        /// </summary>
        public bool CanForm(Nation n, FormationRule r, out string reason, out List<int> missing)
        {
            reason = ""; missing = new List<int>();
            if (n == null) { reason = "无国家"; return false; }
            if (r == null) { reason = "无成立规则"; return false; }
            if (WorldMap.IsSystemIdentity(n.Id) || WorldMap.IsSystemIdentity(n.FormedTag) || WorldMap.IsSystemIdentity(r.ToTag))
            { reason = "神圣罗马帝国是制度体系，不能成立为具体国家"; return false; }
            if (n.BannerTag == r.ToTag || n.Id == r.ToTag) { reason = "已经使用该国号"; return false; }
            if (r.TargetMissing)
            {
                Nation t = _map.GetNation(r.ToTag);
                if (t != null && t.IsAlive && t.OwnedProvinceIds.Count > 0) { reason = r.NameZh + " 已存在"; return false; }
            }
            // 历史合法区间：当前年份不在该国号的存续区间内则不得成立。
            if (_state != null && _state.Time != null && _map != null)
            {
                int y = _state.Time.Year;
                if (!_map.YearInHistoricalSpan(r.ToTag, y))
                {
                    reason = "「" + r.NameZh + "」在 " + y + " 年不处于已确认存续区间（" + _map.HistoricalSpanText(r.ToTag) + "）";
                    return false;
                }
            }
            // 行政科技门槛：若该条规则指定的时代尚未解锁，则不允许成立（含 AI 与玩家）。
            if (r.AdmTech >= 0 && n.TechLevel < r.AdmTech)
            {
                string eraName = TechnologyTree.MilestoneName(r.AdmTech);
                reason = "需进入" + eraName + " · 完成该时代任一起点科技";
                return false;
            }
            if (r.NotAtWar && _state.Diplomacy.WarsOf(n.Id).Count > 0) { reason = "处于战争状态，须先议和"; return false; }
            var set = new HashSet<int>(n.OwnedProvinceIds);
            for (int i = 0; i < r.Required.Length; i++) if (!set.Contains(r.Required[i])) missing.Add(r.Required[i]);
            for (int g = 0; g < r.OrGroups.Length; g++)
            {
                bool any = false;
                for (int i = 0; i < r.OrGroups[g].Length; i++) if (set.Contains(r.OrGroups[g][i])) { any = true; break; }
                // Only the first id stands for an unmet group, so the reason text names one
                // province per group; an empty group never counts as unmet.
                if (!any && r.OrGroups[g].Length > 0) missing.Add(r.OrGroups[g][0]);
            }
            if (missing.Count == 0)
            {
                // Once all provinces are held, the target is checked again through
                // ResolveHistoricalNation and its ProvinceCount, so a rule can still fail here
                // with nothing missing.
                if (r.TargetMissing) { Nation t2 = _map.ResolveHistoricalNation(r.ToTag); if (t2 != null && t2.IsAlive && t2.ProvinceCount > 0) { reason = r.NameZh + " 已存在"; return false; } }
                reason = "条件已满足"; return true;
            }
            var sb = new System.Text.StringBuilder("尚缺：");
            // At most four province names are listed; six missing ids show four names followed by
            // the total of 6.
            for (int i = 0; i < missing.Count && i < 4; i++) { if (i > 0) sb.Append('、'); sb.Append(ProvName(missing[i])); }
            if (missing.Count > 4) sb.Append(" 等 " + missing.Count + " 处");
            reason = sb.ToString(); return false;
        }

        public string ProvName(int id) { return _map.ProvLabel(id); }

        /// <summary>
        /// Lists rules a nation is close to, judged by province ownership only; tech, war, year
        /// span and target existence are not checked. The limit is tested after each add, so a max
        /// of zero or less still returns one rule.
        /// </summary>
        public List<FormationRule> Candidates(string tag, int max)
        {
            Load();
            var list = new List<FormationRule>();
            Nation n = _map.GetNation(tag);
            if (n == null) return list;
            var set = new HashSet<int>(n.OwnedProvinceIds);
            foreach (var r in _rules)
            {
                if (r.ToTag == tag || WorldMap.IsSystemIdentity(r.ToTag)) continue;
                int need = r.Required.Length + r.OrGroups.Length;
                if (need == 0) continue;
                int have = 0;
                for (int i = 0; i < r.Required.Length; i++) if (set.Contains(r.Required[i])) have++;
                for (int g = 0; g < r.OrGroups.Length; g++) for (int i = 0; i < r.OrGroups[g].Length; i++) if (set.Contains(r.OrGroups[g][i])) { have++; break; }
                // have counts each owned required id and each group with at least one owned id. A
                // rule qualifies at half of need or at two, so need 5 with have 2 passes the
                // second test, while need 3 with have 1 fails both.
                if (have * 2 >= need || have >= 2) { list.Add(r); if (list.Count >= max) break; }
            }
            return list;
        }

        /// <summary>
        /// Fallback chain: table name, map name, the nation's Chinese name, its English name, then
        /// the bare tag; each step is skipped when it only repeats the tag or id.
        /// </summary>
        public string DisplayName(FormationRule r)
        {
            if (!string.IsNullOrEmpty(r.NameZh) && r.NameZh != r.ToTag) return r.NameZh;
            string n = _map != null ? _map.ChineseNameOf(r.ToTag) : null;
            if (!string.IsNullOrEmpty(n) && n != r.ToTag) return n;
            Nation nat = _map != null ? _map.GetNation(r.ToTag) : null;
            if (nat != null && !string.IsNullOrEmpty(nat.NameZh) && nat.NameZh != nat.Id) return nat.NameZh;
            if (nat != null && !string.IsNullOrEmpty(nat.NameEn) && nat.NameEn != nat.Id) return nat.NameEn;
            return r.ToTag;
        }

        /// <summary>
        /// The nation keeps its Id and BannerTag while NameZh, NameEn and FormedTag switch to the
        /// target, and its colour is derived from BannerTag rather than the new tag. The capital
        /// moves only when this nation already owns the target's capital. The court is cleared for
        /// nations not eligible for a royal house and otherwise ensured.
        /// </summary>
        private string Adopt(Nation n, FormationRule rule)
        {
            string disp = WorldMap.FormatNationName(DisplayName(rule), true);
            Nation target = _map.GetNation(rule.ToTag);
            n.NameZh = disp;
            n.NameEn = string.IsNullOrEmpty(target != null ? target.NameEn : null) ? rule.ToTag : target.NameEn;
            n.FormedTag = rule.ToTag;
            n.Color = _map.StableNationColor(n.BannerTag);
            if (target != null)
            {
                Province cap = _map.GetProvinceById(target.CapitalProvinceId);
                if (cap != null && cap.OwnerId == n.Id) n.CapitalProvinceId = target.CapitalProvinceId;
            }
            if (!RoyalHouse.Eligible(n)) { n.Court = null; }
            else RoyalHouse.Ensure(_state, n);
            _state.MapDirty = true;
            return disp;
        }

        /// <summary>
        /// The old name is read before Adopt overwrites it. Observer mode refuses, CanForm supplies
        /// any refusal text, and success adds 10 to stability and legitimacy clamped to 0..100, so
        /// 95 becomes 100.
        /// </summary>
        public string ApplyFormation(string tag, FormationRule r)
        {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            Nation n = _map.GetNation(tag); if (n == null) return "无国家";
            string old = n.NameZh;
            string reason; List<int> missing;
            if (!CanForm(n, r, out reason, out missing)) return reason;
            string disp = Adopt(n, r);
            n.Stability = Mathf.Clamp(n.Stability + 10f, 0f, 100f);
            n.Legitimacy = Mathf.Clamp(n.Legitimacy + 10f, 0f, 100f);
            _state.MapDirty = true;
            _state.PushNotice("政权更替：" + old + " → " + disp, "你满足了成立「" + disp + "」的条件，政权由此更替。\n\n成立条件：必需省份 + 科技等级 + 非战时 + 目标政权不存在。\n\n可在【史书】中查阅《政权与疆域对照总表》与对应断代分卷了解这一政权的来龙去脉。");
            return "已成立「" + disp + "」！";
        }

        /// <summary>
        /// Each eligible nation rolls once per call and goes on only when the roll is at most 0.45.
        /// Nations with a FormedTag are skipped, so each computer nation renames at most once. The
        /// formable rule with the most conditions wins, and a tie keeps the earlier rule. done caps
        /// renames per call at maxPerYear.
        /// </summary>
        public void TryAIFormations(List<Nation> pool, int maxPerYear)
        {
            if (pool == null || pool.Count == 0) return;
            Load();
            if (_rules.Count == 0) return;
            int done = 0;
            for (int i = 0; i < pool.Count && done < maxPerYear; i++)
            {
                Nation n = pool[i];
                if (n == null || !n.IsAlive || n.IsPlayer || n.OwnedProvinceIds.Count == 0) continue;
                if (n.FormedTag.Length > 0) continue;
                if (_rng.NextDouble() > 0.45) continue;
                FormationRule best = null;
                for (int k = 0; k < _rules.Count; k++)
                {
                    var r = _rules[k];
                    if (r.ToTag == n.Id) continue;
                    string reason; List<int> missing;
                    if (!CanForm(n, r, out reason, out missing)) continue;
                    if (best == null || r.Required.Length + r.OrGroups.Length > best.Required.Length + best.OrGroups.Length) best = r;
                }
                if (best == null) continue;
                string old = n.NameZh;
                string newName = Adopt(n, best);
                // Computer nations get +8 stability and no legitimacy change, unlike the player
                // path; a notice is pushed only for nations with ten or more provinces.
                n.Stability = Mathf.Clamp(n.Stability + 8f, 0f, 100f);
                _state.MapDirty = true;
                done++;
                if (n.OwnedProvinceIds.Count >= 10)
                    _state.PushNotice("政权更替：" + old + " → " + newName, "AI 国家「" + old + "」满足了成立条件，改组为「" + newName + "」。");
            }
        }
    }
}

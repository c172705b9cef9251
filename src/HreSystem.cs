/*
 * Keeps a year-indexed registry of Holy Roman Empire membership, elector status and ruler tenures,
 * read lazily from tab-separated data files, and answers rule queries for the rest of the game.
 * Every public query calls Load or LoadRulers first, so the tables fill on first use and are never
 * reloaded. If the membership file yields no rows, the registry is rebuilt from the game state's
 * vassal rows that name the empire as overlord. With historical mode on, war, vassalage and
 * call-up rules apply and emperors come from the ruler table; with it off, Tick holds periodic
 * weighted elections among electors. The registry only counts members and never writes overlords,
 * armies or territory; the treaty and fleet classes at the end are plain serializable data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    // 神圣罗马帝国（HRE）体制 —— "体制" 系统：仅存在于 1356 金玺诏书 之后的 HRE 动态载体/注册表。
    //
    // 【威尔逊共识】06 §2.2.2：承认神圣罗马帝国（962–1806），政府类型 = 选帝侯选举君主制，
    //   帝号长期绑定日耳曼国王，手段为联合君主制。
    // 【11 L389】无常备军 / 无国家垄断暴力 —— 皇帝军事上由诸侯联军支撑，而非自有官僚军队。
    // 【16 L330】1806 解体：1648 起实资主权诸侯化，1806 各诸侯只对自身负责。
    //
    // ★ 关键设置（来自 06 L217 / L218）：
    //   1) 帝国成员 ≠ 诸侯的附庸 —— 成员保留自己的法律、税收与军队。
    //      因此本模块【成员并集只做体制计账，绝不挂到 Nation.OverlordTags】，
    //      它与 VASSALS.tsv（诸侯 → "帝国"的虚构建制）完全分离。
    //   2) 皇帝本人没有专属"皇帝疆域"，其直义政治基础在帝国其他地区；
    //      改写机制（横向联姻等）只是成员诸侯的自决，而非皇帝改写疆域。
    //      因此本模块没有任何可任意写入疆域的能力，只有成员、选帝侯与皇帝人物的登记表。
    //   3) 不编造内部制裁强制地理变化、不新增战力。
    //      "内部和约"以可审计规则落到作战权上（Fehde 合法 / Reichskrieg 禁止）。
    //   4) 1356 年前不编造图块归属 / 城市 / 国籍行与选帝侯制架构。
    //      大空位（1254–1273 无全帝国承认的传统皇帝，06 L212）仍可作为关键史实保留。
    //
    // 数据：data/hre.tsv —— （标签, 加入年, 退出年, 身份, 备注, 史料），
    //   身份 ∈ {emperor, elector, member, free_city, ecclesiastical}。
    // 皇帝：data/hre_rulers.tsv —— 仅以明确的人物任期标注（起年 / 止年 / 标题 / 姓名 / 标签 / 注释 / 史料），
    //   不把皇帝本人的名字当作帝国及持有者的领土。
    public class HreSystem
    {
        /// <summary>
        /// Tag of the empire itself: membership queries exclude it, and as overlord it always
        /// blocks ordinary vassalage while rules are enforced.
        /// </summary>
        public const string EmpireTag = "HRERO";
        public const int EmpireStartYear = 962;      // 962 加冕
        public const int EmpireEndYear = 1806;       // 1806 解散
        public const int ElectorSystemYear = 1356;   // 金玺诏书：七选帝侯制成文
        public const int LandfriedeYear = 1495;      // 永久邦国和平：废止随意私战
        /// <summary>
        /// IsInterregnum tests this span inclusively, and DescribeEmperor reports it before
        /// consulting either the ruler table or sandbox elections.
        /// </summary>
        public const int InterregnumFrom = 1254;     // 大空位始 —— 06 L212
        public const int InterregnumTo = 1273;       //   大空位止（鲁道夫一世当选）

        /// <summary>
        /// These strings must match the status column exactly; StatusRank orders them, and any
        /// other string ranks 0 and is treated as not a member.
        /// </summary>
        public const string StEmperor = "emperor";
        public const string StElector = "elector";
        public const string StMember = "member";
        public const string StFreeCity = "free_city";
        public const string StEcclesiastical = "ecclesiastical";

        /// <summary>
        /// May be null; then Enforced is false, the vassal fallback is skipped, and nation-based
        /// queries return tags, weight 1 or zero troops.
        /// </summary>
        private readonly GameState _state;
        /// <summary>
        /// Both flags are set before reading, so a missing file or a read error is never retried.
        /// </summary>
        private bool _loaded;
        private bool _rulersLoaded;
        /// <summary>
        /// Counts sandbox elections since construction; DescribeEmperor shows it as the re-election
        /// number.
        /// </summary>
        public int ElectionCount;

        /// <summary>
        /// A line is kept only with exactly seven tab-separated columns, integer start and end
        /// years with start &lt;= end, and non-blank title, name and source; blank and #-prefixed
        /// lines are skipped. The realm tag is trimmed and may be empty. An exception stops
        /// reading, keeps rows already added and records its message in LoadError.
        /// </summary>
        private void LoadRulers()
        {
            if (_rulersLoaded)
                return;
            _rulersLoaded = true;
            string path = Path.Combine(WorldMap.DataDir, "hre_rulers.tsv");
            if (!File.Exists(path))
                return;
            try
            {
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (raw.Length == 0 || raw[0] == '#')
                        continue;
                    string[] c = raw.Split('\t');
                    if (c.Length != 7
                        || !int.TryParse(c[0], out int from)
                        || !int.TryParse(c[1], out int to)
                        || from > to)
                        continue;
                    if (string.IsNullOrWhiteSpace(c[2]) || string.IsNullOrWhiteSpace(c[3])
                        || string.IsNullOrWhiteSpace(c[6]))
                        continue;
                    Rulers.Add(new RulerRow
                    {
                        StartYear = from,
                        EndYear = to,
                        Title = c[2],
                        Name = c[3],
                        RealmTag = c[4].Trim(),
                        Note = c[5],
                        Source = c[6],
                    });
                }
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
            }
        }

        /// <summary>
        /// Among rulers whose inclusive span covers the year, picks the one that started latest; on
        /// equal start years the first listed stays. Example: rows 1300–1350 and 1346–1378 give the
        /// second for 1347. Returns null when none covers the year.
        /// </summary>
        private RulerRow RulerAt(int year)
        {
            LoadRulers();
            RulerRow best = null;
            foreach (RulerRow r in Rulers)
            {
                if (!r.Covers(year))
                    continue;
                if (best == null || r.StartYear > best.StartYear)
                    best = r;
            }
            return best;
        }

        /// <summary>
        /// An empty result means no ruler covers the year; DescribeEmperor tests for it.
        /// </summary>
        public string EmperorDescription(int year)
        {
            RulerRow r = RulerAt(year);
            if (r != null)
                return r.Title + "：" + r.Name;
            return "";
        }

        /// <summary>
        /// Rows keep file order; one tag may appear in several rows with different spans or
        /// statuses, which is why the set queries deduplicate.
        /// </summary>
        public readonly List<Row> Rows = new List<Row>();
        public readonly List<RulerRow> Rulers = new List<RulerRow>();
        /// <summary>
        /// Shared by both loaders, so a later failure overwrites an earlier message.
        /// </summary>
        public string LoadError = "";

        // 沙盒选举结果（仅 HistoricalMode 关闭时使用）
        public string SandboxEmperor = "";
        /// <summary>
        /// int.MinValue means no sandbox election yet; Tick compares the year against it so one
        /// year never elects twice.
        /// </summary>
        public int SandboxElectionYear = int.MinValue;
        public string LastElectionNote = "";
        /// <summary>
        /// Fixed seed: given the same call order and the same map, sandbox elections pick the same
        /// emperors.
        /// </summary>
        private readonly System.Random _rng = new System.Random(20260926);

        public HreSystem(GameState state) { _state = state; }

        /// <summary>
        /// Private war, Reichskrieg, call-up and vassalage-blocking rules apply only when this is
        /// true; a null state counts as not enforced.
        /// </summary>
        public bool Enforced => _state != null && _state.HistoricalMode;

        // ---------------- 数据加载 ---------------- //

        public int Load()
        {
            // Later calls return the current row count without touching the file, even if the
            // first attempt failed.
            if (_loaded)
                return Rows.Count;
            _loaded = true;
            try
            {
                string path = Path.Combine(WorldMap.DataDir, "hre.tsv");
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        if (raw.Length == 0)
                            continue;
                        string[] cols = raw.Split('\t');
                        // Lines with fewer than five columns, non-integer years or a join year
                        // after the leave year are dropped silently.
                        if (cols.Length < 5)
                            continue;
                        if (!int.TryParse(cols[1], out int from)
                            || !int.TryParse(cols[2], out int to)
                            || from > to)
                            continue;
                        var row = new Row
                        {
                            Tag = cols[0],
                            JoinYear = from,
                            LeaveYear = to,
                            Status = cols[3],
                            Note = cols.Length > 4 ? cols[4] : "",
                            Source = cols.Length > 5 ? cols[5] : "",
                        };
                        // 皇帝身份行改记为参考：HRE 皇位仅为人物年表，非领土归属
                        if (row.Status == StEmperor)
                            row.Status = "dynasty_reference";
                        // Checked after the emperor rewrite, so such rows survive as
                        // dynasty_reference, which StatusRank scores 0 and every membership query
                        // ignores.
                        if (row.Tag.Length == 0 || row.Status.Length == 0)
                            continue;
                        Rows.Add(row);
                    }
                }
            }
            catch (Exception e)
            {
                LoadError = e.Message;
            }
            // The fallback runs when nothing usable was read: file absent, every line rejected, or
            // an exception before the first row. Rows read before a later exception are kept and
            // block the fallback.
            if (Rows.Count == 0)
                DeriveFromVassals();
            return Rows.Count;
        }

        // 兜底：data/hre.tsv 缺失时，从 VASSALS.tsv 里挂到"帝国"下的虚构建制派生。
        // 这只是向后兼容 —— 数据文件一旦存在就以它为准，避免依赖旧的虚构挂法。
        private void DeriveFromVassals()
        {
            // Without a game state there is no vassal table, so the registry stays empty.
            if (_state == null)
                return;
            _state.LoadVassals();
            List<GameState.VassalRow> rows = _state.VassalRows;
            for (int i = 0; i < rows.Count; i++)
            {
                GameState.VassalRow v = rows[i];
                // Only rows whose overlord is exactly the empire tag become members; the vassal
                // rows are read, not altered.
                if (v.OverlordTag != EmpireTag)
                    continue;
                Rows.Add(new Row
                {
                    Tag = v.VassalTag,
                    JoinYear = v.YearFrom,
                    LeaveYear = v.YearTo,
                    Status = MapTypeToStatus(v.Type),
                    Note = v.Note,
                    Source = v.Source,
                });
            }
        }

        // hre_elector / hre_bishopric / imperial_city / imperial_fief / hre_prince / hre_member / nominal_suzerain
        public static string MapTypeToStatus(string type)
        {
            // Only elector, bishopric and imperial city get their own status; every other type,
            // including null or unknown ones, maps to member.
            switch (type)
            {
                case "hre_elector": return StElector;
                case "hre_bishopric": return StEcclesiastical;
                case "imperial_city": return StFreeCity;
                case "imperial_fief": return StMember;
                case "hre_prince": return StMember;
                case "hre_member": return StMember;
                case "nominal_suzerain": return StMember;
                default: return StMember;
            }
        }

        // ---------------- 时段判定 ---------------- //

        public bool IsEmpireAlive(int year)
        {
            // Both bounds inclusive: 962 and 1806 count as alive, 961 and 1807 do not.
            return year >= EmpireStartYear && year <= EmpireEndYear;
        }

        /// <summary>
        /// Years before 962 are neither alive nor disbanded, which lets DescribeEmperor and
        /// ExitNote tell the two cases apart.
        /// </summary>
        public bool IsDisbanded(int year) => year > EmpireEndYear;

        public bool IsInterregnum(int year) =>
            year >= InterregnumFrom && year <= InterregnumTo;

        public bool ElectorSystemActive(int year) =>
            year >= ElectorSystemYear && year <= EmpireEndYear;

        // ---------------- 身份查询 ---------------- //

        /// <summary>某邦国在该年的 HRE 身份。同一时期可登记多种身份（如皇帝兼选帝侯）；
        /// 这里按优先级返回：emperor > elector > ecclesiastical > free_city > member，
        /// 仅作体制摘要用。</summary>
        public string StatusOf(string tag, int year)
        {
            if (string.IsNullOrEmpty(tag))
                return "";
            Load();
            string best = "";
            int bestRank = -1;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                if (r.Tag != tag || !r.Covers(year))
                    continue;
                // Unranked statuses such as dynasty_reference are skipped, and ties keep the first
                // row in file order. Example: member and elector rows both covering 1400 return
                // elector.
                int rank = StatusRank(r.Status);
                if (rank == 0)
                    continue;
                if (rank > bestRank)
                {
                    bestRank = rank;
                    best = r.Status;
                }
            }
            // Empty means not a member that year; IsHreMember and DescribeFor depend on that.
            return best;
        }

        /// <summary>
        /// Higher rank wins in StatusOf; 0 marks any string that is not a membership status.
        /// </summary>
        public static int StatusRank(string status)
        {
            switch (status)
            {
                case StEmperor: return 5;
                case StElector: return 4;
                case StEcclesiastical: return 3;
                case StFreeCity: return 2;
                case StMember: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// The empire tag is never its own member, even if a row lists it.
        /// </summary>
        public bool IsHreMember(string tag, int year)
        {
            if (string.IsNullOrEmpty(tag) || tag == EmpireTag)
                return false;
            return StatusOf(tag, year).Length > 0;
        }

        public bool IsElector(string tag, int year) => StatusOf(tag, year) == StElector;

        public bool IsEcclesiastical(string tag, int year) =>
            StatusOf(tag, year) == StEcclesiastical;

        public bool IsFreeCity(string tag, int year) =>
            StatusOf(tag, year) == StFreeCity;

        /// <summary>
        /// Ignores years: any ranked row at any time counts. ExitNote uses this to decide whether a
        /// former-member note applies.
        /// </summary>
        public bool EverHreMember(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return false;
            Load();
            for (int i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Tag == tag && StatusRank(Rows[i].Status) > 0)
                    return true;
            }
            return false;
        }

        /// <summary>取该邦国的第一条 HRE 行（用于无当前头衔时的摘要）。</summary>
        public Row FirstRowOf(string tag)
        {
            // Returns the first ranked row in file order, not the earliest or latest span; null
            // when the tag has none.
            Load();
            for (int i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Tag == tag && StatusRank(Rows[i].Status) > 0)
                    return Rows[i];
            }
            return null;
        }

        /// <summary>某年的成员全集（不含帝国本身的标签；成员并集本身只是体制计账）。</summary>
        public List<string> MembersAt(int year)
        {
            Load();
            var set = new List<string>();
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                // The list is deduplicated by a linear Contains and sorted ordinally, so callers
                // such as CallUpMembers and elections see a stable order.
                if (r.Tag == EmpireTag || !r.Covers(year) || StatusRank(r.Status) == 0)
                    continue;
                if (!set.Contains(r.Tag))
                    set.Add(r.Tag);
            }
            set.Sort(StringComparer.Ordinal);
            return set;
        }

        /// <summary>某年的选帝侯候选（金玺诏书之后才有意义）。只含明确标注为 elector 的
        /// 行，绝不按"帝国最大成员"之类的代理推断补入 —— 宁缺勿猜。</summary>
        public List<string> ElectorsAt(int year)
        {
            Load();
            var set = new List<string>();
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                // Requires status exactly equal to elector and does not consult
                // ElectorSystemActive; the rows' own years decide which electors exist.
                if (r.Status != StElector || !r.Covers(year))
                    continue;
                if (!set.Contains(r.Tag))
                    set.Add(r.Tag);
            }
            set.Sort(StringComparer.Ordinal);
            return set;
        }

        /// <summary>
        /// Each count call rebuilds the whole list from all rows.
        /// </summary>
        public int MemberCount(int year) => MembersAt(year).Count;

        public int ElectorCount(int year) => ElectorsAt(year).Count;

        // ---------------- 皇帝 ---------------- //

        /// <summary>按人物表返回该年统治者的标签。系统身份标签返回 ""；
        /// SWABI 须在局内存活且有领地，否则 ""。</summary>
        public string GetEmperor(int year)
        {
            RulerRow r = RulerAt(year);
            if (r == null)
                return "";
            // System identity tags yield no emperor; a ruler row with an empty realm tag falls
            // through as an empty string.
            if (WorldMap.IsSystemIdentity(r.RealmTag))
                return "";
            string tag = r.RealmTag ?? "";
            // SWABI alone must resolve through the map to a living nation holding at least one
            // province; with no state or map it resolves to null and yields empty.
            if (tag == "SWABI")
            {
                Nation n = _state != null && _state.Map != null
                    ? _state.Map.ResolveHistoricalNation(tag)
                    : null;
                if (n == null || !n.IsAlive || n.OwnedProvinceIds.Count == 0)
                    return "";
            }
            return tag;
        }

        /// <summary>
        /// Builds a fresh Row on each call and never adds it to Rows, so membership queries never
        /// see it. Status is emperor when the title contains the Chinese word for emperor,
        /// otherwise king, which StatusRank scores 0.
        /// </summary>
        public Row EmperorRow(int year)
        {
            RulerRow r = RulerAt(year);
            if (r == null)
                return null;
            return new Row
            {
                Tag = r.RealmTag ?? "",
                JoinYear = r.StartYear,
                LeaveYear = r.EndYear,
                Status = r.Title.Contains("皇帝") ? StEmperor : "king",
                Note = r.Title + "：" + r.Name + "；" + r.Note,
                Source = r.Source,
            };
        }

        /// <summary>本局实际生效的皇帝。史录模式读人物表；沙盒模式读 SandboxEmperor。</summary>
        public string EmperorForRun(int year)
        {
            // In sandbox mode the year is ignored and the last elected tag is returned, empty
            // until the first election.
            if (!Enforced)
                return SandboxEmperor;
            return GetEmperor(year);
        }

        /// <summary>沙盒（HistoricalMode 关闭）下的选帝侯会议：从 ElectorsAt 中
        /// 按各选帝侯当前领土规模加权随机选出皇帝。由 Tick 在非史录模式下调用。</summary>
        public string ElectSandboxEmperor(int year)
        {
            // With no electors covering the year it returns empty and leaves SandboxEmperor, the
            // election year and the count unchanged, so Tick can try again.
            var candidates = ElectorsAt(year);
            if (candidates.Count == 0)
                return "";
            var expanded = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                string tag = candidates[i];
                int weight = 1;
                if (_state != null && _state.Map != null)
                {
                    Nation n = _state.Map.GetNation(tag);
                    if (n != null && n.IsAlive)
                        weight = 1 + Mathf.Clamp(n.OwnedProvinceIds.Count / 3, 0, 30);
                }
                // Repeating each tag weight times makes one uniform draw pick a tag with
                // probability weight over total weight.
                for (int w = 0; w < weight; w++)
                    expanded.Add(tag);
            }
            string pick = expanded[_rng.Next(expanded.Count)];
            SandboxEmperor = pick;
            SandboxElectionYear = year;
            ElectionCount++;
            LastElectionNote = "沙盒模式：选帝侯会议于 " + year.ToString()
                + " 年选出皇帝（候选 " + candidates.Count.ToString()
                + " 位，按邦国实力加权）——" + Name(pick);
            return pick;
        }

        /// <summary>沙盒年度推进：若尚无皇帝，或年份为 20 的倍数（且本年尚未选举），则
        /// 按当前实力重新选出皇帝。史录模式下直接返回。</summary>
        public void Tick(int year)
        {
            if (_state == null)
                return;
            if (_state.HistoricalMode)
                return;
            // SandboxElectionYear is set only by a completed election, so this guard allows a
            // retry after an empty draw.
            if (year == SandboxElectionYear)
                return;
            // Elects when no emperor exists yet or in every twentieth year: 1400 and 1420
            // re-elect, 1401 does not. C# remainder keeps negative multiples such as -20 at 0.
            if (SandboxEmperor.Length == 0 || (year % 20) == 0)
                ElectSandboxEmperor(year);
        }

        // ---------------- 帝国内战：私战（07 §19.2.1）---------------- //
        //
        // 1495 永久邦国和平之前，成员间私战（Fehde）为合法；之后禁止。
        // 外部攻击帝国成员视为 Reichskrieg。

        public bool IsImperialWar(string a, string b, int year)
        {
            // True only when rules are enforced, the empire exists that year, and two distinct
            // non-empty tags are both members; legality is answered separately by
            // ImperialWarLawful.
            if (!Enforced)
                return false;
            if (!IsEmpireAlive(year))
                return false;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b)
                return false;
            return IsHreMember(a, year) && IsHreMember(b, year);
        }

        /// <summary>
        /// Strictly before 1495: 1494 allows private war, 1495 does not. It checks neither
        /// membership nor Enforced.
        /// </summary>
        public bool ImperialWarLawful(int year) => year < LandfriedeYear;

        /// <summary>
        /// True when a non-member attacks a member while rules apply; the empire tag counts as a
        /// non-member, and equal tags can never satisfy both sides.
        /// </summary>
        public bool IsReichskrieg(string attacker, string target, int year)
        {
            if (!Enforced || !IsEmpireAlive(year))
                return false;
            if (string.IsNullOrEmpty(attacker) || string.IsNullOrEmpty(target))
                return false;
            return !IsHreMember(attacker, year) && IsHreMember(target, year);
        }

        // ---------------- 皇帝义务（公共防御）---------------- //
        //
        // 07 §19.2.2：皇帝可以"召唤"帝国诸侯提供兵员 / 共同防御，
        // 但动员结果必须由各侯在各自规模与征收条件下独立决定。
        // 因此"号召兵源"只登记每名成员的义务人数，实际兵员仍由该侯独立生成，
        // 绝不把皇帝的常备军加到任何成员身上（皇帝本身没有常备军 / 11 L389）。

        /// <summary>某成员应帮的兵员基数：取其自身常备兵的 1/5，至少 1（独立核算，绝不计入皇帝）。</summary>
        public int ObligationTroops(string tag, int year)
        {
            // Non-members, a missing state or map, or a dead or unknown nation owe zero.
            if (!IsHreMember(tag, year) || _state == null || _state.Map == null)
                return 0;
            Nation n = _state.Map.GetNation(tag);
            if (n == null || !n.IsAlive)
                return 0;
            // A fifth of Army rounded down, never below 1: Army 23 gives 4, Army 3 gives 1, Army 0
            // still gives 1. The figure changes no army.
            return Mathf.Max(1, n.Army / 5);
        }

        /// <summary>某年帝国诸侯的法定兵员总量（仅作摘要展示，绝不加进任何成员的 Army）。</summary>
        public int EmpireObligationTotal(int year)
        {
            // Members without a living map nation add zero.
            List<string> mem = MembersAt(year);
            int sum = 0;
            for (int i = 0; i < mem.Count; i++)
                sum += ObligationTroops(mem[i], year);
            return sum;
        }

        /// <summary>对外作战时，向帝国其余诸侯发出"公共防御"号召。排除防务对象、发起人
        /// 与皇帝本人，只返回仍存在且有领地的成员。这是纯登记，不改任何成员的实有兵力。</summary>
        public List<string> CallUpMembers(string emperor, string defender, string attacker, int year, int max)
        {
            var result = new List<string>();
            if (!Enforced)
                return result;
            List<string> mem = MembersAt(year);
            // Members come in ordinal order and the scan stops at max tags, so max <= 0 returns an
            // empty list and earlier tags fill a small quota first.
            for (int i = 0; i < mem.Count && result.Count < max; i++)
            {
                string t = mem[i];
                if (t == defender || t == attacker || t == emperor)
                    continue;
                // State and map do not change during the loop, so this break happens before any
                // add and the result is empty.
                if (_state == null || _state.Map == null)
                    break;
                Nation n = _state.Map.GetNation(t);
                if (n == null || !n.IsAlive || n.OwnedProvinceIds.Count == 0)
                    continue;
                result.Add(t);
            }
            return result;
        }

        // ---------------- 附庸制表的冲突 ---------------- //
        //
        // 16 L323：HRE 政府类型 = 选帝侯选举君主制，并非 feudal monarchy。
        // 因此本模块【绝不】写入 Nation.OverlordTags —— 成员并集不被建模成附庸。
        // 同时 06 L135 / L218：诸侯依帝国法保留自治，
        // 但并不因此成为帝国的附庸。

        public bool MemberKeepsAutonomy => true;

        /// <summary>是否阻止把某个 HRE 成员登记成另一个 HRE 成员的*普通附庸*。
        /// 用于 VassalCore：成员保留自治（06 L135/L218），不能靠附庸等级转移领土。</summary>
        public bool BlocksOrdinaryVassalage(string overlordTag, string vassalTag, int year)
        {
            if (!Enforced)
                return false;
            // With rules enforced, the empire as overlord is always blocked whatever the vassal;
            // otherwise both tags must be members that year.
            if (overlordTag == EmpireTag)
                return true;
            return IsHreMember(overlordTag, year) && IsHreMember(vassalTag, year);
        }

        // ---------------- 表现 ---------------- //

        public string Name(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return "";
            // Prefers the map nation's Chinese name; without a state, map or matching nation the
            // raw tag is returned.
            if (_state != null && _state.Map != null)
            {
                Nation n = _state.Map.GetNation(tag);
                if (n != null)
                    return n.NameZh;
            }
            return tag;
        }

        /// <summary>按标签给中文侧栏用的一句话 HRE 身份摘要。</summary>
        public string DescribeFor(string tag, int year)
        {
            if (string.IsNullOrEmpty(tag))
                return "";
            // Handled before StatusOf, because membership queries elsewhere exclude this tag.
            if (tag == EmpireTag)
                return "神圣罗马帝国：选帝侯选举君主制（16 L330），皇帝虚权、诸侯高度自治";
            string status = StatusOf(tag, year);
            // 已不是成员：如实接续"曾任"说明，而不是让日期晚于退出年就静默清空
            // （01 §9.1 第 2 条：不输出没有证据的缺省假设，也不把假设当作史实）。
            if (status.Length == 0)
                return ExitNote(tag, year);
            // The emperor case needs a row carrying that status at lookup time; rows read from the
            // file were already rewritten away from it.
            switch (status)
            {
                case StEmperor: return "★ 神圣罗马帝国皇帝（由选帝侯选举产生，非世袭；06 L213）";
                case StElector: return "★ 神圣罗马帝国选帝侯（1356《金玺诏书》七选帝侯之一；06 L105/L213）";
                case StEcclesiastical: return "神圣罗马帝国教会诸侯（帝国成员，保留自身法律与税收）";
                case StFreeCity: return "神圣罗马帝国自由市（帝国直辖，非某诸侯之附庸）";
                default: return "神圣罗马帝国成员（★ 非附庸：保留自身法律、税收与军队；06 L217）";
            }
        }

        /// <summary>某邦国当前不是 HRE 成员时，用来说明来历的一句话。绝不把日期越过退出年
        /// 还当作成员；历史日期只能落在史料标注的时段内（01 §9.1）。</summary>
        public string ExitNote(string tag, int year)
        {
            // Uses the first ranked row only: for rows 1500–1648 and 1700–1806, the year 1660 is
            // reported as leaving in 1648.
            if (!EverHreMember(tag))
                return "";
            Row row = FirstRowOf(tag);
            if (row == null)
                return "";
            // After 1806 the dissolution text replaces the row's own leave year, e.g. year 1810
            // for a row ending 1648.
            if (year > row.LeaveYear)
            {
                if (IsDisbanded(year))
                    return "曾为神圣罗马帝国成员（1806 年帝国解体；16 L330）";
                return "曾为神圣罗马帝国成员，至 " + row.LeaveYear.ToString() + " 年退出（史料：" + row.Source + "）";
            }
            if (year < row.JoinYear)
                return "其后为神圣罗马帝国成员（自 " + row.JoinYear.ToString() + " 年起）";
            // A year inside that first row's span gives no note.
            return "";
        }

        /// <summary>
        /// Checks run in fixed order: outside the empire's lifetime, then the interregnum, then the
        /// ruler table when enforced, then the sandbox result; interregnum years show their text
        /// even in sandbox mode.
        /// </summary>
        public string DescribeEmperor(int year)
        {
            if (!IsEmpireAlive(year))
            {
                if (IsDisbanded(year))
                    return "神圣罗马帝国已于 1806 年解体（16 L330）";
                return "";
            }
            if (IsInterregnum(year))
                return "大空位时期（1254—1273）：德意志无皇帝近二十年（06 L212）";
            if (Enforced)
            {
                string emDesc = EmperorDescription(year);
                if (emDesc.Length > 0)
                    return emDesc + "（人物任期；不表示帝国领土归属）";
                return "本表尚未收录该年统治者（仅关键时期，非完整序列）";
            }
            string em = EmperorForRun(year);
            if (em.Length == 0)
                return "皇帝：史料未载该年皇帝（1356 年前无七选帝侯之制；宁缺勿滥，不编造）";
            return "当今皇帝：" + Name(em) + "（沙盒选举，第 "
                + ElectionCount.ToString() + " 次改选）";
        }

        /// <summary>
        /// Both parts recompute their data on every call.
        /// </summary>
        public string ShortSummary(int year)
        {
            return OverviewLine(year) + " · " + DescribeEmperor(year);
        }

        public string OverviewLine(int year)
        {
            // Years before 962 and after 1806 share one text.
            if (!IsEmpireAlive(year))
                return "神圣罗马帝国：尚未建立 / 已解体";
            // Follows ImperialWarLawful alone and is shown whether or not rules are enforced.
            string law = ImperialWarLawful(year) ? "私战合法（Fehde）" : "永久邦国和平（1495 起）";
            return "神圣罗马帝国：" + MemberCount(year).ToString() + " 个成员 · "
                + ElectorCount(year).ToString() + " 个选帝侯 · 无常备军（11 L389）· " + law;
        }

        // ---------------- 内部类型 ---------------- //

        public class Row
        {
            public int JoinYear;   // 纪年（BC 为负）
            /// <summary>
            /// Inclusive last year; Covers and ExitNote compare against it.
            /// </summary>
            public int LeaveYear;
            public string Tag;
            /// <summary>
            /// Loaded emperor statuses are already replaced by dynasty_reference.
            /// </summary>
            public string Status;
            public string Note;
            public string Source;

            /// <summary>
            /// Inclusive at both ends, so equal join and leave years cover exactly that one year.
            /// </summary>
            public bool Covers(int y) => y >= JoinYear && y <= LeaveYear;
        }

        public class RulerRow
        {
            public int StartYear;
            public int EndYear;
            public string Title;
            public string Name;
            /// <summary>
            /// Trimmed at load and possibly empty; GetEmperor and EmperorRow use it as the ruler's
            /// tag.
            /// </summary>
            public string RealmTag;
            public string Note;
            public string Source;

            public bool Covers(int year) => year >= StartYear && year <= EndYear;
        }
    }

    /// <summary>海路和平条约：记录双方、种类与期限；不把外交文件升格为永久边界。</summary>
    [Serializable]
    public sealed class MaritimeTreaty
    {
        public string first;
        public string second;
        public MaritimeTreatyKind kind;
        public long until;

        /// <summary>
        /// Returns the other side for either party and null for a nation in neither slot; plain
        /// string equality, so tags must match exactly.
        /// </summary>
        public string Partner(string nation)
        {
            if (nation == first) return second;
            if (nation == second) return first;
            return null;
        }
    }

    /// <summary>海军机动单位：从港口航行的舰队，可载运陆军跨海。</summary>
    [Serializable]
    public sealed class NavalFleet
    {
        public string nation;   // 所属国家（TAG）
        public int ships;
        public int home;          // 母港
        public int station;       // 所在扇区
        public int destination;   // 最终航向
        public int damaged;       // 受损、暂不可参战的船数
        public float progress;    // 海路链上的前进度
        public int settlement;
        public int settlementMonths;
        public int embarkation;   // 装载的陆军
        public bool returning;
        public bool stationBlockade;
        public bool destinationBlockade;

        /// <summary>
        /// Ships minus damaged, but at least 1 while any ship exists: 10 ships with 3 damaged give
        /// 7, 5 with 7 damaged still give 1, and zero or fewer ships give 0.
        /// </summary>
        internal int ReadyShips { get { return ships <= 0 ? 0 : System.Math.Max(1, ships - damaged); } }
    }
}

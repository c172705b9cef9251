/*
 * Serializes the whole GameState into a SaveData object, writes it as JSON to a per-slot file
 * under Unity's persistent data path, and reverses the process on load. Save calls Export, which
 * snapshots each subsystem and flattens nations, province owners, diplomacy and wars into
 * serializable rows. Load parses the file, refuses versions above 16, and hands the data to Apply,
 * which resets the world to the saved year and then overwrites it field by field. Apply also
 * repairs older data: system-identity owners and owners flagged stale are replaced by the owners
 * present after the reset, and diplomatic keys naming a system identity are dropped. Every public
 * method returns a status string instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    public static class SaveSystem
    {
        /// <summary>
        /// Province ids checked by ObsoleteBritishOwner: in year 800 or later, a saved owner of
        /// BRITISH_LOCAL_800 on any of these ids counts as stale. Only membership matters; the
        /// order of the ids does not.
        /// </summary>
        private static readonly HashSet<int> SplitBritishProvinces = new HashSet<int>
        {
            234, 4130, 4373, 4374, 237, 239, 240, 243, 1861, 4372, 4375, 4376,
            4785, 236, 245, 246, 4367, 4368, 1860, 4370, 235, 238, 4371
        };

        /// <summary>
        /// The slot number is concatenated directly, so slot 3 maps to river_save_3.json and slot
        /// -1 to river_save_-1.json; nothing here limits the range. Every other method in this
        /// class builds its paths through this one.
        /// </summary>
        public static string PathOf(int slot)
        {
            return Path.Combine(Application.persistentDataPath, "river_save_" + slot + ".json");
        }

        /// <summary>
        /// Only the main file is checked, so a leftover .tmp or .bak sibling does not count as a
        /// save.
        /// </summary>
        public static bool Exists(int slot)
        {
            return File.Exists(PathOf(slot));
        }

        /// <summary>
        /// Builds the slot summary by fully parsing the file, so its cost grows with save size. A
        /// missing file gives one fixed text, while a null parse or any exception, including a read
        /// error, gives another. A month of 0 is shown as 1. Size is whole kilobytes by integer
        /// division: 1500 bytes shows 1 KB, and anything under 1024 bytes shows 0 KB.
        /// </summary>
        public static string Info(int slot)
        {
            try
            {
                string p = PathOf(slot);
                if (!File.Exists(p)) return "空";
                SaveData d = JsonUtility.FromJson<SaveData>(File.ReadAllText(p));
                if (d == null) return "损坏";
                long kb = new FileInfo(p).Length / 1024L;
                return d.year + " 年 " + (d.month > 0 ? d.month : 1) + " 月 · " + d.savedAt + " · " + kb + " KB";
            }
            catch { return "损坏"; }
        }

        /// <summary>
        /// Deleting an empty slot is reported as a message, not an error, and any IO exception
        /// becomes a failure message carrying the exception text. The .bak and .tmp files that Save
        /// may leave behind are not removed.
        /// </summary>
        public static string Delete(int slot)
        {
            try
            {
                string p = PathOf(slot);
                if (!File.Exists(p)) return "槽位 " + slot + " 本来就是空的";
                File.Delete(p);
                return "已删除槽位 " + slot;
            }
            catch (System.Exception e)
            {
                return "删除失败：" + e.Message;
            }
        }

        /// <summary>
        /// Refuses to save while Armies.PendingAssault is set, and nothing is written in that case.
        /// The JSON goes first to slot.json.tmp as UTF-8 without a byte order mark, so the existing
        /// save is untouched until the write has finished.
        /// </summary>
        public static string Save(GameState st, int slot)
        {
            if (st == null) return "无游戏状态";
            if (st.Armies.PendingAssault != null) return "请先结束当前交战，再存读档。";
            try
            {
                SaveData d = Export(st);
                string p = PathOf(slot);
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(d), new UTF8Encoding(false));
                // When a save already exists, File.Replace swaps in the temporary file and keeps
                // the previous content as .bak, overwriting any older .bak. The final true makes
                // it ignore metadata merge errors. A first save simply moves the temporary file
                // into place.
                if (File.Exists(p)) File.Replace(tmp, p, p + ".bak", true);
                else File.Move(tmp, p);
                return "已保存（槽位 " + slot + "）：" + PathOf(slot);
            }
            catch (System.Exception e)
            {
                return "保存失败：" + e.Message;
            }
        }

        /// <summary>
        /// Shares Save's guard against a pending assault. Once the file has been parsed, any
        /// exception thrown by Apply is caught and reported only as a failure message.
        /// </summary>
        public static string Load(GameState st, int slot)
        {
            if (st == null) return "无游戏状态";
            if (st.Armies.PendingAssault != null) return "请先结束当前交战，再存读档。";
            try
            {
                string p = PathOf(slot);
                if (!File.Exists(p)) return "没有找到存档（槽位 " + slot + "）";
                SaveData d = JsonUtility.FromJson<SaveData>(File.ReadAllText(p));
                if (d == null) return "存档解析失败";
                // The version check runs before Apply, so a file with version 17 or higher leaves
                // the current state untouched.
                if (d.version > 16)
                    return "存档由较新版本创建，请使用相应版本读取。";
                Apply(st, d);
                return "已读取存档（槽位 " + slot + "）：" + d.year + " 年 " + (d.month > 0 ? d.month : 1) + " 月";
            }
            catch (System.Exception e)
            {
                return "读取失败：" + e.Message;
            }
        }

        /// <summary>
        /// Builds a new SaveData from the live state. Both migration flags are set to true, so
        /// Apply never migrates a file written here. Subsystems supply their own Export or Copy
        /// results. Nations, land owners, relation maps and wars are flattened into arrays of S_
        /// rows, since JsonUtility serializes fields and arrays but not dictionaries.
        /// </summary>
        private static SaveData Export(GameState st)
        {
            SaveData d = new SaveData();
            d.frankishSplitMigrated = true;
            d.britishLocalSplitMigrated = true;
            // Local time at minute precision; Info displays this text exactly as stored.
            d.savedAt = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            d.year = st.Time.Year;
            d.districtEra = st.DistrictEra;
            d.month = st.Time.Month;
            d.monthProgress = st.Time.MonthProgress;
            d.historicalMode = st.HistoricalMode;
            d.aiAggression = st.AIAggression;
            d.showForeignInfo = st.ShowForeignInfo;
            d.showGlobalNotices = st.ShowGlobalNotices;
            d.showHistoryEvents = st.ShowHistoryEvents;
            d.autoBattleReports = st.AutoBattleReports;
            d.victory = st.VictoryAchieved;
            d.victoryText = st.VictoryText ?? "";
            d.player = st.PlayerNationId ?? "";
            d.delegation = st.Delegation;
            d.replay = st.Replay;
            // Armies.Advance runs with a zero time step right before the reserve counters are
            // read. Whatever Advance updates for a zero step is therefore reflected in the saved
            // values, which means Export changes army state as well as reading it.
            st.Armies.Advance(0f);
            d.calledReserves = st.Armies.Called;
            d.reserveRest = st.Armies.RestMonths;
            d.releasingReserves = st.Armies.Releasing;
            d.recruitmentTemplate = st.Armies.RecruitmentTemplate;
            // Siege is optional; a null siege is saved as null.
            d.siege = st.Armies.Siege?.Copy();
            d.civilians = st.Civilians.Export();
            d.sandboxEvents = st.Events.Export();
            d.annual = st.Annual;
            d.fiscal = st.Fiscal;
            d.provinceArmies = new ProvinceArmy[st.Armies.Units.Count];
            for (int i = 0; i < d.provinceArmies.Length; i++)
                d.provinceArmies[i] = st.Armies.Units[i].Copy();
            // Observer sessions skip campaign armies, fleets and treaties, so those fields keep
            // their defaults. Apply likewise leaves subsidies, guarantees and envoys empty for
            // observers.
            if (!st.IsObserver)
            {
                d.campaignArmies = st.Campaign.Export();
                d.navalFleets = st.Maritime.ExportFleets();
                d.maritimeTreaties = st.Maritime.ExportTreaties();
            }
            if (st.History != null)
            {
                // 已触发的历史事件（写入数组供旧版读取；新档以下方 firedHistoryKeys 为准）
                List<int> fired = new List<int>(st.History.FiredRaw);
                // Sorting gives the legacy index array a stable order whatever order FiredRaw
                // enumerates in.
                fired.Sort();
                d.firedHistory = fired.ToArray();
                d.firedHistoryKeys = st.History.ExportFiredKeys();
                // ActCount is stored so that Apply can tell whether the legacy indices still line
                // up with the current act list.
                d.historyActCount = st.History.ActCount;
            }
            d.firedEventKeys = st.ExportFiredEventKeys();
            // Only nations for which IsInfoBlocked is true are listed. Apply clears the set and
            // toggles each listed key back in.
            var blocked = new List<string>();
            foreach (var kv in st.Map.Nations)
                if (st.IsInfoBlocked(kv.Key)) blocked.Add(kv.Key);
            d.infoBlocked = blocked.ToArray();
            var ns = new List<S_Nation>();
            foreach (var kv in st.Map.Nations)
            {
                Nation n = kv.Value;
                // Null map entries are skipped, so the saved nation array can be shorter than the
                // map.
                if (n == null) continue;
                // A nation without a Talents object saves null talents, and its talentSeed and
                // nextSearch fall back to 0. Policy and Taxation are stored as ints and
                // range-checked by Apply when read back.
                ns.Add(new S_Nation
                {
                    id = n.Id, nameZh = n.NameZh, nameEn = n.NameEn,
                    formedTag = n.FormedTag ?? "", overlord = n.OverlordTag ?? "",
                    r = n.Color.r, g = n.Color.g, b = n.Color.b,
                    treasury = n.Treasury, army = n.Army, manpower = n.Manpower,
                    manpowerMax = n.ManpowerMax, tech = n.TechLevel, capital = n.CapitalProvinceId,
                    techMask = n.TechMask.Low, techUpper = n.TechMask.High, techExtra = n.TechMask.Extra, researchProject = n.ResearchProject,
                    researchMonths = n.ResearchMonths, researchRemainder = n.ResearchRemainder,
                    openingTreasury = n.OpeningTreasury, dutyFreeGrain = n.DutyFreeGrain,
                    court = n.Court,
                    advisor = n.Advisor, advisorStart = n.AdvisorStart,
                    talents = n.Talents?.known.ToArray(), talentSeed = n.Talents?.seed ?? 0, nextSearch = n.Talents?.nextSearch ?? 0L,
                    reserve = n.Reserve,
                    exportBand = n.ExportBand, goodsSpent = n.GoodsSpent, goodsSold = n.GoodsSold, exportDuty = n.ExportDuty,
                    loyalty = n.Loyalty, reformMask = n.ReformMask, compromiseMask = n.CompromiseMask,
                    nationalPolicy = (int)n.Policy, policyMonths = n.PolicyMonths,
                    nationalTax = (int)n.Taxation, taxLockMonths = n.TaxLockMonths,
                    restructuring = n.Restructuring, missedPayments = n.MissedPayments,
                    restructuringLeft = n.RestructuringLeft, solventMonths = n.SolventMonths,
                    hasOperatingStatement = n.HasOperatingStatement, operatingCash = n.OperatingCash, budgetShortfall = n.BudgetShortfall,
                    researchSpent = n.ResearchSpent, recruitmentSpent = n.RecruitmentSpent, shipbuildingSpent = n.ShipbuildingSpent,
                    influenceSpent = n.InfluenceSpent, giftsPaid = n.GiftsPaid, giftsReceived = n.GiftsReceived,
                    aidPaid = n.AidPaid, aidReceived = n.AidReceived,
                    constructionSpent = n.ConstructionSpent, constructionRefunds = n.ConstructionRefunds,
                    reliefSpent = n.ReliefSpent,
                    relationship = n.Relationship, stability = n.Stability, legitimacy = n.Legitimacy,
                    alive = n.IsAlive, isPlayer = n.IsPlayer
                });
            }
            d.nations = ns.ToArray();

            var os = new List<S_Prov>();
            // Only land provinces are written, as id and owner pairs, and a null owner is written
            // as an empty string.
            for (int i = 0; i < st.Map.LandProvinceIds.Count; i++)
            {
                int pid = st.Map.LandProvinceIds[i];
                Province p = st.Map.GetProvinceById(pid);
                if (p != null)
                    os.Add(new S_Prov { id = pid, owner = p.OwnerId ?? "" });
            }
            d.owners = os.ToArray();
            // In historical mode these six fields keep their defaults, yet Apply still passes them
            // to each Restore call unconditionally.
            if (!st.HistoricalMode)
            {
                d.development = st.Development.Export();
                d.conflict = st.Conflict.Export();
                d.influence = st.Powers.Export();
                d.transport = st.Transport.Export();
                d.trade = st.Trade.Export();
                d.tradeLedger = st.Trade.ExportLedger();
            }
            DiplomacySystem di = st.Diplomacy;
            var rel = new List<S_KV>();
            // Relations and RawAE rows use the float-style v field, while truces use the integer i
            // field, which matches what Apply reads back from each.
            foreach (var kv in di.RawRelations) rel.Add(new S_KV { k = kv.Key, v = kv.Value });
            d.relations = rel.ToArray();
            var ae = new List<S_KV>();
            foreach (var kv in di.RawAE) ae.Add(new S_KV { k = kv.Key, v = kv.Value });
            d.ae = ae.ToArray();
            var trc = new List<S_KV>();
            foreach (var kv in di.RawTruces) trc.Add(new S_KV { k = kv.Key, i = kv.Value });
            d.truces = trc.ToArray();
            d.guarantees = di.Guarantees.ToArray();
            d.envoys = di.Envoys.ToArray();
            d.subsidies = di.Subsidies.ToArray();
            // Each set is copied through a List to get an array, so the saved order follows the
            // set's enumeration order.
            d.allies = new List<string>(di.RawAllies).ToArray();
            d.naps = new List<string>(di.RawNaps).ToArray();
            d.marriages = new List<string>(di.RawMarriages).ToArray();
            d.nextWarId = di.NextWarId;
            d.historicalVassalBindings = st.ExportHistoricalVassalBindings();
            d.historicalAppliedRows = di.ExportHistoricalAppliedRows();
            d.historicalOwnedAllies = di.ExportHistoricalAllies();
            d.historicalOwnedMarriages = di.ExportHistoricalMarriages();
            var bindings = new List<S_HistoricalWarBinding>();
            foreach (var pair in di.ExportHistoricalWarIds())
                bindings.Add(new S_HistoricalWarBinding { rowKey = pair.Key, warId = pair.Value });
            // Sorting ordinally by row key makes the same bindings always serialize in the same
            // order.
            bindings.Sort((a, b) => System.StringComparer.Ordinal.Compare(a.rowKey, b.rowKey));
            d.historicalWarBindings = bindings.ToArray();
            var ws = new List<S_War>();
            // Ended wars are written as well; attacker, defender and effort lists are copied into
            // arrays.
            for (int i = 0; i < di.AllWars.Count; i++)
            {
                War w = di.AllWars[i];
                ws.Add(new S_War
                {
                    id = w.Id, atk = w.Attacker, def = w.Defender,
                    atks = w.Attackers.ToArray(), defs = w.Defenders.ToArray(),
                    startYear = w.StartYear, score = w.Score, ended = w.Ended,
                    startMonth = w.StartMonth, goal = w.Goal, goalProvince = w.GoalProvince,
                    goalMonths = w.GoalMonths, goalScore = w.GoalScore,
                    efforts = w.Efforts.ToArray(), attackerSpending = w.AttackerSpending,
                    defenderSpending = w.DefenderSpending, battleScore = w.BattleScore,
                    occupationScore = w.OccupationScore, attackerLosses = w.AttackerLosses, defenderLosses = w.DefenderLosses
                });
            }
            d.wars = ws.ToArray();
            return d;
        }

        /// <summary>
        /// Rebuilds state from SaveData in a fixed order. The clock and flags come first, then
        /// nations, then province owners, ownership rebuild, diplomacy, player selection and
        /// subsystems, and finally notices. StartAtYear resets the world to the saved year, and
        /// that reset also supplies the owners used for migration. Older saves are handled by
        /// version checks against 2, 3 and 5 and by the two migration flags.
        /// </summary>
        private static void Apply(GameState st, SaveData d)
        {
            // Mode and AIAggression are assigned before StartAtYear, so the reset already sees the
            // saved values.
            st.HistoricalMode = d.historicalMode;
            st.AIAggression = d.aiAggression;
            st.StartAtYear(d.year);
            if (d.districtEra != 0) st.DistrictEra = d.districtEra;
            // Records each land province's owner right after the reset, leaving out system
            // identities. These owners are the replacement source for all three owner migrations
            // below: for example, if the reset gives province 87 to some tag, a stale saved owner
            // on 87 is swapped for that tag.
            var ownerByProvince = new Dictionary<int, string>();
            foreach (Province province in st.Map.Provinces)
                if (province != null && !province.IsSea && !WorldMap.IsSystemIdentity(province.OwnerId))
                    ownerByProvince[province.Id] = province.OwnerId;
            int migratedSystemOwners = 0, restoredFranks = 0, restoredBritish = 0;
            // Applies only to unmigrated historical-mode saves from year 843 onward in which the
            // player is not FRANKS. A save from year 842, or any file written by Export, never
            // triggers it.
            bool frankSplitMigration = !d.frankishSplitMigrated && d.historicalMode
                && d.year >= 843 && d.player != "FRANKS";
            // The player is cleared here and set again near the end through SetPlayer, once
            // nations and diplomacy have been restored.
            st.PlayerNationId = "";
            st.Map.PlayerTag = "";
            // Fired history is restored in one of three ways. Saves from version 2 onward use
            // string keys. Older saves reuse raw indices only when the act count matches exactly,
            // dropping out-of-range ones. Otherwise, every act whose Year is at or before the
            // saved year is marked fired: a legacy year-900 save with a different count marks all
            // acts dated 900 or earlier.
            if (st.History != null)
            {
                st.History.ResetForNewRun();
                if (d.version >= 2 && d.firedHistoryKeys != null)
                    st.History.RestoreFiredKeys(d.firedHistoryKeys);
                else if (d.historyActCount == st.History.ActCount && d.firedHistory != null)
                {
                    foreach (int index in d.firedHistory)
                        if (index >= 0 && index < st.History.ActCount) st.History.FiredRaw.Add(index);
                }
                else
                {
                    List<HistoricalAct> acts = st.History.AllActs;
                    for (int i = 0; i < acts.Count; i++)
                        if (acts[i].Year <= d.year) st.History.FiredRaw.Add(i);
                }
            }
            // A stored month of 0 becomes month 1, matching what Info and Load display.
            st.Time.SetDate(d.year, d.month > 0 ? d.month : 1);
            st.Time.SetMonthProgress(d.monthProgress);
            st.ShowForeignInfo = d.showForeignInfo;
            st.ShowGlobalNotices = d.showGlobalNotices;
            st.ShowHistoryEvents = d.showHistoryEvents;
            st.AutoBattleReports = d.autoBattleReports;
            st.VictoryAchieved = d.victory;
            st.VictoryText = d.victoryText ?? "";

            // Each row is looked up or created by EnsureNation, and a null result skips the row.
            // Names fall back to the id, and system identities in formedTag or overlord become
            // empty. A color whose channels sum to 0.01 or less, such as all zeros, keeps the
            // nation's current color.
            if (d.nations != null)
                foreach (var n in d.nations)
                {
                    Nation nation = st.Map.EnsureNation(n.id);
                    if (nation == null) continue;
                    nation.NameZh = n.nameZh ?? n.id;
                    nation.NameEn = n.nameEn ?? n.id;
                    nation.FormedTag = WorldMap.IsSystemIdentity(n.formedTag) ? "" : n.formedTag ?? "";
                    nation.OverlordTag = WorldMap.IsSystemIdentity(n.overlord) ? "" : n.overlord ?? "";
                    if (n.r + n.g + n.b > 0.01f)
                        nation.Color = new Color(n.r, n.g, n.b, 1f);
                    nation.Treasury = n.treasury;
                    nation.Army = n.army;
                    nation.Manpower = n.manpower;
                    nation.ManpowerMax = n.manpowerMax;
                    // Reserves are replaced in historical mode or when missing, then clamped:
                    // active to between 0 and the army size, called raised to at least active, and
                    // rest to 0–6. Example: with army 5, active 8 and called 3, the result is
                    // active 5 and called 5.
                    nation.Reserve = st.HistoricalMode || n.reserve == null
                        ? new NationalReserve() : n.reserve;
                    nation.Reserve.active = Mathf.Clamp(nation.Reserve.active, 0, System.Math.Max(0, nation.Army));
                    nation.Reserve.called = System.Math.Max(nation.Reserve.active, nation.Reserve.called);
                    nation.Reserve.rest = Mathf.Clamp(nation.Reserve.rest, 0, 6);
                    // A negative techMask is reinterpreted through uint, which keeps its low 32
                    // bits: a saved -1 becomes 4294967295 instead of staying negative.
                    TechnologyTree.Restore(nation, new TechBits(n.techMask < 0L ? (uint)n.techMask : n.techMask, n.techUpper, n.techExtra), n.researchProject, n.researchMonths, n.tech, n.researchRemainder);
                    nation.Loyalty = n.loyalty;
                    // Only the two low reform bits are kept, and a compromise bit survives only
                    // where its reform bit is set. Example: reform 7 with compromise 6 becomes
                    // reform 3 with compromise 2.
                    nation.ReformMask = n.reformMask & 0x3;
                    nation.CompromiseMask = n.compromiseMask & nation.ReformMask;
                    NationalPolicyRule.Restore(nation, n.nationalPolicy, n.policyMonths, st.HistoricalMode);
                    // Saves before version 3 skip the block below, so their nations keep whatever
                    // values they hold after OpenBudget. Newer saves then overwrite the budget
                    // figures from the file.
                    nation.OpenBudget();
                    if (d.version >= 3)
                    {
                        nation.OpeningTreasury = n.openingTreasury;
                        // A court is kept only outside historical mode and only when Valid is
                        // true; its settled value is then reset to the current total months.
                        nation.Court = st.HistoricalMode || !(n.court?.Valid ?? false) ? null : n.court;
                        // Talents are restored only outside historical mode, and only for the
                        // saved player or a nation with a saved advisor or a non-zero seed. The
                        // advisor is then accepted only if Civilians.Eligible agrees, and its
                        // start is capped at the current total months.
                        if (!st.HistoricalMode && (nation.Id == d.player
                            || !string.IsNullOrEmpty(n.advisor) || n.talentSeed != 0))
                        {
                            st.Civilians.RestoreTalents(nation, n.talents, n.talentSeed, n.nextSearch, n.advisor);
                        }
                        nation.Advisor = st.Civilians.Eligible(nation, n.advisor) ? n.advisor : null;
                        nation.AdvisorStart = nation.Advisor == null ? 0 : System.Math.Min(st.Time.TotalMonths, n.advisorStart);
                        if (nation.Court != null) nation.Court.settled = st.Time.TotalMonths;
                        nation.ExportBand = Mathf.Clamp(n.exportBand, 0, 2);
                        nation.DutyFreeGrain = n.dutyFreeGrain;
                        nation.GoodsSpent = n.goodsSpent;
                        nation.GoodsSold = n.goodsSold;
                        nation.ExportDuty = n.exportDuty;
                        // The unsigned cast rejects negative values and values above 2 in one
                        // test: -1 becomes a huge uint and fails. Rejected values, and all
                        // historical-mode nations, get the enum's default.
                        nation.Taxation = !st.HistoricalMode && (uint)n.nationalTax <= 2
                            ? (Nation.TaxLevel)n.nationalTax : default(Nation.TaxLevel);
                        nation.TaxLockMonths = st.HistoricalMode ? 0
                            : Mathf.Clamp(n.taxLockMonths, 0, 6);
                        nation.Restructuring = n.restructuring;
                        // While restructuring, missed payments are zeroed and the remaining and
                        // solvent counters are clamped to 0–6 and 0–2. Otherwise missed payments
                        // are clamped to 0–2 and both counters reset to 0.
                        nation.MissedPayments = nation.Restructuring ? 0 : Mathf.Clamp(n.missedPayments, 0, 2);
                        nation.RestructuringLeft = nation.Restructuring
                            ? Mathf.Clamp(n.restructuringLeft, 0, 6) : 0;
                        nation.SolventMonths = nation.Restructuring
                            ? Mathf.Clamp(n.solventMonths, 0, 2) : 0;
                        nation.HasOperatingStatement = n.hasOperatingStatement;
                        nation.OperatingCash = n.operatingCash;
                        nation.BudgetShortfall = n.budgetShortfall;
                        nation.ResearchSpent = n.researchSpent;
                        nation.RecruitmentSpent = n.recruitmentSpent;
                        nation.ShipbuildingSpent = n.shipbuildingSpent;
                        nation.InfluenceSpent = n.influenceSpent;
                        nation.GiftsPaid = n.giftsPaid;
                        nation.GiftsReceived = n.giftsReceived;
                        nation.AidPaid = n.aidPaid;
                        nation.AidReceived = n.aidReceived;
                        nation.ConstructionSpent = n.constructionSpent;
                        // Relief spending is floored at zero, while the other ledger values are
                        // restored unchanged.
                        nation.ReliefSpent = System.Math.Max(0d, n.reliefSpent);
                        nation.ConstructionRefunds = n.constructionRefunds;
                    }
                    // A capital of 0 or less keeps the capital set by the reset.
                    if (n.capital > 0)
                        nation.CapitalProvinceId = n.capital;
                    nation.Relationship = n.relationship;
                    nation.Stability = n.stability;
                    nation.Legitimacy = n.legitimacy;
                    nation.IsAlive = n.alive;
                }

            if (d.owners != null)
            {
                foreach (var o in d.owners)
                {
                    Province prov = st.Map.GetProvinceById(o.id);
                    if (prov == null || prov.IsSea) continue;
                    // A system identity is never written back as an owner. The owner recorded
                    // after the reset replaces it when one exists; otherwise the province keeps
                    // its post-reset owner. The counter rises in both cases and later selects the
                    // notice.
                    if (WorldMap.IsSystemIdentity(o.owner))
                    {
                        if (ownerByProvince.TryGetValue(prov.Id, out string catalogOwner))
                            prov.OwnerId = catalogOwner;
                        ++migratedSystemOwners;
                    }
                    else if (frankSplitMigration && o.owner == "FRANKS")
                    {
                        // The province is counted and reassigned only when the recorded owner is
                        // non-empty and differs from FRANKS; otherwise FRANKS is kept.
                        if (ownerByProvince.TryGetValue(prov.Id, out string catalogOwner)
                            && !string.IsNullOrEmpty(catalogOwner) && catalogOwner != "FRANKS")
                        {
                            prov.OwnerId = catalogOwner;
                            ++restoredFranks;
                        }
                        else prov.OwnerId = o.owner;
                    }
                    else if (!d.britishLocalSplitMigrated && d.historicalMode && o.owner != d.player
                        && ObsoleteBritishOwner(o, d.year))
                    {
                        if (ownerByProvince.TryGetValue(prov.Id, out string catalogOwner)
                            && !string.IsNullOrEmpty(catalogOwner))
                        {
                            prov.OwnerId = catalogOwner;
                            ++restoredBritish;
                        }
                        else prov.OwnerId = o.owner ?? "";
                    }
                    else
                        prov.OwnerId = o.owner ?? "";
                }
            }
            // Ownership is rebuilt once, after every owner has been set; development is then
            // restored and the map is flagged for redraw.
            st.Map.RebuildOwnership();
            st.Development.Restore(d.development);
            st.MapDirty = true;

            DiplomacySystem dip = st.Diplomacy;
            // Subsidies, guarantees and envoys are cleared and re-added only if both sides are
            // distinct living nations. Durations must be in range: subsidies need 1–12 remaining
            // and envoys 1–6 months. An entry is skipped when AidFrom, GuaranteeOf or EnvoyOf
            // already returns something for its source. Observer sessions end with all three lists
            // empty.
            dip.Subsidies.Clear();
            if (!st.IsObserver && d.subsidies != null)
            {
                foreach (DiplomacySystem.Subsidy s in d.subsidies)
                {
                    if (s == null || s.remaining <= 0 || s.remaining > 12 || s.payer == s.recipient) continue;
                    if (!(st.Map.GetNation(s.payer)?.IsAlive ?? false)) continue;
                    if (!(st.Map.GetNation(s.recipient)?.IsAlive ?? false)) continue;
                    if (dip.AidFrom(s.payer) != null) continue;
                    dip.Subsidies.Add(s);
                }
            }
            dip.Guarantees.Clear();
            if (!st.IsObserver && d.guarantees != null)
            {
                foreach (DiplomacySystem.Guarantee g in d.guarantees)
                {
                    if (g == null || g.sponsor == g.beneficiary) continue;
                    if (!(st.Map.GetNation(g.sponsor)?.IsAlive ?? false)) continue;
                    if (!(st.Map.GetNation(g.beneficiary)?.IsAlive ?? false)) continue;
                    if (dip.GuaranteeOf(g.sponsor) != null) continue;
                    dip.Guarantees.Add(g);
                }
            }
            dip.Envoys.Clear();
            if (!st.IsObserver && d.envoys != null)
            {
                foreach (DiplomacySystem.Envoy e in d.envoys)
                {
                    if (e == null || e.months <= 0 || e.months > 6 || e.sender == e.target) continue;
                    if (!(st.Map.GetNation(e.sender)?.IsAlive ?? false)) continue;
                    if (!(st.Map.GetNation(e.target)?.IsAlive ?? false)) continue;
                    if (dip.EnvoyOf(e.sender) != null) continue;
                    dip.Envoys.Add(e);
                }
            }

            // Each raw map or set is cleared and refilled, dropping null rows and keys that
            // SystemDiplomaticKey rejects. In the maps, a repeated key keeps its last value.
            dip.RawRelations.Clear();
            if (d.relations != null) foreach (S_KV kv in d.relations)
            {
                if (kv != null && !SystemDiplomaticKey(kv.k)) dip.RawRelations[kv.k] = kv.v;
            }
            dip.RawAE.Clear();
            if (d.ae != null) foreach (S_KV kv in d.ae)
            {
                if (kv != null && !SystemDiplomaticKey(kv.k)) dip.RawAE[kv.k] = kv.v;
            }
            dip.RawTruces.Clear();
            if (d.truces != null) foreach (S_KV kv in d.truces)
            {
                if (kv != null && !SystemDiplomaticKey(kv.k)) dip.RawTruces[kv.k] = kv.i;
            }
            dip.RawAllies.Clear();
            if (d.allies != null) foreach (string key in d.allies)
            {
                if (!SystemDiplomaticKey(key)) dip.RawAllies.Add(key);
            }
            dip.RawNaps.Clear();
            if (d.naps != null) foreach (string key in d.naps)
            {
                if (!SystemDiplomaticKey(key)) dip.RawNaps.Add(key);
            }
            dip.RawMarriages.Clear();
            if (d.marriages != null) foreach (string key in d.marriages)
            {
                if (!SystemDiplomaticKey(key)) dip.RawMarriages.Add(key);
            }
            dip.AllWars.Clear();
            if (d.wars != null) foreach (S_War sw in d.wars)
            {
                // A war whose main attacker or defender is a system identity is dropped entirely.
                // System identities are also removed from the side lists, and an emptied side
                // falls back to its main participant: atks holding only a system identity, with
                // atk A, gives Attackers [A].
                if (sw == null || WorldMap.IsSystemIdentity(sw.atk) || WorldMap.IsSystemIdentity(sw.def)) continue;
                var w = new War { Id = sw.id, Attacker = sw.atk, Defender = sw.def };
                if (sw.atks != null) foreach (string x in sw.atks) if (!WorldMap.IsSystemIdentity(x)) w.Attackers.Add(x);
                if (sw.defs != null) foreach (string x in sw.defs) if (!WorldMap.IsSystemIdentity(x)) w.Defenders.Add(x);
                if (w.Attackers.Count == 0 && !string.IsNullOrEmpty(w.Attacker)) w.Attackers.Add(w.Attacker);
                if (w.Defenders.Count == 0 && !string.IsNullOrEmpty(w.Defender)) w.Defenders.Add(w.Defender);
                w.StartYear = sw.startYear; w.Score = sw.score; w.Ended = sw.ended;
                w.StartMonth = sw.startMonth; w.Goal = sw.goal; w.GoalProvince = sw.goalProvince;
                w.GoalMonths = sw.goalMonths; w.GoalScore = sw.goalScore;
                if (sw.efforts != null) w.Efforts.AddRange(sw.efforts);
                w.AttackerSpending = sw.attackerSpending; w.DefenderSpending = sw.defenderSpending;
                w.BattleScore = sw.battleScore; w.OccupationScore = sw.occupationScore; w.AttackerLosses = sw.attackerLosses;
                w.DefenderLosses = sw.defenderLosses;
                dip.AllWars.Add(w);
            }
            int maxWar = 0;
            foreach (War war in dip.AllWars) if (war.Id > maxWar) maxWar = war.Id;
            // NextWarId ends up at least one past the highest restored war id, and at least the
            // saved value, where a saved value of 0 or less counts as 1. Example: saved 4 with
            // wars up to 7 gives 8, while saved 10 with wars up to 7 gives 10.
            dip.NextWarId = System.Math.Max(d.nextWarId > 0 ? d.nextWarId : 1, maxWar + 1);

            // Every IsPlayer flag is cleared first, and the saved isPlayer values are not read. A
            // non-observer session whose save has an empty player ends with no player at all.
            foreach (var kv in st.Map.Nations) kv.Value.IsPlayer = false;
            if (st.IsObserver)
            {
                st.SetObserver();
            }
            else if (!string.IsNullOrEmpty(d.player))
            {
                st.SetPlayer(d.player);
            }
            // A missing delegation gets a new default instance, and Normalize runs in either case.
            st.Delegation = d.delegation ?? new PlayerDelegation();
            st.Delegation.Normalize();
            st.Conflict.Restore(d.conflict);
            st.Trade.Restore(d.trade, d.tradeLedger);
            st.Transport.Restore(d.transport);
            st.Maritime.Restore(d.navalFleets, d.maritimeTreaties);
            // Saves before version 5 pass true to Armies.Restore. Levy, template, campaign and
            // siege data are restored after the units.
            st.Armies.Restore(d.provinceArmies, d.version < 5);
            st.Armies.RestoreLevy(d.calledReserves, d.releasingReserves, d.reserveRest);
            st.Armies.RestoreTemplate(d.recruitmentTemplate);
            st.Campaign.Restore(d.campaignArmies);
            st.Armies.RestoreSiege(d.siege);
            st.Civilians.Restore(d.civilians);
            // RestoreOrders reads the same civilians payload as Civilians.Restore and runs after
            // it.
            st.Trade.RestoreOrders(d.civilians);
            st.Events.Restore(d.sandboxEvents);
            st.Annual = d.annual ?? new AnnualReview();
            st.Fiscal = d.fiscal ?? new FiscalRecord();
            st.ClearInfoBlocked();
            if (d.infoBlocked != null)
                foreach (string key in d.infoBlocked) st.ToggleInfoBlock(key);
            // Bindings with a null or empty row key are dropped, and a repeated key keeps the last
            // war id.
            Dictionary<string, int> historicalBindings = new Dictionary<string, int>();
            if (d.historicalWarBindings != null)
                foreach (S_HistoricalWarBinding binding in d.historicalWarBindings)
                    if (binding != null && !string.IsNullOrEmpty(binding.rowKey))
                        historicalBindings[binding.rowKey] = binding.warId;
            // Saves before version 2 pass true here and also to RestoreFiredEventKeys. That call
            // also gets true whenever the event-key array is missing.
            dip.RestoreHistoricalBindings(d.historicalAppliedRows, historicalBindings, d.historicalOwnedAllies, d.historicalOwnedMarriages, d.version < 2);
            st.RestoreHistoricalVassalBindings(d.historicalVassalBindings);
            st.RestoreFiredEventKeys(d.firedEventKeys, d.version < 2 || d.firedEventKeys == null);
            // The notices overwrite one another in order, so the Frankish notice replaces the
            // system-owner one. The British text is appended to whatever LastNotice holds at that
            // point, which may be text from before the load if neither earlier notice fired.
            if (migratedSystemOwners > 0 || WorldMap.IsSystemIdentity(d.player))
                st.LastNotice = "旧档的帝国占地已按当前年份地方领地资料迁移（含标注推定）；神罗仅为制度。原帝国玩家请重新选择地方国家。";
            if (restoredFranks > 0)
                st.LastNotice = "旧档中非玩家的法兰克残留归属已按843年后的分治资料修正；地方边界推定仍保留标注。";
            if (restoredBritish > 0)
                st.LastNotice = st.LastNotice + " 不列颠未决集合及950年错置的非玩家归属已按本年资料修正（省界推定）。";
            // Outside historical mode, derived data is recomputed for living nations once all
            // subsystems are back. In both modes, powers and replay are restored last and the map
            // is flagged dirty again.
            if (!st.HistoricalMode)
            {
                st.RebuildSignificant();
                st.Trade.Invalidate();
                foreach (Nation countryNation in st.Map.Nations.Values)
                    if (countryNation.IsAlive) st.RecomputeResources(countryNation);
            }
            st.Powers.Restore(d.influence);
            st.Replay = CampaignReplay.Restore(d.replay, st);
            st.MapDirty = true;
        }

        /// <summary>
        /// BRITISH_LOCAL_800 on a SplitBritishProvinces id is stale from year 800 onward. ENGLA is
        /// stale only from 950 and only on the listed ids, each group with its own cut-off year.
        /// Example: ENGLA on 87 is stale in 960 but not in 990, and on 4367 it is stale in 952 but
        /// not in 954.
        /// </summary>
        private static bool ObsoleteBritishOwner(S_Prov row, int year)
        {
            if (year >= 800 && row.owner == "BRITISH_LOCAL_800" && SplitBritishProvinces.Contains(row.id))
                return true;
            if (row.owner != "ENGLA" || year < 950) return false;
            if (year < 987 && (row.id == 87 || row.id == 177 || row.id == 1879))
                return true;
            if (year < 1066 && (row.id == 173 || row.id == 174 || row.id == 241
                || row.id == 4366 || row.id == 4369))
                return true;
            return year < 954 && row.id == 4367;
        }

        /// <summary>
        /// A key is rejected if any part separated by '|' is a system identity: A|B is rejected if
        /// either A or B is one. Null or empty keys return false, so they are not filtered out
        /// here.
        /// </summary>
        private static bool SystemDiplomaticKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (string part in key.Split('|'))
                if (WorldMap.IsSystemIdentity(part)) return true;
            return false;
        }
    }

    /// <summary>
    /// Plain serializable record whose public fields JsonUtility writes, including the nested
    /// ProvinceArmy, whenever an instance is part of the data being serialized.
    /// </summary>
    [System.Serializable]
    public sealed class CampaignArmy
    {
        public string nation;
        public ProvinceArmy unit;
        public CampaignIntent intent;
        public int objective;
        public int siege;
        public long retryAfter;
        public long lastPeaceOffer;
    }
}

/*
 * Serializable classes that hold a whole campaign for saving with JsonUtility, with SaveData as
 * the root record. The S_ classes carry per-nation, per-war, per-province and per-development
 * fields alongside types owned by other systems, such as RoyalHouse and SandboxEventSave.
 * JsonUtility writes only public fields, so computed properties such as RoyalHouse.Regency or
 * HasHeir are not stored; they are recomputed from the saved fields. version defaults to
 * CurrentVersion, so a newly built record carries the current schema number.
 */
using System;

namespace RiverOfHistory
{
    // Serializable save schema. This file is pure data: no behaviour lives here.

    [Serializable] public class S_Nation
    {
        public string id; public string nameZh; public string nameEn; public string formedTag; public string overlord; public float r, g, b;
        public double treasury; public int army, manpower, manpowerMax; public long techMask, techUpper, techExtra;
        public int tech, capital, relationship, researchProject, researchMonths, researchRemainder;
        public ClassOpinion loyalty;
        public int reformMask;
        public int compromiseMask;
        public int nationalTax;
        public int taxLockMonths;
        public int nationalPolicy;
        public int policyMonths;
        public bool restructuring;
        public int missedPayments, restructuringLeft, solventMonths;
        public bool hasOperatingStatement;
        public double operatingCash, budgetShortfall, researchSpent, recruitmentSpent, shipbuildingSpent, influenceSpent;
        public double giftsPaid, giftsReceived, aidPaid, aidReceived, goodsSpent, goodsSold, exportDuty, openingTreasury, constructionSpent, constructionRefunds, reliefSpent;
        public bool dutyFreeGrain;
        /// <summary>
        /// The whole RoyalHouse is embedded through its public fields, including chronicle and
        /// settled. Ensure replaces it with a fresh house if it fails Valid after loading.
        /// </summary>
        public RoyalHouse court;
        public string advisor; public long advisorStart; public long nextSearch; public int talentSeed; public TalentEntry[] talents;
        /// <summary>
        /// stability and legitimacy are plain floats here. Their 0 to 100 bounds are kept by the
        /// code that changes them, such as RoyalHouse.Advance and SandboxEvents.Resolve.
        /// </summary>
        public NationalReserve reserve; public int exportBand; public float stability, legitimacy;
        public bool alive, isPlayer;
    }

    /// <summary>
    /// A keyed entry with both a float and an int slot, used for the relations, ae and truces
    /// tables below.
    /// </summary>
    [Serializable] public class S_KV { public string k; public float v; public int i; }

    [Serializable] public class S_War
    {
        public int id, startYear; public long startMonth;
        public WarGoal goal;
        public int goalProvince, goalMonths;
        public float goalScore;
        public WarEffort[] efforts;
        public double attackerSpending, defenderSpending;
        public string atk, def;
        public string[] atks, defs;
        public float score, battleScore, occupationScore;
        public int attackerLosses, defenderLosses;
        public bool ended;
    }

    [Serializable] public class S_HistoricalVassalBinding
    {
        public string subjectId;
        public string overlordId;
        public string[] rowKeys;
    }

    [Serializable] public class S_HistoricalWarBinding
    {
        public string rowKey;
        public int warId;
    }

    [Serializable] public class S_Prov { public int id; public string owner; }

    [Serializable] public class S_Construction
    {
        public int building, level, duration, remaining, cost;
        public string owner;
    }

    [Serializable] public class S_Development
    {
        public IntegrationPolicy policy;
        public long policyUntil;
        public int province, control;
        public bool council;
        public int supplyPort;
        public int[] levels;
        public S_Construction job;
    }

    [Serializable] public class SaveData
    {
        public const int CurrentVersion = 16;
        public int version = CurrentVersion; public string savedAt = "";
        public ConflictSave conflict;
        public InfluencePost[] influence; public LandLink[] transport; public TradeDisruption[] trade; public TradeReceipt[] tradeLedger;
        /// <summary>
        /// A newly constructed record starts in historical mode, with month 1 and every notice
        /// toggle on.
        /// </summary>
        public int year; public int month = 1; public int districtEra; public double monthProgress; public bool historicalMode = true, showForeignInfo = true, showGlobalNotices = true, showHistoryEvents = true;
        public bool autoBattleReports;
        public bool victory; public string player = "";
        public PlayerDelegation delegation;
        public string victoryText = "";
        public int nextWarId = 1;
        public CampaignReplay replay;
        public bool frankishSplitMigrated;
        public bool britishLocalSplitMigrated;
        public string[] infoBlocked;
        public S_Nation[] nations;
        public S_Prov[] owners;
        public S_Development[] development;
        public ProvinceArmy[] provinceArmies; public int calledReserves; public int reserveRest; public bool releasingReserves;
        public TroopRoster recruitmentTemplate;
        public ProvinceSiege siege;
        public CivilianProvince[] civilians;
        /// <summary>
        /// Holds the SandboxEvents schedule. Restore accepts null here and upgrades records written
        /// before attention pacing.
        /// </summary>
        public SandboxEventSave sandboxEvents;
        public AnnualReview annual;
        public FiscalRecord fiscal;
        public CampaignArmy[] campaignArmies; public NavalFleet[] navalFleets; public MaritimeTreaty[] maritimeTreaties;
        public S_KV[] relations, ae, truces;
        public string[] allies, naps, marriages;
        public DiplomacySystem.Guarantee[] guarantees;
        public DiplomacySystem.Envoy[] envoys;
        public DiplomacySystem.Subsidy[] subsidies;
        public S_War[] wars;
        public int[] firedHistory; public int historyActCount; public string[] firedHistoryKeys;
        public string[] firedEventKeys; public float aiAggression = 1f;
        public string[] historicalAppliedRows;
        public string[] historicalOwnedAllies;
        public string[] historicalOwnedMarriages;
        /// <summary>
        /// Each war binding pairs a row key with a war id, and each vassal binding pairs a subject
        /// and overlord with its row keys, so these links are kept across a reload.
        /// </summary>
        public S_HistoricalWarBinding[] historicalWarBindings;
        public S_HistoricalVassalBinding[] historicalVassalBindings;
    }
}

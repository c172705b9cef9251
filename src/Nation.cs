/*
 * Holds one nation's state for the simulation: identity, court, research, military, territory,
 * taxation and a period budget. OpenBudget resets the budget's flow counters so that OtherCash can
 * reconcile the treasury against them. Missed payments and restructuring counters feed the
 * FiscalStatus label.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public class Nation
    {
        public string Id;
        public string NameZh, NameEn;
        string _government;
        // Government label; a formed tag takes the government of its nation definition.
        public string Government
        {
            get
            {
                // GameData.Nations is scanned in full on every read. With no formed tag, or no
                // matching definition that has a government, the stored value is returned.
                if (!string.IsNullOrEmpty(FormedTag))
                    foreach (var d in GameData.Nations)
                        if (d.Id == FormedTag && !string.IsNullOrEmpty(d.Government))
                            return d.Government;
                return _government;
            }
            set { _government = value; }
        }
        public string CultureGroup;
        public int CapitalProvinceId;
        public bool IsIndigenous, IsBarbarian;

        public double Treasury, Income, TradeRevenue, Expenses;
        public float Stability;
        public RoyalHouse Court;
        public string Advisor;
        public TalentLedger Talents;
        public long AdvisorStart;
        public float Legitimacy;
        public const int TaxTerm = 6;
        public enum TaxLevel { Standard, Light, Surtax } // 常设税赋：基准 / -15% / +20%
        public int TechLevel;
        public TechBits TechMask;
        public int ResearchProject, ResearchMonths, ResearchRemainder;
        public int ResearchBonus;
        public int ManpowerRecoveryBonus;
        public string ResearchDecision;
        public double BuildingMaintenance;
        public double OpeningTreasury, ConstructionSpent, ConstructionRefunds, ReliefSpent;
        public string CivilianDecision;
        public string BuildingDecision;
        public double OperatingCash;
        public double BudgetShortfall;
        public bool HasOperatingStatement;
        public double ResearchSpent, RecruitmentSpent, ShipbuildingSpent;
        public TaxLevel Taxation = TaxLevel.Standard;
        public int TaxLockMonths;
        public NationalPolicy Policy;
        public int PolicyMonths;
        public ClassOpinion Loyalty;
        public int ReformMask, CompromiseMask;
        public const int DefaultThreshold = 3; // debt misses that entitle a default
        public const int MinimumRestructuring = 6; // settlement window (debt commitments)
        public const int RequiredSolventMonths = 2; // cumulative period of balancing income
        public bool Restructuring;
        public int MissedPayments, RestructuringLeft, SolventMonths;
        public string FiscalStatus
        {
            get
            {
                // Restructuring takes precedence over the missed-payment warning; with neither,
                // the label shows the normal state.
                return Restructuring
                    ? $"破产整顿 · 最短期限余 {RestructuringLeft} 月 · 连续收支平衡 {SolventMonths}/{RequiredSolventMonths} 月"
                    : MissedPayments > 0 ? $"破产预警 · 连续 {MissedPayments}/{DefaultThreshold} 月付不清经常开支" : "正常";
            }
        }
        public bool DutyFreeGrain;
        public int ExportBand; // 0/1/2 = 10%/5%/20% export duty
        public double GoodsSpent, GoodsSold, ExportDuty, InfluenceSpent;
        public double GiftsPaid, GiftsReceived, AidPaid, AidReceived;
        /// <summary>
        /// Any band other than 1 or 2 reads as 10 percent.
        /// </summary>
        public int ExportPercent { get { return ExportBand == 2 ? 20 : ExportBand == 1 ? 5 : 10; } }
        /// <summary>
        /// The treasury change since OpenBudget that operating cash and the tracked flows do not
        /// explain: spending is added back and receipts are subtracted. For example, opening 100,
        /// treasury 80, operating cash 10 and construction spent 30 give 80 - 100 - 10 + 30 = 0.
        /// </summary>
        public double OtherCash { get { return Treasury - OpeningTreasury - OperatingCash + ConstructionSpent - ConstructionRefunds + ReliefSpent + InfluenceSpent + GiftsPaid - GiftsReceived + GoodsSpent - GoodsSold - ExportDuty + AidPaid - AidReceived + ResearchSpent + RecruitmentSpent + ShipbuildingSpent; } }
        /// <summary>
        /// Must run at the start of each budget period. It snapshots the treasury, zeroes the
        /// shortfall and every flow OtherCash reads, and clears the statement flag.
        /// </summary>
        public void OpenBudget() { OpeningTreasury = Treasury; HasOperatingStatement = false; OperatingCash = BudgetShortfall = ResearchSpent = RecruitmentSpent = ShipbuildingSpent = GoodsSpent = GoodsSold = ExportDuty = InfluenceSpent = GiftsPaid = GiftsReceived = AidPaid = AidReceived = ConstructionSpent = ConstructionRefunds = ReliefSpent = 0; }
        /// <summary>
        /// For example, a base of 10 becomes 12 under Surtax and 8.5 under Light. TaxDistress moves
        /// the opposite way, by +3 and -2.
        /// </summary>
        public static double TaxMultiplier(TaxLevel policy) { return policy == TaxLevel.Surtax ? 1.20 : policy == TaxLevel.Light ? 0.85 : 1.00; }
        public static float TaxDistress(TaxLevel policy) { return policy == TaxLevel.Surtax ? 3f : policy == TaxLevel.Light ? -2f : 0f; }
        public static string TaxName(TaxLevel policy) { return policy == TaxLevel.Surtax ? "加征" : policy == TaxLevel.Light ? "轻税" : "常税"; }
        /// <summary>Tag whose banner colour the nation shows: its formed tag,
        /// unless that is a system identity.</summary>
        public string BannerTag { get { return !string.IsNullOrEmpty(FormedTag) && !WorldMap.IsSystemIdentity(FormedTag) ? FormedTag : Id; } }
        public Color Color = Color.white;
        public NationalReserve Reserve = new NationalReserve();
        public int Army, ManpowerMax, Manpower;
        public bool IsPlayer, IsAlive = true;
        public int Relationship;
        /// <summary>
        /// The count is derived from OwnedProvinceIds, so it is correct only while that list stays
        /// in step with province owners and holds no duplicates.
        /// </summary>
        public int ProvinceCount { get { return OwnedProvinceIds.Count; } }
        public List<int> OwnedProvinceIds = new List<int>();
        // FormedTag: tag the nation currently wears ("" = its own Id).
        // OverlordTag: liege tag ("" = independent).
        public string FormedTag = "", OverlordTag = "";
    }
}

/*
 * Tracks one nation's year. AnnualReview first records a snapshot of treasury, manpower, province
 * count, stability and researched technologies. CloseMonth must then run once per month, in order,
 * to add that month's flows into five accounts and note the largest trade delivery. In December it
 * turns the differences from the snapshot into the report fields. It also builds up to three
 * highlights (territory, technology, trade, then the largest account movements) and reopens the
 * snapshot for the next year. FiscalRecord holds opening and current values for an owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    [Serializable]
    public sealed class FiscalRecord
    {
        public string owner;
        public string major;
        public long openMonth;
        public int openMan, man, year, month;
        public double openCash, cash;
        public float openGrain, grain;
        public bool ready;
        public int[] provinces;
        public int[] grainLeaders;
        public float[] stocks;
        public float[] grainChanges;
    }

    [Serializable]
    public sealed class AnnualReview
    {
        [Serializable] public sealed class Item { public string text; public int province; public bool trade; public int tech = -1; }
        static readonly string[] AccountNames = { "经常收支", "建设及地方事务", "外贸净收入", "研究支出", "征募与造船支出" };
        public string owner;
        public List<Item> highlights = new List<Item>();
        public double[] accounts = new double[5];
        public long nextMonth;
        public long openingTech, openingUpper, openingExtra;
        public int firstMonth, openingMan, openingLand, landProvince, tradeProvince;
        public double openingCash, majorDelivery;
        public float openingStability;
        public bool hasReport;
        public int year, fromMonth, man, land;
        public double cash;
        public float stability;

        /// <summary>
        /// Takes the opening snapshot and clears the yearly trackers. Replacing the accounts array
        /// discards any sums already in progress.
        /// </summary>
        void Begin(Nation n, int month)
        {
            firstMonth = month;
            openingCash = n.Treasury;
            openingMan = n.Manpower;
            openingLand = n.ProvinceCount;
            openingStability = n.Stability;
            openingTech = n.TechMask.Low;
            openingUpper = n.TechMask.High;
            openingExtra = n.TechMask.Extra;
            landProvince = tradeProvince = 0;
            majorDelivery = 0;
            accounts = new double[AccountNames.Length];
        }
        /// <summary>
        /// Setting nextMonth to the current month makes the first CloseMonth of this same month
        /// continue the year instead of restarting it.
        /// </summary>
        public void Start(Nation nation, GameTime time) { owner = nation.Id; hasReport = false; nextMonth = time.TotalMonths; Begin(nation, time.Month); }
        /// <summary>
        /// Only the last province gained or lost is kept. Nothing is recorded until Start has set
        /// an owner.
        /// </summary>
        public void Transfer(Province p, string previous) { if (!string.IsNullOrEmpty(owner) && (p.OwnerId == owner || previous == owner)) landProvince = p.Id; }

        public void CloseMonth(GameState state, Nation n)
        {
            GameTime time = state.Time;
            // A different nation, a skipped or repeated month, or a missing or wrongly sized
            // account array starts a fresh year from this month and clears the report flag.
            if (owner != n.Id || nextMonth != time.TotalMonths || accounts == null || accounts.Length != AccountNames.Length)
            {
                owner = n.Id; hasReport = false; Begin(n, time.Month);
            }
            nextMonth = time.TotalMonths + 1;
            accounts[0] += n.OperatingCash;
            accounts[1] += n.ConstructionRefunds - n.ConstructionSpent - n.ReliefSpent;
            accounts[2] += n.GoodsSold + n.ExportDuty - n.GoodsSpent;
            accounts[3] -= n.ResearchSpent;
            accounts[4] -= n.RecruitmentSpent + n.ShipbuildingSpent;
            // majorDelivery is never reset between months, so this keeps the largest delivery of
            // the whole year. For a buyer it shows where the goods arrived; for a seller, where
            // they left.
            foreach (TradeReceipt receipt in state.Trade.Ledger)
                if (receipt.month == time.TotalMonths && receipt.delivered > 0 && (receipt.buyer == owner || receipt.seller == owner) && receipt.BuyerCost > majorDelivery)
                {
                    majorDelivery = receipt.BuyerCost;
                    tradeProvince = receipt.buyer == owner ? receipt.destination : receipt.source;
                }
            if (time.Month != 12) return;
            year = time.Year; fromMonth = firstMonth; hasReport = true;
            cash = n.Treasury - openingCash; man = n.Manpower - openingMan; land = n.ProvinceCount - openingLand;
            stability = n.Stability - openingStability;
            highlights = new List<Item>();
            if (landProvince != 0) highlights.Add(new Item { province = landProvince, text = "领土变更 · " + state.Map.ProvLabel(landProvince) });
            TechBits added = n.TechMask & ~new TechBits(openingTech, openingUpper, openingExtra);
            int count = 0; TechnologyTree.Node latest = null;
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                if ((added & TechnologyTree.Bit(node.Id)) != 0) { count++; latest = node; }
            if (latest != null) highlights.Add(new Item { tech = (int)latest.Id, text = $"完成 {count} 项科技 · {latest.Name}" });
            if (tradeProvince != 0) highlights.Add(new Item { province = tradeProvince, trade = true, text = $"最大一笔到货 · {state.Map.ProvLabel(tradeProvince)} · {majorDelivery:0.00} 金" });
            var movements = new List<int>();
            // Example: accounts {120, -5, 0.004, -30, -200} keep indices 0, 1, 3 and 4, which sort
            // to 4, 0, 3, 1. With one highlight already present, only -200.00 and +120.00 are
            // added.
            for (int i = 0; i < accounts.Length; i++) if (Math.Abs(accounts[i]) >= 0.01) movements.Add(i);
            movements.Sort((a, b) => Math.Abs(accounts[b]).CompareTo(Math.Abs(accounts[a])));
            foreach (int i in movements)
            {
                if (highlights.Count >= 3) break;
                highlights.Add(new Item { text = $"{AccountNames[i]} · {accounts[i]:+0.00;-0.00} 金" });
            }
            // Current values become next year's opening, so the next January continues without a
            // restart.
            Begin(n, 1);
        }
    }
}

/*
 * Serializable records for sieges, disrupted ports and monthly trade receipts. A receipt's cost,
 * shortfall and seller income are computed from its stored fields.
 */
using System;

namespace RiverOfHistory
{

    [Serializable] public sealed class ProvinceSiege { public int province, preparation, months; public string defender; public long lastMonth;
        /// <summary>
        /// MemberwiseClone makes a shallow field-by-field copy.
        /// </summary>
        public ProvinceSiege Copy() { return (ProvinceSiege)MemberwiseClone(); } }

    [Serializable]
    public sealed class TradeDisruption
    {
        public int port;
        public int recoveryMonths;
        public string owner;
    }

    [Serializable]
    public sealed class TradeReceipt
    {
        public long month;
        public int source, destination, installment;
        public string buyer, seller, status;
        public RegionalTrade.Good good;
        public float ordered, delivered;
        public double payment, freight, duty;
        /// <summary>
        /// Example: payment 10, freight 2 and duty 1 give a cost of 13.
        /// </summary>
        public double BuyerCost { get { return payment + freight + duty; } }
        /// <summary>
        /// Over-delivery gives zero, never a negative shortfall.
        /// </summary>
        public float Shortfall { get { return UnityEngine.Mathf.Max(0, ordered - delivered); } }

        // Customs go to the exporting government's receipts.
        public double SellerIncome { get { return buyer == seller ? 0 : payment + duty; } }
    }
}

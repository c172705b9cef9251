/*
 * A fixed trade route over a chain of provinces. Its land freight and its revenue after blockade
 * or recovery cuts are computed once, at construction.
 */
using UnityEngine;

namespace RiverOfHistory
{
    public sealed class RegionalTradeRoute
    {
        public readonly int[] Provinces;
        public readonly bool MaritimeHub, Blockaded, Recovering;
        public readonly Vector2[] SeaLine;
        public readonly double Gross, Revenue;
        public readonly double LandFreight;

        public RegionalTradeRoute(int[] provinces, bool port, bool blockaded, int recoveryMonths, double gross, Vector2[] seaLine = null, double? landFreight = null)
        {
            Provinces = provinces;
            // The default is 0.08 per link between consecutive provinces, so four provinces give
            // 0.24.
            LandFreight = landFreight ?? 0.08 * (provinces.Length - 1);
            MaritimeHub = port;
            SeaLine = seaLine;
            Blockaded = blockaded;
            // A blockade outranks recovery, so Recovering is never true while Blockaded is.
            Recovering = !blockaded && recoveryMonths > 0;
            Gross = gross;
            Revenue = Net(gross, blockaded, recoveryMonths);
        }

        internal static double Net(double gross, bool blocked, int recoveryMonths)
        {
            // A blockade keeps 30% of gross. Otherwise each recovery month removes 15%, so gross
            // 100 with two months gives 70.
            return gross * (blocked ? 0.3 : 1 - 0.15 * recoveryMonths);
        }
    }
}

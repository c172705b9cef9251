/*
 * Civic reforms are stored as one bit per law index in ReformMask, and CompromiseMask marks the
 * laws passed in their compromise form. Blocker checks a proposal against the game mode, nation
 * state, required technology, cost and class votes, and returns the first failure or null. Pass
 * applies a proposal only when Blocker returns null, then charges the treasury and recomputes
 * resources. Review passes at most one affordable law on the nation's behalf.
 */
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>Class loyalty and permanent civic reforms.</summary>
    public static class CivicReforms
    {
        public static readonly string[] Names = { "统一商税", "地方公仓" };
        public static readonly TechId[] Requires = { TechId.CouncilCharters, TechId.PublicHearings };
        /// <summary>
        /// Law 0 maps to bit 1 and law 1 to bit 2, so the law index must stay below the width of
        /// the int mask.
        /// </summary>
        public static bool Passed(Nation n, int law) => (n.ReformMask & (1 << law)) != 0;

        // Positive values support; negative values oppose.  Columns follow SocialClass order.
        static readonly int[,] Interests = {
            { 2, 6, 12, 3, -12, -4 },
            { 12, 3, -6, 4, -8, 2 }
        };
        /// <summary>
        /// A compromise adds 14 for Gentry and 6 for Military and halves every other class; integer
        /// division truncates toward zero, so -12 becomes -6 and 3 becomes 1.
        /// </summary>
        static int Interest(int law, SocialClass group, bool compromise)
        {
            int v = Interests[law, (int)group];
            if (!compromise) return v;
            return group == SocialClass.Gentry ? v + 14
                 : group == SocialClass.Military ? v + 6 : v / 2;
        }
        /// <summary>
        /// Each passed law contributes its interest, taken in compromise form when that law's
        /// compromise bit is set; with no laws passed the result is 0.
        /// </summary>
        public static int Alignment(Nation n, SocialClass group)
        {
            int v = 0;
            for (int law = 0; law < Names.Length; law++) if (Passed(n, law))
                v += Interest(law, group, (n.CompromiseMask & (1 << law)) != 0);
            return v;
        }
        /// <summary>
        /// Returns 100 until law 0 passes, then 8 for the full form or 12 for the compromise.
        /// </summary>
        public static int TariffCap(Nation n) => !Passed(n, 0) ? 100
            : (n.CompromiseMask & 1) == 0 ? 8 : 12;
        public static int GrainCapacity(Nation n) => !Passed(n, 1) ? 0
            : (n.CompromiseMask & 2) == 0 ? 2 : 1;
        /// <summary>
        /// Current support plus the law's interest is clamped to 0–100, so large interests cannot
        /// push a vote outside that range.
        /// </summary>
        public static float Vote(Nation n, int law, SocialClass group, bool compromise) =>
            Mathf.Clamp(n.Loyalty.Support(group) + Interest(law, group, compromise), 0f, 100f);
        public static int Votes(Nation n, int law, bool compromise)
        {
            // A class counts as voting yes at exactly 50 or more.
            int v = 0; for (int g = 0; g < CivilianSystem.ClassNames.Length; g++)
                if (Vote(n, law, (SocialClass)g, compromise) >= 50f) v++;
            return v;
        }
        /// <summary>
        /// Law 0 costs 18 and law 1 costs 24, plus 6 for a compromise; for example, law 1 as a
        /// compromise costs 30.
        /// </summary>
        public static int Cost(int law, bool compromise) => (law == 0 ? 18 : 24) + (compromise ? 6 : 0);
        public static string Blocker(GameState s, Nation n, int law, bool compromise)
        {
            // The uint cast also rejects negative law indexes, so the array lookups below never go
            // out of range.
            if (s.HistoricalMode || s.IsObserver || n == null || !n.IsAlive || (uint)law >= Names.Length)
                return "无法提出改革";
            if (Passed(n, law)) return "已立法";
            if (!TechnologyTree.Has(n, Requires[law])) return "需研究" + TechnologyTree.Get(Requires[law]).Name;
            if (n.Restructuring || n.Treasury < Cost(law, compromise)) return "财政不足";
            return Votes(n, law, compromise) >= 4 ? null : "须获四个阶级支持";
        }
        public static string Pass(GameState s, Nation n, int law, bool compromise)
        {
            string err = Blocker(s, n, law, compromise); if (err != null) return err;
            // The compromise bit is only ever set, never cleared, so the form a law passed in
            // stays fixed.
            n.ReformMask |= 1 << law; if (compromise) n.CompromiseMask |= 1 << law;
            // The same cost leaves the treasury and is added to ReliefSpent.
            n.Treasury -= Cost(law, compromise); n.ReliefSpent += Cost(law, compromise);
            s.RecomputeResources(n); return Names[law] + "通过并生效";
        }
        public static void Review(GameState s, Nation n)
        {
            for (int law = 0; law < Names.Length; law++)
            {
                // The full form is chosen when it already has four votes; otherwise the compromise
                // is tried. The extra 40 keeps a reserve, and the early return limits each review
                // to one law.
                bool compromise = Votes(n, law, false) < 4;
                if (n.Treasury >= Cost(law, compromise) + 40 && Blocker(s, n, law, compromise) == null)
                { Pass(s, n, law, compromise); return; }
            }
        }
    }
}

/*
 * Holds a nation's reserve counters and the fixed table of national policies, with the rules for
 * adopting, restoring and automatically choosing a policy. Each rule is looked up in All by its
 * NationalPolicy value. Adopt sets the nation's policy and locks it for a minimum term. Review
 * makes the choice for computer nations once that term has run out.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    [Serializable] public sealed class NationalReserve
    {
        public int called, active, rest;
        public bool releasing; public long reviewed = long.MinValue;
        /// <summary>
        /// Loss is clamped to the army and removes active in proportion. With an army of 100,
        /// active 40 and a loss of 25, active loses round(25/100 × 40) = 10 and becomes 30, and the
        /// army becomes 75. Active is then capped at the remaining army.
        /// </summary>
        public void Loss(Nation n, int loss) { loss = Mathf.Clamp(loss, 0, n.Army); if (active > 0 && n.Army > 0) active -= Math.Min(active, Mathf.RoundToInt((float)loss / n.Army * active)); n.Army -= loss; active = Math.Min(active, n.Army); }
    }
    public sealed class NationalPolicyRule
    {
        public const int Term = 12;
        public readonly NationalPolicy Id; public readonly string Name, Effect; public readonly TechId? Requires; public readonly int MonthlyCost;
        /// <summary>
        /// Minimum term is 9 months with CabinetRules, otherwise 12. Restore clamps remaining
        /// months to 12.
        /// </summary>
        public static int MinimumTerm(Nation n) => TechnologyTree.Has(n, TechId.CabinetRules) ? 9 : Term;
        NationalPolicyRule(NationalPolicy id, string name, string effect, TechId? requires, int monthlyCost) { Id = id; Name = name; Effect = effect; Requires = requires; MonthlyCost = monthlyCost; }
        /// <summary>
        /// Indexes All by the enum value, so the order of All must match the NationalPolicy
        /// numbering.
        /// </summary>
        public static NationalPolicyRule Current(Nation n) => All[(int)n.Policy];
        public bool Unlocked(Nation n) => Requires == null || TechnologyTree.Has(n, Requires.Value);
        /// <summary>
        /// Returns null when the policy may be adopted. A paid policy also needs treasury for one
        /// month's cost and no restructuring. None has no cost, so only the term and the
        /// same-policy check can block it.
        /// </summary>
        public string Blocker(GameState state, Nation n)
        {
            if (state.HistoricalMode || state.IsObserver || n == null || !n.IsAlive) return "仅限沙盒中的在世国家";
            if (n.Policy == Id) return "执行中"; if (!Unlocked(n)) return "需要" + TechnologyTree.Get(Requires.Value).Name;
            if (n.PolicyMonths > 0) return "还需执行 " + n.PolicyMonths + " 月";
            if (MonthlyCost > 0 && (n.Restructuring || n.Treasury < MonthlyCost)) return "国库不足或正在破产整顿"; return null;
        }
        /// <summary>
        /// None gets zero months, so the nation can leave it at once.
        /// </summary>
        public string Adopt(GameState state, Nation n) { var blocker = Blocker(state, n); if (blocker != null) return blocker; n.Policy = Id; n.PolicyMonths = Id == NationalPolicy.None ? 0 : MinimumTerm(n); state.RecomputeResources(n); return "已实行" + Name + "，下次月结按新政策结算"; }
        public static void Restore(Nation n, int id, int remaining, bool historical)
        {
            // An invalid id, or a historical game, falls back to the first rule, and a locked
            // policy falls back to None.
            var rule = !historical && (uint)id < All.Length ? All[id] : All[0]; n.Policy = rule.Unlocked(n) ? rule.Id : NationalPolicy.None;
            n.PolicyMonths = n.Policy == NationalPolicy.None ? 0 : Mathf.Clamp(remaining, 0, Term);
        }
        public static void Review(GameState state, Nation n)
        {
            if (n.PolicyMonths > 0) return;
            // The current policy's cost is added back, so candidates are judged against the budget
            // without it.
            var chosen = NationalPolicy.None; double operating = state.OperatingNet(n, n.Income, n.Expenses, n.BuildingMaintenance) + Current(n).MonthlyCost;
            if (!n.Restructuring && n.MissedPayments == 0 && n.Treasury >= 24)
            {
                // Priority order: Reserves when manpower is below half its maximum, then
                // Scholarship when research is active, then Agriculture. If none fits, the choice
                // is None.
                if (n.Manpower * 2 < n.ManpowerMax && operating >= 2 && TechnologyTree.Has(n, TechId.Logistics)) chosen = NationalPolicy.Reserves;
                else if (TechnologyTree.Active(n) != null && operating >= 2 && TechnologyTree.Has(n, TechId.Printing)) chosen = NationalPolicy.Scholarship;
                else if (operating >= 1 && TechnologyTree.Has(n, TechId.GrainStorage)) chosen = NationalPolicy.Agriculture;
            }
            // Adopt may still be refused by Blocker, and in that case the nation silently keeps
            // its policy.
            if (n.Policy != chosen) All[(int)chosen].Adopt(state, n);
        }
        public static readonly NationalPolicyRule[] All =
        {
            new NationalPolicyRule(NationalPolicy.None, "常规施政", "停止专项拨款", null, 0),
            new NationalPolicyRule(NationalPolicy.Agriculture, "劝课农桑", "各省月产粮 +8%", TechId.GrainStorage, 1),
            new NationalPolicyRule(NationalPolicy.Scholarship, "兴学拨款", "研究速度 +15 个百分点", TechId.Printing, 2),
            new NationalPolicyRule(NationalPolicy.Reserves, "整训后备", "全国月人力恢复 ×1.15", TechId.Logistics, 2),
        };
    }
}

/*
 * Builds the list of current relations between a root nation and every other living, landed,
 * non-system nation, with one entry per nation. Each relation found adds its label to that
 * nation's entry, and the first relation found sets the entry's title and priority. Nations with
 * no relation that the diplomacy system still lists as relevant get a low-priority generic entry.
 * The result is sorted by priority and then by tag.
 */
using System;
using System.Collections.Generic;

namespace RiverOfHistory
{
    // Current relations shown in diplomacy as pedigree facts, rather than
    // rating labels such as "neutral" or "friendly".
    public sealed class DiplomaticTie
    {
        /// <summary>
        /// Nation id of the other party. Details holds every label joined by a separator, while
        /// Title keeps only the first label.
        /// </summary>
        public string Tag;
        public string Title;
        public string Details;
        public int Priority;

        /// <summary>
        /// Returns an empty list when root names no nation; otherwise it contains only nations with
        /// at least one entry.
        /// </summary>
        public static List<DiplomaticTie> ListFor(GameState s, string root)
        {
            // Formats a month count as year and month, dropping the sign of negative years and
            // prefixing the era marker instead.
            string Date(long month)
            {
                var t = new GameTime { TotalMonths = month };
                return (t.Year < 0 ? "前" : "") + Math.Abs(t.Year) + "年" + t.Month + "月";
            }
            var list = new List<DiplomaticTie>();
            Nation rootNation = s.Map.GetNation(root);
            if (rootNation == null) return list;
            DiplomacySystem d = s.Diplomacy;
            // Only used for the fallback entry at the end of the loop, so membership here never
            // creates a stronger relation.
            var relevant = new HashSet<string>(d.RelevantTo(root, 24));
            foreach (Nation nation in s.Map.Nations.Values)
            {
                string id = nation.Id;
                if (id == root || !nation.IsAlive || nation.ProvinceCount == 0 ||
                    WorldMap.IsSystemIdentity(id)) continue;
                        DiplomaticTie tie = null;
                        // The checks below run in ascending priority order, so Priority and Title
                        // come from the most urgent relation; later matches only extend Details.
                        void Add(int priority, string name)
                        {
                            if (tie == null)
                                tie = new DiplomaticTie { Tag = id, Priority = priority,
                                    Title = name, Details = name };
                            else tie.Details += "  ·  " + name;
                        }
                        if (d.AtWar(root, id)) Add(0, "交战");
                        if (rootNation.OverlordTag == id) Add(1, "宗主国");
                        if (nation.OverlordTag == root) Add(1, "附属国");
                        if (d.IsAllied(root, id)) Add(2, "同盟");
                        if (d.GuaranteeOf(root)?.beneficiary == id)
                        {
                            Add(2, "中心国保障对方");
                            // Add has just run, so tie is non-null here, and the explanatory note
                            // attaches directly after the guarantee label.
                            tie.Details += "（对方遭直接宣战时，中心国加入守方）";
                        }
                        if (d.GuaranteeOf(id)?.beneficiary == root)
                        {
                            Add(2, "对方保障中心国");
                            tie.Details += "（中心国遭直接宣战时，对方加入守方）";
                        }
                        if (d.HasMarriage(root, id)) Add(3, "王室联姻");
                        if (d.HasNap(root, id)) Add(3, "互不侵犯");
                        if (d.IsTruce(root, id))
                        {
                            // Label choice: if the expiry month has passed, or the authored truce
                            // year is still ahead and expiry falls in an earlier year, only the
                            // authored year is shown; otherwise the exact expiry month is shown.
                            // Example: now year 100, TruceUntil 105, expiry in year 103 gives the
                            // year-only form with 105.
                            long expiry = s.Conflict.TruceExpiry(root, id);
                            int diploYear = d.TruceUntil(root, id);
                            // `TruceExpiry` is the effective upper bound. A conquest
                            // miscount may outlive the authored truce, and the tie
                            // must then state the real expiry.
                            Add(4, "停战至" + (expiry <= s.Time.TotalMonths ||
                                diploYear>s.Time.Year && new GameTime{TotalMonths=expiry}.Year<diploYear ?
                                (diploYear<0?"前":"")+Math.Abs(diploYear)+"年":Date(expiry)));
                        }
                        // Treaty kinds 0 to 2 come from casting the loop index, and the label is
                        // picked from the same index, so the two must change together.
                        for (int k = 0; k < 3; k++)
                        {
                            var treaty=s.Maritime.Find(root,id,(MaritimeTreatyKind)k);
                            if(treaty!=null)Add(5,(k==1?"港口准入":k==0?"通商":"通商特许")+"至"+Date(treaty.until));
                        }
                        if (tie == null && relevant.Contains(id)) Add(6, "一般往来");
                        if (tie != null) list.Add(tie);
            }
            // Equal priorities fall back to ordinal tag order, which keeps the list order
            // independent of dictionary enumeration.
            list.Sort((a, b) => a.Priority == b.Priority
                ? string.CompareOrdinal(a.Tag, b.Tag) : a.Priority.CompareTo(b.Priority));
            return list;
        }
    }
}

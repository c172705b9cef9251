/*
 * Tracks player-built links between adjacent provinces, stored under an unordered province pair so
 * (a,b) and (b,a) share one entry. Blocker checks adjacency, ownership, upgrade order, terrain,
 * technology and treasury; Start then reuses or creates the link, charges the price and sets the
 * months left. Advance counts down once per game month and moves the work into built, invalidating
 * trade. Active reports the built kind only while both ends share one owner and neither is held,
 * and Freight and Control are derived from it. Export and Restore carry links through saves, and
 * Transfer cancels other nations' work when a province changes hands.
 */
using System;
using System.Collections.Generic;

namespace RiverOfHistory
{
    // 陆路联结（道路/桥梁/运河）为玩家自建，须遵循科技与预算前提。
    [Serializable]
    public sealed class LandLink
    {
        public int a;
        public int b;
        /// <summary>
        /// Months of work remaining; zero means nothing is underway, and Restore accepts a row only
        /// if left &gt; 0 exactly when work is not None.
        /// </summary>
        public int left;
        /// <summary>
        /// Kind already finished; work is the kind under construction and replaces built when left
        /// reaches zero, so an upgrade keeps the old kind usable meanwhile.
        /// </summary>
        public LinkKind built;
        public LinkKind work;
        /// <summary>
        /// Nation id that started the current work; it is cleared on completion or cancellation,
        /// and the countdown only runs while both ends stay domestic to this id.
        /// </summary>
        public string builder;
    }

    public sealed class TransportNetwork
    {
        /// <summary>
        /// Names, Cost and Months are indexed by (int)LinkKind, with index 0 as None; Price,
        /// Duration, Start and Restore all read them that way.
        /// </summary>
        public static readonly string[] Names = { "未修建", "道路", "桥梁", "运河" };
        public static readonly int[] Cost = { 0, 15, 24, 42 };
        public static readonly int[] Months = { 0, 3, 5, 8 };

        readonly GameState state;
        readonly Dictionary<(int, int), LandLink> links = new();
        /// <summary>
        /// Lazy cache of river-crossing results per unordered pair, filled by River and never
        /// cleared.
        /// </summary>
        readonly Dictionary<(int, int), bool> rivers = new();
        public IEnumerable<LandLink> Links => links.Values;
        /// <summary>
        /// Total month count at the last Advance, so repeated calls within one month do nothing.
        /// </summary>
        long lastMonth;
        public TransportNetwork(GameState game) { state = game; }

        /// <summary>
        /// Orders the pair, so Key(5, 2) and Key(2, 5) both give (2, 5).
        /// </summary>
        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
        public LandLink Find(int a, int b) => links.TryGetValue(Key(a, b), out var link) ? link : null;
        public bool River(int a, int b)
        {
            var key = Key(a, b);
            if (!rivers.TryGetValue(key, out var value))
            {
                // The crossing test takes an ordered pair, so both directions are tried and the
                // result is stored under the unordered key.
                value = TacticalTerrain.TryRiverCrossing(state.Map, a, b, out _)
                    || TacticalTerrain.TryRiverCrossing(state.Map, b, a, out _);
                rivers[key] = value;
            }
            return value;
        }
        /// <summary>
        /// A province counts as near water if it is coastal or any neighbour lies across a river
        /// from it.
        /// </summary>
        bool Water(Province p) { if (p.IsCoastal) return true; foreach (var n in state.Map.Adjacent(p.Id)) if (River(p.Id, n)) return true; return false; }

        /// <summary>
        /// True only for a non-empty tag owning both provinces with neither held in Conflict; a
        /// missing province gives a null owner and fails.
        /// </summary>
        bool Domestic(int a, int b, string tag) => !string.IsNullOrEmpty(tag)
            && state.Map.GetProvinceById(a)?.OwnerId == tag
            && state.Map.GetProvinceById(b)?.OwnerId == tag
            && !state.Conflict.IsHeld(a)
            && !state.Conflict.IsHeld(b);
        public LinkKind Active(int a, int b)
        {
            if (links.Count == 0) return LinkKind.None;
            var link = Find(a, b);
            // Uses the owner of a as the tag, so a built link goes dormant whenever the ends have
            // different owners or either is held, and returns once that clears.
            if (link == null || link.built == LinkKind.None || !Domestic(a, b, state.Map.GetProvinceById(a)?.OwnerId)) return LinkKind.None;
            return link.built;
        }
        public int Control(Province p)
        {
            if (links.Count == 0) return 0;
            int best = 0;
            // A flag, not a count: 1 if any neighbour has an active link, otherwise 0.
            foreach (var n in state.Map.Adjacent(p.Id)) if (Active(p.Id, n) != LinkKind.None) best = 1;
            return best;
        }
        public double Freight(int a, int b) => Active(a, b) switch
        {
            LinkKind.Road => 0.06,
            LinkKind.Bridge => 0.05,
            LinkKind.Canal => 0.03,
            _ => 0.08,
        };
        public static int Price(Nation nation, TechBits mask, LinkKind kind)
        {
            // Only the tech matching the kind gives a discount; a canal with LockSurvey and an
            // Engineer advisor costs 42 - 6 - 2 = 34.
            int prerequisiteDiscount = kind == LinkKind.Road && TechnologyTree.Has(mask, TechId.GravelBeds) ? 3
                : kind == LinkKind.Bridge && TechnologyTree.Has(mask, TechId.SpanTemplates) ? 4
                : kind == LinkKind.Canal && TechnologyTree.Has(mask, TechId.LockSurvey) ? 6 : 0;
            return Cost[(int)kind] - prerequisiteDiscount - (CivilianSystem.AdvisorFor(nation).Field == CivilianSystem.Expertise.Engineer ? 2 : 0);
        }
        public static int Duration(TechBits mask, LinkKind kind)
        {
            int reliefs = kind == LinkKind.Road && TechnologyTree.Has(mask, TechId.RelayPosts) ? 1
                : kind == LinkKind.Bridge && TechnologyTree.Has(mask, TechId.BridgeHoists) ? 1
                : kind == LinkKind.Canal && TechnologyTree.Has(mask, TechId.SteamDredging) ? 2 : 0;
            // A canal with SteamDredging takes 8 - 2 = 6 months.
            return Months[(int)kind] - reliefs;
        }
        public string Blocker(Province a, Province b, LinkKind kind)
        {
            var n = state.Player;
            if (n == null || a == null || b == null || a.IsSea || b.IsSea || a.Id == b.Id || Array.IndexOf(state.Map.Adjacent(a.Id), b.Id) < 0 || !Domestic(a.Id, b.Id, n.Id)) return "需相邻且由本国控制";
            if (kind is not (LinkKind.Road or LinkKind.Bridge or LinkKind.Canal)) return "工程无效";
            var link = Find(a.Id, b.Id);
            if (link != null && link.left > 0) return "施工中";
            // A road needs no link on the pair at all; a bridge or canal needs a finished road as
            // the current built kind, so neither can be laid over a bridge or canal.
            if (kind == LinkKind.Road ? link != null : link?.built != LinkKind.Road) return kind == LinkKind.Road ? "已有道路" : "需已建道路";
            if (kind == LinkKind.Bridge && !River(a.Id, b.Id)) return "无跨河路线";
            if (kind == LinkKind.Canal && (!ProvinceDevelopment.CanIrrigate(a) || !ProvinceDevelopment.CanIrrigate(b) || (!Water(a) && !Water(b)))) return "需两端平坦且邻水";
            // Roads and bridges both require Roads; canals require CivilEngineering.
            var tech = kind == LinkKind.Canal ? TechId.CivilEngineering : TechId.Roads;
            if (!TechnologyTree.Has(n, tech)) return "需" + TechnologyTree.Get(tech).Name;
            if (n.Treasury < Price(n, n.TechMask, kind)) return "国库不足";
            return null;
        }
        public string Start(Province a, Province b, LinkKind kind)
        {
            var reason = Blocker(a, b, kind);
            if (reason != null) return reason;
            // Reusing an existing link keeps its built road in service while the upgrade is under
            // way.
            var link = Find(a.Id, b.Id) ?? new LandLink { a = a.Id, b = b.Id };
            links[Key(a.Id, b.Id)] = link;
            link.builder = state.Player.Id;
            link.work = kind;
            link.left = Duration(state.Player.TechMask, kind);
            int price = Price(state.Player, state.Player.TechMask, kind);
            state.Player.Treasury -= price;
            state.Player.ConstructionSpent += price;
            return Names[(int)kind] + "开工，预计 " + link.left + " 个月完工。";
        }
        internal void Advance()
        {
            // In historical mode lastMonth is not updated and nothing counts down.
            if (lastMonth == state.Time.TotalMonths || state.HistoricalMode) return;
            lastMonth = state.Time.TotalMonths;
            foreach (var link in links.Values)
                if (link.left > 0 && Domestic(link.a, link.b, link.builder) && --link.left <= 0)
                {
                    link.built = link.work;
                    link.work = LinkKind.None;
                    link.builder = null;
                    state.Trade.Invalidate();
                }
        }
        /// <summary>
        /// Copies the collection into a new array; the LandLink objects themselves are the live
        /// ones.
        /// </summary>
        public LandLink[] Export() => new List<LandLink>(links.Values).ToArray();
        internal void Restore(LandLink[] rows)
        {
            links.Clear();
            // Set before the early return so Advance does not tick again in the month the save was
            // loaded.
            lastMonth = state.Time.TotalMonths;
            if (rows == null || state.HistoricalMode) return;
            foreach (var row in rows)
                if (row != null && row.a != row.b && row.built is >= LinkKind.None and <= LinkKind.Canal
                    && row.work is >= LinkKind.None and <= LinkKind.Canal && row.left >= 0 && row.left <= Months[(int)row.work]
                    && (row.left > 0) == (row.work != LinkKind.None) && !(state.Map.GetProvinceById(row.a)?.IsSea ?? true) && !(state.Map.GetProvinceById(row.b)?.IsSea ?? true)
                    && Array.IndexOf(state.Map.Adjacent(row.a), row.b) >= 0)
                    links[Key(row.a, row.b)] = row;
        }
        // 攻占后非新主人发起的在建工程作废；已完工的交通保留。
        internal void Transfer(Province p, string former)
        {
            if (links.Count == 0) return;
            foreach (var n in state.Map.Adjacent(p.Id))
            {
                var link = Find(n, p.Id);
                // Skips idle links and work started by the province's current owner.
                if (link == null || link.left == 0 || link.builder == p.OwnerId) continue;
                link.work = LinkKind.None; link.left = 0; link.builder = null;
                // A link that never finished anything is removed entirely, which matches Blocker's
                // rule that a new road needs no link on the pair.
                if (link.built == LinkKind.None) links.Remove(Key(n, p.Id));
            }
        }
    }
}

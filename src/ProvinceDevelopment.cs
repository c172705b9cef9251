/*
 * Keeps one lazily created Site per province, holding installed building levels, local control,
 * one construction job, an integration policy, a council flag and a settlement supply port. The
 * static Buildings table turns a level into costs and effects. OperatingLevel and
 * SiteOperatingLevel decide how many installed levels actually work under current control,
 * technology and local prerequisites, and Economy folds all working levels into one LocalEconomy
 * value. Player and computer actions pass BlockReason before Start spends treasury, and
 * AdvanceMonth then raises control, ticks jobs and recomputes resources for the affected nations.
 * Export and Restore carry the sites through saves, and Restore checks every saved field before
 * using it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RiverOfHistory
{
    /// <summary>
    /// Uses the existing cash budget as province development: buildings raise local tax efficiency,
    /// manpower and occupation control. Worked monthly and serialized through the autosave.
    /// </summary>
    public sealed class ProvinceDevelopment
    {
        /// <summary>
        /// Every query into the map, clock, rebels, civilians, shipping, trade and diplomacy goes
        /// through this reference.
        /// </summary>
        private readonly GameState _state;
        /// <summary>
        /// Per-province records keyed by province id. An absent entry means nothing built, no job
        /// and full control of 100. Outside Restore, only Ensure and LimitControl add entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ProvinceDevelopment.Site> _sites = new System.Collections.Generic.Dictionary<int, ProvinceDevelopment.Site>();
        /// <summary>
        /// Holds HasRiverApproach answers by province id. It is filled on the first query and
        /// consulted before the map on later calls.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, bool> _riverApproaches = new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// Nations whose resources AdvanceMonth must recompute after its pass. It is a set, so a
        /// nation is recomputed once even when several of its provinces changed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Nation> _changed = new System.Collections.Generic.HashSet<Nation>();
        public ProvinceDevelopment(GameState state)
        {
            this._state = state;
        }
        /// <summary>
        /// Default control needed for levels 1 and 2 of most buildings. It is also the threshold
        /// below which the computer player favours control buildings, and the scale of the
        /// ResearchBonus curve.
        /// </summary>
        public const int ActivationControl = 60;
        /// <summary>
        /// Cap applied to control when a province changes hands. It is also the lower entry control
        /// for buildings that themselves restore control (Office, Outpost), so those can be started
        /// in freshly taken land.
        /// </summary>
        public const int OccupiedControl = 45;
        public enum Branch { Economy, Research, Manpower, Control, Defense, Logistics }
        /// <summary>
        /// None means no request; the other values are carried out by civilian relief, a maritime
        /// escort or an autonomy policy in AcceptPetition.
        /// </summary>
        public enum Petition { None, Grain, Escort, Autonomy }
        /// <summary>
        /// Absolute stats of one building level, not increments: Economy adds a tier's guard, cover
        /// and tax exactly as they stand. Building.At derives levels 1 and 2, and higher levels
        /// come from the hand-set advanced table.
        /// </summary>
        public readonly struct Tier
        {
            public readonly TechId Required;
            public readonly int Price;
            public readonly int Months;
            public readonly int Guard;
            public readonly int Melee;
            public readonly int Ranged;
            public readonly int Landing;
            public readonly int Service;
            public readonly double Upkeep;
            public readonly double Tax;
            public Tier(TechId required, int price, int months, double upkeep, int guard = 0, int melee = 0, int ranged = 0,
                int landing = 0, int service = 0, double tax = 0.0) { Required = required; Price = price; Months = months; Upkeep = upkeep;
                Guard = guard; Melee = melee; Ranged = ranged; Landing = landing; Service = service; Tax = tax; }
        }
        /// <summary>
        /// Static definition of one building type. The base fields describe level 1; At scales them
        /// for level 2 and hands out the advanced tiers for level 3 and above.
        /// </summary>
        public sealed class Building
        {
            public readonly BuildingId Id;
            public readonly Branch Category;
            public readonly string Name;
            public readonly string Effect;
            public readonly TechId Required;
            public readonly int Cost;
            public readonly int Months;
            public readonly int Science;
            public readonly int Recovery;
            public readonly int Manpower;
            public readonly int Control;
            public readonly int Guard;
            public readonly int MeleeCover;
            public readonly int RangedCover;
            public readonly int LandingCover;
            public readonly int Supply;
            public readonly double Maintenance;
            public readonly double Tax;
            public readonly double Production;
            /// <summary>
            /// Hand-set tiers for level 3 upward, with index 0 being level 3; empty when the
            /// building stops at level 2.
            /// </summary>
            private readonly Tier[] _advanced;
            /// <summary>
            /// Two derived levels plus one per advanced tier. Fort, with two advanced tiers, tops
            /// out at 4; Market tops out at 2.
            /// </summary>
            public int MaxLevel { get { return 2 + _advanced.Length; } }
            public Building(BuildingId id, Branch category, string name, string effect, TechId required, int cost, int months,
                double maintenance, double tax = 0.0, double production = 0.0, int science = 0, int recovery = 0, int manpower = 0,
                int control = 0, int guard = 0, int meleeCover = 0, int rangedCover = 0, int landingCover = 0, int supply = 0, Tier[] advanced = null)
            {
                Id = id; Category = category; Name = name; Effect = effect; Required = required;
                Cost = cost; Months = months; Maintenance = maintenance; Tax = tax; Production = production;
                Science = science; Recovery = recovery; Manpower = manpower; Control = control; Guard = guard;
                MeleeCover = meleeCover; RangedCover = rangedCover; LandingCover = landingCover; Supply = supply;
                // An empty array instead of null lets MaxLevel and At work without null checks.
                _advanced = advanced ?? Array.Empty<Tier>();
            }
            /// <summary>
            /// Level 0 yields an all-zero tier, which callers rely on when they subtract the
            /// current level from the next one. Callers must keep level within 0..MaxLevel;
            /// BlockReason and Restore hold that bound for stored and started levels.
            /// </summary>
            public Tier At(int level)
            {
                if (level == 0)
                {
                    return default(Tier);
                }
                if (level > 2)
                {
                    return _advanced[level - 3];
                }
                // Service is a generic per-level benefit whose meaning depends on the building
                // (see EffectAt). It is two per level for Arsenal, six per level for EngineerCamp
                // and equal to the level otherwise.
                int service = Id == BuildingId.Arsenal ? 2 * level
                    : Id == BuildingId.EngineerCamp ? 6 * level : level;
                // Level 2 costs one and a half times level 1, rounded up, takes two more months,
                // and doubles upkeep and effects, and both levels need the same technology. Fort
                // (cost 36, 9 months, ranged 12) at level 2 costs (108+1)/2 = 54 over 11 months,
                // with upkeep .32 and ranged cover 24. Level 3 is the hand-set tier: 82 gold, 14
                // months, ranged 31.
                return new Tier(Required, level == 1 ? Cost : (Cost * 3 + 1) / 2, Months + (level == 1 ? 0 : 2), Maintenance * level,
                    Guard * level, MeleeCover * level, RangedCover * level, LandingCover * level, service, Tax * level);
            }
            /// <summary>
            /// Both Price and Duration take the level being built, which is the installed level +
            /// 1.
            /// </summary>
            public int Price(int nextLevel) { return At(nextLevel).Price; }
            public int Duration(int nextLevel) { return At(nextLevel).Months; }
            /// <summary>
            /// Levels 1 and 2 need 60 control, or 45 for buildings with a Control bonus. Level 3
            /// needs 70 and each further level 10 more, so Fort level 4 needs 80.
            /// </summary>
            public int MinimumControl(int level)
            {
                return level < 3 ? (Control > 0 ? OccupiedControl : ActivationControl) : 70 + (level - 3) * 10;
            }
            /// <summary>
            /// Builds the display text for a level, either from the scaled values of At or from
            /// base fields multiplied by the level. Buildings without a case fall back to the
            /// static Effect text. Granary shows 78 at level 1 and 88 at level 2, and the
            /// BridgeStation surcharge drops from 10% to 0% at level 2.
            /// </summary>
            public string EffectAt(int level)
            {
                var v = At(level);
                switch (Id)
                {
                    case BuildingId.Fort: return $"守备额度 +{v.Guard}k · 防区远程减伤 {v.Ranged}%";
                    case BuildingId.Walls: return $"防区近战减伤 {v.Melee}%（受防区上限约束）";
                    case BuildingId.CoastalWorks: return $"抗登陆时防区额外减伤 {v.Landing}%";
                    case BuildingId.Arsenal: return $"步战兵种每批少花 {v.Service} 金";
                    case BuildingId.Shipyard: return $"造船少花 {v.Service} 金 · 每月修复 {v.Service} 艘";
                    case BuildingId.EngineerCamp: return $"由本省发起陆攻 · 削弱工事 {v.Service} 个百分点";
                    case BuildingId.Irrigation: return $"有效生产 +{v.Service} · 税基 +{v.Tax:0.00} · 民粮基数 +{level * .08f:0.00}";
                    case BuildingId.School: return $"科研投入 +{Science * level} · 公共服务 +{level}";
                    case BuildingId.Academy: case BuildingId.Printworks: return $"科研投入 +{Science * level}";
                    case BuildingId.Training: return $"每月人力恢复 +{Recovery * level}";
                    case BuildingId.Barracks: return $"基础人力上限 +{Manpower * level}";
                    case BuildingId.Office: return $"每月控制恢复 +{Control * level} · 公共服务 +{level}";
                    case BuildingId.Outpost: return $"每月控制恢复 +{Control * level} · 守备额度 +{v.Guard}k";
                    case BuildingId.Granary: return $"补给源 {68 + Supply * level} · 民用储粮容量 +{level * 1.5:0.0}";
                    case BuildingId.BridgeStation: return $"跨河额外耗时 {(2 - level) * 10}%";
                    case BuildingId.Caravanserai: return $"现有陆路商路基础收益 +{level * 12}%";
                    default: return Effect;
                }
            }
        }
        /// <summary>
        /// Indexed throughout by (int)BuildingId, so each entry must sit at the position of its own
        /// Id, and every site's Levels array has one slot per entry. After months, the positional
        /// arguments are maintenance, tax and production. The short Tier lists give price, months,
        /// upkeep, guard, melee, ranged, landing, service and tax. TryAiBuild uses the first
        /// entry's cost as its minimum spend.
        /// </summary>
        public static readonly Building[] Buildings = new[] {
            new Building(BuildingId.Market, Branch.Economy, "集市", "提高地方税收，可收集或输出货物", TechId.BronzeWorking, 12, 4,
                .05, .43),
            new Building(BuildingId.Workshop, Branch.Economy, "工坊", "税收随基础生产增加，可输出货物", TechId.IronTools, 24, 6,
                .09, .20, .20),
            new Building(BuildingId.Harbor, Branch.Economy, "商港", "增加沿海税收，连接贸易并可运兵", TechId.Roads, 28, 7,
                .12, .57, .11),
            new Building(BuildingId.School, Branch.Research, "学堂", "科研投入 +14", TechId.IronTools, 18, 5, .07,
                science:14),
            new Building(BuildingId.Academy, Branch.Research, "书院", "科研投入 +22", TechId.Logistics, 32, 8, .12,
                science:22),
            new Building(BuildingId.Printworks, Branch.Research, "印刷所", "科研投入 +30", TechId.Printing, 44, 9, .16,
                science:30),
            new Building(BuildingId.Training, Branch.Manpower, "训练场", "每月人力恢复 +2", TechId.Formations, 14, 4, .05,
                recovery:2),
            new Building(BuildingId.Barracks, Branch.Manpower, "兵营", "基础人力上限 +8", TechId.Logistics, 23, 6, .09,
                manpower:8),
            new Building(BuildingId.Office, Branch.Control, "行政署", "每月控制恢复 +3", TechId.Roads, 16, 5, .05,
                control:3),
            new Building(BuildingId.Outpost, Branch.Defense, "哨站", "控制恢复 +1、守备额度 +1k", TechId.Roads, 18, 5, .07,
                control:1, guard:1),
            new Building(BuildingId.Fort, Branch.Defense, "堡垒", "守备额度与防区远程减伤", TechId.Logistics, 36, 9, .16,
                guard:3, rangedCover:12, advanced:new[] {
                    new Tier(TechId.SiegeEngineering, 82, 14, .54, 8, 0, 31, 0, 0),
                    new Tier(TechId.MilitaryAcademy, 116, 18, .82, 10, 0, 37, 0, 0)}),
            new Building(BuildingId.Walls, Branch.Defense, "城墙", "防区近战减伤", TechId.IronTools, 25, 7, .11,
                meleeCover:16, advanced:new[]{new Tier(TechId.SiegeEngineering, 64, 12, .39, 0, 35)}),
            new Building(BuildingId.CoastalWorks, Branch.Defense, "海防工事", "沿海抗登陆", TechId.Logistics, 30, 7, .13,
                landingCover:15, advanced:new[]{new Tier(TechId.NavalAdministration, 70, 13, .45, 0, 0, 0, 35)}),
            new Building(BuildingId.Granary, Branch.Logistics, "军粮仓", "在补给不足时提供 78/88 的补给源",
                TechId.Logistics, 20, 5, .08, supply: 10),
            new Building(BuildingId.Arsenal, Branch.Manpower, "军械库", "步战兵种招募折扣", TechId.ProfessionalArmy,
                24, 6, .08, advanced:new[]{new Tier(TechId.SiegeEngineering, 56, 10, .30, 0, 0, 0, 0, 5)}),
            new Building(BuildingId.BridgeStation, Branch.Logistics, "渡口桥站", "每级削减一半跨河额外行军时间",
                TechId.Roads, 24, 6, .07),
            new Building(BuildingId.Caravanserai, Branch.Economy, "商队驿馆", "需内陆集市，每级商路收益 +12%",
                TechId.Roads, 22, 5, .06),
            new Building(BuildingId.Shipyard, Branch.Logistics, "船坞", "造船折扣和港内维修", TechId.Logistics,
                30, 8, .10, advanced:new[]{new Tier(TechId.NavalAdministration, 72, 13, .38, 0, 0, 0, 0, 3)}),
            new Building(BuildingId.EngineerCamp, Branch.Defense, "工程营", "从本省陆攻可削弱工事", TechId.Logistics,
                26, 6, .08, advanced:new[]{new Tier(TechId.SiegeEngineering, 62, 10, .30, 0, 0, 0, 0, 16)}),
            new Building(BuildingId.Irrigation, Branch.Economy, "灌溉渠", "增加农地生产和税基", TechId.IronTools, 18, 6, .04,
                tax:.24, advanced:new[] {
                    new Tier(TechId.CivilEngineering, 46, 10, .16, 0, 0, 0, 0, 3, .68),
                    new Tier(TechId.Industry, 70, 13, .26, 0, 0, 0, 0, 4, .85)})
        };
        /// <summary>
        /// Saturating curve that approaches but stays below 60 as raw grows. Raw 20 gives 1200/80 =
        /// 15, raw 60 gives 30 and raw 180 gives 45. Zero or negative input gives 0.
        /// </summary>
        public static int ResearchBonus(int raw)
        {
            return raw <= 0 ? 0 : ActivationControl * raw / (raw + ActivationControl);
        }
        /// <summary>
        /// Number of distinct building types a province may hold: three in the owner's capital or
        /// at development 8 and above, otherwise two. A null owner only removes the capital case.
        /// </summary>
        public int Slots(Province p, Nation owner)
        {
            return p.Development >= 8f || p.Id == owner?.CapitalProvinceId ? 3 : 2;
        }
        /// <summary>
        /// Returns the installed level, which may exceed the level that actually works; see
        /// ActiveLevel.
        /// </summary>
        public int Level(Province p, BuildingId id)
        {
            return _sites.TryGetValue(p.Id, out var site) ? site.Levels[(int)id] : 0;
        }
        /// <summary>
        /// Returns the province's single pending job, or null; a site holds at most one job at a
        /// time.
        /// </summary>
        public S_Construction Construction(Province p)
        {
            return _sites.TryGetValue(p.Id, out var site) ? site.Job : null;
        }
        /// <summary>
        /// Lazily enumerates the ids of sites with at least one installed level. Adding sites while
        /// a caller iterates would break the dictionary enumeration.
        /// </summary>
        internal IEnumerable<int> BuiltProvinceIds()
        {
            foreach (var pair in _sites)
            {
                if (Array.Exists(pair.Value.Levels, level => level > 0))
                {
                    yield return pair.Key;
                }
            }
        }
        public int UsedSlots(Province p)
        {
            if (!_sites.TryGetValue(p.Id, out var site))
            {
                return 0;
            }
            // Counts building types with any installed level.
            int v = 0;
            foreach (int level in site.Levels)
            {
                if (level > 0)
                {
                    v++;
                }
            }
            // A job at level 1 is a new building, so it reserves its slot while construction runs.
            // Upgrades of existing buildings take no extra slot.
            if (site.Job != null && site.Job.level == 1)
            {
                v++;
            }
            return v;
        }
        /// <summary>
        /// Returns the province's record, creating a default one (control 100, no buildings) on
        /// first use.
        /// </summary>
        Site Ensure(Province p)
        {
            if (!_sites.TryGetValue(p.Id, out var site))
            {
                _sites.Add(p.Id, site = new Site());
            }
            return site;
        }
        /// <summary>
        /// Drops all sites. Restore calls this first, so a load never merges with provinces from
        /// the previous session.
        /// </summary>
        public void Clear()
        {
            _sites.Clear();
        }
        /// <summary>
        /// True when any adjacent land province is owned by a different nation. Sea neighbours and
        /// unowned land do not count, so a province facing only empty land is not a border.
        /// </summary>
        public bool IsBorder(Province p)
        {
            foreach (int adj in _state.Map.Adjacent(p.Id))
            {
                var other = _state.Map.GetProvinceById(adj);
                if (other != null && !other.IsSea && !string.IsNullOrEmpty(other.OwnerId) && other.OwnerId != p.OwnerId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts working levels from 1 upward and stops at the first level lacking control or
        /// technology, so a higher level never works above a failing one. For example, a Fort
        /// installed at 4 with control 75 passes levels 1–3 (needing 60, 60 and 70) and fails level
        /// 4 (needing 80), giving 3.
        /// </summary>
        static int OperatingLevel(Building b, int installed, int control, TechBits mask)
        {
            int v = 0;
            while (v < installed && control >= b.MinimumControl(v + 1)
                   && (mask & TechnologyTree.Bit(b.At(v + 1).Required)) != 0)
            {
                v++;
            }
            return v;
        }
        /// <summary>
        /// A building is operational when at least one level works.
        /// </summary>
        public bool IsOperational(Province p, Nation owner, Building b) { return ActiveLevel(p, owner, b.Id) > 0; }
        /// <summary>
        /// Returns zero unless this nation owns the province, rebels do not hold it and a site
        /// exists. Otherwise the installed level is filtered by the site's own control and the
        /// owner's technology.
        /// </summary>
        public int ActiveLevel(Province p, Nation owner, BuildingId id)
        {
            if (p == null || owner == null || p.OwnerId != owner.Id || _state.Conflict.IsHeld(p.Id)
                || !_sites.TryGetValue(p.Id, out var site))
            {
                return 0;
            }
            return SiteOperatingLevel(Buildings[(int)id], site, site.Levels[(int)id], site.Control, owner.TechMask);
        }
        /// <summary>
        /// Adds the local prerequisite rule to OperatingLevel. Arsenal, Caravanserai and Shipyard
        /// stop entirely while their supporting building has no working level, e.g. a Shipyard
        /// whose Harbor sits below its control minimum. A null site counts the prerequisite as
        /// absent.
        /// </summary>
        static int SiteOperatingLevel(Building b, Site site, int installed, int control, TechBits mask)
        {
            int level = OperatingLevel(b, installed, control, mask);
            if (level == 0)
            {
                return 0;
            }
            if (LocalPrerequisite(b.Id) is BuildingId required
                && OperatingLevel(Buildings[(int)required], site != null ? site.Levels[(int)required] : 0,
                    control, mask) == 0)
            {
                return 0;
            }
            return level;
        }
        /// <summary>
        /// An idle or absent building works at level 0, whose default tier gives Service 0.
        /// </summary>
        public int Service(Province p, Nation owner, BuildingId id)
        {
            return Buildings[(int)id].At(ActiveLevel(p, owner, id)).Service;
        }
        /// <summary>
        /// Returns the first technology the nation lacks for any level up to target, or null.
        /// Levels 1 and 2 share the base requirement, so only advanced tiers add new ones.
        /// </summary>
        public static TechId? MissingTechnology(Building b, int target, TechBits mask)
        {
            for (int level = 1; level <= target; level++)
            {
                if ((mask & TechnologyTree.Bit(b.At(level).Required)) == 0)
                {
                    return b.At(level).Required;
                }
            }
            return null;
        }
        // Supporting infrastructure is not a substitute for the city or market it supports.
        static BuildingId? LocalPrerequisite(BuildingId id)
        {
            switch (id)
            {
                case BuildingId.Arsenal: return BuildingId.Workshop;
                case BuildingId.Caravanserai: return BuildingId.Market;
                case BuildingId.Shipyard: return BuildingId.Harbor;
                default: return null;
            }
        }
        /// <summary>
        /// Checks river crossings in both directions with every land neighbour, because
        /// TryRiverCrossing takes an ordered pair. The result is stored in _riverApproaches, so the
        /// neighbour scan runs once per province.
        /// </summary>
        bool HasRiverApproach(Province p)
        {
            if (_riverApproaches.TryGetValue(p.Id, out bool cached))
            {
                return cached;
            }
            foreach (int adj in _state.Map.Adjacent(p.Id))
            {
                var other = _state.Map.GetProvinceById(adj);
                float ignore;
                if (other != null && !other.IsSea
                    && (TacticalTerrain.TryRiverCrossing(_state.Map, adj, p.Id, out ignore)
                        || TacticalTerrain.TryRiverCrossing(_state.Map, p.Id, adj, out ignore)))
                {
                    return _riverApproaches[p.Id] = true;
                }
            }
            return _riverApproaches[p.Id] = false;
        }
        public static bool CanIrrigate(Province p)
        {
            // Compares exact lowercase terrain keys; any other terrain or spelling is refused.
            return p.Terrain == "farmlands" || p.Terrain == "grasslands" || p.Terrain == "plains";
        }
        int ReadControl(Province p)
        {
            // A province without a site reads 100, matching the Site default.
            return _sites.TryGetValue(p.Id, out var site) ? site.Control : 100;
        }
        /// <summary>
        /// Returns the months left on the active policy, clamped so that an expired policy reads 0
        /// rather than a negative number.
        /// </summary>
        public int PolicyMonths(Province p)
        {
            return _sites.TryGetValue(p.Id, out var s)
                ? (int)Math.Max(0L, s.PolicyUntil - _state.Time.TotalMonths) : 0;
        }
        public static string PolicyName(IntegrationPolicy policy) { return policy == IntegrationPolicy.Autonomy ? "地方自治" : policy == IntegrationPolicy.TaxRelief ? "减税" : "常规行政"; }
        /// <summary>
        /// Returns a message in every case, either a refusal or the success line, so callers cannot
        /// test for null. A new policy is refused while one is still running. An expired policy is
        /// overwritten directly, even before AdvanceMonth clears it.
        /// </summary>
        public string ApplyIntegration(Province p, Nation actor, IntegrationPolicy policy)
        {
            if (_state.IsObserver || p == null || actor == null || p.OwnerId != actor.Id || p.IsSea) { return "只可整合本国陆地省份。"; }
            if (_state.Conflict.IsHeld(p.Id)) { return "请先解除叛军对当地据点的控制。"; }
            if (policy != IntegrationPolicy.TaxRelief && policy != IntegrationPolicy.Autonomy) { return "请选择整合政策。"; }
            var site = Ensure(p);
            if (site.PolicyUntil > _state.Time.TotalMonths) { return "现有政策执行期内不能重复设置。"; }
            site.Policy = policy;
            // Tax relief runs 12 months and autonomy 24. PolicyUntil is an absolute month on the
            // game clock.
            int months = policy == IntegrationPolicy.TaxRelief ? 12 : 24;
            site.PolicyUntil = _state.Time.TotalMonths + months;
            // Resources are recomputed at once, so the new policy's tax and manpower factors apply
            // before the next monthly pass.
            _state.RecomputeResources(actor);
            return $"已在{_state.Map.ProvLabel(p.Id)}实施{PolicyName(policy)}，持续 {months} 个月。";
        }
        static bool Has(TechBits mask, TechId id)
        {
            return TechnologyTree.Has(mask, id);
        }
        /// <summary>
        /// Sums what every working building in a province yields under a given technology mask, on
        /// top of the civil tax and civil budget. When next names a building, that building is
        /// evaluated one level higher (capped at MaxLevel) without changing the site. This lets a
        /// caller preview an upgrade.
        /// </summary>
        public LocalEconomy Economy(Province p, TechBits mask, BuildingId? next = null)
        {
            _sites.TryGetValue(p.Id, out var site);
            int control = site != null ? site.Control : 100;
            // A policy whose period has run out is ignored here, even if AdvanceMonth has not
            // cleared it yet.
            var policy = site != null && site.PolicyUntil > _state.Time.TotalMonths
                ? site.Policy
                : IntegrationPolicy.None;
            if (_state.Conflict.IsHeld(p.Id))
            {
                // A rebel-held province yields nothing and reports at most 35 control, whatever
                // its buildings.
                return new LocalEconomy(0.0, 0.0, Mathf.Min(control, 35), 0, 0, 0, 0, 0, IntegrationPolicy.None, default(Fortification));
            }
            // City tier 1 adds no tax; each tier above adds 0.025, so tier 3 gives 0.05.
            double civilTax = (_state.Civilians.CityTier(p) - 1) * .025;
            double civilMaintenance = _state.Civilians.Budget(p.Id);
            // With no site and no preview there are no buildings, so the civil baseline is
            // returned with full control.
            if (site == null && next == null)
            {
                return new LocalEconomy(civilTax, civilMaintenance, 100, 0, 0, 0, 0, 0, IntegrationPolicy.None, default(Fortification));
            }
            double tax = civilTax, maintenance = civilMaintenance;
            int recovery = 0, manpower = 0, science = 0, guard = 0, controlRecovery = 0, supply = 0;
            // Default cover cap of 30 percentage points; advanced defensive levels raise it below.
            int coverLimit = 30;
            int meleeCover = 0, rangedCover = 0, landingCover = 0;
            var irrigation = Buildings[(int)BuildingId.Irrigation];
            int irrigationLevel = site != null ? site.Levels[(int)BuildingId.Irrigation] : 0;
            // Irrigation is resolved first because its service feeds agro, which scales every
            // building's production share. A preview of Irrigation must therefore lift agro as
            // well.
            if (next == BuildingId.Irrigation) { irrigationLevel = Math.Min(irrigation.MaxLevel, irrigationLevel + 1); }

            // Irrigation levels 1–2 add their level, and the advanced tiers add 3 and 4. A
            // Workshop at level 1 (tax .20, production .20), with base production 3 and Irrigation
            // working at level 2, gets agro 5 and delta 0.20 + 5 × 0.20 = 1.20 before technology
            // bonuses.
            double agro = p.BaseProduction + irrigation.At(OperatingLevel(irrigation, irrigationLevel, control, mask)).Service;
            foreach (var b in Buildings)
            {
                int installed = site != null ? site.Levels[(int)b.Id] : 0;
                if (next == b.Id)
                {
                    installed = Math.Min(b.MaxLevel, installed + 1);
                }
                // Control, technology and local prerequisites decide the level that counts. The
                // previewed level faces the same checks, so previewing a building the site cannot
                // run adds nothing.
                int level = SiteOperatingLevel(b, site, installed, control, mask);
                if (level == 0)
                {
                    continue;
                }
                var tier = b.At(level);
                // delta collects this building's tax; the switch and the checks after it add
                // per-level technology bonuses to delta, science, manpower, recovery, control
                // recovery or supply.
                double delta = tier.Tax + agro * b.Production * level;
                switch (b.Id)
                {
                    case BuildingId.BridgeStation:
                        delta += level * ((Has(mask, TechId.BridgeMasonry) ? .12 : 0)
                            + (Has(mask, TechId.SurveyGeometry) ? .08 : 0));
                        break;
                    case BuildingId.Workshop:
                        delta += level * (
                            (Has(mask, TechId.OpticalGlass) ? .12 : 0)
                            + (Has(mask, TechId.BronzeMoulds) ? .08 : 0)
                            + (Has(mask, TechId.MachineTools) ? .20 : 0));
                        break;
                    case BuildingId.School:
                        science += level * ((Has(mask, TechId.TownSchools) ? 2 : 0)
                            + (Has(mask, TechId.PaperMills) ? 2 : 0)); break;
                    case BuildingId.Market:
                        delta += level * ((Has(mask, TechId.Coinage) ? .10 : 0) + (Has(mask, TechId.StampedWeights) ? .10 : 0)
                            + (Has(mask, TechId.DecimalReckoning) ? .08 : 0)); break;
                    case BuildingId.Office:
                        controlRecovery += level * ((Has(mask, TechId.LegalCodes) ? 1 : 0)
                            + (Has(mask, TechId.CadastralSurvey) ? 1 : 0)); break;
                    case BuildingId.Barracks:
                        if (Has(mask, TechId.VeteranSettlements)) { manpower += 2 * level; }
                        if (Has(mask, TechId.CavalryDoctrine)) { manpower += level; }
                        break;
                    case BuildingId.Academy:
                        science += level * ((Has(mask, TechId.Scriptoria) ? 3 : 0)
                            + (Has(mask, TechId.ArchiveRooms) ? 2 : 0) + (Has(mask, TechId.Observatories) ? 2 : 0)); break;
                    case BuildingId.Caravanserai:
                        if (Has(mask, TechId.FairCharters)) { delta += .12 * level; } break;
                    case BuildingId.Granary:
                        if (Has(mask, TechId.FrontierDepots)) { supply += 2 * level; } break;
                    case BuildingId.Harbor:
                        delta += level * ((Has(mask, TechId.CustomsHouses) ? .14 : 0)
                            + (Has(mask, TechId.CanalLocks) ? .12 : 0)); break;
                    case BuildingId.Printworks: if (Has(mask, TechId.Gazettes)) { science += 4 * level; } break;
                }
                if (b.Id == BuildingId.Market && p.IsCoastal && Has(mask, TechId.RiverWharves)) { delta += .05 * level; }
                if (b.Id == BuildingId.Workshop && Has(mask, TechId.DyeVats)) { delta += .07 * level; }
                if (b.Id == BuildingId.Market && Has(mask, TechId.BimetalCoinage)) { delta += .06 * level; }
                if (b.Id == BuildingId.Harbor || b.Id == BuildingId.Caravanserai)
                {
                    if (Has(mask, TechId.DepositNotes)) { delta += .07 * level; }
                }
                if (b.Id == BuildingId.Academy && Has(mask, TechId.TranslationHouses)) { science += 2 * level; }
                if (b.Id == BuildingId.Office && Has(mask, TechId.Satrapies)) { controlRecovery += level; }
                if (b.Id == BuildingId.Office && Has(mask, TechId.Secretariats)) { science += level; }
                if (b.Id == BuildingId.Training && Has(mask, TechId.CommunityMilitia)) { manpower += 2 * level; }
                if (b.Id == BuildingId.Workshop && Has(mask, TechId.StoneWorkshops)) { science += level; }
                if (b.Id == BuildingId.BridgeStation && Has(mask, TechId.RoadMarkets)) { delta += .10 * level; }
                if (b.Id == BuildingId.Caravanserai && Has(mask, TechId.CaravanLibraries)) { science += 2 * level; }
                if (b.Id == BuildingId.Printworks && Has(mask, TechId.PrintedEditions)) { science += 2 * level; }
                if (b.Id == BuildingId.Harbor && Has(mask, TechId.QuayStones)) { delta += .06 * level; }
                if (b.Id == BuildingId.Workshop && Has(mask, TechId.LinenWeaving)) { delta += .05 * level; }
                if (b.Id == BuildingId.Market && Has(mask, TechId.PublicWeighing)) { delta += .06 * level; }
                if (b.Id == BuildingId.Caravanserai && Has(mask, TechId.TradeGazetteers)) { delta += .14 * level; }
                if (b.Id == BuildingId.Printworks && Has(mask, TechId.MovableType)) { science += 3 * level; }
                if (b.Id == BuildingId.Office && Has(mask, TechId.LocalScriveners)) { science += level; }
                if (b.Id == BuildingId.Harbor && Has(mask, TechId.PortWarehouses)) { delta += .12 * level; }
                if (b.Id == BuildingId.School && Has(mask, TechId.LocalSchools)) { science += 3 * level; }
                if (b.Id == BuildingId.Training && Has(mask, TechId.RotationDrill)) { recovery += level; }
                if (b.Id == BuildingId.Office && Has(mask, TechId.LocalAudit)) { controlRecovery += level; }
                if (b.Id == BuildingId.Workshop && Has(mask, TechId.WaterTurbine)) { delta += level * .24; }
                if (b.Id == BuildingId.Market && Has(mask, TechId.GuildAccounts)) { delta += level * .15; }
                // MarketStandards lifts the whole economy-branch delta, technology bonuses
                // included, by 12%; a Market delta of 0.63 becomes about 0.706.
                tax += (b.Category == Branch.Economy && Has(mask, TechId.MarketStandards)) ? delta * 1.12 : delta;
                // Upkeep discounts multiply: Banking with DoubleEntry leaves 0.9 × 0.96 = 0.864 of
                // the tier's upkeep.
                maintenance += tier.Upkeep * (Has(mask, TechId.Banking) ? .9 : 1)
                    * (Has(mask, TechId.DoubleEntry) ? .96 : 1) * (Has(mask, TechId.BrickKilns) ? .98 : 1)
                    * (Has(mask, TechId.HeatEngines) ? .97 : 1)
                    * (Has(mask, TechId.Secretariats) ? .98 : 1);
                // Manpower, recovery, science, control recovery and supply scale the base fields
                // by level. Guard and cover come from the tier, so advanced tiers set them freely.
                manpower += b.Manpower * level;
                recovery += b.Recovery * level;
                science += b.Science * level;
                if (b.Id == BuildingId.Academy && Has(mask, TechId.LendingLibraries)) { science += 4 * level; }
                if (b.Id == BuildingId.Barracks && Has(mask, TechId.ReserveRolls)) { recovery += level; }
                guard += tier.Guard;
                controlRecovery += b.Control * level;
                meleeCover += tier.Melee;
                rangedCover += tier.Ranged;
                landingCover += tier.Landing;
                // Defensive tiers at level 3 or 4 raise the cover cap to 35 or 40, and the highest
                // such level in the province wins. Walls at level 3 (melee 35) make the cap 35, so
                // all 35 points count when InBattle clamps. Level 2 Walls (32) are held to 30 by
                // the default cap.
                if (level > 2 && (tier.Melee > 0 || tier.Ranged > 0 || tier.Landing > 0))
                {
                    coverLimit = Math.Max(coverLimit, 30 + 5 * (level - 2));
                }
                supply += b.Supply * level;
            }
            var fort = new Fortification(meleeCover, rangedCover, landingCover, coverLimit);
            // Recovery is scaled by control. At 60 control the factor is 0.35 + 0.39 = 0.74, so a
            // raw 4 becomes round(2.96) = 3. Supply reports 68 plus the summed bonus: a level 2
            // Granary with FrontierDepots adds 20 + 4 = 24, giving 92. With no supply bonus the
            // value stays 0.
            return new LocalEconomy(tax, maintenance, control, Mathf.RoundToInt(recovery * (float)(0.35 + 0.65 * control / 100.0)),
                manpower, science, guard, controlRecovery, policy, fort, supply > 0 ? 68 + supply : 0);
        }
        /// <summary>
        /// Snapshot of one province's building yield and local modifiers. TaxFactor and
        /// ManpowerFactor derive from Control and Policy, not from the building totals.
        /// </summary>
        public readonly struct LocalEconomy
        {
            public readonly double BuildingTax;
            public readonly double Maintenance;
            public readonly int Control;
            public readonly int Recovery;
            public readonly int Manpower;
            public readonly int Science;
            public readonly int Guard;
            public readonly int ControlRecovery;
            public readonly IntegrationPolicy Policy;
            /// <summary>
            /// Tax runs from 45% at zero control to 100% at full control, and then the policy cuts
            /// it. Control 45 under tax relief gives (0.45 + 0.2475) × 0.8 ≈ 0.558.
            /// </summary>
            public double TaxFactor { get { return (.45 + .55 * Control / 100.0) * (Policy == IntegrationPolicy.TaxRelief ? .8 : Policy == IntegrationPolicy.Autonomy ? .7 : 1); } }
            /// <summary>
            /// Same shape with a 35% floor; only autonomy reduces manpower, to 80%.
            /// </summary>
            public double ManpowerFactor { get { return (.35 + .65 * Control / 100.0) * (Policy == IntegrationPolicy.Autonomy ? .8 : 1); } }
            public readonly Fortification Cover;
            public readonly int Supply;
            internal LocalEconomy(double tax, double maintenance, int control, int recovery, int manpower, int science,
                int guard, int controlRecovery, IntegrationPolicy policy = IntegrationPolicy.None,
                Fortification cover = default(Fortification), int supply = 0)
            { BuildingTax = tax; Maintenance = maintenance; Control = control; Recovery = recovery; Manpower = manpower;
                Science = science; Guard = guard; ControlRecovery = controlRecovery; Policy = policy; Cover = cover; Supply = supply; }
        }
        /// <summary>
        /// Damage reduction percentages of a defended province; Limit caps melee and ranged once a
        /// battle is set up.
        /// </summary>
        public readonly struct Fortification
        {
            public readonly int Melee;
            public readonly int Ranged;
            public readonly int Landing;
            public readonly int Limit;
            public Fortification(int melee, int ranged, int landing, int limit = 30) { Melee = melee; Ranged = ranged; Landing = landing; Limit = limit; }
            /// <summary>
            /// Landing cover alone does not make a fortification active, because it only adds to
            /// the other two during landings.
            /// </summary>
            public bool Active { get { return Melee > 0 || Ranged > 0; } }
            /// <summary>
            /// For a landing, folds landing cover into both melee and ranged, then clamps each to
            /// Limit and drops Landing. Melee 16, ranged 0, landing 15 and limit 30 become melee 30
            /// (31 capped) and ranged 15.
            /// </summary>
            public Fortification InBattle(bool landing)
            {
                int bonus = landing ? Landing : 0;
                return new Fortification(Math.Min(Limit, Melee + bonus), Math.Min(Limit, Ranged + bonus), 0, Limit);
            }
            /// <summary>
            /// Multiplier on incoming damage; 30 points of cover give 0.7.
            /// </summary>
            public float DamageFactor(bool ranged) { return 1f - (ranged ? Ranged : Melee) / 100f; }
            /// <summary>
            /// Lowers melee and ranged by the same number of points, floored at 0, and keeps
            /// landing cover and the cap.
            /// </summary>
            public Fortification Weaken(int points) { return new Fortification(Math.Max(0, Melee - points), Math.Max(0, Ranged - points), Landing, Limit); }
        }
        /// <summary>
        /// Extra monthly control from a running policy: 3 for autonomy, 1 for tax relief.
        /// </summary>
        public static int PolicyControlBonus(IntegrationPolicy policy)
        {
            return policy == IntegrationPolicy.Autonomy ? 3 : policy == IntegrationPolicy.TaxRelief ? 1 : 0;
        }
        public bool HasCouncil(Province p)
        {
            return _sites.TryGetValue(p.Id, out var site) && site.Council;
        }
        /// <summary>
        /// Two points, or three when the province's culture family differs from the capital's, plus
        /// one with CivilService. Both families must be non-empty for the culture case, and a
        /// province with no owner nation gets 2.
        /// </summary>
        public int CouncilBonus(Province p)
        {
            var nation = _state.Map.GetNation(p.OwnerId);
            var capital = nation == null ? null : _state.Map.GetProvinceById(nation.CapitalProvinceId);
            int tech = nation != null && TechnologyTree.Has(nation, TechId.CivilService) ? 1 : 0;
            bool foreignCulture = !string.IsNullOrEmpty(p.CultureFamily) && !string.IsNullOrEmpty(capital?.CultureFamily)
                && capital.CultureFamily != p.CultureFamily;
            return tech + (foreignCulture ? 3 : 2);
        }
        /// <summary>
        /// CouncilCharters lowers the founding price from 16 to 12 gold.
        /// </summary>
        public static int CouncilCost(Nation n)
        {
            return TechnologyTree.Has(n, TechId.CouncilCharters) ? 12 : 16;
        }
        /// <summary>
        /// Charges the treasury and books the cost in ConstructionSpent. Restructuring blocks
        /// founding regardless of funds. Only Clear removes the flag again, so a council survives a
        /// change of owner.
        /// </summary>
        public string FoundCouncil(Province p, Nation actor)
        {
            if (_state.IsObserver || actor == null || p == null || p.OwnerId != actor.Id || p.IsSea || _state.Conflict.IsHeld(p.Id))
            {
                return "需控制本国陆地省份。";
            }
            if (HasCouncil(p))
            {
                return "本省已有地方议事会。";
            }
            int cost = CouncilCost(actor);
            if (actor.Restructuring || actor.Treasury < cost)
            {
                return $"设立议事会需财政正常并支付 {cost} 金。";
            }
            actor.Treasury -= cost;
            actor.ConstructionSpent += cost;
            Ensure(p).Council = true;
            return "地方议事会成立，每月控制恢复额外 +" + CouncilBonus(p) + "。";
        }
        /// <summary>
        /// Monthly gain: 2 base, +2 with a garrison of 5 or more, building recovery, transport, +2
        /// for a magistrate, and the policy, council and technology bonuses. The total is capped at
        /// the gap to 100, so at control 97 a gain of 10 is cut to 3, and at 100 it is 0.
        /// </summary>
        public int MonthlyControl(Province p, LocalEconomy local, int garrison)
        {
            return local.Control >= 100 ? 0 : Math.Min(100 - local.Control,
                2 + (garrison >= 5 ? 2 : 0) + local.ControlRecovery + _state.Transport.Control(p)
                + (_state.Civilians.Office(p.Id) == Governor.Magistrate ? 2 : 0)
                + PolicyControlBonus(local.Policy) + (HasCouncil(p) ? CouncilBonus(p) : 0)
                + TechnologyTree.CivilControlBonus(_state.Map.GetNation(p.OwnerId)?.TechMask ?? 0));
        }
        /// <summary>
        /// Returns null when the building may be started, or else the first failing check.
        /// Structural checks come first and the treasury last, so a funds message means every other
        /// condition holds. The slot check applies only to new buildings (level 0); upgrades never
        /// need a free slot.
        /// </summary>
        public string BlockReason(Nation nation, Province p, Building b)
        {
            if (_state.HistoricalMode || nation == null || p == null || p.IsSea || p.OwnerId != nation.Id) { return "仅可在本国陆地建设"; }
            int level = Level(p, b.Id);
            if (level >= b.MaxLevel) { return "已达最高等级"; }
            if (Construction(p) != null) { return "已有工程施工"; }
            // Checks every level up to the target, so an advanced upgrade reports that tier's own
            // technology.
            if (MissingTechnology(b, level + 1, nation.TechMask) is TechId needed)
            {
                return "需要科技 · " + TechnologyTree.Get(needed).Name;
            }
            if ((b.Id == BuildingId.Harbor || b.Id == BuildingId.CoastalWorks) && !p.IsCoastal) { return "仅限沿海省份"; }
            if (b.Id == BuildingId.Workshop && p.BaseProduction < 2f) { return "需要基础生产 2"; }
            if (b.Id == BuildingId.Outpost && !IsBorder(p)) { return "仅限与外国相邻的陆地边境"; }
            if (b.Id == BuildingId.Caravanserai && p.IsCoastal) { return "仅限内陆省份"; }
            if (b.Id == BuildingId.Irrigation && !CanIrrigate(p)) { return "需要农田、草地或平原"; }
            if (b.Id == BuildingId.BridgeStation && !HasRiverApproach(p)) { return "本省无地图河网标记的过河路线"; }
            // The supporting building must be working, not just installed; a Harbor idled by low
            // control blocks a Shipyard.
            if (LocalPrerequisite(b.Id) is BuildingId prerequisite
                && ActiveLevel(p, nation, prerequisite) == 0)
            {
                return "需要运作中的" + Buildings[(int)prerequisite].Name;
            }
            if (_state.Conflict.IsHeld(p.Id)) { return "叛军控制据点，施工暂停"; }
            // Control is read from the site, defaulting to 100, and compared with the target
            // level's minimum, such as 70 for a third level.
            if (ReadControl(p) < b.MinimumControl(level + 1)) { return "需地方控制 " + b.MinimumControl(level + 1); }
            if (level == 0 && UsedSlots(p) >= Slots(p, nation)) { return "建筑槽已满"; }
            if (nation.Treasury < b.Price(level + 1)) { return "国库不足"; }
            return null;
        }
        /// <summary>
        /// Charges the full price up front and records a job for the installed level + 1. The
        /// installed level only changes when AdvanceMonth finishes the job. When blocked, it
        /// returns BlockReason's text unchanged, so a non-null result alone does not mean success.
        /// </summary>
        public string Start(Nation nation, Province p, Building b)
        {
            string blocked = BlockReason(nation, p, b);
            if (blocked != null)
            {
                return blocked;
            }
            var site = Ensure(p);
            int target = site.Levels[(int)b.Id] + 1;
            int price = b.Price(target);
            int months = b.Duration(target);
            nation.Treasury -= price;
            nation.ConstructionSpent += price;
            site.Job = new S_Construction { building = (int)b.Id, level = target, owner = nation.Id, cost = price, duration = months, remaining = months };
            return (target == 1 ? "开始修建 · " : "开始升级 · ") + b.Name + " · " + months + " 个月";
        }
        // Buildings may be cancelled at any point of a project. Partial work is returned at a
        // penalty, increasing with the months invested.
        public static int Refund(S_Construction job)
        {
            // Integer division rounds down. For cost 36 over 9 months, cancelling before any
            // progress returns 36 × 9 / 18 = 18, and with 3 months left it returns 6.
            return job.cost * job.remaining / (2 * job.duration);
        }
        /// <summary>
        /// Only the nation that owns both the province and the job may cancel. The refund is
        /// credited and booked in ConstructionRefunds; the earlier ConstructionSpent entry is left
        /// as it was.
        /// </summary>
        public string Cancel(Nation nation, Province p)
        {
            if (p == null)
            {
                return "没有选中省份";
            }
            var job = Construction(p);
            if (_state.HistoricalMode || nation == null || p.OwnerId != nation.Id
                || job == null || job.owner != nation.Id)
            {
                return "本省没有可取消的工程";
            }
            int refund = Refund(job);
            // A non-null job implies the site exists, so the direct index always finds it.
            _sites[p.Id].Job = null;
            nation.Treasury += refund;
            nation.ConstructionRefunds += refund;
            return "已取消施工 · 退回 " + refund + " 金";
        }
        /// <summary>
        /// Runs when a province changes hands; a province with no previous owner keeps its site
        /// untouched. Installed levels and any council survive. The job is dropped without refund,
        /// the supply port and policy are cleared, and control is capped at 45. Both nations are
        /// recomputed, since the building yields move with the province.
        /// </summary>
        internal void OnTransfer(Province p, string previousOwner)
        {
            if (_state.HistoricalMode || string.IsNullOrEmpty(previousOwner))
            {
                return;
            }
            var site = Ensure(p);
            site.Control = Math.Min(site.Control, OccupiedControl);
            site.Job = null;
            site.SupplyPort = 0;
            site.Policy = IntegrationPolicy.None;
            site.PolicyUntil = 0;
            var old = _state.Map.GetNation(previousOwner);
            var next = _state.Map.GetNation(p.OwnerId);
            if (old != null) { _state.RecomputeResources(old); }
            if (next != null) { _state.RecomputeResources(next); }
        }
        /// <summary>
        /// Caps control at 35 and records source as the supplying province. LimitControl creates
        /// the site first, so the indexer always finds it.
        /// </summary>
        internal void EstablishSettlement(int province, int source)
        {
            LimitControl(province, 35);
            _sites[province].SupplyPort = source;
        }
        /// <summary>
        /// Returns 0 when the province has no supply origin.
        /// </summary>
        public int SupplyOrigin(int province) { return _sites.TryGetValue(province, out var site) ? site.SupplyPort : 0; }
        /// <summary>
        /// Construction is slowed only when the province depends on a supply origin, has no working
        /// Granary and the owner's maritime supply to it is interrupted.
        /// </summary>
        public bool SlowConstruction(Province p, Nation owner)
        {
            return SupplyOrigin(p.Id) != 0 && ActiveLevel(p, owner, BuildingId.Granary) == 0
                && _state.Maritime.SupplyInterrupted(owner, p.Id);
        }
        /// <summary>
        /// Converts months of work into calendar months for a slowed site, since AdvanceMonth skips
        /// odd months there. Five months of work become 10 when the clock is even and 9 when it is
        /// odd.
        /// </summary>
        public int ConstructionMonths(Province p, Nation owner, int work)
        {
            return SlowConstruction(p, owner) ? 2 * work - (int)(_state.Time.TotalMonths & 1) : work;
        }
        /// <summary>
        /// Raises at most one petition, in priority order grain, escort, autonomy. Grain needs
        /// stock under 1 or distress of 40 or more, plus an expired relief cooldown. Escort needs a
        /// blockaded coastal domestic port. Autonomy needs control under 65 and no running policy.
        /// </summary>
        public Petition CouncilPetition(Province p, Nation owner)
        {
            if (!HasCouncil(p) || owner == null || owner.Id != p.OwnerId || _state.Conflict.IsHeld(p.Id))
            {
                return Petition.None;
            }
            var local = _state.Civilians.Snapshot(p.Id);
            if ((local.grain < 1f || local.distress >= 40f) && local.reliefAgain <= _state.Time.TotalMonths)
            {
                return Petition.Grain;
            }
            if (p.IsCoastal && _state.Trade.IsBlockaded(p.Id) && _state.Maritime.IsDomesticPort(owner.Id, p.Id))
            {
                return Petition.Escort;
            }
            if ((ReadControl(p) < 65) && PolicyMonths(p) == 0)
            {
                return Petition.Autonomy;
            }
            return Petition.None;
        }
        /// <summary>
        /// Compares the request with a freshly computed petition, so a choice made on stale
        /// information is refused rather than carried out. Each branch returns the message of the
        /// system that handles it.
        /// </summary>
        public string AcceptPetition(Province p, Nation owner, Petition request)
        {
            if (_state.IsObserver || request != CouncilPetition(p, owner))
            {
                return "地方情况已改变。";
            }
            switch (request)
            {
                case Petition.Grain:
                    return _state.Civilians.Relieve(p, owner);
                case Petition.Escort:
                    return _state.Maritime.Deploy(owner, p.Id);
                case Petition.Autonomy:
                    return ApplyIntegration(p, owner, IntegrationPolicy.Autonomy);
                default:
                    return "暂无诉求。";
            }
        }
        /// <summary>
        /// Only ever lowers control; a limit above the current value changes nothing. A missing
        /// site is first created with control 100.
        /// </summary>
        internal void LimitControl(int province, int limit)
        {
            _sites.TryGetValue(province, out var site);
            if (site == null) { _sites[province] = site = new Site(); }
            site.Control = Math.Min(site.Control, limit);
        }
        /// <summary>
        /// Monthly pass over all sites: expire policies, raise control, then tick the job. Sites
        /// whose province has no living owner are skipped entirely. Trade is invalidated every
        /// month, and each changed nation is recomputed once after the loop.
        /// </summary>
        internal void AdvanceMonth()
        {
            _changed.Clear();
            foreach (var pair in _sites)
            {
                var p = _state.Map.GetProvinceById(pair.Key);
                var owner = p == null ? null : _state.Map.GetNation(p.OwnerId);
                if (owner == null || !owner.IsAlive)
                {
                    continue;
                }
                var site = pair.Value;
                // Expiry is checked before the rebel test, so a policy also ends in a rebel-held
                // province.
                if (site.Policy != IntegrationPolicy.None && site.PolicyUntil <= _state.Time.TotalMonths)
                {
                    site.Policy = IntegrationPolicy.None; site.PolicyUntil = 0; _changed.Add(owner);
                }
                if (_state.Conflict.IsHeld(p.Id))
                {
                    continue;
                }
                if (site.Control < 100)
                {
                    // Only player nations count their garrison towards control; computer nations
                    // always get the no-garrison rate.
                    int garrison = owner.IsPlayer ? _state.Armies.Garrison(p.Id) : 0;
                    // Economy is rebuilt with the owner's current technology so that this month's
                    // ControlRecovery applies; MonthlyControl keeps the result at or below 100.
                    site.Control += MonthlyControl(p, Economy(p, owner.TechMask), garrison);
                    _changed.Add(owner);
                }
                var job = site.Job;
                if (job == null)
                {
                    continue;
                }
                // A job started by a previous owner is discarded without refund.
                if (job.owner != owner.Id)
                {
                    site.Job = null;
                    continue;
                }
                // Advanced levels pause, keeping their progress, while control is below that
                // level's minimum. Jobs for levels 1 and 2 keep building at any control.
                if (job.level > 2 && site.Control < Buildings[job.building].MinimumControl(job.level))
                {
                    continue;
                }
                // A slowed site progresses only on even months, which halves its speed.
                if ((_state.Time.TotalMonths & 1) != 0 && SlowConstruction(p, owner)) { continue; }
                // The level is written only on completion, so an interrupted job never leaves a
                // partial level.
                if (--job.remaining <= 0)
                {
                    site.Levels[job.building] = job.level;
                    site.Job = null;
                    _changed.Add(owner);
                    if (owner.IsPlayer)
                    {
                        _state.LastNotice = "\u5efa\u8bbe\u5b8c\u6210 · " + _state.Map.ProvLabel(p.Id) + " · " + Buildings[job.building].Name;
                    }
                }
            }
            // Trade is invalidated every month, whether or not anything changed.
            _state.Trade.Invalidate();
            foreach (var owner in _changed)
            {
                _state.RecomputeResources(owner);
            }
        }
        /// <summary>
        /// Picks and starts at most one project per call for a computer nation. It first keeps a
        /// cash reserve, then scores every allowed next level in a rotating window of up to 16
        /// owned provinces and starts the best positive score. limit caps the price of any single
        /// project.
        /// </summary>
        public bool TryAiBuild(Nation nation, bool wartime, double limit = double.PositiveInfinity)
        {
            double income = _state.OperatingNet(nation, nation.Income, nation.Expenses, nation.BuildingMaintenance);
            var aid = _state.Diplomacy.AidFrom(nation.Id); double aidNeed = aid == null ? 0 : 5;
            double net = income - aidNeed;
            // The reserve is at least 12, normally six months of expenses plus four of building
            // upkeep. It adds three times any operating deficit and up to three aid payments of 5.
            // Expenses 2 and upkeep 1 with positive income give max(12, 16) = 16, so the nation
            // needs 16 + 12 = 28 before it looks further.
            double reserve = Math.Max(12, nation.Expenses * 6 + nation.BuildingMaintenance * 4)
                + Math.Max(0, -income) * 3 + aidNeed * Math.Min(3, aid != null ? aid.remaining : 0);
            if (nation.Treasury < reserve + Buildings[0].Cost)
            {
                nation.BuildingDecision = "保留军费与日常开支";
                return false;
            }
            Province bestP = null;
            Building bestB = null;
            double best = 0;
            int count = nation.OwnedProvinceIds.Count;
            // The window's start rotates with the month, so in large realms all provinces are
            // examined over successive months; with no provinces the loop never runs.
            int offset = (int)(_state.Time.TotalMonths % Math.Max(1, count));
            int checks = Math.Min(count, 16);
            for (int k = 0; k < checks; k++)
            {
                var p = _state.Map.GetProvinceById(nation.OwnedProvinceIds[(offset + k) % count]);
                if (p == null || Construction(p) != null)
                {
                    continue;
                }
                bool frontier = wartime && IsBorder(p);
                foreach (var b in Buildings)
                {
                    if (BlockReason(nation, p, b) != null)
                    {
                        continue;
                    }
                    int level = Level(p, b.Id);
                    var current = b.At(level);
                    var next = b.At(level + 1);
                    // Each candidate must leave the reserve intact after paying its own price.
                    if (next.Price > limit || nation.Treasury < reserve + next.Price)
                    {
                        continue;
                    }
                    double taxDelta = next.Tax - current.Tax + p.BaseProduction * b.Production;
                    // Upkeep test: net income plus 16% of the projected tax gain must exceed the
                    // added upkeep by 0.12. taxDelta uses base production, not the irrigated
                    // value.
                    if (net + taxDelta * .16 < next.Upkeep - current.Upkeep + .12)
                    {
                        continue;
                    }
                    double score;
                    switch (b.Category)
                    {
                        // For example, a first Market (tax .43) with net income 2 scores 4 + 2.58
                        // = 6.58, which the price penalty below reduces to 6.58 − 12 × 0.12 =
                        // 5.14.
                        case Branch.Economy: score = 4 + taxDelta * 6 + (net < 1.5 ? 4 : 0); break;
                        // Research scores fall as the nation's research bonus grows.
                        case Branch.Research: score = 8 + b.Science * .08 - nation.ResearchBonus * .19; break;
                        case Branch.Manpower: score = wartime ? 13 + b.Manpower * .14 : 3; break;
                        case Branch.Logistics:
                            // A Granary scores 16 in wartime in provinces with control from 60 to
                            // 79, and a Shipyard scores 9 in its fleet's home province.
                            score = b.Id == BuildingId.Granary && wartime
                                && ReadControl(p) >= ActivationControl && ReadControl(p) < 80 ? 16
                                : b.Id == BuildingId.Shipyard
                                    && _state.Maritime.Fleet(nation.Id)?.home == p.Id ? 9 : 1;
                            if (b.Id == BuildingId.BridgeStation)
                            {
                                score = frontier ? 13 : 5;
                            }
                            break;
                        case Branch.Defense:
                            bool local = b.Id == BuildingId.CoastalWorks ? wartime && p.IsCoastal
                                && (frontier || p.Id == nation.CapitalProvinceId || Level(p, BuildingId.Harbor) > 0) : frontier;
                            double depth = next.Melee - current.Melee + next.Ranged - current.Ranged
                                + next.Landing - current.Landing;
                            // Outposts score 23 plus their control bonus in provinces under 60
                            // control. Otherwise defence only pays at a local front, favouring
                            // added guard, cover depth and upgrades of existing works.
                            score = ReadControl(p) < ActivationControl && b.Control > 0 ? 23 + b.Control
                                : local ? 14 + (next.Guard - current.Guard) * 2 + depth * .42 + (level > 0 ? 4 : 0) : 1;
                            break;
                        // An Office scores 26 under 60 control and otherwise 1. Since 1 minus its
                        // 16 × 0.12 price penalty is negative, the Office is only chosen in poorly
                        // controlled provinces.
                        default: score = ReadControl(p) < ActivationControl && b.Control > 0 ? 23 + b.Control : 1; break;
                    }
                    // Price penalty. Because best starts at 0, only candidates still above 0 can
                    // be chosen, and on a tie the first one found is kept.
                    score -= next.Price * .12;
                    if (score <= best)
                    {
                        continue;
                    }
                    best = score;
                    bestB = b;
                    bestP = p;
                }
            }
            if (bestB == null)
            {
                nation.BuildingDecision = "等待合适省份或可承担的维护费";
                return false;
            }
            // Start repeats BlockReason on the same state, and the job it creates supplies the
            // level shown in BuildingDecision.
            Start(nation, bestP, bestB);
            nation.BuildingDecision = _state.Map.ProvLabel(bestP.Id) + " · " + bestB.Name + " Lv." + Construction(bestP).level
                + (bestB.Category == Branch.Defense ? " · 边境或海岸守备"
                    : bestB.Category == Branch.Logistics ? " · 恢复补给" : bestB.Category == Branch.Control ? " · 恢复地方控制"
                    : bestB.Category == Branch.Manpower ? " · 战时人力"
                    : bestB.Category == Branch.Research ? " · 长期科研" : " · 净税收");
            return true;
        }
        /// <summary>
        /// Writes only sites that differ from a fresh default, with Levels cloned. The list is
        /// sorted by province id, so its order does not depend on dictionary order.
        /// </summary>
        internal S_Development[] Export()
        {
            var list = new List<S_Development>();
            foreach (var pair in _sites)
            {
                var site = pair.Value;
                bool built = Array.Exists(site.Levels, level => level > 0);
                if (site.Control >= 100 && site.Job == null && !site.Council && site.SupplyPort == 0
                    && !built && site.Policy == IntegrationPolicy.None)
                {
                    continue;
                }
                list.Add(new S_Development { province = pair.Key, control = site.Control, council = site.Council,
                    supplyPort = site.SupplyPort,
                    levels = (int[])site.Levels.Clone(), job = site.Job, policy = site.Policy, policyUntil = site.PolicyUntil });
            }
            list.Sort((a, b) => a.province.CompareTo(b.province));
            return list.ToArray();
        }
        /// <summary>
        /// Rebuilds sites from saved data and checks every field before using it. Policy expiry is
        /// judged against the clock as it stands at the call.
        /// </summary>
        internal void Restore(S_Development[] data)
        {
            Clear();
            if (data == null || _state.HistoricalMode)
            {
                return;
            }
            foreach (var saved in data)
            {
                if (saved == null)
                {
                    continue;
                }
                var province = _state.Map.GetProvinceById(saved.province);
                // Unknown and sea provinces are ignored, and a repeated province keeps its first
                // entry.
                if (province == null || province.IsSea || _sites.ContainsKey(province.Id))
                {
                    continue;
                }
                var site = Ensure(province);
                site.Council = saved.council;
                // The supply port is kept only when it names a different, coastal province;
                // otherwise it is 0, meaning none.
                site.SupplyPort = saved.supplyPort != province.Id
                    && _state.Map.GetProvinceById(saved.supplyPort)?.IsCoastal == true
                    ? saved.supplyPort : 0;
                site.Control = Mathf.Clamp(saved.control, 0, 100);
                // Only an unexpired tax relief or autonomy policy is restored.
                if (saved.policyUntil > _state.Time.TotalMonths && (saved.policy == IntegrationPolicy.TaxRelief || saved.policy == IntegrationPolicy.Autonomy))
                {
                    site.Policy = saved.policy; site.PolicyUntil = saved.policyUntil;
                }
                if (saved.levels != null)
                {
                    // Extra saved entries are ignored, each level is clamped to its building's
                    // MaxLevel, and missing entries stay 0.
                    for (int i = 0; i < Math.Min(saved.levels.Length, Buildings.Length); i++)
                    {
                        site.Levels[i] = Mathf.Clamp(saved.levels[i], 0, Buildings[i].MaxLevel);
                    }
                }
                var job = saved.job;
                // A job is kept only if its owner still owns the province, its building index is
                // valid and it targets exactly the next level within MaxLevel.
                if (job == null || job.owner != province.OwnerId || job.building < 0
                    || job.building >= Buildings.Length || job.level != site.Levels[job.building] + 1
                    || job.level > Buildings[job.building].MaxLevel)
                {
                    continue;
                }
                var building = Buildings[job.building];
                // Duration must be 1 to 240 months, remaining must lie between 1 and duration, and
                // the cost must not exceed that level's price, which also keeps Refund within that
                // price.
                if (job.duration > 0 && job.duration <= 240 && job.remaining > 0 && job.remaining <= job.duration
                    && job.cost >= 0 && job.cost <= building.Price(job.level))
                {
                    site.Job = job;
                }
            }
        }
        /// <summary>
        /// Mutable per-province state; a new instance matches the default that Export leaves out.
        /// </summary>
        private sealed class Site
        {
            public bool Council;
            /// <summary>
            /// Province id of the settlement's supply origin; 0 means none.
            /// </summary>
            public int SupplyPort;
            public IntegrationPolicy Policy;
            /// <summary>
            /// Absolute game month at which the policy ends; 0 when no policy is set.
            /// </summary>
            public long PolicyUntil;
            public S_Construction Job;
            /// <summary>
            /// A province without a site also reads 100, so creating a site never changes its
            /// control.
            /// </summary>
            public int Control = 100;
            /// <summary>
            /// One installed level per Buildings entry, indexed by (int)BuildingId.
            /// </summary>
            public readonly int[] Levels = new int[Buildings.Length];
        }
    }
}

/*
 * Runs the monthly civilian simulation for every living nation. Calculate derives each province's
 * production, consumption, storage, services and supply access. AdvanceMonth pools surplus grain
 * against shortfalls within each nation, then updates grain, distress, population, class opinion
 * and national loyalty before migration. All per-province state lives in CivilianProvince records
 * in _provinces: Store creates them on first write, and Cell, Snapshot and the factor getters read
 * them for other systems. Player actions (relief, assemblies, petitions, governors, advisors,
 * talent searches) check a matching blocker first, spend treasury, then call RecomputeResources.
 * Districts are rebuilt by Organize and cached per nation until DistrictTransfer or Clear resets
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public sealed partial class CivilianSystem
    {
        /// <summary>
        /// Per-month figures for one province, produced by Calculate. Production and consumption
        /// are in grain units, and Access is the 0–1 fraction of surplus or shortfall that enters
        /// the nation's pool. Disrupted is set when the province is rebel-held or besieged.
        /// </summary>
        public readonly struct Inputs
        {
            public readonly float Production;
            public readonly float Consumption;
            public readonly float Capacity;
            public readonly float Services;
            public readonly float Access;
            public readonly bool Disrupted;
            public Inputs(float production, float consumption, float capacity, float services, float access, bool disrupted)
            {
                Production = production;
                Consumption = consumption;
                Capacity = capacity;
                Services = services;
                Access = access;
                Disrupted = disrupted;
            }
        }
        private readonly GameState _state;
        /// <summary>
        /// Keyed by province id. It holds only provinces touched by Store, ApplyEvent, Relieve or
        /// Restore; the getters fall back to defaults (population 100, grain 3, distress 0) for
        /// absent ids.
        /// </summary>
        private readonly Dictionary<int, CivilianProvince> _provinces = new Dictionary<int, CivilianProvince>();
        /// <summary>
        /// Display labels indexed by (int)SocialClass. Its length of 6 bounds the class loop in
        /// AdvanceMonth and the group check in Convene, and must match the weights arrays.
        /// </summary>
        public static readonly string[] ClassNames = { "农户", "手工业者", "商人", "学者", "地方权贵", "军户" };
        public static readonly string[] ClassInterests = { "粮食与赋税", "工坊与铁料", "集市、商港与出口税", "学堂与书院", "地方控制与自治", "兵营与战争疲劳" };
        /// <summary>
        /// Immutable snapshot of the building levels, stocks, tax, iron tariff, control, autonomy
        /// and war fatigue that decide each class's population share and the support level it
        /// drifts toward. Describe builds a fresh one whenever it is needed.
        /// </summary>
        public readonly struct Society
        {
            private readonly int cultivation;
            private readonly int industry;
            private readonly int trade;
            private readonly int education;
            private readonly int offices;
            private readonly int barracks;
            private readonly float tax;
            private readonly float grain;
            private readonly float iron;
            private readonly float tariff;
            private readonly float exhaustion;
            private readonly float control;
            private readonly bool autonomy;
            private readonly bool disrupted;
            public Society(Province p, Nation n, ProvinceDevelopment buildings, CivilianProvince cell, int localControl, bool autonomous, bool interruption, float fatigue)
            {
                // Irrigable land counts as 6 points of cultivation and each active irrigation
                // level adds 3. An irrigable province with irrigation level 2 scores 12, which
                // lifts the farmers' weight from 55 to 67.
                cultivation = (ProvinceDevelopment.CanIrrigate(p) ? 6 : 0) + buildings.ActiveLevel(p, n, BuildingId.Irrigation) * 3;
                industry = buildings.ActiveLevel(p, n, BuildingId.Workshop);
                trade = buildings.ActiveLevel(p, n, BuildingId.Market) + buildings.ActiveLevel(p, n, BuildingId.Harbor);
                education = buildings.ActiveLevel(p, n, BuildingId.School) + buildings.ActiveLevel(p, n, BuildingId.Academy);
                offices = buildings.ActiveLevel(p, n, BuildingId.Office);
                barracks = buildings.ActiveLevel(p, n, BuildingId.Barracks);
                grain = cell.grain;
                iron = cell.iron;
                tax = Nation.TaxDistress(n.Taxation);
                tariff = RegionalTrade.Rate(n, RegionalTrade.Good.Iron, false);
                control = localControl;
                autonomy = autonomous;
                disrupted = interruption;
                exhaustion = fatigue;
            }
            /// <summary>
            /// The base weights 55, 15, 8, 4, 7 and 7 sum to 96, which is why Share divides by 96
            /// plus the same building terms; any change here must be mirrored in Share's
            /// denominator. The default branch covers the military class.
            /// </summary>
            private int Weight(SocialClass group)
            {
                switch (group)
                {
                    case SocialClass.Farmers: return 55 + cultivation;
                    case SocialClass.Artisans: return 15 + industry * 6;
                    case SocialClass.Merchants: return 8 + trade * 4;
                    case SocialClass.Scholars: return 4 + education * 3;
                    case SocialClass.Gentry: return 7 + offices * 2;
                    default: return 7 + barracks * 4;
                }
            }
            /// <summary>
            /// Divides one class's weight by the sum of all six, so the shares total 1. With no
            /// buildings and no irrigation, farmers get 55/96 ≈ 0.57 and scholars 4/96 ≈ 0.04;
            /// irrigation level 2 on irrigable land makes farmers 67/108 ≈ 0.62.
            /// </summary>
            public float Share(SocialClass group) { return (float)Weight(group) / (96 + cultivation + industry * 6 + trade * 4 + education * 3 + offices * 2 + barracks * 4); }
            /// <summary>
            /// Builds a signed adjustment around a neutral 50 from the class's interest, subtracts
            /// 12 when disrupted and clamps to 5–95. Farmers with 4 grain under a tax distress of 1
            /// get 50 + (14 − 4) = 60. Gentry at control 75 without autonomy sit at exactly 50, and
            /// autonomy lifts them to 62.
            /// </summary>
            public float Target(SocialClass group)
            {
                float value;
                switch (group)
                {
                    case SocialClass.Farmers: value = (grain - 2f) * 7f - tax * 4f; break;
                    case SocialClass.Artisans: value = industry * 5 + (iron - 2f) * 4f - tax * 2f; break;
                    // The merchants' neutral point is a tariff of 10: a tariff of 20 with no trade
                    // buildings yields 50 − 8 = 42.
                    case SocialClass.Merchants: value = trade * 4 + (10f - tariff) * .8f; break;
                    case SocialClass.Scholars: value = education * 7 - exhaustion * .08f; break;
                    case SocialClass.Gentry: value = (control - 75f) * .18f + (autonomy ? 12 : 0); break;
                    default: value = barracks * 5 - exhaustion * .35f; break;
                }
                return Mathf.Clamp(50 + value - (disrupted ? 12 : 0), 5, 95);
            }
        }
        /// <summary>
        /// The blocker and receipt strings in AssemblyBlocker and Convene write this amount as
        /// literal text, so they need editing together with the constant.
        /// </summary>
        public const int AssemblyCost = 8;
        /// <summary>
        /// Takes the cell and the disruption flag explicitly so AdvanceMonth can score the live
        /// record it has just updated. Control and the autonomy flag come from the development
        /// economy, and fatigue from the conflict system.
        /// </summary>
        Society Describe(Province p, Nation n, CivilianProvince cell, bool disrupted)
        {
            var economy = _state.Development.Economy(p, n.TechMask);
            return new Society(p, n, _state.Development, cell, economy.Control, economy.Policy == IntegrationPolicy.Autonomy, disrupted, _state.Conflict.FatigueValue(n.Id));
        }
        /// <summary>
        /// Uses a Snapshot, so queries through this overload never add a record to _provinces.
        /// Rebel-held provinces count as disrupted just like besieged ones, matching the Disrupted
        /// flag Calculate sets.
        /// </summary>
        public Society Describe(Province p, Nation n) { return Describe(p, n, Snapshot(p.Id), Besieged(p.Id) || _state.Conflict.IsHeld(p.Id)); }
        /// <summary>
        /// Monthly iron added in AdvanceMonth: 0.65 for iron-producing provinces (0.75 with
        /// StateIron) and a trickle of 0.035 elsewhere. The stock is then clamped to 0–6.
        /// </summary>
        public static float IronOutput(Province p, Nation n)
        {
            if (p.TradeGood != "iron") return .035f;
            return TechnologyTree.Has(n, TechId.StateIron) ? .75f : .65f;
        }
        /// <summary>
        /// Months between assemblies in one province: 12 by default, 8 with PublicHearings and 6
        /// with FranchiseReform, which wins when both are held.
        /// </summary>
        public static int AssemblyInterval(Nation n) { return TechnologyTree.Has(n, TechId.FranchiseReform) ? 6 : TechnologyTree.Has(n, TechId.PublicHearings) ? 8 : 12; }
        /// <summary>
        /// Returns null when an assembly may be held. Otherwise it returns the first failing
        /// reason, in this order: mode or ownership of a land province, siege or occupation,
        /// cooldown, then treasury. Convene relies on this single check before spending.
        /// </summary>
        public string AssemblyBlocker(Province p, Nation n)
        {
            if (_state.HistoricalMode || n == null || p == null || p.IsSea || p.OwnerId != n.Id) return "须在本国陆地省份召开";
            if (_state.Conflict.IsHeld(p.Id) || Besieged(p.Id)) return "围困期间无法召开";
            var c = Cell(p.Id);
            // A province with no record counts as nextAssembly 0, so remaining is negative and the
            // cooldown passes. With nextAssembly 120 at month 115, the message reports 5 months.
            long remaining = (c != null ? c.nextAssembly : 0) - _state.Time.TotalMonths;
            if (remaining > 0) return "本省议事还需等候 " + remaining + " 月";
            return n.Treasury >= AssemblyCost ? null : "国库不足 8 金";
        }
        /// <summary>
        /// Spends the fixed cost, also booking it under ReliefSpent, and raises the chosen class's
        /// support in the province by 10 through Set. It then restarts the cooldown from the
        /// current month and recomputes the nation's resources. An out-of-range group is rejected
        /// only after the blocker passes.
        /// </summary>
        public string Convene(Province p, Nation n, SocialClass group)
        {
            string blocker = AssemblyBlocker(p, n);
            if (blocker != null || (int)group < 0 || (int)group >= ClassNames.Length) return blocker ?? "请选择阶级";
            // Uses Store rather than Cell because a province may be convened before it has any
            // record; a new record is also stocked with starting iron and timber.
            var c = Store(p.Id);
            n.Treasury -= AssemblyCost;
            n.ReliefSpent += AssemblyCost;
            c.opinion.Set(group, c.opinion.Support(group) + 10f);
            c.nextAssembly = _state.Time.TotalMonths + AssemblyInterval(n);
            _state.RecomputeResources(n);
            return "已与" + ClassNames[(int)group] + "议事，支出 8 金。";
        }
        public CivilianSystem(GameState state) { _state = state; }
        /// <summary>
        /// Resets _settled to its minimum so the next AdvanceMonth runs even for a month already
        /// settled. It also drops the district cache so Organize rebuilds.
        /// </summary>
        public void Clear() { _provinces.Clear(); _organizedNation = null; _settled = long.MinValue; }
        /// <summary>
        /// Read-only lookup that returns null instead of creating a record; callers that write use
        /// Store.
        /// </summary>
        private CivilianProvince Cell(int id) { return _provinces.TryGetValue(id, out CivilianProvince value) ? value : null; }
        public float PopulationIndex(int id) { var c = Cell(id); return c != null ? c.population : 100f; }
        /// <summary>
        /// Returns Copy() of the stored record, or a new default record for the province that is
        /// never added to _provinces.
        /// </summary>
        public CivilianProvince Snapshot(int id) { var c = Cell(id)?.Copy(); if (c == null) c = new CivilianProvince { province = id }; return c; }
        /// <summary>
        /// Creates the record on first use and gives any unstocked record 2 iron and 2 timber,
        /// once, via the stocked flag. Records made by ApplyEvent or Relieve start unstocked and
        /// receive this stock on their first pass through here.
        /// </summary>
        internal CivilianProvince Store(int id)
        {
            if (!_provinces.TryGetValue(id, out CivilianProvince c)) _provinces[id] = c = new CivilianProvince { province = id };
            if (!c.stocked) { c.iron = c.timber = 2f; c.stocked = true; }
            return c;
        }
        /// <summary>
        /// Multiplies population/100, a penalty of 0.3% per distress point, 0.8 during an active
        /// tax petition, and a bonus of 0.1% per point of combined artisan and merchant support.
        /// Population 100, distress 50, support 60 each and no concession give 1 × 0.85 × 1.12 =
        /// 0.952. Historical mode pins the factor at 1.
        /// </summary>
        public float TaxFactor(int id) { var c = Cell(id); return _state.HistoricalMode ? 1f : ((c?.population ?? 100f) / 100f * (1f - (c?.distress ?? 0) * .003f) * (TaxConcession(id) ? .8f : 1f) * (1f + ((c?.opinion.artisans ?? 0) + (c?.opinion.merchants ?? 0)) * .001f)); }
        /// <summary>
        /// Same shape as TaxFactor, with a steeper 0.5% distress penalty and a bonus of 0.2% per
        /// point of military support. Distress 40 and military support 50 give 0.8 × 1.1 = 0.88 at
        /// population 100.
        /// </summary>
        public float ManpowerFactor(int id) { var c = Cell(id); return _state.HistoricalMode ? 1f : ((c?.population ?? 100f) / 100f * (1f - (c?.distress ?? 0) * .005f) * (1f + (c?.opinion.military ?? 0) * .002f)); }
        /// <summary>
        /// Zero until distress passes 20, then one point per 15 distress above it, plus the
        /// integration strain left by newcomers of another religion. Distress 50 with integration
        /// 0.3 gives 2.3.
        /// </summary>
        public float Unrest(int id) { var c = Cell(id); return _state.HistoricalMode ? 0f : Mathf.Max(0f, ((c?.distress ?? 0) - 20f) / 15f) + (c?.integration ?? 0f); }
        /// <summary>
        /// Averages distress over all owned provinces, counting provinces without a record as 0,
        /// and subtracts 0.4% per point of that average. An average of 25 yields 0.9; a nation with
        /// no provinces gets 1.
        /// </summary>
        public float RecoveryFactor(Nation nation)
        {
            if (_state.HistoricalMode || nation == null || nation.OwnedProvinceIds.Count == 0) return 1f;
            float total = 0f;
            foreach (int id in nation.OwnedProvinceIds) total += Cell(id)?.distress ?? 0f;
            return 1f - total / nation.OwnedProvinceIds.Count * .004f;
        }
        /// <summary>
        /// True when the province is the target of the current siege in Armies, or of any campaign
        /// army that Threatens. AdvanceMonth builds the same test once per month into _sieges
        /// instead of calling this per province.
        /// </summary>
        bool Besieged(int id)
        {
            if (_state.Armies.Siege?.province == id) return true;
            foreach (var army in _state.Campaign.Armies) if (army.siege == id && _state.Campaign.Threatens(army)) return true;
            return false;
        }
        /// <summary>
        /// Reads the month's figures without changing any state. Relieve and AdvancePetitions use
        /// its Capacity as the grain cap.
        /// </summary>
        public Inputs Preview(Province p, Nation owner) { return Calculate(p, owner, Besieged(p.Id)); }
        /// <summary>
        /// A flat production bonus for Qanat holders on drylands, desert or coastal desert. It is
        /// added to the terrain term before population and control scaling.
        /// </summary>
        public static float QanatYield(Province p, TechBits mask) { return TechnologyTree.Has(mask, TechId.Qanat) && (p.Terrain == "drylands" || p.Terrain == "desert" || p.Terrain == "coastal_desert") ? .22f : 0f; }
        /// <summary>
        /// Consumption multiplier: 0.9 cuts the rations of grain provinces by 10% once WaterMill is
        /// known.
        /// </summary>
        public static float RationFactor(Province p, TechBits mask) { return TechnologyTree.Has(mask, TechId.WaterMill) && p.TradeGood == "grain" ? .9f : 1f; }
        /// <summary>
        /// Derives the month's Inputs from terrain, trade good, building levels, technologies,
        /// advisor, governor and control. Population enters production as 0.5 + 0.5·pop and
        /// consumption as pop itself, so a shrunken province eats proportionally less but still
        /// produces at least half its base. Held provinces keep a quarter of output and lose the
        /// advisor and service bonuses; sieges halve output and zero access.
        /// </summary>
        private Inputs Calculate(Province p, Nation owner, bool siege)
        {
            // Local helper so that every building check reads the owner's active level through
            // Development.
            int Level(BuildingId id) { return _state.Development.ActiveLevel(p, owner, id); }
            // Population index as a ratio: 1.0 at the default of 100, and between 0.5 and 1.25
            // within the ranges AdvanceMonth keeps.
            var c = Cell(p.Id); float pop = (c != null ? c.population : 100f) / 100f;
            var mask = owner.TechMask;
            var economy = _state.Development.Economy(p, mask);
            bool held = _state.Conflict.IsHeld(p.Id);
            // Base fertility is 1.25 for irrigable land, 0.75 for desert or glacier, 0.85 for
            // mountains and 1.05 elsewhere. The technology lines below add flat increments to this
            // term, several of them only for irrigable land or when particular buildings exist.
            float terrain = ProvinceDevelopment.CanIrrigate(p) ? 1.25f : p.Terrain == "desert" || p.Terrain == "glacier" ? .75f : p.Terrain == "mountain" || p.Terrain == "mountains" ? .85f : 1.05f;
            if (ProvinceDevelopment.CanIrrigate(p))
            {
                terrain += (TechnologyTree.Has(mask, TechId.SeedSelection) ? .06f : 0) + (TechnologyTree.Has(mask, TechId.IronPlough) ? .08f : 0) + (TechnologyTree.Has(mask, TechId.SeedDrills) ? .08f : 0);
            }
            if ((p.Terrain == "hills" || p.Terrain == "mountain" || p.Terrain == "mountains") && TechnologyTree.Has(mask, TechId.Terracing)) terrain += .12f;
            if (p.TradeGood == "grain" && TechnologyTree.Has(mask, TechId.FloodCalendar)) terrain += .1f;
            if (TechnologyTree.Has(mask, TechId.SurveyCord)) terrain += Level(BuildingId.Irrigation) * .04f;
            if (TechnologyTree.Has(mask, TechId.SiltFields) && ProvinceDevelopment.CanIrrigate(p)) terrain += .05f;
            if (TechnologyTree.Has(mask, TechId.Cisterns) && (p.Terrain == "drylands" || p.Terrain == "desert" || p.Terrain == "coastal_desert")) terrain += .08f;
            if (TechnologyTree.Has(mask, TechId.FrontierFarms) && ProvinceDevelopment.CanIrrigate(p)) terrain += .06f * Level(BuildingId.Barracks);
            if (TechnologyTree.Has(mask, TechId.WellGardens) && p.TradeGood == "grain" && Level(BuildingId.Irrigation) > 0) terrain += .08f;
            if (TechnologyTree.Has(mask, TechId.WeatherStations) && ProvinceDevelopment.CanIrrigate(p) && Level(BuildingId.Academy) > 0) terrain += .12f;
            if (TechnologyTree.Has(mask, TechId.FieldBanks)) terrain += Level(BuildingId.Irrigation) * .03f;
            if (TechnologyTree.Has(mask, TechId.CropAlmanacs) && ProvinceDevelopment.CanIrrigate(p)) terrain += .06f;
            if (TechnologyTree.Has(mask, TechId.CropManuals) && (p.Terrain == "hills" || p.Terrain == "mountain" || p.Terrain == "mountains")) terrain += .08f;
            if (TechnologyTree.Has(mask, TechId.ExtensionColleges) && p.TradeGood == "grain" && Level(BuildingId.School) > 0) terrain += .15f;
            var advisor = AdvisorFor(owner);
            // An irrigable province without technologies, buildings or a grain good, at population
            // 100 and control 100, gives 1.25 × 1.0 × 1.0 = 1.25. The same province at population
            // 60 and control 50 gives 1.25 × 0.8 × 0.8 = 0.8. A grain good adds 0.42 and each
            // irrigation level 0.08 before the scaling.
            float produced = (terrain + QanatYield(p, mask) + (p.TradeGood == "grain" ? .42f : 0) + Level(BuildingId.Irrigation) * .08f + (ProvinceDevelopment.CanIrrigate(p) && TechnologyTree.Has(mask, TechId.CropRotation) ? .12f : 0)) * (.5f + .5f * pop) * (.6f + .4f * economy.Control / 100f);
            if (owner.Policy == NationalPolicy.Agriculture) produced *= 1.08f;
            // Scaled by the owner's labour factor from the armies system, after the policy bonus
            // and before the held and siege penalties.
            produced *= _state.Armies.Labour(owner, 0);
            // Rebel-held output is cut to 25% and the else branch is skipped, so the siege cut and
            // the advisor multipliers never stack with it.
            if (held) produced *= .25f;
            else
            {
                if (advisor.Field == Expertise.Harvest) produced *= 1.05f;
                if (Serving(owner, Hwang)) produced *= 1.06f;
                if (Serving(owner, WangAnshi) && ProvinceDevelopment.CanIrrigate(p)) produced *= 1.1f;
                // A siege leaves 50% of output, or 65% while Dunois serves.
                if (siege) produced *= Serving(owner, Dunois) ? .65f : .5f;
            }
            // Storage starts at 4 plus the civic reform bonus, and each granary level adds 1.5, or
            // 2.5 with GranaryVents. AdvanceMonth clamps grain to this value after the month's
            // balance.
            float capacity = 4 + CivicReforms.GrainCapacity(owner) + Level(BuildingId.Granary) * (TechnologyTree.Has(mask, TechId.GranaryVents) ? 2.5f : 1.5f) + (TechnologyTree.Has(mask, TechId.GrainStorage) ? 1 : 0);
            capacity += (TechnologyTree.Has(mask, TechId.Pottery) ? .5f : 0) + (TechnologyTree.Has(mask, TechId.SaltPreservation) ? .5f : 0) + (TechnologyTree.Has(mask, TechId.ColdStorage) ? 1 : 0);
            if (TechnologyTree.Has(mask, TechId.CanalCisterns) && (p.Terrain == "drylands" || p.Terrain == "desert" || p.Terrain == "coastal_desert")) capacity += .8f;
            if (TechnologyTree.Has(mask, TechId.RationAccounts)) capacity += .3f * Level(BuildingId.Market);
            if (TechnologyTree.Has(mask, TechId.ReservoirChains)) capacity += .4f * Level(BuildingId.Irrigation);
            if (TechnologyTree.Has(mask, TechId.MountainStores) && (p.Terrain == "hills" || p.Terrain == "mountain" || p.Terrain == "mountains")) capacity += .8f * Level(BuildingId.Granary);
            if (TechnologyTree.Has(mask, TechId.TidalRegisters)) capacity += .6f * Level(BuildingId.Harbor);
            if (TechnologyTree.Has(mask, TechId.WarehouseSeals)) capacity += .5f * Level(BuildingId.Granary);
            if (TechnologyTree.Has(mask, TechId.ReedBoats) && p.IsCoastal) capacity += .5f;
            // Services ease distress by 0.25 per point, add 0.01 growth per point and speed up
            // integration decay in AdvanceMonth. An office and a school at level 1 with
            // PublicHealth already give 6.
            float services = (TechnologyTree.Has(mask, TechId.Aqueducts) ? 1 : 0) + Level(BuildingId.Office) + Level(BuildingId.School) + (TechnologyTree.Has(mask, TechId.PublicHealth) ? 4 : 0);
            if (TechnologyTree.Has(mask, TechId.CivicInfirmaries) && Level(BuildingId.School) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.PublicMuseums) && Level(BuildingId.Academy) > 0) services += 2;
            if (TechnologyTree.Has(mask, TechId.EdictPillars) && Level(BuildingId.Office) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.TeachersColleges) && Level(BuildingId.School) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.HerbalCompendia) && Level(BuildingId.Academy) > 0) services += 2;
            if (TechnologyTree.Has(mask, TechId.CaravanWells) && Level(BuildingId.Caravanserai) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.PublicBaths) && Level(BuildingId.Office) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.VillageWells) && Level(BuildingId.Irrigation) > 0) services += 1;
            if (TechnologyTree.Has(mask, TechId.SanitaryStatistics) && Level(BuildingId.School) > 0) services += 2;
            // The Welfare advisor, Yang, DuYou and Steward governor bonuses are all withheld while
            // the province is rebel-held.
            if (!held && advisor.Field == Expertise.Welfare) services += 2;
            if (!held && Serving(owner, Yang)) services += 1;
            if (!held && Serving(owner, DuYou)) services += Level(BuildingId.Office) > 0 ? 2 : 1;
            if (!held && Office(p.Id) == Governor.Steward) services += 3;
            // Access is 0 when held or besieged, otherwise 0.5 plus half the control percentage;
            // control 60 gives 0.8. Bonuses are added only when access is above zero, and the sum
            // is capped at 1.
            float access = held || siege ? 0 : .5f + economy.Control / 200f;
            if (access > 0) access = Mathf.Min(1, access + (Serving(owner, Kim) ? .15f : 0) + (TechnologyTree.Has(mask, TechId.TransitGranaries) ? .04f : 0) + (TechnologyTree.Has(mask, TechId.PackStations) ? .04f : 0) + (TechnologyTree.Has(mask, TechId.ElectricTelegraph) ? .06f : 0) + (advisor.Field == Expertise.Transit ? .12f : 0));
            // A blockade halves access after the cap, so a blockaded coastal province at full
            // access contributes half of its surplus or need.
            if (p.IsCoastal && _state.Trade.IsBlockaded(p.Id)) access *= .5f;
            // Disrupted covers both held and siege. In AdvanceMonth it adds distress, blocks
            // growth and lets the province send migrants.
            return new Inputs(produced, pop * RationFactor(p, mask), capacity, services, access, held || siege);
        }
        /// <summary>
        /// Applies an event's grain and distress deltas. Grain is clamped to 0–12 rather than to
        /// the province's capacity, and distress to 0–100; a new record is not stocked here.
        /// </summary>
        public void ApplyEvent(int province, float grain, float distress)
        {
            if (!_provinces.TryGetValue(province, out CivilianProvince c)) _provinces[province] = c = new CivilianProvince { province = province };
            c.grain = Mathf.Clamp(c.grain + grain, 0, 12);
            c.distress = Mathf.Clamp(c.distress + distress, 0, 100);
        }

        /// <summary>
        /// Month last processed by AdvanceMonth. It also serves as "now" for relief expiry and is
        /// stamped into lastMonth. Restore sets it to the current month and Clear to the minimum.
        /// </summary>
        long _settled = long.MinValue;
        /// <summary>
        /// Scratch row for one province in one nation's pass: the live record, its Inputs, and the
        /// access-scaled surplus and need used for pooling. Migrate reads the same list afterwards.
        /// </summary>
        struct MonthEntry { public CivilianProvince Cell; public Inputs Input; public float Surplus, Need; }
        readonly List<MonthEntry> _month = new List<MonthEntry>();
        readonly HashSet<int> _sieges = new HashSet<int>();
        /// <summary>
        /// Per-class accumulators for the nation's loyalty average, sized 6 to match ClassNames.
        /// </summary>
        readonly float[] weights = new float[6], weightedSupport = new float[6];
        /// <summary>
        /// Runs once per game month. For each living nation it computes every land province's
        /// Inputs and pools grain, then updates stocks, distress, population and class opinion.
        /// After that it migrates people and nudges national loyalty. The order matters: transfers
        /// must be known before grain is clamped, and opinions use the grain just settled.
        /// </summary>
        public void AdvanceMonth()
        {
            // Skips historical and observer modes and any month already settled, so a repeated
            // call within the same month changes nothing.
            if (_state.HistoricalMode || _state.IsObserver || _settled >= _state.Time.TotalMonths) return;
            _settled = _state.Time.TotalMonths;
            // The player's talent arrival roll and district layout are refreshed before any
            // province is touched, so governors affect this month's services.
            AdvanceTalents(_state.Player);
            Organize(_state.Player);
            // Siege set for the month: the active siege province plus the target of every
            // threatening campaign army. It is shared by the Calculate calls and by Migrate.
            _sieges.Clear(); if (_state.Armies.Siege != null) _sieges.Add(_state.Armies.Siege.province);
            foreach (var army in _state.Campaign.Armies) if (_state.Campaign.Threatens(army)) _sieges.Add(army.siege);
            foreach (var n in _state.Map.Nations.Values)
            {
                // Advisors whose service window has lapsed are dismissed for every nation, dead or
                // alive, before the alive check.
                if (!string.IsNullOrEmpty(n.Advisor) && !Eligible(n, n.Advisor)) n.Advisor = null;
                if (!n.IsAlive) continue;
                Array.Clear(weights, 0, weights.Length); Array.Clear(weightedSupport, 0, weightedSupport.Length);
                _month.Clear(); float surplus = 0, need = 0;
                foreach (int id in n.OwnedProvinceIds)
                {
                    var p = _state.Map.GetProvinceById(id); if (p == null || p.IsSea) continue;
                    var c = Store(id);
                    // Iron and timber accumulate each month within 0–6; naval-supplies provinces
                    // gain 0.65 timber and all others 0.035.
                    c.iron = Mathf.Clamp(c.iron + IronOutput(p, n), 0, 6);
                    c.timber = Mathf.Clamp(c.timber + (p.TradeGood == "naval_supplies" ? .65f : .035f), 0, 6);
                    // A petition granted to a former owner is closed with a receipt once the
                    // province changes hands.
                    if (c.petitionKind != 0 && c.petitionerNation != n.Id) EndPetition(c, "归属改变，请愿终止");
                    var i = Calculate(p, n, _sieges.Contains(id));
                    // Only the part covered by access enters the pool: a surplus of 0.6 at access
                    // 0.8 offers 0.48, and a held or besieged province offers and requests
                    // nothing.
                    var e = new MonthEntry { Cell = c, Input = i, Surplus = Mathf.Max(0, i.Production - i.Consumption) * i.Access, Need = Mathf.Max(0, i.Consumption - i.Production) * i.Access };
                    surplus += e.Surplus; need += e.Need; _month.Add(e);
                }
                // The pool moves the smaller of total offers and total needs. A surplus-rich
                // nation fills every need, while a starving one spreads the available surplus in
                // proportion.
                float moved = Mathf.Min(surplus, need);
                foreach (var e in _month)
                {
                    var c = e.Cell; var i = e.Input;
                    c.production = i.Production; c.consumption = i.Consumption;
                    // Gains are proportional to need and losses to surplus, so the transfers sum
                    // to zero. With offers of 2 from A against needs of 1 at B and 3 at C, moved
                    // is 2: B receives 0.5, C receives 1.5 and A gives 2.
                    c.transfer = (need > 0 ? moved * e.Need / need : 0) - (surplus > 0 ? moved * e.Surplus / surplus : 0);
                    // The grain balance is clamped to the month's capacity, so any stock above
                    // capacity is lost.
                    c.grain = Mathf.Clamp(c.grain + c.production - c.consumption + c.transfer, 0, i.Capacity);
                    // The reserve tops grain up toward 1.5, except while a grain petition drawing
                    // on the local reserve runs, because AdvancePetitions then delivers from the
                    // reserve itself. Grain 0.7 with a reserve of 2 draws 0.8.
                    float reserveDraw = c.petitionKind == (int)Request.Grain && c.petitionSource == 0 ? 0 : Mathf.Min(c.reserve, Mathf.Max(0, 1.5f - c.grain));
                    c.reserve -= reserveDraw; c.grain += reserveDraw;
                    // Relief lasts while reliefUntil is later than the settled month. During that
                    // time it cuts distress by 4, or 5 with CivicClinics, each month.
                    float relief = c.reliefUntil > _settled ? ReliefStrength(n.TechMask) : 0;
                    // Below 0.5 grain, distress rises by 4, and below 1 by 1. Otherwise it falls
                    // by 2 plus 0.25 per service point, so services of 6 give −3.5.
                    float distress = c.grain < .5f ? 4 : c.grain < 1 ? 1 : -2 - i.Services * .25f;
                    if (i.Disrupted) distress += 2;
                    // Tax distress is added every month on top of the food term.
                    c.distress = Mathf.Clamp(c.distress + distress - relief + Nation.TaxDistress(n.Taxation), 0, 100);
                    // Population falls by 0.6 when the granary is empty and by 0.25 when distress
                    // exceeds 60. It grows by 0.1 plus 0.01 per service point when fed and
                    // undisturbed, and otherwise holds; the result stays within 50–125.
                    float popDelta = c.grain <= .01f ? -.6f : c.distress > 60 ? -.25f : !i.Disrupted && c.grain >= 1 ? .1f + .01f * i.Services : 0;
                    // migration is reset here so that Migrate records only this month's moves.
                    float oldPopulation = c.population; c.population = Mathf.Clamp(c.population + popDelta, 50, 125); c.migration = 0;
                    // Integration strain fades by 0.05 plus 0.02 per service point each month and
                    // never drops below zero.
                    c.integration = Mathf.Max(0, c.integration - .05f - .02f * i.Services);
                    c.populationChange = c.population - oldPopulation;
                    // Uses the live record, so the class targets see the grain and population just
                    // computed rather than last month's.
                    var society = Describe(_state.Map.GetProvinceById(c.province), n, c, i.Disrupted);
                    float stress = 0;
                    for (int g = 0; g < ClassNames.Length; g++)
                    {
                        var cls = (SocialClass)g;
                        // Support moves at most 2 points a month toward the class target, so a
                        // 20-point gap takes ten months to close.
                        float next = Mathf.MoveTowards(c.opinion.Support(cls), society.Target(cls), 2);
                        c.opinion.Set(cls, next);
                        // Each class's pull on national loyalty is its share times population, so
                        // larger provinces count for more.
                        float share = society.Share(cls), weight = share * c.population;
                        weights[g] += weight; weightedSupport[g] += weight * next;
                        // Classes below 40 support add strain in proportion to their share.
                        // Farmers with a 0.6 share at 30 support contribute 6, which the next step
                        // turns into 0.36 distress.
                        stress += share * Mathf.Max(0, 40 - next);
                    }
                    c.distress = Mathf.Min(100, c.distress + stress * .06f);
                    c.lastMonth = _settled;
                }
                // Runs after every province of the nation has its new grain and distress, because
                // migration targets are chosen by those values.
                Migrate(n);
                for (int g = 0; g < weights.Length; g++) if (weights[g] > 0)
                    {
                        var cls = (SocialClass)g;
                        // National loyalty moves at most 1 point a month toward the
                        // population-weighted average support plus the reform alignment, clamped
                        // to 0–100. Classes with no weight keep their value.
                        n.Loyalty.Set(cls, Mathf.MoveTowards(n.Loyalty.Support(cls), Mathf.Clamp(weightedSupport[g] / weights[g] + CivicReforms.Alignment(n, cls), 0, 100), 1));
                    }
            }
        }
        /// <summary>
        /// Monthly distress cut during a relief window: 4, or 5 with CivicClinics.
        /// </summary>
        public static int ReliefStrength(TechBits mask) { return TechnologyTree.Has(mask, TechId.CivicClinics) ? 5 : 4; }
        /// <summary>
        /// Months before the same province can be relieved again: 6, or 5 with PublicNursing.
        /// </summary>
        public static int ReliefInterval(TechBits mask) { return TechnologyTree.Has(mask, TechId.PublicNursing) ? 5 : 6; }
        /// <summary>
        /// Starts from 10 plus half the development, multiplies by each discount and rounds up.
        /// Development 20 gives 20; with ReliefAdministration and CharityGrain it becomes 20 × 0.8
        /// × 0.9 = 14.4, charged as 15.
        /// </summary>
        public int ReliefCost(Province p, Nation owner) { return Mathf.CeilToInt((10 + p.Development * .5f) * (Serving(owner, Yu) ? .8f : 1) * (TechnologyTree.Has(owner, TechId.ReliefAdministration) ? .8f : 1) * (TechnologyTree.Has(owner, TechId.CharityGrain) ? .9f : 1) * (AdvisorFor(owner).Field == Expertise.Relief ? .8f : 1)); }
        /// <summary>
        /// Returns null when relief may be sent. Otherwise it returns the first failing reason, in
        /// this order: mode or ownership, siege or rebel control, cooldown, then treasury.
        /// TryAiRelief uses it for AI nations too.
        /// </summary>
        public string ReliefBlocker(Province p, Nation actor)
        {
            if (_state.HistoricalMode || _state.IsObserver || p == null || actor == null || p.IsSea || p.OwnerId != actor.Id) return "仅可赈济本国陆地省份";
            if (_state.Conflict.IsHeld(p.Id) || Besieged(p.Id)) return "围困或叛军控制中，赈粮无法送达";
            var c = Cell(p.Id);
            long remaining = (c != null ? c.reliefAgain : 0) - _state.Time.TotalMonths;
            if (remaining > 0) return "赈济冷却剩 " + remaining + " 月";
            return actor.Treasury >= ReliefCost(p, actor) ? null : "国库不足";
        }
        /// <summary>
        /// Charges the cost to the treasury and to ReliefSpent, adds 2 grain and removes 12
        /// distress at once. It then starts both the relief window (7 months with
        /// ReliefAdministration, otherwise 4) and the cooldown.
        /// </summary>
        public string Relieve(Province p, Nation actor)
        {
            string blocker = ReliefBlocker(p, actor); if (blocker != null) return blocker;
            if (!_provinces.TryGetValue(p.Id, out CivilianProvince c)) _provinces[p.Id] = c = new CivilianProvince { province = p.Id };
            int cost = ReliefCost(p, actor); actor.Treasury -= cost; actor.ReliefSpent += cost;
            // The cap comes from Preview, so a province with little free capacity may receive less
            // than 2.
            c.grain = Mathf.Min(Preview(p, actor).Capacity, c.grain + 2);
            c.distress = Mathf.Max(0, c.distress - 12);
            c.reliefUntil = _state.Time.TotalMonths + (TechnologyTree.Has(actor, TechId.ReliefAdministration) ? 7 : 4);
            c.reliefAgain = _state.Time.TotalMonths + ReliefInterval(actor.TechMask);
            _state.RecomputeResources(actor);
            return "已赈济" + _state.Map.ProvLabel(p.Id) + " · 支出 " + cost + " 金 · 储粮 +2（受容量限制）· 困苦 −12";
        }
        /// <summary>
        /// Relieves at most one province per call for an AI nation, never the player. Candidates
        /// are provinces with a record that are short of grain or at distress 35 or more. Each
        /// scores its distress plus 30 per unit of grain missing below 1, and the highest is
        /// relieved: grain 0.5 with distress 40 scores 55.
        /// </summary>
        public void TryAiRelief(Nation nation)
        {
            if (_state.IsObserver || nation == _state.Player) return;
            Province best = null; float score = 0;
            foreach (int id in nation.OwnedProvinceIds)
            {
                var c = Cell(id); if (c == null || c.grain >= 1f && c.distress < 35) continue;
                var p = _state.Map.GetProvinceById(id);
                // A province is skipped unless the treasury after paying keeps at least 20, or six
                // months of expenses plus maintenance, whichever is larger.
                if (ReliefBlocker(p, nation) != null || nation.Treasury - ReliefCost(p, nation) < Math.Max(20, (nation.Expenses + nation.BuildingMaintenance) * 6)) continue;
                float s = c.distress + Mathf.Max(0, 1 - c.grain) * 30;
                if (s > score) { score = s; best = p; }
            }
            if (best != null) nation.CivilianDecision = "优先缺粮与高困苦省份 · " + Relieve(best, nation);
        }
        /// <summary>
        /// Returns Copy() of every record sorted by province id, so the array order does not depend
        /// on dictionary order.
        /// </summary>
        public CivilianProvince[] Export()
        {
            var values = new List<CivilianProvince>();
            foreach (var c in _provinces.Values) values.Add(c.Copy());
            values.Sort((a, b) => a.province.CompareTo(b.province));
            return values.ToArray();
        }
        /// <summary>
        /// Replaces all records with validated ones and marks the current month as settled, so
        /// AdvanceMonth will not process it again after loading. Nothing is restored in historical
        /// mode or from a null array.
        /// </summary>
        public void Restore(CivilianProvince[] records)
        {
            Clear(); _settled = _state.Time.TotalMonths;
            if (records == null || _state.HistoricalMode) return;
            foreach (var source in records)
            {
                // Records for sea or unknown provinces, or with NaN population, grain or distress,
                // are dropped.
                if (source == null || (_state.Map.GetProvinceById(source.province)?.IsSea ?? true) || float.IsNaN(source.population) || float.IsNaN(source.grain) || float.IsNaN(source.distress)) continue;
                var c = source.Copy();
                // Mirrors Store, so records saved without stock still start with 2 iron and 2
                // timber.
                if (!c.stocked) { c.iron = c.timber = 2f; c.stocked = true; }
                c.integration = float.IsNaN(c.integration) ? 0 : Mathf.Clamp(c.integration, 0, 1.5f);
                c.reserve = Mathf.Clamp(c.reserve, 0, 4);
                c.deliveries = Mathf.Clamp(c.deliveries, 0, 6);
                // Grain is clamped to 0–20 here; the next monthly update then clamps it to the
                // province's capacity.
                c.population = Mathf.Clamp(c.population, 50, 125); c.grain = Mathf.Clamp(c.grain, 0, 20); c.distress = Mathf.Clamp(c.distress, 0, 100);
                // The cooldown and relief windows are capped at the longest values Relieve can
                // set, 6 and 7 months ahead.
                c.reliefAgain = Math.Min(c.reliefAgain, _settled + 6); c.reliefUntil = Math.Min(c.reliefUntil, _settled + 7);
                // District data is kept only if the district owner still owns the province, the
                // seat is positive and owned by the same nation, and the governor value is one of
                // the three known offices. Otherwise the province returns to direct rule.
                if (c.districtOwner != _state.Map.GetProvinceById(c.province).OwnerId || c.seat <= 0 ||
                    _state.Map.GetProvinceById(c.seat)?.OwnerId != c.districtOwner ||
                    (int)c.governor < 0 || (int)c.governor > 2) { c.seat = 0; c.governor = Governor.None; }
                _provinces[c.province] = c;
            }
        }
        /// <summary>
        /// Adds development, 2 per used building slot and 0.2 per population point above 100,
        /// subtracts 0.06 per distress point, and floors the result at 0. A construction entry at
        /// level 1 is not counted as a building.
        /// </summary>
        public float UrbanScore(Province p)
        {
            var c = Cell(p.Id); int buildings = _state.Development.UsedSlots(p);
            if (_state.Development.Construction(p)?.level == 1) buildings--;
            return Mathf.Max(0, p.Development + buildings * 2 + ((c != null ? c.population : 100f) - 100f) * .2f - (c != null ? c.distress : 0) * .06f);
        }
        /// <summary>
        /// Tier thresholds are 6, 11 and 18. Development 8, three buildings, population 110 and
        /// distress 50 give 8 + 6 + 2 − 3 = 13, which is tier 3.
        /// </summary>
        public int CityTier(Province p)
        {
            float score = UrbanScore(p);
            return score >= 18 ? 4 : score >= 11 ? 3 : score >= 6 ? 2 : 1;
        }

        /// <summary>
        /// Detaches a province from its district and clears the Organize cache, so the next
        /// Organize call rebuilds the districts of whichever nation it is given.
        /// </summary>
        internal void DistrictTransfer(Province p, string former)
        {
            _organizedNation = null;
            var c = Cell(p.Id); if (c == null) return;
            c.seat = 0; c.governor = Governor.None; c.districtOwner = null;
        }
        /// <summary>
        /// Id of the nation whose districts were last built. Organize returns early for that nation
        /// until DistrictTransfer or Clear resets it.
        /// </summary>
        string _organizedNation;
        /// <summary>
        /// Breadth-first queue reused by every Assign call.
        /// </summary>
        readonly List<int> _frontier = new List<int>();
        /// <summary>
        /// Builds the districts of one nation. Historical groupings come first; the remaining
        /// provinces are then visited capital first, then by development descending, then by id. A
        /// first pass keeps surviving districts whole with their governors, and a second pass
        /// floods fresh districts from each province still unassigned.
        /// </summary>
        public void Organize(Nation n)
        {
            if (_state.IsObserver || n == null || _organizedNation == n.Id) return;
            var remaining = new HashSet<int>(n.OwnedProvinceIds);
            HistoricalDistricts(n, remaining);
            // Breadth-first flood from a seat through adjacent unassigned provinces, stamping
            // seat, governor and owner on each, with at most 8 provinces per district. With
            // existing set, it follows only neighbours already recorded in that seat's district
            // and keeps the governor; otherwise the governor starts as None.
            void Assign(int seat, bool existing)
            {
                // A seat already absorbed into another district is skipped, which is how the
                // second pass avoids re-flooding provinces.
                if (!remaining.Remove(seat)) return;
                var existingSeat = Store(seat);
                var governor = existing ? existingSeat.governor : Governor.None;
                _frontier.Clear(); _frontier.Add(seat);
                for (int i = 0; i < _frontier.Count; i++)
                {
                    var c = Store(_frontier[i]); c.seat = seat; c.governor = governor; c.districtOwner = n.Id;
                    foreach (int adjacent in _state.Map.Adjacent(c.province))
                    {
                        // The queue length caps a district at 8 provinces: once it reaches 8, no
                        // more neighbours are taken.
                        if (_frontier.Count >= 8) break;
                        if (!remaining.Contains(adjacent)) continue;
                        var adjacentCell = Cell(adjacent);
                        // In preserving mode, a neighbour joins only if its record already names
                        // this seat and this nation, so old district borders survive unchanged.
                        if (existing && (adjacentCell == null || adjacentCell.seat != seat || adjacentCell.districtOwner != n.Id)) continue;
                        remaining.Remove(adjacent); _frontier.Add(adjacent);
                    }
                }
            }
            // OrderByDescending on a bool puts the capital first, and ids break the remaining
            // ties, so the same map always yields the same layout.
            int[] order = remaining.OrderByDescending(delegate(int id) { return id == n.CapitalProvinceId; })
                .ThenByDescending(delegate(int id) { return _state.Map.GetProvinceById(id).Development; })
                .ThenBy(delegate(int id) { return id; })
                .ToArray();
            // First pass: a province whose record names itself as the seat for this nation is a
            // surviving district seat.
            foreach (int id in order)
            {
                var cell = Cell(id);
                if (cell == null || cell.seat != id || cell.districtOwner != n.Id) continue;
                Assign(id, true);
            }
            // Second pass: every province still left becomes a new seat, in the same order,
            // starting with no governor.
            foreach (int id in order) Assign(id, false);
            _organizedNation = n.Id;
        }
        /// <summary>
        /// Budget share that Budget returns for provinces whose district has a governor; direct
        /// rule returns 0.
        /// </summary>
        public const double DistrictBudget = .06;
        public int Seat(int id) { return Cell(id)?.seat ?? 0; }
        public Governor Office(int id) { return Cell(id)?.governor ?? Governor.None; }
        public double Budget(int id) { return Office(id) != Governor.None ? DistrictBudget : 0; }
        /// <summary>
        /// Player-only. Re-runs Organize so seats are current, then writes the governor onto every
        /// owned province in that seat's district and recomputes resources. A seat of 0 or less is
        /// ignored.
        /// </summary>
        public void Appoint(Nation n, int seat, Governor governor)
        {
            if (_state.IsObserver || n == null || n != _state.Player || seat <= 0) return;
            Organize(n);
            foreach (int id in n.OwnedProvinceIds) if (Seat(id) == seat) Store(id).governor = governor;
            _state.RecomputeResources(n);
        }
        /// <summary>
        /// Moves people out of this month's provinces that are disrupted, nearly out of grain
        /// (below 0.5) or at distress 45 or more. They go into the best neighbouring province of
        /// the same nation. What one province loses the other gains, and both migration and
        /// populationChange record it.
        /// </summary>
        void Migrate(Nation nation)
        {
            foreach (var entry in _month)
            {
                var c = entry.Cell;
                // Provinces already at the population floor of 50 never send migrants.
                if (c.population <= 50 || !entry.Input.Disrupted && c.grain >= .5f && c.distress < 45) continue;
                CivilianProvince target = null;
                foreach (int id in _state.Map.Adjacent(c.province))
                {
                    var other = Cell(id);
                    // A target must have a record, at least 1.5 grain, distress under 30 and room
                    // below 125, and it must be neither besieged nor held. It must also belong to
                    // the same nation.
                    if (other == null || other.grain < 1.5f || other.distress >= 30 || other.population >= 125 || _sieges.Contains(id) || _state.Conflict.IsHeld(id)) continue;
                    if (_state.Map.GetProvinceById(id)?.OwnerId != nation.Id) continue;
                    // The highest grain wins, and equal grain goes to the lower province id.
                    if (target == null || other.grain > target.grain || other.grain == target.grain && id < target.province) target = other;
                }
                if (target == null) continue;
                // Moves up to 0.2 per month, or 0.4 when disrupted, limited by the sender's margin
                // above 50 and the target's room below 125. A sender at population 50.1 sends only
                // 0.1.
                float moved = Mathf.Min(entry.Input.Disrupted ? .4f : .2f, Mathf.Min(c.population - 50, 125 - target.population));
                c.population -= moved; target.population += moved;
                c.migration -= moved; target.migration += moved;
                // Hands the move to Contact, which records a community in the target when the two
                // provinces' religions differ.
                Contact(c.province, target.province, moved, true);
                c.populationChange -= moved; target.populationChange += moved;
            }
        }
        /// <summary>
        /// Display name for a province. It tries, in order: era-specific names for a few provinces
        /// when the owner tag and district era match, fixed names for two split provinces, the
        /// Chinese name, the map name, and finally "#" plus the id.
        /// </summary>
        public string LocalName(Province p)
        {
            if (p.OwnerId == "CHINAMING" && _state.DistrictEra >= 1428 && _state.DistrictEra <= 1644)
            {
                switch (p.Id)
                {
                    case 1821: return "南京（应天府）";
                    case 695: return "北京（顺天府）";
                    case 2147: return "徽州";
                    case 2168: return "播州";
                }
            }
            if (p.Id == 685) return "淮安（南部地块）";
            if (p.Id == 2142) return "淮安（北部地块）";
            if (!string.IsNullOrEmpty(p.NameZh)) return p.NameZh;
            if (!string.IsNullOrEmpty(p.Name)) return p.Name;
            return "#" + p.Id;
        }
        /// <summary>
        /// Historical district names recorded by HistoricalDistricts take priority; any other seat
        /// is named after its seat province plus a fixed suffix.
        /// </summary>
        public string DistrictName(int seat)
        {
            return _districtNames.TryGetValue(seat, out string name) ? name : LocalName(_state.Map.GetProvinceById(seat)) + "代管区";
        }
        /// <summary>
        /// Label for the source of the current district layout. It is reset on every
        /// HistoricalDistricts call and defaults to adjacency grouping.
        /// </summary>
        public string DistrictSource { get; private set; }
        /// <summary>
        /// Chooses a fixed province grouping table by nation tag and district era, and names each
        /// group through Group. Nations or eras outside the tables get no groups, which leaves all
        /// their provinces to adjacency flooding. Names are cleared first, so only the latest
        /// nation's groups are kept.
        /// </summary>
        private void HistoricalDistricts(Nation nation, HashSet<int> remaining)
        {
            _districtNames.Clear();
            DistrictSource = "代管区按相邻地块编组";
            // Stamps one group as a district of this nation. The first listed province still
            // unassigned becomes the seat and keeps its governor if its record already heads this
            // nation's district; a province taken by an earlier group stays there, and provinces
            // the nation does not own are skipped.
            void Group(string name, params int[] provinceIds)
            {
                int seat = 0; var governor = Governor.None;
                foreach (int id in provinceIds)
                {
                    if (!remaining.Remove(id)) continue;
                    var c = Store(id);
                    if (seat == 0)
                    {
                        seat = id; _districtNames[seat] = name;
                        if (c.seat == id && c.districtOwner == nation.Id) governor = c.governor;
                    }
                    c.seat = seat; c.governor = governor; c.districtOwner = nation.Id;
                }
            }
            int era = _state.DistrictEra;
            bool ming = nation.Id == "CHINAMING" && era >= 1428 && era <= 1644;
            bool qing = nation.Id == "QING" && era >= 1667 && era <= 1911;
            // The two dynasty tables share the provincial groups further down, with the unit
            // suffix set by whichever one matched.
            if (ming || qing)
            {
                string unit = ming ? "布政使司" : "省";
                DistrictSource = ming ? "《明史·地理志》两京十三司及边地都司" : "《清史稿·地理志》内地各省与边疆辖区";
                if (ming)
                {
                    Group("北直隶", 695, 1816, 4194, 4195, 2137, 692);
                    Group("南直隶", 1821, 1822, 685, 686, 1838, 2141, 2142, 2143, 2144, 2145, 2146, 2147, 4196);
                    Group("湖广布政使司", 682, 671, 672, 681, 2171, 2172, 2173, 2174, 4197);
                    Group("陕西布政使司", 689, 698, 699, 700, 709, 2179, 2180, 2181, 2183, 4198);
                    Group("陕西行都司", 708, 707, 2182, 2184);
                    Group("辽东都司", 726, 704, 2112, 2113, 4652);
                    Group("万全都司", 696, 2136);
                    if (era <= 1600) Group("播州宣慰司", 2168);
                }
                else
                {
                    Group("直隶省", 695, 1816, 4194, 4195, 2137, 692, 696, 2136, 703);
                    Group("江苏省", 1821, 1822, 685, 2141, 2142, 2145, 4196);
                    Group("安徽省", 686, 1838, 2143, 2144, 2146, 2147);
                    Group("湖北省", 682, 681, 2171, 2172, 4197);
                    Group("湖南省", 671, 672, 2173, 2174);
                    Group("陕西省", 689, 700, 2179, 4198);
                    Group("甘肃省", 699, 698, 709, 707, 708, 2180, 2181, 2182, 2183, 2184);
                    // In this table, group names and membership switch with the era. Provinces
                    // 738, 2154 and 2155 are issued in their own group, in the extended coastal
                    // group, or in neither, depending on the era, and never in two of these lists
                    // at once.
                    Group(era >= 1907 ? "奉天省" : "盛京将军辖区", 726, 704, 2112, 2113, 4652, 2110, 2111, 4201);
                    Group(era >= 1907 ? "吉林省" : "吉林将军辖区", 731, 728, 729, 730, 1850, 2107, 2109, 2186, 2188, 4663);
                    Group(era >= 1907 ? "黑龙江省" : "黑龙江将军辖区", 727, 724, 725, 2185, 4200, 4218);
                    if (era >= 1884) Group("新疆省", 715, 713, 714, 739, 1784, 1786, 2120, 2122, 2123, 2124, 4206, 4207, 4208);
                    if (era >= 1885) Group("台湾省", 738, 2154, 2155);
                    else if (era >= 1684) Group("福建省", 669, 1829, 2152, 2153, 738, 2154, 2155);
                }
                Group("山东" + unit, 691, 690, 2138, 2139, 2140);
                Group("山西" + unit, 693, 694, 697, 2177, 2178);
                Group("河南" + unit, 688, 687, 1836, 2175, 2176);
                Group("四川" + unit, 679, 675, 680, 2169, 2170, 2748, 4211, 4212, 4213);
                if (ming || era < 1684 || era >= 1885) Group("福建" + unit, 669, 1829, 2152, 2153);
                Group("广东" + unit, 667, 665, 666, 668, 2156, 2157, 2158, 2159, 2160, 2161);
                Group("广西" + unit, 1840, 664, 2162, 2163, 2164);
                Group("浙江" + unit, 684, 1824, 2148, 2149, 2150);
                Group("江西" + unit, 683, 670, 1833, 2151);
                Group("云南" + unit, 662, 661, 663, 2165, 2166, 2167, 660);
                if (era > 1600 && era < 1728) Group("遵义府 · 四川辖", 2168);
                Group("贵州" + unit, 674, 673, 4199, 2168);
            }
            else if (nation.Id == "TANG" && era >= 733 && era <= 907)
            {
                DistrictSource = "《新唐书·地理志》开元十五道地理分区";
                Group("京畿道", 689);
                Group("关内道", 2179, 698, 701, 709, 2181);
                Group("河东道", 693, 694, 697, 2177, 2178);
                Group("河北道", 695, 1816, 4194, 4195, 2137, 692, 696, 2136);
                Group("河南道", 688, 690, 691, 2138, 2139, 2140, 2141, 2176, 4196);
                Group("山南东道", 2171, 2172, 1836, 681);
                Group("山南西道", 2169, 4211);
                Group("陇右道", 699, 707, 708, 2180, 2182, 2183, 2184);
                Group("淮南道", 685, 2142, 1838, 686, 4197);
                Group("江南东道", 684, 1821, 1822, 1824, 2145, 2146, 2147, 2148, 2149, 2150, 669, 1829, 2152, 2153);
                Group("江南西道", 683, 670, 1833, 2151, 671, 672, 2174);
                Group("黔中道", 674, 4199, 2173);
                Group("剑南道", 679, 675, 4212, 4213, 2748);
                Group("岭南道", 667, 665, 666, 668, 2156, 2157, 2158, 2159, 2160, 2161, 1840, 664, 2162, 2163, 2164, 613, 616, 1016);
            }
            else if (nation.Id == "SONG" && era >= 1020 && era <= 1279)
            {
                DistrictSource = "《宋史·地理志》路制 · 按开局年代分合";
                // Circuits split at set era points: the earlier combined group or the later pair
                // is issued, never both.
                if (era < 1127) Group("两浙路", 684, 1822, 2145, 2148, 2149, 2150, 1824);
                else { Group("两浙西路", 684, 1822, 2145); Group("两浙东路", 2148, 2149, 2150, 1824); }
                if (era < 1072) Group("淮南路", 685, 2142, 1838, 686, 2143, 2144, 4196);
                else { Group("淮南东路", 685, 2142, 4196); Group("淮南西路", 1838, 686, 2143, 2144); }
                Group("江南东路", 1821, 2146, 2147, 2151);
                Group("江南西路", 683, 1833, 670);
                Group("荆湖南路", 671, 672, 2174);
                Group("荆湖北路", 2172, 2173);
                Group("福建路", 669, 1829, 2152, 2153);
                Group("广南东路", 667, 665, 668, 2156, 2157, 2158);
                Group("广南西路", 1840, 664, 2162, 2163, 2164, 2159, 2161, 2160, 666);
                Group("成都府路", 679, 4212);
                Group("夔州路", 680, 4211);
                Group("梓州路", 2169, 4213);
                // The northern circuits are issued only for eras before the split, each with its
                // own earlier cutoff.
                if (era < 1127)
                {
                    Group("开封府", 688);
                    Group("河东路", 693, 694, 2177, 2178);
                    if (era < 1074) Group("京东路", 691, 690, 2138, 2139, 2140, 2141, 2176);
                    if (era < 1072) Group("陕西路", 689, 700, 4198, 2179, 2180, 2181);
                }
            }
            else if (nation.Id == "KOREA" && era >= 1413 && era <= 1894)
            {
                DistrictSource = "朝鲜八道 · 《八道图》地理分区";
                Group("京畿道", 4230, 735);
                Group("忠清道", 4229, 1013);
                Group("全罗道", 737, 4228, 2741);
                Group("庆尚道", 4227, 736, 2745);
                Group("江原道", 734, 2694);
                Group("黄海道", 4231, 733);
                Group("平安道", 1845, 2744, 4232);
                Group("咸镜道", 732, 2742, 2743);
            }
            else if (nation.Id == "HEIAN" || nation.Id == "KAMAK" || nation.Id == "ASHIK" || nation.Id == "TOKU")
            {
                // One table covers four nation tags, but only within its era range.
                if (era >= 800 && era < 1868)
                {
                    DistrictSource = "日本五畿七道地理分区 · 地图按旧国归组";
                    Group("畿内", 1020, 1021, 1832);
                    Group("东海道", 1028, 1027, 1029, 1030, 1839, 4189, 4190, 4359, 4360);
                    Group("东山道", 1835, 4188, 1843, 4191, 1025, 1026, 4131, 4192);
                    Group("北陆道", 1023, 1024, 1837);
                    Group("山阴道", 1018, 1830, 4183, 4185);
                    Group("山阳道", 1019, 1017, 1825, 4184);
                    Group("南海道", 4187, 1819, 1820, 4186);
                    Group("西海道", 1818, 1012, 1014, 4180, 4181, 4182, 4651);
                }
            }
            else if (nation.Id == "FRANCE" && era >= 1444 && era <= 1789)
            {
                DistrictSource = "法国旧省地理分区 · 卡西尼地图地名参照";
                Group("法兰西岛", 183, 185);
                Group("诺曼底", 168, 167, 1879, 4385);
                Group("布列塔尼", 4384, 169, 170, 171);
                Group("朗格多克", 196, 200, 2753, 4391, 4695);
                Group("香槟", 186, 4390);
                Group("普瓦图", 180, 172, 4386);
                Group("普罗旺斯", 201, 2991);
                Group("奥弗涅", 199, 4112);
                Group("勃艮第", 192, 1877, 4392);
                Group("奥尔良", 184, 4388, 4776);
                Group("里昂地区", 203, 4777);
                Group("皮卡第", 89, 182);
                Group("阿尔萨斯", 75, 1880);
                Group("弗朗什孔泰", 193, 4764);
                Group("洛林", 189, 187);
                Group("吉耶讷与加斯科涅", 174, 173, 175, 194, 198);
                Group("曼恩", 177); Group("安茹", 178); Group("贝里", 179); Group("图赖讷", 4389);
                Group("多菲内", 204); Group("利穆赞", 195); Group("波旁", 190); Group("桑通日", 4111);
                Group("昂古穆瓦", 4387); Group("鲁西永", 197); Group("贝阿恩", 176);
            }
        }

        /// <summary>
        /// Grain stock, or 3 for a province with no record yet; GrainPartner compares this value
        /// against 1.5.
        /// </summary>
        public float GrainAt(int id) { return Cell(id)?.grain ?? 3; }
        /// <summary>
        /// True only while a petition of this kind, granted to the current owner, is within its
        /// term. The term runs from petitionStart through petitionStart + 3 inclusive, so a
        /// petition started at month 100 counts through month 103.
        /// </summary>
        private bool InTerm(int id, Request kind)
        {
            var c = Cell(id); if (c == null || c.petitionKind != (int)kind || c.petitionerNation != _state.Map.GetProvinceById(id)?.OwnerId) return false;
            return _state.Time.TotalMonths <= c.petitionStart + 3;
        }
        private bool TaxConcession(int id) { return InTerm(id, Request.Tax); }
        public bool LevyHoliday(int id) { return InTerm(id, Request.Levy); }
        /// <summary>
        /// Decides which request a player province raises now, checked in priority order. Grain
        /// comes first when stock is under 2 or distress reaches 30. Levy follows when war fatigue
        /// is 20 or more or military support is under 45. Tax comes last, when exports reach 20%,
        /// surtax applies or merchant support is under 45. Provinces without a record, with a
        /// petition running or on cooldown raise nothing.
        /// </summary>
        public Request Petition(Province p, Nation n)
        {
            if (_state.HistoricalMode || _state.IsObserver || n != _state.Player || p.OwnerId != n.Id || _state.Conflict.IsHeld(p.Id)) return Request.None;
            var c = Cell(p.Id); if (c == null || c.petitionKind != 0 || c.petitionAgain > _state.Time.TotalMonths) return Request.None;
            if (c.grain < 2 || c.distress >= 30) return Request.Grain;
            if (_state.Conflict.FatigueValue(n.Id) >= 20 || c.opinion.Support(SocialClass.Military) < 45) return Request.Levy;
            if (n.ExportPercent >= 20 || n.Taxation == Nation.TaxLevel.Surtax || c.opinion.Support(SocialClass.Merchants) < 45) return Request.Tax;
            return Request.None;
        }
        /// <summary>
        /// Searches the nation's unblockaded trade routes that start or end at the province for a
        /// foreign partner at the other end. The partner must not be at war with the nation and
        /// must hold over 1.5 grain. Returns the one with the lowest price plus freight plus duty,
        /// or 0 when none qualifies; Answer also uses 0 to mean the local reserve.
        /// </summary>
        public int GrainPartner(Province dest, Nation n)
        {
            int best = 0; double cost = double.MaxValue;
            foreach (var route in _state.Trade.Routes(n))
            {
                // Only the route's endpoints are checked, so provinces along the middle of a route
                // are never considered as partners.
                int a = route.Provinces[0], b = route.Provinces[route.Provinces.Length - 1];
                if (route.Blockaded || a != dest.Id && b != dest.Id) continue;
                var other = _state.Map.GetProvinceById(a == dest.Id ? b : a);
                var ally = _state.Map.GetNation(other.OwnerId);
                if (ally == null || ally == n || _state.Diplomacy.AtWar(n.Id, ally.Id) || GrainAt(other.Id) <= 1.5f) continue;
                double price = _state.Trade.Price(other, RegionalTrade.Good.Grain);
                double paid = price + _state.Trade.PurchaseFreight(route, n) + _state.Trade.Duty(ally, n, RegionalTrade.Good.Grain, price);
                if (paid < cost) { cost = paid; best = other.Id; }
            }
            return best;
        }
        /// <summary>
        /// Grants or declines the request only if Petition still yields the same kind. Either way
        /// the province cannot petition again for 12 months. On a grant it records the term start,
        /// the grain source and the affected class's starting support for the receipt.
        /// </summary>
        public string Answer(Province p, Nation n, Request kind, int source, bool decline = false)
        {
            if (kind == Request.None || Petition(p, n) != kind) return "请愿条件已改变";
            var c = Store(p.Id);
            if (!decline && kind == Request.Grain)
            {
                // A reserve source needs at least 0.01 in reserve, and a partner source must still
                // be the cheapest partner GrainPartner finds.
                if (source == 0 ? c.reserve < .01f : GrainPartner(p, n) != source) return "当前粮源不足";
            }
            c.petitionAgain = _state.Time.TotalMonths + 12;
            if (decline) return c.petitionReceipt = "已婉拒" + RequestNames[(int)kind] + "，本省十二个月后可再请愿";
            c.petitionerNation = n.Id; c.petitionKind = (int)kind;
            c.petitionStart = _state.Time.TotalMonths; c.petitionLast = c.petitionStart; c.petitionSource = source;
            c.petitionPaid = 0; c.petitionGrain = 0; c.petitionInitialSupport = c.opinion.Support(Group(kind));
            _state.RecomputeResources(n);
            return c.petitionReceipt = "已批准" + RequestNames[(int)kind] + "，期限三个月";
        }
        /// <summary>
        /// Maps a request to the class whose support it affects: tax to merchants, grain to
        /// farmers, levy to the military.
        /// </summary>
        static SocialClass Group(Request k) { return k == Request.Tax ? SocialClass.Merchants : k == Request.Grain ? SocialClass.Farmers : SocialClass.Military; }
        /// <summary>
        /// Clears only the kind and writes the receipt; the 12-month cooldown was already set when
        /// the petition was answered.
        /// </summary>
        static void EndPetition(CivilianProvince c, string receipt) { c.petitionKind = 0; c.petitionReceipt = receipt; }
        /// <summary>
        /// Processes each active player petition at most once per month, guarded by petitionLast. A
        /// grain petition delivers from the chosen partner through the trade system. Without a
        /// partner, and unless rebel-held, it takes up to 1 unit from the local reserve within free
        /// capacity, easing 2 distress per unit. Every petition then raises its class's support and
        /// rewrites the receipt.
        /// </summary>
        internal void AdvancePetitions()
        {
            var n = _state.Player;
            if (n == null || _state.IsObserver) return;
            foreach (int id in n.OwnedProvinceIds)
            {
                var c = Cell(id);
                if (c == null || c.petitionKind == 0 || c.petitionerNation != n.Id || c.petitionLast >= _state.Time.TotalMonths) continue;
                c.petitionLast = _state.Time.TotalMonths;
                var p = _state.Map.GetProvinceById(id);
                var kind = (Request)c.petitionKind;
                var group = Group(kind);
                float delivered = 0; string status = "";
                if (kind == Request.Grain)
                {
                    if (c.petitionSource != 0)
                    {
                        var receipt = _state.Trade.DeliverPetitionGrain(p, n, c.petitionSource);
                        c.petitionPaid += receipt.BuyerCost; delivered = receipt.delivered; status = receipt.status;
                    }
                    else if (!_state.Conflict.IsHeld(id))
                    {
                        // With capacity 6, grain 5.6 and a reserve of 2, the delivery is 0.4.
                        delivered = Mathf.Clamp(Mathf.Min(c.reserve, Preview(p, n).Capacity - c.grain), 0, 1);
                        c.reserve -= delivered; c.grain += delivered;
                        c.distress = Mathf.Max(0, c.distress - delivered * 2);
                    }
                    c.petitionGrain += delivered;
                }
                // Grain petitions raise support by 3 per unit delivered, so 0.4 units give 1.2;
                // tax and levy petitions give a flat 3 each month.
                c.opinion.Set(group, c.opinion.Support(group) + (kind == Request.Grain ? delivered : 1) * 3);
                string detail = kind == Request.Grain
                    ? (c.petitionSource == 0 ? "本省储备" : _state.Map.ProvLabel(c.petitionSource)) + string.Format(" · 累计到粮 {0:0.##} · 支出 {1:0.00} 金 · ", c.petitionGrain, c.petitionPaid) + status
                    : "";
                c.petitionReceipt = RequestNames[(int)kind] + " · " + detail + string.Format("支持 {0:0.#} → {1:0.#}", c.petitionInitialSupport, c.opinion.Support(group));
            }
        }
        /// <summary>
        /// Closes player petitions whose three-month term has elapsed, keeping the last receipt
        /// text after the expiry prefix.
        /// </summary>
        internal void FinishPetitions()
        {
            var n = _state.Player; if (n == null) return;
            foreach (int id in n.OwnedProvinceIds)
            {
                var c = Cell(id);
                if (c != null && c.petitionKind != 0 && _state.Time.TotalMonths >= c.petitionStart + 3) EndPetition(c, "履约期满 · " + c.petitionReceipt);
            }
        }
        /// <summary>
        /// Historical district names keyed by seat province id, refilled by HistoricalDistricts.
        /// </summary>
        readonly Dictionary<int, string> _districtNames = new Dictionary<int, string>();
        /// <summary>
        /// Labels for the four tiers CityTier returns.
        /// </summary>
        public static readonly string[] CityNames = { "村落", "城镇", "城市", "大都会" };
        /// <summary>
        /// Labels indexed by Governor value; Restore accepts only 0–2 to match this array.
        /// </summary>
        public static readonly string[] GovernorNames = { "直辖", "民政总督", "巡抚" };
        /// <summary>
        /// Labels indexed by (int)Request, with index 0 meaning no petition.
        /// </summary>
        public static readonly string[] RequestNames = { "暂无请愿", "农户赈粮", "商人减税", "军户缓征" };
        /// <summary>
        /// Ids of advisors whose effects this class applies directly through Serving, rather than
        /// through an Expertise.
        /// </summary>
        public const string Yu = "ming_yuqian", Yang = "ming_yangpu", Hwang = "joseon_hwanghui", Kim = "joseon_kimjongseo";
        public const string Coeur = "fr_jacques_coeur", Dunois = "fr_dunois", DuYou = "tang_duyou", JiaDan = "tang_jiadan", WangAnshi = "song_wanganshi", SimaGuang = "song_simaguang";
        /// <summary>
        /// Stored as an int in petitionKind, where 0 (None) means no active petition.
        /// </summary>
        public enum Request
        {
            None, Grain, Tax, Levy,
        }
        /// <summary>
        /// Values 1–8 line up with the Offices labels, and Discover casts a local talent's office
        /// index straight to Expertise. Legacy (0) marks profiles with hand-coded effects and is
        /// also the Field of a default profile.
        /// </summary>
        public enum Expertise
        {
            Legacy, Study, Harvest, Welfare, Relief, Transit, Trade, Navigator, Engineer,
        }
        public readonly partial struct AdvisorProfile
        {
            /// <summary>
            /// Effect is the text shown under 任职效果: a legacy profile's own, or its field's from
            /// FieldEffects. Focus is the technology
            /// that earns an extra research bonus once the nation holds it.
            /// </summary>
            public readonly string Id, Name, Effect; public readonly int Start, End; public readonly string Biography; public readonly TechId? Focus; public readonly Expertise Field;
            /// <summary>
            /// Legacy constructor: Field is Legacy and there is no focus or biography, so such an
            /// advisor gives no expertise bonus and is recognised only by its id.
            /// </summary>
            public AdvisorProfile(string id, string name, int start, int end, string effect) { Id = id; Name = name; Start = start; End = end; Effect = effect; Field = Expertise.Legacy; Biography = null; Focus = null; }
            /// <summary>
            /// Expertise constructor for court and local talents: the field and focus decide the
            /// bonuses, Effect states the field's bonus, and local talents pass a null biography.
            /// </summary>
            public AdvisorProfile(string id, string name, int start, int end, Expertise field, TechId focus, string biography) { Id = id; Name = name; Start = start; End = end; Effect = FieldEffects[(int)field]; Field = field; Biography = biography; Focus = focus; }
            /// <summary>
            /// Inclusive at both ends: a profile with Start 10 and End 20 is available in both year
            /// 10 and year 20.
            /// </summary>
            public bool Available(int year) { return year >= Start && year <= End; }
        }
        /// <summary>
        /// Historical advisors per nation tag. Discover offers these before local talents, and
        /// RestoreTalents rebuilds saved historical entries from this table by id. Saved entries
        /// whose id no longer appears here are dropped on load.
        /// </summary>
        static readonly Dictionary<string, AdvisorProfile[]> Courts = new Dictionary<string, AdvisorProfile[]>
        {
            { "NORWEI", new[] { new AdvisorProfile("norwei_jiasixie", "贾思勰", 520, 533, Expertise.Harvest, TechId.CropManuals, "总结北方农业经验，所著《齐民要术》涉及耕种、畜养和食品加工。") } },
            { "SICILY", new[] { new AdvisorProfile("sicily_idrisi", "伊德里西", 1140, 1154, Expertise.Navigator, TechId.SailingGuides, "在西西里为罗杰二世整理地理资料，编制世界地图。") } },
            { "SPAIN", new[] { new AdvisorProfile("spain_magellan", "麦哲伦", 1518, 1520, Expertise.Navigator, TechId.SeaCharts, "受西班牙王室支持率船队西航，穿过南美洲南端的海峡进入太平洋。") } },
            { "OTTOM", new[] { new AdvisorProfile("ottom_sinan", "锡南", 1539, 1587, Expertise.Engineer, TechId.BridgeHoists, "奥斯曼建筑师，主持设计多座清真寺和公共建筑群。") } },
            { "MUGHA", new[] { new AdvisorProfile("mugha_bur", "巴萨万", 1580, 1598, Expertise.Study, TechId.DyeVats, "莫卧儿宫廷画家，以细致描绘人物形貌受到阿克巴赏识。"), new AdvisorProfile("mugha_abulfazl", "阿布·法兹勒", 1575, 1601, Expertise.Study, TechId.TradeGazetteers, "在莫卧儿宫廷担任史官，记录阿克巴在位时期的政事。"), new AdvisorProfile("mugha_mansur", "曼苏尔", 1608, 1625, Expertise.Study, TechId.HerbalCompendia, "在贾汉吉尔宫廷描绘鸟类等自然题材，细致记录动物的外形。") } },
            { "BABYLO", new[] { new AdvisorProfile("babylo_hammurabi", "汉谟拉比", -1785, -1751, Expertise.Welfare, TechId.ScribeSchools, "巴比伦国王，其治下的法律条文刻在石碑上。") } },
            { "CHN", new[] { new AdvisorProfile("chn_fuhao", "妇好", -1230, -1210, Expertise.Transit, TechId.HouseholdLevy, "商王武丁的配偶，甲骨卜辞记有她参与祭祀与出征的事迹。") } },
            { "ACHMD", new[] { new AdvisorProfile("achmd_darius", "大流士一世", -520, -487, Expertise.Transit, TechId.RoyalCouriers, "参与营建波斯波利斯，宫殿以石刻浮雕装饰。"), new AdvisorProfile("achmd_cyr2", "居鲁士二世", -545, -531, Expertise.Welfare, TechId.DistrictRolls, "攻取巴比伦，相关记述保存在居鲁士圆柱上。") } },
            { "MAUR", new[] { new AdvisorProfile("maur_indi", "旃陀罗笈多", -315, -300, Expertise.Transit, TechId.Roads, "孔雀王朝的奠基者，建立了横跨南亚多地的政权。"), new AdvisorProfile("maur_ashoka", "阿育王", -265, -234, Expertise.Welfare, TechId.EdictPillars, "孔雀王朝君主，以石刻诏令传达治国主张。") } },
            { "KUSH", new[] { new AdvisorProfile("kush_kanishka", "迦腻色迦", 128, 145, Expertise.Study, TechId.TempleSchools, "贵霜君主，曾资助佛教活动。") } },
            { "AKSUM", new[] { new AdvisorProfile("aksum_ezana", "埃扎纳", 335, 355, Expertise.Trade, TechId.RoadMarkets, "阿克苏姆国王，其统治时期曾向库施扩张。") } },
            { "CHOLA", new[] { new AdvisorProfile("chola_raj", "罗阇罗阇二世", 1146, 1168, Expertise.Engineer, TechId.StoneWorkshops, "主持兴建达拉苏拉姆的艾拉瓦泰斯瓦拉神庙。") } },
            { "KHMER", new[] { new AdvisorProfile("khmer_sury", "苏耶跋摩二世", 1115, 1144, Expertise.Engineer, TechId.ReservoirChains, "在吴哥兴建吴哥窟，作为王国的国家神庙。"), new AdvisorProfile("khmer_jay", "阇耶跋摩七世", 1182, 1214, Expertise.Welfare, TechId.CivicClinics, "在大规模营建工程中建立吴哥城。") } },
            { "SUKHO", new[] { new AdvisorProfile("sukho_ram", "兰甘亨", 1280, 1297, Expertise.Study, TechId.EdictPillars, "以其名命名的素可泰碑记录了文字与王国生活。") } },
            { "MAJAP", new[] { new AdvisorProfile("majap_gajah", "加查·马达", 1336, 1363, Expertise.Transit, TechId.RelayPosts, "在满者伯夷王国担任宰相，参与统理政务。") } },
            { "MALI", new[] { new AdvisorProfile("mali_musa", "曼萨·穆萨", 1315, 1331, Expertise.Trade, TechId.CaravanLibraries, "马里帝国君主，在位时长途贸易兴盛。") } },
            { "MOROC", new[] { new AdvisorProfile("moroc_battuta", "伊本·白图泰", 1354, 1364, Expertise.Transit, TechId.CaravanWells, "远游非洲与亚洲，回到摩洛哥后口述旅途见闻。") } },
            { "AZTEC", new[] { new AdvisorProfile("aztec_aztec", "蒙特苏马一世", 1441, 1467, Expertise.Engineer, TechId.Aqueducts, "参与查普尔特佩克一带的供水工程。") } },
            { "CUSCO", new[] { new AdvisorProfile("cusco_inca", "帕查库蒂", 1440, 1466, Expertise.Transit, TechId.MountainStores, "以库斯科为中心，推动印加势力向外扩展。") } },
            { "MAMEL", new[] { new AdvisorProfile("mamel_baibars", "盖特贝", 1469, 1495, Expertise.Engineer, TechId.StoneWorkshops, "马穆鲁克苏丹，曾广泛资助建筑与艺术。") } },
            { "SONGH", new[] { new AdvisorProfile("songh_askia", "阿斯基亚·穆罕默德", 1495, 1527, Expertise.Trade, TechId.CaravanLibraries, "统治桑海帝国，加奥的阿斯基亚陵见证了当时的繁荣。") } },
            { "BENIN", new[] { new AdvisorProfile("benin_benin", "伊迪娅", 1506, 1518, Expertise.Welfare, TechId.CouncilCharters, "贝宁国王埃西吉的母亲，以政治才干维护王国统治。") } },
            { "CONGO", new[] { new AdvisorProfile("congo_afonso", "阿方索一世", 1510, 1540, Expertise.Study, TechId.EnvoySchools, "刚果王国君主，曾与葡萄牙国王曼努埃尔一世通信。") } },
            { "VENIC", new[] { new AdvisorProfile("venic_italy", "阿尔多·马努齐奥", 1495, 1514, Expertise.Study, TechId.PrintedEditions, "在威尼斯主持印书，刊行古典著作。") } },
            { "AYUTT", new[] { new AdvisorProfile("ayutt_narai2", "那莱", 1658, 1687, Expertise.Trade, TechId.EnvoySchools, "阿瑜陀耶国王，在位时暹罗与欧洲的往来日益频繁。") } },
            { "SIAM", new[] { new AdvisorProfile("siam_mongkut", "蒙固", 1852, 1867, Expertise.Study, TechId.Observatories, "暹罗拉玛四世，曾组织观测1868年的日全食。"), new AdvisorProfile("siam_rama", "朱拉隆功", 1874, 1900, Expertise.Transit, TechId.PostalUnion, "推进行政改革与全国基础设施建设。") } },
            { "HAWAII", new[] { new AdvisorProfile("hawaii_haw2", "卡美哈梅哈一世", 1810, 1818, Expertise.Navigator, TechId.TidalRegisters, "于1810年将夏威夷诸岛统一在同一政权之下。"), new AdvisorProfile("hawaii_lili", "莉莉乌奥卡拉尼", 1891, 1892, Expertise.Study, TechId.TeachersColleges, "夏威夷女王，也是作曲家，作品融合夏威夷与欧洲音乐形式。") } },
            { "TONGA_TUPOU", new[] { new AdvisorProfile("tonga_tupou_tonga", "乔治·图普一世", 1875, 1892, Expertise.Welfare, TechId.PublicHearings, "在位期间汤加于1875年颁布宪法。") } },
            { "TAHITI_POMARE", new[] { new AdvisorProfile("tahiti_pomare_pomare", "波马雷四世", 1848, 1876, Expertise.Welfare, TechId.CouncilCharters, "塔希提女王，在位期间经历法国保护制度的建立。") } },
            { "MEXIC", new[] { new AdvisorProfile("mexic_mex", "贝尼托·华雷斯", 1867, 1871, Expertise.Welfare, TechId.TeachersColleges, "墨西哥共和国恢复后继续担任总统。") } },
            { "BRAZI", new[] { new AdvisorProfile("brazi_pedro2", "佩德罗二世", 1850, 1888, Expertise.Study, TechId.PrintedEditions, "收藏大量照片，后来将其留给巴西国家图书馆。"), new AdvisorProfile("brazi_brazil", "马沙多·德·阿西斯", 1897, 1900, Expertise.Study, TechId.PrintedEditions, "巴西作家，参与筹建巴西文学院。") } },
            { "COLOMB", new[] { new AdvisorProfile("colomb_bol", "西蒙·玻利瓦尔", 1821, 1829, Expertise.Transit, TechId.RoyalCouriers, "曾召集奥卡尼亚会议，商议大哥伦比亚的政治体制。") } },
            { "CHILE", new[] { new AdvisorProfile("chile_bello", "安德烈斯·贝略", 1843, 1864, Expertise.Study, TechId.TeachersColleges, "于1843年出任智利大学校长。") } },
            { "HEIAN", new[] { new AdvisorProfile("heian_shiki", "紫式部", 1005, 1010, Expertise.Study, TechId.Scriptoria, "平安时代宫廷女作家，著有《源氏物语》。") } },
            { "MONGOL", new[] { new AdvisorProfile("mongol_geng", "成吉思汗", 1206, 1226, Expertise.Transit, TechId.RelayPosts, "铁木真于1206年被推举为蒙古大汗。") } },
            { "INCA", new[] { new AdvisorProfile("inca_inuy", "瓦伊纳·卡帕克", 1495, 1520, Expertise.Transit, TechId.MountainStores, "继图帕克·印卡之后统治印加帝国。") } },
            { "HIT", new[] { new AdvisorProfile("hit_hattusili", "哈图西里三世", -1260, -1240, Expertise.Welfare, TechId.ClayRecords, "与埃及法老拉美西斯二世缔结和约，条文留有赫梯版本。") } },
            { "JINJI", new[] { new AdvisorProfile("jinji_guan", "晋文公", -635, -629, Expertise.Transit, TechId.OfficialSeals, "名重耳，在秦穆公支持下返回晋国即位。") } },
            { "QINQI", new[] { new AdvisorProfile("qinqi_qin", "秦穆公", -653, -625, Expertise.Welfare, TechId.VillageTeaching, "重视选贤任能，曾任用百里奚、蹇叔等人。") } },
            { "PHOE", new[] { new AdvisorProfile("phoe_tyre", "希兰一世", -965, -940, Expertise.Trade, TechId.RationAccounts, "推罗国王，古代文献记有他向所罗门供应黎巴嫩香柏木的故事。") } },
            { "CARTH", new[] { new AdvisorProfile("carth_carth", "汉诺", -585, -555, Expertise.Navigator, TechId.ReedBoats, "迦太基航海家，传世航行记描述了沿非洲西岸的远航。") } },
            { "SELEUCID", new[] { new AdvisorProfile("seleucid_sele", "塞琉古一世", -302, -282, Expertise.Engineer, TechId.Roads, "建立安条克与塞琉西亚两座王国都城。") } },
            { "PARTHIA", new[] { new AdvisorProfile("parthia_parth", "米特里达梯一世", -155, -135, Expertise.Transit, TechId.Satrapies, "统治安息期间向西扩展，进入两河流域。") } },
            { "ANDAL", new[] { new AdvisorProfile("andal_and", "宰赫拉威", 975, 1009, Expertise.Welfare, TechId.CivicInfirmaries, "安达卢斯医师，著有医学著作《医学大全》。") } },
            { "KIEV", new[] { new AdvisorProfile("kiev_kiev", "智者雅罗斯拉夫", 1037, 1053, Expertise.Engineer, TechId.StoneWorkshops, "基辅大公，在位时期兴建圣索菲亚大教堂。") } },
            { "GORYEO", new[] { new AdvisorProfile("goryeo_gory", "金富轼", 1135, 1150, Expertise.Study, TechId.ArchiveRooms, "奉高丽仁宗之命主持编纂《三国史记》。") } },
            { "BOHEM", new[] { new AdvisorProfile("bohem_bhem", "查理四世", 1348, 1377, Expertise.Study, TechId.TranslationHouses, "于1348年创立布拉格大学，设有四个学部。") } },
            { "CASTI", new[] { new AdvisorProfile("casti_cast", "阿方索十世", 1253, 1283, Expertise.Study, TechId.StarTables, "参与组织天文学著作的编译，推动卡斯蒂利亚语用于学术写作。") } },
            { "HUNGA", new[] { new AdvisorProfile("hunga_hung", "马加什一世", 1460, 1489, Expertise.Study, TechId.PrintedEditions, "匈牙利国王，建立了以其名号命名的科尔维纳图书馆。") } },
            { "ETHIO", new[] { new AdvisorProfile("ethio_eth", "孟尼利克二世", 1894, 1900, Expertise.Transit, TechId.RailFreight, "授权兴建连接吉布提与埃塞俄比亚内陆的铁路。") } },
            { "SOKOT", new[] { new AdvisorProfile("sokot_sok", "娜娜·阿斯玛乌", 1830, 1863, Expertise.Study, TechId.TeachersColleges, "索科托学者，组织女性教师向各地传授知识。") } },
            { "HAITI", new[] { new AdvisorProfile("haiti_haiti", "亨利·克里斯托夫", 1807, 1819, Expertise.Engineer, TechId.CivilEngineering, "主持在拉费里埃山上兴建城堡。") } },
            { "PERU", new[] { new AdvisorProfile("peru_peru", "里卡多·帕尔马", 1884, 1900, Expertise.Study, TechId.PublicMuseums, "秘鲁作家，曾任秘鲁国家图书馆馆长。") } },
            { "BELGIUM", new[] { new AdvisorProfile("belgium_bel", "阿道夫·凯特勒", 1831, 1873, Expertise.Study, TechId.Census, "提议设立布鲁塞尔天文台，参与推动比利时天文观测事业。") } },
            { "SWITZ", new[] { new AdvisorProfile("switz_swiss", "丹尼尔·伯努利", 1735, 1778, Expertise.Study, TechId.ScientificSocieties, "在巴塞尔从事学术工作，1738年出版《流体动力学》。") } },
            { "NORWA", new[] { new AdvisorProfile("norwa_nor", "尼尔斯·阿贝尔", 1823, 1828, Expertise.Study, TechId.Laboratories, "证明一般五次方程无法用根式求解。") } },
            { "PRUSS", new[] { new AdvisorProfile("pruss_prus", "亚历山大·冯·洪堡", 1827, 1858, Expertise.Study, TechId.PublicMuseums, "在柏林开设自然科学系列讲座，向公众传播科学知识。") } },
            { "VIET", new[] { new AdvisorProfile("viet_viet", "阮廌", 1429, 1441, Expertise.Welfare, TechId.EdictPillars, "辅佐黎利，参与越南后黎朝初年的政务。") } },
            { "PERSI", new[] { new AdvisorProfile("persi_iran", "阿拔斯一世", 1598, 1628, Expertise.Trade, TechId.RoadMarkets, "迁都伊斯法罕，在旧城旁规划建设新城。") } },
            { "HABSB", new[] { new AdvisorProfile("habsb_aust", "玛丽亚·特蕾西亚", 1760, 1779, Expertise.Welfare, TechId.RoyalFellowships, "在其统治下，哈布斯堡世袭领地于1774年推行义务教育。") } },
            { "MAYA2", new[] { new AdvisorProfile("maya2_maya", "帕卡尔一世", 630, 682, Expertise.Engineer, TechId.StoneWorkshops, "在帕伦克即位，统治这座玛雅城邦近七十年。") } },
            { "BENGA", new[] { new AdvisorProfile("benga_bengal", "侯赛因沙", 1495, 1518, Expertise.Study, TechId.TranslationHouses, "孟加拉苏丹，其统治时期宫廷支持孟加拉文学创作。") } },
            { "HANNO", new[] { new AdvisorProfile("hanno_leib", "莱布尼茨", 1680, 1715, Expertise.Study, TechId.DecimalReckoning, "在汉诺威担任图书馆员，并独立发展了微积分。") } },
            { "TUSCAN", new[] { new AdvisorProfile("tuscan_tuscan", "伽利略", 1611, 1632, Expertise.Study, TechId.OpticalGlass, "在托斯卡纳宫廷任职，以望远镜观察天体。") } },
            { "VEDIC", new[] { new AdvisorProfile("vedic_baudhayana", "鲍达耶那", -775, -745, Expertise.Study, TechId.SurveyCord, "传世《绳法经》的一位早期作者，讨论了祭坛建造中的几何问题。"), new AdvisorProfile("vedic_apastamba", "阿帕斯坦巴", -575, -545, Expertise.Welfare, TechId.Cisterns, "其《绳法经》讨论了几何作图和面积变换。") } },
            { "ASSY", new[] { new AdvisorProfile("assy_senn", "辛那赫里布", -702, -682, Expertise.Engineer, TechId.StoneWorkshops, "在尼尼微营建王宫，宫内曾饰以大量浮雕。"), new AdvisorProfile("assy_ashurbanipal", "亚述巴尼拔", -666, -634, Expertise.Study, TechId.TabletLibrary, "在尼尼微汇集大量泥版，保存文学、宗教与知识记录。") } },
            { "PTOLEMY", new[] { new AdvisorProfile("ptolemy_alex", "克利奥帕特拉七世", -50, -31, Expertise.Trade, TechId.RiverWharves, "埃及托勒密王朝末代君主，与罗马政局关系密切。"), new AdvisorProfile("ptolemy_euclid", "欧几里得", -300, -270, Expertise.Study, TechId.SurveyGeometry, "《几何原本》把几何命题按定义、公理与证明组织起来。"), new AdvisorProfile("ptolemy_eratosthenes", "埃拉托色尼", -245, -198, Expertise.Transit, TechId.SurveyGeometry, "利用两地的日影差异估算地球周长，也研究素数。") } },
            { "SYRACUSE_ANCIENT", new[] { new AdvisorProfile("syracuse_ancient_archimedes", "阿基米德", -255, -215, Expertise.Study, TechId.SurveyGeometry, "研究曲线围成的面积及球体的体积，推进了古代几何学。") } },
            { "ROMANEMP", new[] { new AdvisorProfile("romanemp_pliny", "老普林尼", 60, 78, Expertise.Study, TechId.ArchiveRooms, "罗马学者，编纂了汇集自然知识的《博物志》。"), new AdvisorProfile("romanemp_heron", "希罗", 40, 70, Expertise.Welfare, TechId.PublicBaths, "在亚历山大里亚研究几何、机械与气动装置。"), new AdvisorProfile("romanemp_ptolemy", "托勒密", 125, 160, Expertise.Trade, TechId.Pilots, "整理古代地理知识和天文观测，编制地名坐标。") } },
            { "BYZAN", new[] { new AdvisorProfile("byzan_hypatia", "希帕提娅", 397, 414, Expertise.Study, TechId.LibraryPatrons, "在亚历山大里亚讲授数学与哲学，参与古典数学著作的整理。") } },
            { "FATIM", new[] { new AdvisorProfile("fatim_al-haytham", "伊本·海赛姆", 1015, 1038, Expertise.Study, TechId.Observatories, "在开罗开展研究，用几何与实验分析视觉和光的传播。") } },
            { "SELJUK", new[] { new AdvisorProfile("seljuk_khayyam", "海亚姆", 1074, 1115, Expertise.Harvest, TechId.StarTables, "编制天文表，参与历法改革，也研究三次方程。") } },
            { "PISA", new[] { new AdvisorProfile("pisa_fibonacci", "斐波那契", 1202, 1245, Expertise.Trade, TechId.MerchantLetters, "在《算盘书》中介绍印度阿拉伯数字及商贸计算方法。") } },
            { "YUAN", new[] { new AdvisorProfile("yuan_wangzhen", "王祯", 1295, 1313, Expertise.Harvest, TechId.CropManuals, "曾任地方官，重视农桑与教育，编写《农书》介绍农具和耕作方法。"), new AdvisorProfile("yuan_guo_shoujing", "郭守敬", 1276, 1315, Expertise.Harvest, TechId.Observatories, "研究天文观测与历法，参与制定《授时历》。") } },
            { "TIMUR", new[] { new AdvisorProfile("timur_ulugh_beg", "乌鲁伯格", 1420, 1448, Expertise.Study, TechId.Observatories, "在撒马尔罕组织学者从事天文观测，主持编制星表。"), new AdvisorProfile("timur_al-kashi", "卡西", 1420, 1428, Expertise.Study, TechId.DecimalReckoning, "在撒马尔罕研究数值计算，系统运用了十进小数。") } },
            { "POLAN", new[] { new AdvisorProfile("polan_copernicus", "哥白尼", 1510, 1542, Expertise.Study, TechId.Observatories, "提出地球绕太阳运行的天文模型，重新解释行星运动。") } },
            { "PORTU", new[] { new AdvisorProfile("portu_gama", "瓦斯科·达伽马", 1497, 1523, Expertise.Navigator, TechId.SeaCharts, "率葡萄牙船队沿非洲海岸绕过好望角，于1498年抵达印度。"), new AdvisorProfile("portu_nunes", "努内斯", 1529, 1577, Expertise.Trade, TechId.SeaCharts, "将球面几何用于航海研究，讨论了恒向航线的性质。") } },
            { "DENMA", new[] { new AdvisorProfile("denma_brahe", "第谷·布拉赫", 1576, 1596, Expertise.Study, TechId.Observatories, "长期记录天体位置，为研究行星轨道留下精密观测数据。") } },
            { "HOLLA", new[] { new AdvisorProfile("holla_flora", "玛丽亚·梅里安", 1702, 1716, Expertise.Study, TechId.ScientificSocieties, "曾赴苏里南观察昆虫和植物，以图画记录昆虫的生长变化。"), new AdvisorProfile("holla_tasman", "阿贝尔·塔斯曼", 1642, 1652, Expertise.Navigator, TechId.SeaCharts, "荷兰航海家，在南太平洋远航，留下多处岛屿的航行记录。"), new AdvisorProfile("holla_stevin", "斯特芬", 1585, 1619, Expertise.Trade, TechId.DecimalReckoning, "撰写小数计算著作，主张把十进小数用于日常计量。"), new AdvisorProfile("holla_huygens", "惠更斯", 1657, 1665, Expertise.Study, TechId.ScientificSocieties, "发明摆钟，研究时间测量与光的传播。") } },
            { "AMERICA", new[] { new AdvisorProfile("america_banneker", "本杰明·班纳克", 1791, 1805, Expertise.Study, TechId.CropAlmanacs, "编制天文历书，曾向托马斯·杰斐逊寄送历书手稿。"), new AdvisorProfile("america_douglass", "弗雷德里克·道格拉斯", 1847, 1894, Expertise.Study, TechId.ScientificPress, "主编多份报纸，以出版和演讲推动废奴运动。"), new AdvisorProfile("america_tubman", "哈丽雅特·塔布曼", 1850, 1899, Expertise.Relief, TechId.CivicClinics, "曾多次返回马里兰，帮助受奴役者逃离并获得自由。"), new AdvisorProfile("america_barton", "克拉拉·巴顿", 1881, 1900, Expertise.Welfare, TechId.PublicNursing, "长期参与救护和灾害救济，1881年创立美国红十字会。"), new AdvisorProfile("america_franklin_benjamin", "本杰明·富兰克林", 1777, 1789, Expertise.Trade, TechId.ScientificSocieties, "参与美国早期外交事务，也从事自然科学和数学研究。"), new AdvisorProfile("america_peirce_benjamin", "本杰明·皮尔斯", 1843, 1879, Expertise.Transit, TechId.Geodesy, "研究天体力学和大地测量，参与美国海岸测量工作。"), new AdvisorProfile("america_gibbs", "吉布斯", 1873, 1900, Expertise.Study, TechId.HeatEngines, "研究热力学，建立描述物质平衡的数学方法。") } },
            { "GERMANY", new[] { new AdvisorProfile("germany_cantor", "康托尔", 1874, 1900, Expertise.Study, TechId.OpenExams, "研究无穷集合的性质，推动集合论形成。") } },
            { "SWEDE", new[] { new AdvisorProfile("swede_kovalevskaya", "柯瓦列夫斯卡娅", 1884, 1890, Expertise.Study, TechId.ScientificSocieties, "在斯德哥尔摩从事数学教学，研究微分方程与刚体运动。") } },
            { "EGYPT", new[] { new AdvisorProfile("egypt_tiye", "泰伊", -1380, -1355, Expertise.Trade, TechId.CraftApprentices, "阿蒙霍特普三世的王后，带有两人名字的圣甲虫形纪念物留存至今。"), new AdvisorProfile("egypt_hat", "哈特谢普苏特", -1475, -1459, Expertise.Trade, TechId.RiverWharves, "派船队前往蓬特，带回香料等物产。"), new AdvisorProfile("egypt_egy", "霍伦海布", -1332, -1325, Expertise.Study, TechId.ScribeSchools, "在图坦卡蒙朝担任王室书吏和军队统帅。"), new AdvisorProfile("egypt_ram2", "拉美西斯二世", -1275, -1215, Expertise.Engineer, TechId.BrickKilns, "在位时营建阿布辛贝的两座神庙。"), new AdvisorProfile("egypt_tah2", "塔哈尔卡", -688, -665, Expertise.Welfare, TechId.CanalCisterns, "出身库施的君主，也曾以第二十五王朝法老的身份统治埃及。"), new AdvisorProfile("egypt_meketre", "梅克特拉", -2010, -1985, Expertise.Relief, TechId.WarehouseSeals, "曾任王室总管，其墓中出土了展示书吏登记粮食的粮仓模型。"), new AdvisorProfile("egypt_rekhmire", "雷赫米拉", -1450, -1430, Expertise.Engineer, TechId.LinenWeaving, "曾任古埃及宰相，墓室壁画保存了工匠制珠等作坊场景。"), new AdvisorProfile("egypt_imhotep", "伊姆霍特普", -2660, -2630, Expertise.Welfare, TechId.BrickKilns, "左塞尔的顾问，萨卡拉阶梯金字塔的设计通常归功于他。"), new AdvisorProfile("egypt_senenmut", "森穆特", -1474, -1460, Expertise.Relief, TechId.ClaySeals, "曾管理阿蒙神庙的地产，并担任公主涅弗鲁拉的教师。"), new AdvisorProfile("egypt_ahmes", "阿赫摩斯", -1660, -1630, Expertise.Relief, TechId.ClayRecords, "抄录莱因德数学纸草书，保存了古埃及的计算题。") } },
            { "GREEK", new[] { new AdvisorProfile("greek_solon", "梭伦", -594, -570, Expertise.Trade, TechId.PublicWeighing, "在雅典推行改革，调整度量衡制度。"), new AdvisorProfile("greek_herod", "希波克拉底", -420, -380, Expertise.Welfare, TechId.CivicClinics, "古希腊医者，曾在科斯岛从事医学教学。"), new AdvisorProfile("greek_thales", "泰勒斯", -590, -550, Expertise.Transit, TechId.SurveyCord, "米利都学者，古代文献将多项几何命题归于他。"), new AdvisorProfile("greek_pythagoras", "毕达哥拉斯", -530, -501, Expertise.Study, TechId.Abacus, "其学派以数的性质和音程比例闻名。") } },
            { "HAND", new[] { new AdvisorProfile("hand_sima", "司马迁", -104, -90, Expertise.Study, TechId.ArchiveRooms, "曾任太史令，著有纪传体通史《史记》。"), new AdvisorProfile("hand_yang", "班昭", 93, 110, Expertise.Study, TechId.ScholarlyExchange, "班固去世后，奉命续修《汉书》。"), new AdvisorProfile("hand_cai", "蔡伦", 105, 120, Expertise.Engineer, TechId.PaperMills, "东汉宦官，推动以树皮、麻头等植物纤维改进造纸。"), new AdvisorProfile("hand_zhangqian", "张骞", -138, -115, Expertise.Trade, TechId.RelayPosts, "奉命出使西域，促进了汉朝与中亚各地的往来。"), new AdvisorProfile("hand_sanghongyang", "桑弘羊", -115, -81, Expertise.Transit, TechId.TransitGranaries, "参与汉代财政事务，推行均输等调拨物资的制度。"), new AdvisorProfile("hand_zhang_heng", "张衡", 111, 138, Expertise.Harvest, TechId.FloodCalendar, "兼治天文、数学与地理，曾任太史令。") } },
            { "GUPTA", new[] { new AdvisorProfile("gupta_aryabhata_i", "阿耶波多", 499, 535, Expertise.Study, TechId.StarTables, "撰写《阿耶波多论》，论述数学和天文计算。") } },
            { "TANG", new[] { new AdvisorProfile("tang_yixing", "一行", 717, 726, Expertise.Study, TechId.StarTables, "受唐玄宗征召参与历法研究，主持编制《大衍历》。"), new AdvisorProfile("tang_luyu", "陆羽", 765, 803, Expertise.Trade, TechId.FairCharters, "撰写《茶经》，系统介绍茶叶的种植、制作和饮用。"), new AdvisorProfile(DuYou, "杜佑 · 典章治理", 795, 811, "非占领省公共服务 +1，设行政署再 +1"), new AdvisorProfile(JiaDan, "贾耽 · 道里舆图", 793, 804, "陆路购货运费 −25%"), new AdvisorProfile("tang_li_chunfeng", "李淳风", 632, 669, Expertise.Harvest, TechId.StarTables, "研究天文历算，参与历法改革。") } },
            { "ABBASID", new[] { new AdvisorProfile("abbasid_al-battani", "巴塔尼", 890, 920, Expertise.Transit, TechId.Observatories, "长期观测恒星、月球与行星，编制天文表。"), new AdvisorProfile("abbasid_al-kindi", "肯迪", 830, 870, Expertise.Study, TechId.ArchiveRooms, "研究几何、光学以及印度记数法在数学中的应用。"), new AdvisorProfile("abbasid_al-khwarizmi", "花剌子密", 813, 847, Expertise.Study, TechId.PaperMills, "著有代数学著作，介绍印度数字记数方法。") } },
            { "SONG", new[] { new AdvisorProfile("song_song", "李清照", 1107, 1126, Expertise.Study, TechId.MovableType, "与赵明诚一同收藏、整理金石书画，著有《金石录后序》。"), new AdvisorProfile("song_bisheng", "毕昇", 1041, 1048, Expertise.Study, TechId.MovableType, "北宋庆历年间发明泥活字印刷术，字模可以拆开后重新排版。"), new AdvisorProfile(WangAnshi, "王安石 · 兴修水利", 1058, 1076, "非占领可灌溉省产粮 +10%"), new AdvisorProfile(SimaGuang, "司马光 · 编修通鉴", 1066, 1084, "研究加速 +8 个百分点"), new AdvisorProfile("song_jia_xian", "贾宪", 1040, 1068, Expertise.Study, TechId.Scriptoria, "研究开方算法，曾用三角形排列二项式系数。"), new AdvisorProfile("song_shen_kua", "沈括", 1063, 1084, Expertise.Transit, TechId.StarTables, "所著《梦溪笔谈》涉及天文、地理和制图等领域。") } },
            { "CHINAMING", new[] { new AdvisorProfile("chinaming_zhenghe", "郑和", 1405, 1432, Expertise.Navigator, TechId.SailingGuides, "率船队多次远航，往来于东南亚、印度洋沿岸和东非。"), new AdvisorProfile("chinaming_lishizhen", "李时珍", 1552, 1592, Expertise.Welfare, TechId.HerbalCompendia, "长期搜集并整理药物资料，编撰《本草纲目》。"), new AdvisorProfile("chinaming_songyingxing", "宋应星", 1630, 1643, Expertise.Engineer, TechId.LockSurvey, "《天工开物》通过文字和图示记录农作、纺织和手工业生产。"), new AdvisorProfile(Yu, "于谦 · 巡抚赈灾", 1430, 1456, "赈济费用 −20%"), new AdvisorProfile(Yang, "杨溥 · 内阁理政", 1425, 1445, "非占领省公共服务 +1"), new AdvisorProfile("chinaming_xu_guangqi", "徐光启", 1607, 1632, Expertise.Harvest, TechId.ScientificPress, "参与翻译《几何原本》，推动数学著作的中文传播。") } },
            { "FRANCE", new[] { new AdvisorProfile("france_pasteur", "路易·巴斯德", 1857, 1894, Expertise.Welfare, TechId.PublicNursing, "研究发酵过程和微生物的作用，推动了食品保存方法的发展。"), new AdvisorProfile("france_germain", "索菲·热尔曼", 1804, 1830, Expertise.Study, TechId.ScientificSocieties, "研究数论与弹性理论，探讨薄板的振动。"), new AdvisorProfile(Coeur, "雅克·柯尔 · 商贸", 1439, 1450, "购货运费 −20%，可与海运科技叠加"), new AdvisorProfile(Dunois, "迪努瓦 · 城防", 1424, 1467, "围城期间本地粮食产量保留 65%（通常 50%）"), new AdvisorProfile("france_fermat", "费马", 1631, 1664, Expertise.Relief, TechId.ScientificPress, "在司法部门任职，研究数论和概率问题。"), new AdvisorProfile("france_pascal", "帕斯卡", 1642, 1661, Expertise.Study, TechId.OpticalGlass, "研究圆锥曲线与概率，也设计了机械计算器。"), new AdvisorProfile("france_laplace", "拉普拉斯", 1790, 1826, Expertise.Study, TechId.Laboratories, "研究天体运行与概率，著有《天体力学》。"), new AdvisorProfile("france_fourier", "傅里叶", 1802, 1829, Expertise.Transit, TechId.MachineTools, "研究热传导，用三角级数表达温度变化。") } },
            { "ENGLA", new[] { new AdvisorProfile("engla_hooke", "胡克", 1662, 1702, Expertise.Welfare, TechId.OpticalGlass, "以显微观察记录自然现象，同时研究力学和建筑。"), new AdvisorProfile("engla_newton", "牛顿", 1669, 1706, Expertise.Study, TechId.OpticalGlass, "研究光学、引力和运动规律，发展了微积分。") } },
            { "QING", new[] { new AdvisorProfile("qing_linzexu", "林则徐", 1820, 1849, Expertise.Engineer, TechId.LockSurvey, "曾负责河工与水利事务，关注工程经费的审核和管理。"), new AdvisorProfile("qing_mei_wending", "梅文鼎", 1670, 1720, Expertise.Study, TechId.ScientificPress, "研究历算与方程，考订中西数学著作。") } },
            { "TOKU", new[] { new AdvisorProfile("toku_ino", "伊能忠敬", 1800, 1817, Expertise.Navigator, TechId.Geodesy, "江户时代的测量家，实地勘测日本海岸，绘制沿海地图。"), new AdvisorProfile("toku_hokusai", "葛饰北斋", 1800, 1848, Expertise.Study, TechId.MovableType, "以木版画闻名，创作了描绘各地风物的《富岳三十六景》。"), new AdvisorProfile("japan_seki", "关孝和", 1674, 1707, Expertise.Study, TechId.ScientificPress, "发展日本和算，研究方程和行列式。") } },
            { "RUSSI", new[] { new AdvisorProfile("russi_euler", "欧拉", 1766, 1782, Expertise.Study, TechId.ScientificPress, "在圣彼得堡从事数学研究，著述涉及分析、力学和几何。") } },
            { "BRITAIN", new[] { new AdvisorProfile("britain_harrison", "约翰·哈里森", 1730, 1775, Expertise.Navigator, TechId.SeaClocks, "研制精密航海计时器，帮助航海者在海上确定经度。"), new AdvisorProfile("britain_cook", "詹姆斯·库克", 1768, 1778, Expertise.Navigator, TechId.SeaCharts, "率领多次太平洋考察航行，测绘沿岸并记录地理信息。"), new AdvisorProfile("britain_watt", "詹姆斯·瓦特", 1769, 1818, Expertise.Engineer, TechId.HeatEngines, "改进蒸汽机，推动蒸汽动力在工业生产中的应用。"), new AdvisorProfile("britain_brunel", "布鲁内尔", 1831, 1858, Expertise.Engineer, TechId.SteamDredging, "英国工程师，设计了横跨埃文峡谷的克利夫顿悬索桥。"), new AdvisorProfile("britain_babbage", "巴贝奇", 1822, 1870, Expertise.Study, TechId.AnalyticalEngine, "设计差分机和分析机，探索机械自动计算。"), new AdvisorProfile("britain_lovelace", "埃达·洛夫莱斯", 1842, 1851, Expertise.Transit, TechId.AnalyticalEngine, "在分析机译文附注中说明如何编排计算步骤。"), new AdvisorProfile("britain_nightingale", "南丁格尔", 1854, 1900, Expertise.Welfare, TechId.SanitaryStatistics, "将统计图表用于分析护理和公共卫生问题。") } },
            { "KOREA", new[] { new AdvisorProfile(Hwang, "黄喜 · 兴农", 1431, 1448, "非占领省月产粮 +6%"), new AdvisorProfile(Kim, "金宗瑞 · 经略边地", 1433, 1452, "国内粮食调拨通达率 +15 个百分点，上限 100%") } }
        };
        public static IEnumerable<string> CourtCountries { get { return Courts.Keys; } }
        /// <summary>
        /// Returns an empty array for null or unknown tags, so callers can loop without checks.
        /// </summary>
        public static AdvisorProfile[] Advisors(string country) { return country != null && Courts.TryGetValue(country, out var values) ? values : Array.Empty<AdvisorProfile>(); }
        /// <summary>
        /// Resolves the serving advisor through the nation's talent ledger. No advisor, no ledger
        /// or an unknown id yields the default profile, whose Field is Legacy, so no expertise
        /// bonus applies.
        /// </summary>
        public static AdvisorProfile AdvisorFor(Nation n) { return string.IsNullOrEmpty(n?.Advisor) ? default : n.Talents?.Find(n.Advisor)?.Profile ?? default; }
        /// <summary>
        /// SimaGuang serving grants a flat 8 and skips the other terms. Otherwise a Study advisor
        /// gives 5, plus 3 when the nation already has the advisor's focus technology, for at most
        /// 8.
        /// </summary>
        public static int AdvisorResearch(Nation n, TechBits mask)
        {
            if (n.Advisor == SimaGuang) return 8;
            var profile = AdvisorFor(n); return (profile.Field == Expertise.Study ? 5 : 0) + (profile.Focus.HasValue && TechnologyTree.Has(mask, profile.Focus.Value) ? 3 : 0);
        }
        /// <summary>
        /// Empty when the nation has no ledger or no known talents; otherwise it is the ledger's
        /// list visible in the current year.
        /// </summary>
        public AdvisorProfile[] CourtRoster(string country)
        {
            var n = _state.Map.GetNation(country); return n?.Talents == null || n.Talents.known.Count == 0 ? Array.Empty<AdvisorProfile>() : n.Talents.Visible(_state.Time.Year);
        }
        /// <summary>
        /// True only when the nation is alive, the game is not in observer mode, and the id is in
        /// the nation's talent ledger with a service window covering the current year.
        /// </summary>
        public bool Eligible(Nation n, string id)
        {
            if (_state.IsObserver || n == null || !n.IsAlive || string.IsNullOrEmpty(id)) return false;
            var ledger = n.Talents; var entry = ledger?.Find(id); return ledger != null && entry?.Profile.Available(_state.Time.Year) == true;
        }
        /// <summary>
        /// Player-only. A null id dismisses the advisor, while a non-null id must be eligible.
        /// Re-appointing the same id fails, and once an advisor is set, no other change is accepted
        /// in the month they were appointed.
        /// </summary>
        public bool Appoint(Nation n, string id)
        {
            if (n == null || n != _state.Player || _state.HistoricalMode || _state.IsObserver || (id != null && !Eligible(n, id)) ||
                n.Advisor == id || (!string.IsNullOrEmpty(n.Advisor) && n.AdvisorStart == _state.Time.TotalMonths)) return false;
            n.Advisor = id; n.AdvisorStart = _state.Time.TotalMonths; return true;
        }
        /// <summary>
        /// Requires the id both to be the current advisor and to still be eligible this year. A
        /// lapsed advisor's hand-coded effect therefore stops at once, even before AdvanceMonth
        /// clears it.
        /// </summary>
        internal bool Serving(Nation n, string id) { return n?.Advisor == id && Eligible(n, id); }
        /// <summary>
        /// Records arrivals of another religion in the target province as a community share and
        /// adds integration strain. Existing communities together fill at most 45 share, so a new
        /// amount is limited to what remains; arrivals matching an existing religion merge into its
        /// entry.
        /// </summary>
        internal void Contact(int from, int to, float amount, bool migration)
        {
            if (_state.HistoricalMode || _state.IsObserver || !(amount > 0) || float.IsInfinity(amount)) return;
            var a = _state.Map.GetProvinceById(from); var b = _state.Map.GetProvinceById(to);
            if (a == null || b == null || a.IsSea || b.IsSea || string.IsNullOrWhiteSpace(a.Religion) || string.IsNullOrWhiteSpace(b.Religion) || a.Religion == b.Religion) return;
            var c = Store(to);
            float available = 45; int match = -1;
            var groups = c.communities ?? Array.Empty<Community>();
            for (int i = 0; i < groups.Length; i++) { available -= groups[i].share; if (groups[i].religion == a.Religion) match = i; }
            // Migrants count as a percentage of the receiving population, so 0.2 moved into
            // population 100 adds 0.2; other contact adds 5% of the amount.
            float delta = Mathf.Min(available, migration ? 100 * amount / c.population : amount * .05f);
            if (delta <= 0) return;
            // Grows the array by one slot for a new religion, and the record keeps the resized
            // array.
            if (match < 0) { match = groups.Length; Array.Resize(ref groups, match + 1); c.communities = groups; }
            groups[match] = new Community { religion = a.Religion, share = groups[match].share + delta, origin = from, month = _state.Time.TotalMonths, migration = migration };
            // Integration rises by the same delta, capped at 1.5, and feeds Unrest until the
            // monthly decay removes it.
            c.integration = Mathf.Min(1.5f, c.integration + delta);
        }
        /// <summary>
        /// Maximum number of local talents: 4, rising to 6 with both listed technologies.
        /// </summary>
        public static int LocalLimit(Nation n) { return 4 + (TechnologyTree.Has(n, TechId.VillageTeaching) ? 1 : 0) + (TechnologyTree.Has(n, TechId.RoyalFellowships) ? 1 : 0); }
        /// <summary>
        /// Search cost is 12, or 10 with ClaySeals, less one each for ScribeSchools and
        /// TempleSchools, so it ranges from 8 to 12.
        /// </summary>
        public static int SearchCost(Nation n) { return (TechnologyTree.Has(n, TechId.ClaySeals) ? 10 : 12) - (TechnologyTree.Has(n, TechId.ScribeSchools) ? 1 : 0) - (TechnologyTree.Has(n, TechId.TempleSchools) ? 1 : 0); }
        /// <summary>
        /// Months between searches: 6, less one for each listed technology, down to 3.
        /// </summary>
        public static int SearchInterval(Nation n) { return 6 - (TechnologyTree.Has(n, TechId.LibraryPatrons) ? 1 : 0) - (TechnologyTree.Has(n, TechId.ScientificSocieties) ? 1 : 0) - (TechnologyTree.Has(n, TechId.PostalUnion) ? 1 : 0); }
        /// <summary>
        /// Chance out of 100 per month that a talent arrives unasked in AdvanceTalents: 3, up to 9
        /// with all the listed technologies.
        /// </summary>
        public static int ArrivalChance(Nation n) { return 3 + (TechnologyTree.Has(n, TechId.TabletLibrary) ? 1 : 0) + (TechnologyTree.Has(n, TechId.MerchantLetters) ? 1 : 0) + (TechnologyTree.Has(n, TechId.OpenExams) ? 2 : 0) + (TechnologyTree.Has(n, TechId.RoyalCouriers) ? 1 : 0) + (TechnologyTree.Has(n, TechId.EnvoySchools) ? 1 : 0); }
        /// <summary>
        /// Linear search of the tag's court. A miss returns a default profile whose Id is null,
        /// which callers test before using it.
        /// </summary>
        static AdvisorProfile Historical(string tag, string id)
        {
            foreach (var profile in Advisors(tag)) if (profile.Id == id) return profile;
            return new AdvisorProfile();
        }
        /// <summary>
        /// Rebuilds a nation's ledger from saved rows, starting from a fresh seeded ledger. Local
        /// rows are re-validated and rebuilt from their saved fields, and historical rows from the
        /// court table. Duplicates, rows outside their service window and local rows over the limit
        /// are dropped. The serving advisor is re-added from the court if missing.
        /// </summary>
        public void RestoreTalents(Nation n, TalentEntry[] rows, int seed, long next, string serving)
        {
            var ledger = n.Talents = TalentLedger.Create(seed);
            // The next search month is clamped between 0 and six months from now.
            ledger.nextSearch = Math.Min(_state.Time.TotalMonths + 6, Math.Max(0, next));
            int year = _state.Time.Year;
            if (rows != null) foreach (var row in rows)
            {
                if (row == null || string.IsNullOrEmpty(row.id) || ledger.Find(row.id) != null) continue;
                if (row.Local)
                {
                    // A local row needs a name, an office index of 1–8, a focus that is a valid
                    // node index, and a free local slot.
                    if (string.IsNullOrEmpty(row.name) || row.field < 1 || row.field >= Offices.Length ||
                        row.focus < 0 || row.focus >= TechnologyTree.Nodes.Length || ledger.LocalCount >= LocalLimit(n)) continue;
                    row.Profile = new AdvisorProfile(row.id, row.name, row.start, row.end, (Expertise)row.field, (TechId)row.focus, null);
                }
                else row.Profile = Historical(n.Id, row.id);
                if (row.Profile.Id != null && row.Profile.Available(year)) ledger.Add(row);
            }
            // Only historical advisors can be recovered here, because a local id makes Historical
            // return a null Id.
            if (!string.IsNullOrEmpty(serving) && ledger.Find(serving) == null)
            {
                var profile = Historical(n.Id, serving);
                if (profile.Id != null && profile.Available(year)) ledger.Add(new TalentEntry { id = serving, Profile = profile });
            }
        }
        /// <summary>
        /// Never negative: a search already due reports 0.
        /// </summary>
        public int MonthsUntilSearch(Nation n) { return (int)Math.Max(0, (n.Talents?.nextSearch ?? 0) - _state.Time.TotalMonths); }
        /// <summary>
        /// Counts court advisors whose window covers this year and who are not yet in the ledger;
        /// Discover uses the same test to index them.
        /// </summary>
        int Undiscovered(Nation n)
        {
            int count = 0; foreach (var p in Advisors(n.Id)) if (p.Available(_state.Time.Year) && n.Talents.Find(p.Id) == null) count++;
            return count;
        }
        /// <summary>
        /// Returns null when the player can search now. It checks, in order: eligibility, cooldown,
        /// whether anyone is left to find (a free local slot or an unfound court advisor), then
        /// treasury.
        /// </summary>
        public string SearchBlocker(Nation n)
        {
            if (_state.IsObserver || n == null || n != _state.Player || !n.IsAlive || n.Talents == null) return "暂不可寻访";
            int remaining = MonthsUntilSearch(n); if (remaining > 0) return "还需 " + remaining + " 个月";
            if (n.Talents.LocalCount >= LocalLimit(n) && Undiscovered(n) == 0) return "暂无新人可访";
            return n.Treasury < SearchCost(n) ? "国库不足" : null;
        }
        /// <summary>
        /// Charges the cost and starts the cooldown only when Discover returns someone, so a failed
        /// discovery costs nothing.
        /// </summary>
        public TalentEntry SeekTalent(Nation n)
        {
            if (SearchBlocker(n) != null) return null;
            var result = Discover(n, false); if (result == null) return null;
            int cost = SearchCost(n); n.Treasury -= cost; n.ReliefSpent += cost;
            n.Talents.nextSearch = _state.Time.TotalMonths + SearchInterval(n);
            return result;
        }
        /// <summary>
        /// Runs monthly for the player. It prunes expired talents; then, when Roll(100) falls below
        /// ArrivalChance, a talent offers themselves through Discover and a notice is posted.
        /// </summary>
        void AdvanceTalents(Nation n)
        {
            if (n?.Talents == null || !n.IsAlive) return;
            n.Talents.Prune(_state.Time.Year);
            if (n.Talents.Roll(100) >= ArrivalChance(n)) return;
            if (Discover(n, true) != null) _state.LastNotice = "有人才前来投效，可在「人物」中查看。";
        }
        /// <summary>
        /// Builds a random personal name from a culture table chosen by nation tag, drawing each
        /// part with the ledger's Roll. Returns null for tags without a table, which makes Discover
        /// use a place name instead.
        /// </summary>
        static string LocalNameFor(Nation n, TalentLedger book)
        {
            switch (n.Id)
            {
                case "CHINAMING":
                case "TANG":
                case "SONG":
                case "YUAN":
                case "QING":
                case "HAND":
                case "CHN":
                case "ZHOU":
                case "SHANG":
                case "QINQI":
                    const string surnames = "周沈陈姚林顾许江陶杜叶钱";
                    const string middles = "元书明廷仲怀敬文景思嘉长";
                    const string endings = "安成远德和章言宁礼修平清";
                    return surnames[book.Roll(surnames.Length)].ToString() + middles[book.Roll(middles.Length)] + endings[book.Roll(endings.Length)];
                case "TOKU":
                case "JAPAN":
                    return new[] { "山田", "藤井", "松本", "石川", "高桥", "小林" }[book.Roll(6)] +
                           new[] { "信正", "清之", "义明", "康平", "宗介", "茂" }[book.Roll(6)];
                case "MOROC":
                case "FATIM":
                case "ABBASID":
                case "MAMEL":
                case "OTTOM":
                case "PERSI":
                case "TIMUR":
                    return new[] { "哈桑", "穆萨", "优素福", "赛义德", "阿里", "易卜拉欣" }[book.Roll(6)] + "·伊本·" +
                           new[] { "哈立德", "阿明", "萨利姆", "拉希德", "穆罕默德" }[book.Roll(5)];
                case "CANAD":
                case "AMERICA":
                case "BRITAIN":
                case "ENGLA":
                case "SCOTL":
                    return new[] { "约翰", "亨利", "安娜", "艾伦", "乔治", "玛丽", "威廉", "托马斯" }[book.Roll(8)] + "·" +
                           new[] { "伍德", "贝克", "怀特", "埃文斯", "贝尔", "沃克", "里德", "哈特" }[book.Roll(8)];
                case "SPAIN":
                case "COLOMB":
                case "CHILE":
                case "MEXIC":
                case "PERU":
                    return new[] { "安娜", "胡安", "路易斯", "佩德罗", "伊莎贝尔", "迭戈" }[book.Roll(6)] + "·" +
                           new[] { "罗哈斯", "里奥斯", "托雷斯", "加西亚", "维加", "里维拉" }[book.Roll(6)];
                case "BRAZI":
                case "PORTU":
                    return new[] { "若昂", "玛丽亚", "若泽", "安东尼奥", "伊内斯", "曼努埃尔" }[book.Roll(6)] + "·" +
                           new[] { "席尔瓦", "佩雷拉", "索萨", "奥利维拉", "科斯塔", "洛佩斯" }[book.Roll(6)];
                case "MALI":
                case "SONGH":
                    return new[] { "法蒂玛", "阿马杜", "萨利夫", "马里亚姆", "奥马尔", "易卜拉欣" }[book.Roll(6)] + "·" +
                           new[] { "迪亚拉", "西塞", "凯塔", "图雷", "科内", "库亚特" }[book.Roll(6)];
                case "HAWAII":
                case "UNHAWAII":
                    return new[] { "凯奥尼", "卡莱奥", "诺埃拉尼", "卡伊玛纳", "莱伊拉尼", "卡拉尼", "凯阿拉", "马希纳" }[book.Roll(8)];
                case "GREEK":
                case "SYRACUSE_ANCIENT":
                case "PTOLEMY":
                    return new[] { "尼坎德", "克勒翁", "狄翁", "斐隆", "海伦娜", "达蒙", "提蒙", "克里托" }[book.Roll(8)];
                case "MAUR":
                case "GUPTA":
                case "KUSH":
                case "VEDIC":
                    return new[] { "苏摩", "莲华", "月护", "法友", "善护", "天友", "吉祥", "妙音" }[book.Roll(8)];
                case "FRANCE":
                    return new[] { "让", "路易", "皮埃尔", "玛丽", "艾蒂安", "安托万" }[book.Roll(6)] + "·" +
                           new[] { "杜瓦尔", "布朗", "勒鲁", "莫罗", "马丁", "佩兰" }[book.Roll(6)];
                default: return null;
            }
        }
        /// <summary>
        /// Office labels indexed by a local talent's field. Index 0 is unused, so fields run 1–8
        /// and Offices.Length − 1 is the number of offices.
        /// </summary>
        static readonly string[] Offices = { "", "学者", "农师", "医官", "仓吏", "驿官", "商人", "领航员", "工程师" };
        /// <summary>
        /// The bonus each field gives while its advisor serves, indexed like Offices. A property,
        /// not a field: Courts builds its profiles before the fields declared here are set.
        /// </summary>
        static string[] FieldEffects => new[] { null, "研究加速 +5 个百分点", "非占领省月产粮 +5%", "非占领省公共服务 +2", "赈济费用 −20%",
            "国内粮食调拨通达率 +12 个百分点，上限 100%", "购货运费 −12%", "舰队航速 +10%", "修建道路、桥梁、运河 −2 金" };
        /// <summary>
        /// Adds one talent to the ledger. If any court advisor is available and unknown, one of
        /// them is picked at random. Otherwise, while below the local limit, it generates a local
        /// talent with a free office, a focus technology, a name and a service term. Returns null
        /// when nothing could be added.
        /// </summary>
        TalentEntry Discover(Nation n, bool selfOffered)
        {
            var book = n.Talents; int year = _state.Time.Year;
            int remaining = Undiscovered(n);
            if (remaining > 0)
            {
                // pick counts down across qualifying advisors, so the chosen one is the pick-th
                // match in table order.
                int pick = book.Roll(remaining);
                foreach (var p in Advisors(n.Id))
                    if (p.Available(year) && book.Find(p.Id) == null && pick-- == 0)
                    {
                        var entry = new TalentEntry { id = p.Id, Profile = p, selfOffered = selfOffered };
                        book.Add(entry); return entry;
                    }
            }
            if (book.LocalCount >= LocalLimit(n)) return null;
            // Random starting office from 1 to 8.
            int field = 1 + book.Roll(Offices.Length - 1);
            bool coastal = false;
            foreach (int province in n.OwnedProvinceIds)
                if (_state.Map.GetProvinceById(province)?.IsCoastal ?? false) { coastal = true; break; }
            // Steps through the offices cyclically until it finds one not held by another local
            // talent; for a nation without coastal provinces, navigator (7) counts as held. If
            // every office is taken, the loop stops after eight steps on the last office tried.
            for (int tries = 0; tries < Offices.Length - 1; tries++)
            {
                bool taken = !coastal && field == 7;
                foreach (var known in book.known)
                    if (known.Local && known.field == field) taken = true;
                if (!taken) break;
                // Field 8 wraps to 1, and field 3 moves on to 4.
                field = field % (Offices.Length - 1) + 1;
            }
            // Office 6, like any value not listed, maps to Commerce.
            var subject = field == 1 ? TechnologyTree.Subject.Learning : field == 2 ? TechnologyTree.Subject.Farming :
                field == 3 ? TechnologyTree.Subject.Governance : field == 4 ? TechnologyTree.Subject.Administration :
                field == 5 ? TechnologyTree.Subject.RoadsAndSupply : field == 7 ? TechnologyTree.Subject.Maritime :
                field == 8 ? TechnologyTree.Subject.Industry : TechnologyTree.Subject.Commerce;
            // The focus defaults to BronzeWorking when no node of the nation's previous era is
            // available.
            int seen = 0, strongest = -1; TechId focus = TechId.BronzeWorking;
            foreach (var node in TechnologyTree.Nodes)
            {
                if ((int)node.Era != n.TechLevel - 1 || !TechnologyTree.AvailableTo(n, node.Id)) continue;
                int score = (TechnologyTree.SubjectOf(node.Id) == subject ? 2 : 0) + (TechnologyTree.Has(n, node.Id) ? 0 : 1);
                if (score < strongest) continue;
                if (score > strongest) { strongest = score; seen = 0; }
                // Nodes score 2 for a matching subject and 1 for not yet being known. Each node
                // tying the best score replaces the pick when Roll(seen) returns 0, and a higher
                // score restarts the count; this reservoir-sampling pattern picks at random among
                // the best nodes.
                if (book.Roll(++seen) == 0) focus = node.Id;
            }
            // The fallback name is the nation's Chinese name or tag, replaced by a random owned
            // province's local name when the nation holds any.
            string place = n.NameZh ?? n.Id;
            if (n.OwnedProvinceIds.Count > 0)
            {
                var p = _state.Map.GetProvinceById(n.OwnedProvinceIds[book.Roll(n.OwnedProvinceIds.Count)]);
                if (p != null) place = LocalName(p);
            }
            string name = LocalNameFor(n, book);
            // A generated name already used by a known talent is discarded in favour of the place
            // name, and the office label is then appended.
            if (name != null && book.known.Exists(other => other.Profile.Name == name)) name = null;
            name = (name ?? place) + "·" + Offices[field];
            // Service ends 7 plus Roll(9) calendar steps after the current year, with two more
            // steps under CraftApprentices. The steps are counted through StartCalendar indices
            // rather than plain years.
            int end = StartCalendar.Year(StartCalendar.Index(year) + 7 + book.Roll(9) +
                (TechnologyTree.Has(n, TechId.CraftApprentices) ? 2 : 0));
            // The id combines the prefix local_, the nation, the current month and a random
            // number.
            string id = "local_" + n.Id + "_" + _state.Time.TotalMonths + "_" + book.Roll(1000000);
            var made = new TalentEntry { id = id, name = name, field = field, start = year, end = end, focus = (int)focus, selfOffered = selfOffered,
                Profile = new AdvisorProfile(id, name, year, end, (Expertise)field, focus, null) };
            book.Add(made); return made;
        }
    }
}

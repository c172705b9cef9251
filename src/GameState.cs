/*
 * Holds the central simulation state and drives its calendar. AdvanceWorldClock splits elapsed
 * time into marching steps and whole months, and ProcessMonth runs fiscal close, subsystem ticks,
 * budget settlement, research, AI upkeep, events, era detection and yearly rebuilds in a fixed
 * order. Resource figures flow from BaseResources through ApplyResearchResources into Nation
 * fields via RecomputeResources, and SettleOperatingBudget turns them into treasury changes and
 * bankruptcy state. Historical mode is also observer mode: it clears the player, skips the sandbox
 * economy, and instead reapplies timeline owners, vassal rows from vassals.tsv and scheduled
 * events. StartAtYear must run before the clock advances, because it resets every subsystem, seeds
 * ownership and primes the event and era trackers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Every subsystem receives this instance in its constructor and reads Map, Time and the mode
    /// flags back from it, so they all share one clock and one notion of who the player is.
    /// </summary>
    public class GameState
    {
        public WorldMap Map;
        public string PlayerNationId;
        /// <summary>
        /// Set to the start year by StartAtYear; nothing in this class advances it afterwards.
        /// </summary>
        public int DistrictEra;
        /// <summary>
        /// This class only ever sets this to true, whenever ownership, overlords or activated
        /// civilizations change.
        /// </summary>
        public bool MapDirty;
        public readonly ProvinceArmies Armies;
        public readonly ProvinceDevelopment Development;
        public readonly StrategicArmies Campaign;
        public readonly RegionalTrade Trade;
        public readonly CivilianSystem Civilians;
        public readonly SandboxEvents Events;
        public readonly GreatPowers Powers;
        public readonly TransportNetwork Transport;
        public readonly MaritimeSystem Maritime;
        public readonly WarConsequences Conflict;
        public DiplomacySystem Diplomacy;
        public HreSystem Hre;
        public HistorySystem History;
        /// <summary>
        /// Returned by every player action (tax, recruiting, research, stability) while IsObserver
        /// is true.
        /// </summary>
        public const string ObserverNotice = "史实旁观模式无法干预国家或历史进程。";
        /// <summary>
        /// CheckVictory compares the bloc share against this value minus 0.001, so a full share
        /// that lands just under 1 through float division still counts.
        /// </summary>
        public const float VictoryProvinceShare = 1f;
        /// <summary>
        /// Latches once set; CheckVictory returns early afterwards, and EndReached reports it
        /// outside historical mode.
        /// </summary>
        public bool VictoryAchieved;
        public bool GameEndFired;
        public bool GameEndDismissed;
        /// <summary>
        /// Set before the file is read, so LoadVassals reads vassals.tsv at most once per instance
        /// even if the file is missing or reading throws.
        /// </summary>
        bool _vassalsLoaded;
        public bool AutoBattleReports = false;
        /// <summary>
        /// Set by CheckEraChange when the calendar crosses into a new era. Inside this class only
        /// StartAtYear clears it, so whoever reads NewEra must reset it.
        /// </summary>
        public bool EraChangedFlag;
        public Era NewEra;
        /// <summary>
        /// True when the run started in 1444 or later. StartAtYear uses it to choose the modern
        /// fallback layer over the historical or ancient one.
        /// </summary>
        bool _modernLayer;
        public FormationSystem Formations;
        /// <summary>
        /// One batch adds 5 to both Army and the manpower spent. Recruit reports this as thousands
        /// of men, and RecruitmentQuote allows only whole batches.
        /// </summary>
        public const int RecruitBatchSize = 5;

        /// <summary>
        /// Subsystems are built in a fixed order, and the ownership-transfer handlers run in the
        /// order they are subscribed: Transport, Annual, Trade, Civilians, then Development.
        /// </summary>
        public GameState(WorldMap map)
        {
            Map = map;
            Armies = new ProvinceArmies(this);
            Campaign = new StrategicArmies(this);
            Development = new ProvinceDevelopment(this);
            Conflict = new WarConsequences(this);
            Trade = new RegionalTrade(this);
            Powers = new GreatPowers(this);
            Transport = new TransportNetwork(this);
            // A method group binds this Transport instance for good. That works because Transport
            // is readonly and never replaced.
            Map.ProvinceTransferred += Transport.Transfer;
            Civilians = new CivilianSystem(this);
            Events = new SandboxEvents(this);
            // A lambda is used because StartAtYear replaces Annual with a new AnnualReview. The
            // lambda reads the field at call time, whereas a method group would keep calling the
            // discarded instance.
            Map.ProvinceTransferred += (province, previous) => Annual.Transfer(province, previous);
            Map.ProvinceTransferred += Trade.OwnershipChanged;
            Map.ProvinceTransferred += Civilians.DistrictTransfer;
            Map.ProvinceTransferred += Development.OnTransfer;
            // These later systems are created after the transfer handlers are wired up. Unlike the
            // readonly subsystems above, their fields can be replaced.
            Diplomacy = new DiplomacySystem(this);
            Maritime = new MaritimeSystem(this);
            History = new HistorySystem(this);
            Formations = new FormationSystem(map, this);
            Hre = new HreSystem(this);
        }

        /// <summary>
        /// Scales an AI nation's local surplus before maintenance in OperatingNet and in the
        /// war-spending split. For example, a surplus of 50 counts as 8 for an AI nation.
        /// </summary>
        internal const double AiBudgetScale = 0.16;
        public const float MarchDaysPerSecond = 15f;

        /// <summary>
        /// Lazy-load guard for EnsureEvents, so built-in and TSV events are merged into _allEvents
        /// only once.
        /// </summary>
        bool _eventsLoaded;
        /// <summary>
        /// Stays null until EnsureEraNames runs. After that it is never null, even when the TSV is
        /// missing.
        /// </summary>
        List<EraNamePeriod> _eraNames;

        /// <summary>
        /// Returns null in observer mode whatever PlayerNationId holds, and also when the id does
        /// not resolve to a nation. Callers throughout this class test for null.
        /// </summary>
        public Nation Player => IsObserver ? null : Map.GetNation(PlayerNationId);

        /// <summary>
        /// Switches the controlled nation. Changing to a different id resets delegation, player
        /// armies and the campaign. Both the old and new nations are recomputed, because
        /// TreasuryShare and the AI budget scale depend on which nation is Player. The new nation
        /// also gets its annual review started and, on a fresh run, the first replay frame.
        /// </summary>
        public void SetPlayer(string nationId)
        {
            // Runs before any early return, so even a refused or observer-mode selection
            // invalidates the trade cache.
            Trade.Invalidate();
            if (IsObserver) { SetObserver(); return; }
            var picked = Map.GetNation(nationId);
            // Refuses system identities, either by the requested id or by the tag the nation has
            // formed into. PlayerNationId is left unchanged in that case.
            if (WorldMap.IsSystemIdentity(nationId) ||
                picked != null && WorldMap.IsSystemIdentity(picked.FormedTag))
                return;
            // Captured before PlayerNationId changes, because Player is computed from that field.
            var previous = Player;
            // Choosing the nation that is already selected keeps its armies, campaign state and
            // delegation.
            if (nationId != PlayerNationId)
            {
                Delegation = new PlayerDelegation();
                Armies.Clear();
                Campaign.Restore(null);
            }
            PlayerNationId = nationId;
            if (picked != null && picked.Talents == null)
                picked.Talents = TalentLedger.Create();
            SyncPlayerFlag();
            if (!ReferenceEquals(previous, picked))
            {
                // The previous nation now falls under AI rules (a TreasuryShare of 1 and
                // AiBudgetScale), so its cached Income and related fields must be rebuilt.
                if (previous != null) RecomputeResources(previous);
                if (picked != null)
                {
                    RecomputeResources(picked);
                    Annual.Start(picked, Time);
                    // Records only into an empty replay. Switching nations mid-run does not add an
                    // extra frame.
                    if (Replay.frames.Count == 0) Replay.Record(this);
                }
            }
        }

        /// <summary>
        /// Marks exactly one nation as IsPlayer and mirrors the id onto the map. In observer mode
        /// it clears every flag instead.
        /// </summary>
        void SyncPlayerFlag()
        {
            if (IsObserver) { SetObserver(); return; }
            foreach (var kv in Map.Nations) kv.Value.IsPlayer = kv.Value.Id == PlayerNationId;
            Map.PlayerTag = PlayerNationId;
        }

        /// <summary>
        /// The alive, landed, non-system nations sorted by province count and cut to 220.
        /// RebuildSignificant rebuilds it, and ProcessMonth calls that yearly.
        /// </summary>
        public System.Collections.Generic.List<Nation> SignificantNations => _significant;
        /// <summary>
        /// Same filter as SignificantNations but without the 220 cap. Both lists are rebuilt
        /// together.
        /// </summary>
        public System.Collections.Generic.List<Nation> AliveNations => _alive;
        public bool IsModernEra => _modernLayer;

        /// <summary>
        /// Maps each era to a starting tech level from 1 to 6. Any era not listed falls back to 1.
        /// </summary>
        public static int TechForEra(Era e)
        {
            switch (e)
            {
                case Era.Bronze: return 1;
                case Era.IronAge: return 2;
                case Era.Classical: return 3;
                case Era.Medieval: return 4;
                case Era.EarlyModern: return 5;
                case Era.Modern: return 6;
                default: return 1;
            }
        }

        /// <summary>
        /// Starts a new run at the given year. It wipes replay, delegation, diplomacy lists and
        /// every subsystem's state, moves the clock, seeds province ownership with fallbacks, and
        /// then rebuilds nation economies, the significant list and player flags. Any vassal
        /// bindings or fired-event keys must be restored after this call, because it clears them.
        /// </summary>
        public void StartAtYear(int startYear)
        {
            Replay = new CampaignReplay();
            Delegation = new PlayerDelegation();
            Diplomacy.Guarantees.Clear(); Diplomacy.Envoys.Clear(); Diplomacy.Subsidies.Clear(); Armies.Clear(); Campaign.Restore(null); Development.Clear(); Civilians.Clear(); Events.Clear(); Annual = new AnnualReview(); Fiscal = new FiscalRecord(); Conflict.Restore(null); Trade.Restore(null); Transport.Restore(null);
            Maritime.Restore(null, null);
            // Sandbox nation names are used only outside historical mode.
            Map.SandboxNationNames = !HistoricalMode;
            if (Diplomacy != null) Diplomacy.ResetHistoricalBindings();
            _historicalVassalOwners.Clear();
            // Year 0 becomes 1, matching ChineseEraOf, which treats -1 and 1 as consecutive years.
            if (startYear == 0) startYear = 1;
            Time.SetDate(startYear, 1);
            Powers.Restore(null);
            DistrictEra = startYear;
            _firedEvents.Clear();
            if (History != null) History.ResetForNewRun();
            _pendingEvents.Clear();
            // int.MinValue lets the first CheckEvents and CheckAncientActivations run whatever
            // year the run starts in.
            _lastEventCheckYear = int.MinValue;
            _lastAncientActivationYear = int.MinValue;
            LastNotice = "";
            _modernLayer = startYear >= 1444;

            // Owner data for the exact year is tried first. If none applies, the timeline is
            // tried, and then a generated layer is used when fewer than 800 land provinces ended
            // up owned.
            int appliedOwners = Map.ApplyOwnersYear(startYear);
            if (appliedOwners == 0)
            {
                appliedOwners = Map.HasTimeline ? Map.ApplyTimelineOnly(startYear) : 0;
                // Observer keeps the seeded timeline map; only seed fallback layers when history has no owner data.
                if (!(IsObserver && Map.HasTimeline && startYear >= Map.TimelineFirstYear) && appliedOwners < 800)
                {
                    if (_modernLayer) Map.ApplyModernLayer(startYear);
                    else if (!Map.ApplyHistoricalLayer(startYear)) Map.ApplyAncientLayer(startYear);
                    // Recounted after the layer is applied, counting only land provinces with a
                    // non-empty owner.
                    appliedOwners = 0;
                    for (int i = 0; i < Map.Provinces.Count; i++)
                    {
                        var p = Map.Provinces[i];
                        if (p != null && !p.IsSea && p.OwnerId.Length > 0) appliedOwners++;
                    }
                }
            }

            // InitResources rebuilds OwnedProvinceIds, which RebuildSignificant then filters and
            // sorts on, so this order is required.
            InitResources(); RebuildSignificant(); SyncPlayerFlag();
            // Priming _lastEraSeen with the starting era keeps CheckEraChange from reporting the
            // era the run began in as a change.
            _lastEraSeen = (int)Time.CurrentEra; EraChangedFlag = false; MapDirty = true;
            if (IsObserver && !Map.UsingAncientLayer && Map.HasTimeline) LastNotice = $"已载入{(startYear<0?"公元前":"公元")}{Math.Abs(startYear)}年的史料归属。";
            else LastNotice = _modernLayer ? "已载入 " + startYear + " 年前后的真实历史版图。" : "已按古代文明锚点划分世界。";
        }

        /// <summary>
        /// Resets every nation's fiscal, policy, court and stability fields to the same defaults,
        /// with 50 gold, 60 stability and 60 legitimacy. It then rebuilds province ownership, sets
        /// starting technology and army size, and fills manpower to its new maximum.
        /// </summary>
        void InitResources()
        {
            foreach (var kv in Map.Nations)
            {
                var n = kv.Value;
                n.Taxation = Nation.TaxLevel.Standard; n.TaxLockMonths = 0; n.Policy = NationalPolicy.None; n.PolicyMonths = 0;
                n.Loyalty = default; n.ReformMask = n.CompromiseMask = 0; n.DutyFreeGrain = false; n.ExportBand = 0;
                n.Restructuring = false; n.MissedPayments = n.RestructuringLeft = n.SolventMonths = 0;
                n.Treasury = 50; n.OpenBudget(); n.BuildingDecision = null; n.Stability = 60; n.Reserve = new NationalReserve(); n.Court = null; n.Advisor = null; n.AdvisorStart = 0; n.Talents = null; n.Legitimacy = 60; n.Relationship = 0;
                // Cleared before RebuildOwnership so province ids are not added twice.
                n.OwnedProvinceIds.Clear();
            }
            Map.RebuildOwnership();
            foreach (var kv in Map.Nations)
            {
                var n = kv.Value;
                // Observer runs use the observer tech start; sandbox runs use StartInEra, which
                // also receives the map.
                if (HistoricalMode) TechnologyTree.StartObserverEra(n, Time.CurrentEra);
                else TechnologyTree.StartInEra(n, Time.CurrentEra, Map);
                if (n.IsAlive)
                    n.Army = Mathf.Clamp(n.OwnedProvinceIds.Count / 3 + 3, 3, 90);
                RecomputeResources(n);
                // Manpower is filled only after RecomputeResources has set ManpowerMax, so the
                // order of these two lines matters.
                if (n.IsAlive) n.Manpower = n.ManpowerMax;
            }
        }

        /// <summary>
        /// Rebuilds both nation lists from the map and makes sure each qualifying nation has a
        /// royal house. Dead, landless or system nations are excluded from both lists.
        /// </summary>
        internal void RebuildSignificant()
        {
            _significant.Clear();
            _alive.Clear();
            foreach (var kv in Map.Nations)
            {
                var n = kv.Value;
                if (n == null || WorldMap.IsSystemIdentity(n.Id) || WorldMap.IsSystemIdentity(n.FormedTag)) continue;
                if (!n.IsAlive || n.OwnedProvinceIds.Count == 0) continue;
                RoyalHouse.Ensure(this, n);
                _alive.Add(n); _significant.Add(n);
            }
            // The list is sorted by descending province count. List.Sort is not stable, so the
            // relative order of nations with equal counts is not fixed.
            _significant.Sort((a, b) => b.OwnedProvinceIds.Count.CompareTo(a.OwnedProvinceIds.Count));
            if (_significant.Count > 220) _significant.RemoveRange(220, _significant.Count - 220);
        }

        /// <summary>
        /// Net monthly operating result. For the player this is income minus expenses minus the war
        /// surcharge, then minus building maintenance and the policy cost. For an AI nation the
        /// first part is scaled by AiBudgetScale. Example: income 100, expenses 40, surcharge 10,
        /// maintenance 5, policy 2 gives 50-5-2=43 for the player and 8-5-2=1 for an AI. Passing
        /// surcharge avoids asking Conflict a second time.
        /// </summary>
        internal double OperatingNet(Nation n, double income, double expenses, double maintenance, double? surcharge = null)
        {
            double scale = ReferenceEquals(n, Player) ? 1 : AiBudgetScale;
            double local = income - expenses;
            return (local - (surcharge ?? Conflict.Surcharge(n))) * scale
                - maintenance
                - (HistoricalMode ? 0 : NationalPolicyRule.Current(n).MonthlyCost);
        }

        /// <summary>
        /// Applies one month's operating result to the treasury and advances the bankruptcy state
        /// machine. HasOperatingStatement makes any further call in the same statement period do
        /// nothing.
        /// </summary>
        internal void SettleOperatingBudget(Nation n)
        {
            if (n.HasOperatingStatement) return;
            double surcharge = Conflict.Surcharge(n);
            double net = OperatingNet(n, n.Income, n.Expenses, n.BuildingMaintenance, surcharge);
            // Losses are capped at the current treasury, so this step alone cannot take the
            // treasury below zero. The unpaid part goes to BudgetShortfall. Example: treasury 10
            // and net -25 give cash -10, a shortfall of 15, and a treasury of 0.
            n.OperatingCash = Math.Max(-n.Treasury, net);
            n.BudgetShortfall = n.OperatingCash - net;
            // Only the war cost actually paid is recorded. Example: player treasury 10, net -25,
            // surcharge 20 gives withoutWar -5, capped to -5, so 5 is recorded as war spending
            // rather than 20.
            if (surcharge > 0)
            {
                double withoutWar = net + surcharge *
                    (ReferenceEquals(n, Player) ? 1 : AiBudgetScale);
                Conflict.RecordWarSpending(n.Id,
                    Math.Max(-n.Treasury, withoutWar) - n.OperatingCash);
            }
            n.Treasury += n.OperatingCash;
            n.HasOperatingStatement = true;

            // Observers never enter or leave restructuring. Their treasury is still settled above.
            if (IsObserver) return;
            if (n.Restructuring)
            {
                n.RestructuringLeft = Math.Max(0, n.RestructuringLeft - 1);
                n.SolventMonths = net >= -0.000001 ? Math.Min(2, n.SolventMonths + 1) : 0;
                if (n.RestructuringLeft == 0 && n.SolventMonths == 2)
                {
                    n.Restructuring = false;
                    n.SolventMonths = 0;
                    if (ReferenceEquals(n, Player)) LastNotice = "财政恢复，破产整顿已结束。";
                }
                return;
            }
            // Any unpaid shortfall of 0.005 or more counts as a missed month, and a fully paid
            // month resets the count. Three in a row start six months of restructuring, cost 10
            // stability (floored at 0) and cancel the nation's aid.
            n.MissedPayments = n.BudgetShortfall >= 0.005 ? n.MissedPayments + 1 : 0;
            if (n.MissedPayments < 3) return;
            n.Restructuring = true;
            n.RestructuringLeft = 6;
            n.MissedPayments = n.SolventMonths = 0;
            n.Stability = Math.Max(0, n.Stability - 10);
            Diplomacy.CancelAid(n.Id);
            if (ReferenceEquals(n, Player)) LastNotice = "连续三个月付不清经常开支，国家进入破产整顿。";
        }

        /// <summary>
        /// Caches the current resource projection on the nation. Monthly settlement, tax decisions
        /// and the UI read these fields rather than recomputing them.
        /// </summary>
        public void RecomputeResources(Nation n)
        {
            var resources = CalculateResources(n, n.TechMask, n.TechLevel);
            n.Income = resources.Income; n.TradeRevenue = resources.TradeRevenue; n.Expenses = resources.Expenses; n.ManpowerMax = resources.ManpowerMax;
            n.BuildingMaintenance = resources.Maintenance; n.ResearchBonus = ProvinceDevelopment.ResearchBonus(resources.ResearchInput); n.ManpowerRecoveryBonus = resources.Recovery;
        }

        /// <summary>
        /// Projects resources for a hypothetical tech mask, with the level derived from that mask.
        /// </summary>
        public ResearchResources ProjectResearchResources(Nation nation, TechBits mask) =>
            CalculateResources(nation, mask, TechnologyTree.LevelForMask(mask));

        /// <summary>
        /// Returns the projection for the given mask and also reports the current figures. The
        /// province pass is repeated only when the mask differs from the nation's own.
        /// </summary>
        public ResearchResources ProjectResearchResources(Nation nation, TechBits mask,
            out ResearchResources current)
        {
            // Only the requested option needs a provisional tech level; the
            // accumulated province data, tariffs and transit taxes are unchanged.
            var result = BaseResources(nation, nation.TechMask);
            current = ApplyResearchResources(result, nation.TechMask,
                nation.TechLevel, nation);
            if (mask != nation.TechMask) result = BaseResources(nation, mask);
            return ApplyResearchResources(result, mask,
                TechnologyTree.LevelForMask(mask), nation);
        }

        ResearchResources CalculateResources(Nation n, TechBits mask, int level) =>
            ApplyResearchResources(BaseResources(n, mask), mask, level, n);

        /// <summary>
        /// Sums the raw tax basis, local manpower, building maintenance, science and recovery over
        /// owned provinces, skipping ids that do not resolve. In historical mode the local economy
        /// is default and civilian factors are ignored. Army upkeep is 0.05 per army point, scaled
        /// by average cavalry terrain; for example Army 20 with average cavalry 1 gives
        /// 20*0.05*0.88=0.88, plus naval upkeep.
        /// </summary>
        ResearchResources BaseResources(Nation n, TechBits mask)
        {
            float rawBase = 0; double maintenance = 0; double manpowerBase = 0;
            int research = 0, recovery = 0; float cavalry = 0; int count = 0;
            for (int i = 0; i < n.OwnedProvinceIds.Count; i++)
            {
                var p = Map.GetProvinceById(n.OwnedProvinceIds[i]); if (p == null) continue;
                var local = HistoricalMode ? default : Development.Economy(p, mask);
                rawBase += ProvinceTaxBasis(p, local, mask);
                int men = (int)(p.BaseManpower * TerrainMod.Manpower(p)) + local.Manpower;
                manpowerBase += HistoricalMode ? men : men * local.ManpowerFactor * Civilians.ManpowerFactor(p.Id); maintenance += local.Maintenance; research += local.Science; recovery += local.Recovery;
                cavalry += TerrainMod.Cavalry(p); count++;
            }
            // With no provinces, average cavalry defaults to 1 so the upkeep formula still has a
            // value.
            float avgCavalry = count > 0 ? cavalry / count : 1; double armyMaintenance = n.Army * 0.05 * (1.18f - 0.3f * avgCavalry) + Maritime.Maintenance(n.Id, mask);
            double trade = Trade.Revenue(n, out _);
            // The income slot here still holds the raw tax basis and the expenses slot holds army
            // upkeep. ApplyResearchResources turns these into final figures.
            return new ResearchResources(rawBase, armyMaintenance, (int)manpowerBase, maintenance, research, recovery, trade);
        }

        /// <summary>
        /// Per-province taxable value: tax value times the terrain modifier, plus 8% of base
        /// production for irrigable provinces once CropRotation is known. In sandbox mode this is
        /// then raised by building tax and scaled by local and civilian tax factors.
        /// </summary>
        float ProvinceTaxBasis(Province p, ProvinceDevelopment.LocalEconomy local, TechBits mask)
        {
            float value = p.TaxValue * TerrainMod.Tax(p);
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.CropRotation) &&
                ProvinceDevelopment.CanIrrigate(p)) value += p.BaseProduction * 0.08f;
            return HistoricalMode ? value :
                (float)((value + local.BuildingTax) * local.TaxFactor *
                Civilians.TaxFactor(p.Id));
        }

        /// <summary>
        /// Changes a nation's tax level and locks it for six months. It rejects nations that are
        /// dead or no longer the map's instance for that id, and policy values outside 0 to 2.
        /// ReviewAiTax also goes through here, so AI nations obey the same lock. The returned
        /// string is the message shown to the user.
        /// </summary>
        public string SetNationalTax(Nation n, Nation.TaxLevel policy)
        {
            if (IsObserver) return ObserverNotice;
            if (n == null || !n.IsAlive || !ReferenceEquals(Map.GetNation(n.Id), n) ||
                (int)policy < 0 || (int)policy > 2) return "税制无效。";
            if (n.Taxation == policy) return "当前已采用该税制。";
            // ProcessMonth decrements the lock once per month for every alive nation in sandbox
            // mode.
            if (n.TaxLockMonths > 0) return $"当前税制还需执行 {n.TaxLockMonths} 个月。";
            n.Taxation = policy;
            n.TaxLockMonths = 6;
            RecomputeResources(n);
            return $"全国改行{Nation.TaxName(policy)}，自下次月结起计税。";
        }

        /// <summary>
        /// Moves an AI nation to surtax when it is missing payments, restructuring or below 12 gold
        /// while running a deficit. It moves to light tax when the nation has 80 or more gold,
        /// civilian recovery is below 0.9, and net exceeds 35% of scaled non-trade income. Example:
        /// income 100 and trade 20 give a threshold of 80*0.16*0.35=4.48. Otherwise the target is
        /// standard.
        /// </summary>
        void ReviewAiTax(Nation n)
        {
            if (ReferenceEquals(n, Player) || n.TaxLockMonths > 0) return;
            // Compute net without triggering an actual operating settlement twice.
            double net = OperatingNet(n, n.Income, n.Expenses, n.BuildingMaintenance);
            var desired = Nation.TaxLevel.Standard;
            if ((n.MissedPayments > 0 || n.Restructuring || n.Treasury < 12) && net < 0) desired = Nation.TaxLevel.Surtax;
            else if (n.Treasury >= 80 && Civilians.RecoveryFactor(n) < 0.9f && net > (n.Income - n.TradeRevenue) * AiBudgetScale * .35) desired = Nation.TaxLevel.Light;
            if (desired != n.Taxation) SetNationalTax(n, desired);
        }

        /// <summary>
        /// Only the sandbox player keeps a shrinking share of provincial tax as the realm grows:
        /// 0.18+0.72/(1+(n-1)/12). One province gives 0.90, and 13 provinces give 0.54. Everyone
        /// else gets 1.
        /// </summary>
        public double TreasuryShare(Nation owner) =>
            !HistoricalMode && ReferenceEquals(owner, Player) ?
                .18 + .72 / (1 + Math.Max(0, owner.OwnedProvinceIds.Count - 1) / 12.0) : 1;

        /// <summary>
        /// Per-province income using the same multipliers ApplyResearchResources applies to the
        /// summed basis. Trade revenue is not included.
        /// </summary>
        public double ProvinceIncome(Province p, Nation owner,
            ProvinceDevelopment.LocalEconomy local) =>
            ProvinceTaxBasis(p, local, owner.TechMask) *
            TaxTechnologyFactor(owner.TechMask, owner.TechLevel) *
            Conflict.TaxFactor(owner.Id) * Nation.TaxMultiplier(owner.Taxation) *
            TreasuryShare(owner) * Armies.Labour(owner);

        /// <summary>
        /// Adds 15% per tech level above 1. In sandbox mode, each of four techs multiplies further.
        /// Example: level 3 with LandSurvey and Roads gives 1.30*1.04*1.05≈1.42.
        /// </summary>
        public float TaxTechnologyFactor(TechBits mask, int level)
        {
            float factor = 1 + .15f * (level - 1);
            if (!HistoricalMode)
            {
                if (TechnologyTree.Has(mask, TechId.LandSurvey)) factor *= 1.04f;
                if ((mask & TechnologyTree.Bit(TechId.Roads)) != 0) factor *= 1.05f;
                if ((mask & TechnologyTree.Bit(TechId.Printing)) != 0) factor *= 1.07f;
                if ((mask & TechnologyTree.Bit(TechId.Industry)) != 0) factor *= 1.10f;
            }
            return factor;
        }

        /// <summary>
        /// Turns base resources into final figures. Manpower rises 8% per tech level above 1, with
        /// a floor of 5, and each tech multiplier is rounded separately. Expense cuts multiply
        /// together. Income is the basis times tech, war, tax-level, treasury-share and labour
        /// factors, with trade revenue added unscaled at the end.
        /// </summary>
        ResearchResources ApplyResearchResources(ResearchResources basis,
            TechBits mask, int level, Nation nation)
        {
            double expenses = basis.Expenses;
            int manpowerMax = Mathf.Max(5, (int)(basis.ManpowerMax * (1f + .08f * (level - 1))));
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.ArmyScribes)) expenses *= .98;
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.WarOffice)) expenses *= .97;
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.Remounts)) expenses *= .98;
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.MusterInspections)) expenses *= .97;
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.HouseholdLevy)) manpowerMax = Mathf.RoundToInt(manpowerMax * 1.03f);
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.Census)) manpowerMax = Mathf.RoundToInt(manpowerMax * 1.04f);
            if (!HistoricalMode && (mask & TechnologyTree.Bit(TechId.Supply)) != 0) expenses *= .9;
            if (!HistoricalMode && (mask & TechnologyTree.Bit(TechId.SupplyReform)) != 0) expenses *= .95;
            if (!HistoricalMode && (mask & TechnologyTree.Bit(TechId.Logistics)) != 0) manpowerMax = Mathf.RoundToInt(manpowerMax * 1.05f);
            if (!HistoricalMode && TechnologyTree.Has(mask, TechId.PublicHealth)) manpowerMax = Mathf.RoundToInt(manpowerMax * 1.05f);
            return new ResearchResources((float)basis.Income * TaxTechnologyFactor(mask, level) * Conflict.TaxFactor(nation.Id) * Nation.TaxMultiplier(nation.Taxation) * TreasuryShare(nation) * Armies.Labour(nation) + basis.TradeRevenue,
                expenses, manpowerMax, basis.Maintenance, basis.ResearchInput, basis.Recovery, basis.TradeRevenue);
        }

        /// <summary>
        /// Recovers ceil(5% of maximum) plus the province recovery bonus, scaled by tech, war,
        /// civilian and reserve-policy factors, then rounded. Example: maximum 50 and bonus 2 give
        /// 3+2=5, and the Reserves policy makes 5.75, which rounds to 6.
        /// </summary>
        public int MonthlyManpowerRecovery(Nation nation, ResearchResources resources, TechBits mask) => Mathf.RoundToInt((Mathf.CeilToInt(resources.ManpowerMax * .05f) + resources.Recovery) * (HistoricalMode ? 1f : TechnologyTree.ManpowerRecoveryFactor(mask)) * Conflict.RecoveryFactor(nation.Id) * Civilians.RecoveryFactor(nation) * (nation.Policy == NationalPolicy.Reserves ? 1.15f : 1f));

        /// <summary>
        /// Advances the clock by a fractional number of months and stops while an assault is
        /// pending unless delegatedBattle is set. Steps are cut at month ends and at each marching
        /// army's next arrival, and whole months run ProcessMonth. A positive frameBudgetMs is
        /// checked only after a month closes. Any months still left when that deadline hits are
        /// dropped; this method does not carry them over.
        /// </summary>
        public void AdvanceWorldClock(double months, bool delegatedBattle = false,
            int frameBudgetMs = 0) {
            // Converts milliseconds to Stopwatch ticks. For example, 8 ms at 10,000,000 ticks per
            // second is 80,000 ticks.
            long deadline = frameBudgetMs > 0
                ? Stopwatch.GetTimestamp() + frameBudgetMs * Stopwatch.Frequency / 1000L : 0;
            while (months > 0 && (delegatedBattle || Armies.PendingAssault == null))
            {
                double remaining = 1.0 - Time.MonthProgress, step = Math.Min(months, remaining);
                if (!HistoricalMode && !IsObserver)
                {
                    foreach (var unit in Armies.Units)
                        if (unit.IsMarching && Armies.PendingAssault == null)
                            step = Math.Min(step, Math.Max(1e-6, (double)(Armies.DaysToNextProvince(unit) / Time.DaysInMonth)));
                    float marchSeconds = (float)(step * Time.DaysInMonth / MarchDaysPerSecond);
                    Armies.Advance(marchSeconds);
                    Campaign.Advance(marchSeconds);
                }
                months -= step;
                // A partial month only moves the month progress forward; ProcessMonth runs only
                // when progress reaches the month end.
                if (step < remaining) { Time.SetMonthProgress(Time.MonthProgress + step); continue; }
                Time.SetMonthProgress(0);
                // Observer state is re-imposed before each month so no player flag survives into
                // monthly processing.
                if (IsObserver) SetObserver();
                ProcessMonth();
                if (deadline > 0 && Stopwatch.GetTimestamp() >= deadline) break;
            }
        }
        /// <summary>
        /// Runs whole months back to back without marching. It checks for a pending assault before
        /// each month, so it can stop early.
        /// </summary>
        public void ProcessMonths(long months, bool delegatedBattle = false)
        {
            if (IsObserver) SetObserver();
            for (long i = 0; i < months; i++)
            {
                if (Armies.PendingAssault != null && !delegatedBattle) break;
                ProcessMonth();
            }
        }

        /// <summary>
        /// One month of simulation. The player's fiscal report is closed before the calendar
        /// advances. Then come yearly timeline updates (historical mode) or the sandbox subsystem
        /// chain, player settlement, AI army growth, diplomacy and research, and finally events,
        /// era change and the yearly rebuilds.
        /// </summary>
        void ProcessMonth()
        {
            if (!HistoricalMode && !IsObserver && Player != null)
            {
                // Both closes run before Time.AdvanceMonths, so CloseFiscalMonth sees the same
                // TotalMonths that the previous close stored as openMonth.
                Annual.CloseMonth(this, Player);
                CloseFiscalMonth(Player);
            }
            Time.AdvanceMonths(1);
            int year = Time.Year;

            // In historical mode, timeline owners, vassal rows and diplomacy are reapplied once a
            // year.
            if (HistoricalMode && Time.TotalMonths % 12 == 0)
            {
                var playerNow = Player; int before = playerNow != null ? playerNow.OwnedProvinceIds.Count : 0;
                int applied = Map.ApplyTimelineUpTo(year);
                ApplyHistoricalVassals(false);
                Diplomacy.ApplyHistoricalDiplomacy(false);
                if (applied > 0) MapDirty = true;
                var playerAfter = Player; int after = playerAfter != null ? playerAfter.OwnedProvinceIds.Count : 0;
                if (after != before && playerAfter != null) LastNotice = $"历史变迁：{year} 年，你的疆域变为 {after} 个省份。";
            }

            if (!HistoricalMode)
            {
                // Budgets are opened for every alive nation before any subsystem runs this month,
                // so their spending goes into the current month.
                foreach (var n in _alive)
                    if (n.IsAlive) { n.OpenBudget(); RoyalHouse.Advance(this, n); }
                Armies.AdvanceLevy();
                Armies.ReviewForeignReserves();
                Civilians.AdvanceMonth();
                Conflict.AdvanceMonth();
                Transport.Advance();
                Development.AdvanceMonth();
                Maritime.PruneTreaties();
                Trade.AdvanceMonth();
                Trade.SettleGoods();
                Civilians.AdvancePetitions();
                Armies.AdvanceSupplyMonth();
                Armies.AdvanceSiegeMonth();
            }

            var player = Player;
            if (player != null && player.IsAlive)
            {
                RecomputeResources(player);
                SettleOperatingBudget(player);
                // Manpower recovery is computed from the freshly cached fields. The research input
                // of 0 plays no part in the recovery formula.
                player.Manpower = Mathf.Clamp(player.Manpower + MonthlyManpowerRecovery(player, new ResearchResources(player.Income, player.Expenses, player.ManpowerMax, player.BuildingMaintenance, 0, player.ManpowerRecoveryBonus), player.TechMask), 0, player.ManpowerMax);
                // Stability drifts up 0.3 per month minus 0.006 per point of war fatigue, so a
                // fatigue of 50 cancels the drift exactly.
                player.Stability = Mathf.Clamp(player.Stability + .3f - Conflict.FatigueValue(player.Id) * .006f, 0, 100);
            }

            for (int i = 0; i < _significant.Count; i++)
            {
                var n = _significant[i];
                if (ReferenceEquals(n, player) || !n.IsAlive) continue;
                if (n.Id == Armies.PendingAssault?.OpponentId) continue;
                // AI armies grow toward the same capacity formula as InitResources.
                int capacity = Mathf.Clamp(n.OwnedProvinceIds.Count / 3 + 3, 3, 90);
                // The check uses the year, not the month, so in a given year every third nation by
                // list index gains one army point each month until it reaches capacity. Example:
                // in a year divisible by 3, indices 0, 3, 6 and so on grow.
                if (n.Army < capacity && (i % 3) == Mathf.Abs(year % 3)) n.Army++;
                // A twelfth of the nations, chosen by year, are recomputed each month here. In
                // sandbox mode every AI nation is recomputed again below anyway.
                if (i % 12 == Mathf.Abs(year % 12)) RecomputeResources(n);
            }
            if (HistoricalMode) { Diplomacy.MonthlyTickHistorical(); History.Tick(); }
            else
            {
                Diplomacy.PruneGuarantees();
                Diplomacy.AdvanceEnvoys();
                // AI nations are recomputed and settled only after the player, so Player-dependent
                // scaling has already been applied to the player.
                foreach (var n in _alive) if (!ReferenceEquals(n, player) && n.IsAlive) { RecomputeResources(n); SettleOperatingBudget(n); }
                Powers.Advance();
                Diplomacy.AdvanceAid();
                AdvanceResearch(player);
                Delegation.Run(this);
                // Tax and policy locks tick down here. AI policy and civic reforms are
                // reconsidered at MonthIndex 0. AI tax is reconsidered every sixth month, or every
                // month while the nation has missed payments.
                foreach (var n in _alive) if (n.IsAlive)
                    {
                        if (n.TaxLockMonths > 0) n.TaxLockMonths--;
                        if (n.PolicyMonths > 0) n.PolicyMonths--;
                        if (!ReferenceEquals(n, player) && Time.MonthIndex == 0)
                        {
                            NationalPolicyRule.Review(this, n);
                            CivicReforms.Review(this, n);
                        }
                        if (!ReferenceEquals(n, player) && (n.MissedPayments > 0 || Time.MonthIndex % 6 == 0)) ReviewAiTax(n);
                    }
                Diplomacy.MonthlyTick();
                // Aggression above 1 adds a second diplomacy tick every third month.
                if (AIAggression > 1f && Time.TotalMonths % 3 == 0) Diplomacy.MonthlyTick();
                Campaign.AdvanceMonth();
                Maritime.AdvanceMonth();
                Events.AdvanceMonth();
                Civilians.FinishPetitions();
            }
            CheckEvents();
            if (HistoricalMode && Map.UsingAncientLayer) CheckAncientActivations();
            CheckEraChange();
            // Yearly work happens when TotalMonths is a multiple of 12. AI formations are tried
            // every 36 months, and victory is checked only in sandbox mode.
            if (Time.TotalMonths % 12 == 0)
            {
                RebuildSignificant();
                Hre?.Tick(year);
                if (!HistoricalMode && Time.TotalMonths % 36 == 0) Formations.TryAIFormations(_significant, 1);
                if (!HistoricalMode) CheckVictory();
                Replay.Record(this);
            }
        }

        /// <summary>
        /// Reports an era change once, through EraChangedFlag and NewEra. The first call after the
        /// int.MinValue sentinel only records the current era.
        /// </summary>
        void CheckEraChange()
        {
            var e = Time.CurrentEra;
            if (_lastEraSeen == int.MinValue) { _lastEraSeen = (int)e; return; }
            if ((int)e != _lastEraSeen)
            {
                _lastEraSeen = (int)e;
                NewEra = e;
                EraChangedFlag = true;
            }
        }

        /// <summary>
        /// Merges built-in events with events.tsv, skipping the header row, blank lines, rows
        /// without exactly five columns and rows with a non-integer year. Event identity during a
        /// run is the list index used by _firedEvents, so the list is only ever appended to. A read
        /// failure is logged, and the built-in events stay.
        /// </summary>
        void EnsureEvents()
        {
            if (_eventsLoaded) return;
            _eventsLoaded = true;
            _allEvents.AddRange(GameData.Events);
            try
            {
                var path = Path.Combine(Application.streamingAssetsPath, "history", "events.tsv");
                if (File.Exists(path))
                {
                    var lines = File.ReadAllLines(path);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (lines[i].Length == 0) continue;
                        var c = lines[i].Split('\t');
                        if (c.Length != 5 || !int.TryParse(c[0], out int year)) continue;
                        var ev = new HistoryEventDef(year, DecodeEventField(c[1]), DecodeEventField(c[2]));
                        ev.Ref = DecodeEventField(c[3]);
                        // Any value except the exact string 0 marks the event major.
                        ev.Major = c[4] != "0"; _allEvents.Add(ev);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[GameState] events.tsv load failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Undoes the three escapes used in events.tsv: backslash-n, backslash-t and a doubled
        /// backslash. Other backslash pairs, and a backslash at the end, are copied unchanged.
        /// Example: the text a\tb becomes a, a tab, then b.
        /// </summary>
        static string DecodeEventField(string value)
        {
            var result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[i + 1];
                    if (next == 'n') { result.Append('\n'); i++; continue; }
                    if (next == 't') { result.Append('\t'); i++; continue; }
                    if (next == '\\') { result.Append('\\'); i++; continue; }
                }
                result.Append(value[i]);
            }
            return result.ToString();
        }
        /// <summary>
        /// Reading the count forces the event list to load.
        /// </summary>
        public int EventCount { get { EnsureEvents(); return _allEvents.Count; } }

        /// <summary>
        /// Loads reign periods from era_names.tsv, skipping the header. Column 2 is the start year
        /// and column 4 the end year, and periods are named from columns 0 and 1. Rows with fewer
        /// than five columns, unparsable years or an end before the start are skipped, and the list
        /// is sorted by start year. An exception leaves whatever rows were read and is not retried.
        /// </summary>
        void EnsureEraNames()
        {
            if (_eraNames != null) return;
            _eraNames = new List<EraNamePeriod>();
            try
            {
                var path = Path.Combine(WorldMap.DataDir, "era_names.tsv");
                if (!File.Exists(path)) return;
                var lines = File.ReadAllLines(path);
                for (int i = 1; i < lines.Length; i++)
                {
                    var c = lines[i].Split('\t');
                    if (c.Length < 5 || !int.TryParse(c[2], out int start) ||
                        !int.TryParse(c[4], out int end) || end < start) continue;
                    _eraNames.Add(new EraNamePeriod
                    {
                        Start = start, End = end, Name = c[0] + " " + c[1]
                    });
                }
                _eraNames.Sort((a, b) => a.Start.CompareTo(b.Start));
            }
            catch { }
        }

        /// <summary>
        /// Finds the period covering the year by scanning periods sorted by start. A later-starting
        /// period that also covers the year replaces an earlier one. The first year of a period
        /// uses its own wording; later years use the count. The count skips year 0, so a period
        /// starting at -2 gives year 1 as 1-(-2)+1-1 = 3. Returns an empty string when no period
        /// covers the year.
        /// </summary>
        public string ChineseEraOf(int year)
        {
            EnsureEraNames();
            var current = new EraNamePeriod(); bool found = false;
            for (int i = 0; i < _eraNames.Count; i++)
            {
                var period = _eraNames[i];
                if (period.Start > year) break;
                if (year <= period.End) { current = period; found = true; }
            }
            if (!found) return "";
            int number = year - current.Start + 1;
            if (current.Start < 0 && year > 0) number--;
            return current.Name + (number == 1 ? "元" : NumToCn(number)) + "年";
        }

        static readonly string[] CnDigits = {"零","一","二","三","四","五","六","七","八","九"};
        /// <summary>
        /// Writes counts as Chinese numerals. For example, 15 becomes ten plus five, and 21 becomes
        /// two, ten, one. Zero and below return the first-year character.
        /// </summary>
        static string NumToCn(int n)
        {
            if (n <= 0) return "元";
            if (n < 10) return CnDigits[n];
            if (n == 10) return "十";
            if (n < 20) return "十" + CnDigits[n - 10];
            int t = n / 10, u = n % 10;
            return CnDigits[t] + "十" + (u > 0 ? CnDigits[u] : "");
        }

        /// <summary>
        /// Content key for an event, so fired state does not depend on the event's position in
        /// _allEvents. Each field is prefixed with its length, so splitting the same text
        /// differently cannot collide: ab with c gives 2:ab1:c, but a with bc gives 1:a2:bc. The
        /// result is lowercase SHA-256 hex.
        /// </summary>
        static string FiredEventKey(HistoryEventDef ev)
        {
            var key = new StringBuilder();
            string[] parts =
            {
                ev.Year.ToString(CultureInfo.InvariantCulture), ev.Title ?? "", ev.Ref ?? "", ev.Body ?? ""
            };
            foreach (string value in parts)
                key.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToString())))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Identical events hash to the same key and are stored once. Ordinal sorting makes the
        /// exported array the same for the same fired set.
        /// </summary>
        public string[] ExportFiredEventKeys()
        {
            EnsureEvents();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (int index in _firedEvents)
                if (index >= 0 && index < _allEvents.Count) keys.Add(FiredEventKey(_allEvents[index]));
            var sorted = new List<string>(keys);
            sorted.Sort(StringComparer.Ordinal);
            return sorted.ToArray();
        }

        /// <summary>
        /// Rebuilds fired state from keys, or in legacy mode treats every event up to the current
        /// year as fired. The current year is marked as checked only if all its events are fired.
        /// Otherwise it is reset to int.MinValue so the next CheckEvents fires the rest. Pending
        /// popups are discarded.
        /// </summary>
        public void RestoreFiredEventKeys(string[] keys, bool legacy)
        {
            EnsureEvents();
            _firedEvents.Clear();
            _pendingEvents.Clear();
            var wanted = new HashSet<string>(keys ?? new string[0], StringComparer.Ordinal);
            bool yearComplete = true;
            for (int i = 0; i < _allEvents.Count; i++)
            {
                var ev = _allEvents[i];
                bool fired = legacy ? ev.Year <= Time.Year : wanted.Contains(FiredEventKey(ev));
                if (fired) _firedEvents.Add(i);
                if (ev.Year == Time.Year && !fired) yearComplete = false;
            }
            _lastEventCheckYear = yearComplete ? Time.Year : int.MinValue;
        }

        /// <summary>
        /// Fires each event for the current year once, the first time that year is seen. Events of
        /// years skipped by a jump are never fired. Only major events go to the popup queue, and
        /// only in historical mode with ShowHistoryEvents on; the rest are just marked fired.
        /// </summary>
        void CheckEvents()
        {
            EnsureEvents();
            int year = Time.Year;
            if (year == _lastEventCheckYear) return;
            _lastEventCheckYear = year;
            for (int i = 0; i < _allEvents.Count; i++)
            {
                if (_firedEvents.Contains(i)) continue;
                var ev = _allEvents[i];
                if (ev.Year != year) continue;
                _firedEvents.Add(i);
                if (HistoricalMode && ShowHistoryEvents && ev.Major) _pendingEvents.Add(ev);
            }
        }

        public bool HasPendingEvents => _pendingEvents.Count > 0;

        /// <summary>
        /// Outside historical mode, or with global notices off, the notice replaces LastNotice.
        /// Otherwise it is queued as a popup stamped with the current year.
        /// </summary>
        public void PushNotice(string title, string body)
        {
            if (!HistoricalMode || !ShowGlobalNotices)
            {
                LastNotice = "【" + title + "】" + body;
                return;
            }
            _pendingEvents.Add(new HistoryEventDef(Time.Year, title, body));
        }

        /// <summary>
        /// Popups come out in first-in, first-out order. An empty queue returns null.
        /// </summary>
        public HistoryEventDef PopEvent()
        {
            if (_pendingEvents.Count == 0) return null;
            var ev = _pendingEvents[0];
            _pendingEvents.RemoveAt(0);
            return ev;
        }

        /// <summary>
        /// Runs once per year in historical mode on the ancient layer. Every nation whose founding
        /// year is this year and lies inside its historical span is activated. If several are
        /// activated, LastNotice keeps only the last name.
        /// </summary>
        void CheckAncientActivations()
        {
            int year = Time.Year;
            if (year == _lastAncientActivationYear) return;
            _lastAncientActivationYear = year;
            foreach (var def in GameData.Nations)
            {
                if (GameData.FoundingYear(def.Id) != year || !Map.YearInHistoricalSpan(def.Id, year)) continue;
                Map.ActivateAncientCiv(def.Id, 12f);
                MapDirty = true;
                LastNotice = "新的文明登上历史舞台：" + def.NameZh;
            }
        }

        /// <summary>
        /// Recruits infantry at the player's home province as returned by Armies.
        /// </summary>
        public string Recruit() => Recruit(Map.GetProvinceById(Armies.Home(Player)));

        /// <summary>
        /// Spends treasury and manpower to add batches of one troop kind to a province. The full
        /// quote check runs first. Then Armies.Advance(0f) runs, and the levy-holiday and battle
        /// checks are repeated against the state after that call. Iron is consumed per batch.
        /// </summary>
        public string Recruit(Province province, TroopKind kind = TroopKind.Infantry, int batches = 1)
        {
            string blocker = RecruitmentQuote(province, kind, batches, out int price, out _);
            if (blocker != null) return blocker;
            int men = batches * RecruitBatchSize;
            Armies.Advance(0f);
            if (Civilians.LevyHoliday(province.Id)) return "本省正在履行军户缓征约定。";
            if (Armies.BattleProvince(province.Id)) return "请在本省交战结束后征兵。";
            long cost = (long)price * batches;
            Player.Treasury -= cost;
            Player.RecruitmentSpent += cost;
            Trade.ConsumeIron(province, batches);
            Player.Manpower -= men;
            Player.Army += men;
            Armies.Reinforce(province.Id, men, kind);
            return $"已在{Map.ProvLabel(province.Id)}招募 {men}k {TroopCatalog.Get(kind).Name} · 花费 {cost} 金";
        }

        internal string RecruitmentBlocker(Province province, TroopKind kind) =>
            RecruitmentQuote(province, kind, 1, out _, out _);

        /// <summary>
        /// Computes the per-batch price and how many batches the player can afford, then checks for
        /// a reason to refuse. The price uses province adjustments only for a province the player
        /// owns. Available batches are the smaller of manpower/5 and treasury/price. Example: 23
        /// manpower and 40 gold at price 9 give min(4,4)=4.
        /// </summary>
        internal string RecruitmentQuote(Province province, TroopKind kind, int batches, out int price, out int available)
        {
            available = 0;
            price = Player != null && province != null && province.OwnerId == Player.Id
                ? RecruitmentCost(province, kind) : RecruitmentCost(kind);
            string blocker = RecruitmentEligibility(province, kind);
            if (blocker != null) return blocker;
            int maxBatches = Player.Manpower / RecruitBatchSize;
            available = (int)Math.Max(0, Math.Min(maxBatches, Math.Floor(Player.Treasury / price)));
            // The upper bound keeps batches*5 within int range: 429496729*5 = 2147483645.
            if (batches < 1 || batches > 429496729) return "请选择有效的征兵批数。";
            long cost = (long)price * batches;
            if (batches > maxBatches) return $"人力不足 · 需 {batches * RecruitBatchSize}k，现有 {Player.Manpower}k";
            if (Player.Treasury < cost) return $"国库不足 · 需 {cost} 金，现有 {Math.Floor(Player.Treasury)} 金";
            return null;
        }

        /// <summary>
        /// Returns the first refusal message in a fixed order (observer, no nation, troop type,
        /// station, levy holiday, battle, rebels, control under 60, supply under 20), or null when
        /// recruiting is allowed. Province validity is tested by CanStation before the province is
        /// used further.
        /// </summary>
        internal string RecruitmentEligibility(Province province, TroopKind kind)
        {
            if (IsObserver) return ObserverNotice;
            var n = Player;
            if (n == null) return "无国家";
            if (!TroopCatalog.CanRecruit(kind, n))
            {
                // The tech-specific message appears only when the blocked troop is the nation's
                // specialty and needs a tech; other refusals get the generic message.
                TechId? tech = TroopCatalog.RequiredTech(kind);
                if (tech.HasValue && TroopCatalog.Specialty(n.Id) == kind)
                    return "需要先研究「" + TechnologyTree.Get(tech.Value).Name + "」。";
                return "本国无法招募该兵种。";
            }
            if (!Armies.CanStation(province)) return "只能在本国陆地省份招募。";
            if (Civilians.LevyHoliday(province.Id)) return "本省正在履行军户缓征约定。";
            if (Armies.BattleProvince(province.Id)) return "请在本省交战结束后征兵。";
            if (Conflict.IsHeld(province.Id)) return "叛军控制了本省，收复后可征兵。";
            if (Development.Economy(province, n.TechMask).Control < 60) return "地方控制不足，需达到 60 才能在本省招募。";
            if (Armies.SupplyAt(province.Id) < 20) return "本省补给低于 20，暂时无法招募。";
            return null;
        }

        public static int RecruitmentCost(TroopKind kind) => TroopCatalog.Get(kind).Cost;

        /// <summary>
        /// Province price is the catalog cost plus the iron market adjustment. For foot troops the
        /// Arsenal service is subtracted, and the result is never below 1. Example: base 10, iron
        /// +2 and arsenal 3 give 9.
        /// </summary>
        public int RecruitmentCost(Province province, TroopKind kind) =>
            Math.Max(1, RecruitmentCost(kind) + Trade.MaterialAdjustment(province, RegionalTrade.Good.Iron) -
                (province == null || TroopCatalog.Get(kind).Mounted ? 0 :
                    Development.Service(province, Map.GetNation(province.OwnerId), BuildingId.Arsenal)));

        /// <summary>
        /// Starts the next tech that TechnologyTree.Next picks for the player, given the tech their
        /// specialty troop requires.
        /// </summary>
        public string Research()
        {
            if (IsObserver) return ObserverNotice;
            var n = Player;
            if (n == null) return "无国家";
            var next = TechnologyTree.Next(n, TroopCatalog.RequiredTech(TroopCatalog.Specialty(n.Id)));
            return next != null ? Research(next.Id) : "目前没有可研究的科技。";
        }

        public string Research(TechId id)
        {
            if (IsObserver) return ObserverNotice;
            var n = Player;
            return n != null ? TechnologyTree.Start(n, TechnologyTree.Get(id)) : "无国家";
        }

        /// <summary>
        /// Ticks the player's research and reports a finished tech. For AI nations it initializes
        /// an empty tech mask, ticks active research and tries relief. Then it staggers decisions
        /// by list index: new research every third month for idle nations, and building every sixth
        /// month. War status is found only when one of those is due.
        /// </summary>
        void AdvanceResearch(Nation player)
        {
            if (player != null && player.IsAlive)
            {
                var done = TechnologyTree.Tick(player);
                if (done != null)
                {
                    RecomputeResources(player);
                    LastNotice = "研究完成 · " + done.Name + " · " + done.Effect;
                }
            }
            for (int i = 0; i < _alive.Count; i++)
            {
                var n = _alive[i];
                if (ReferenceEquals(n, player) || !n.IsAlive) continue;
                if (n.TechMask == 0) TechnologyTree.Initialize(n, n.TechLevel);
                if (TechnologyTree.Active(n) != null && TechnologyTree.Tick(n) != null) RecomputeResources(n);
                Civilians.TryAiRelief(n);
                bool research = i % 3 == Time.MonthIndex % 3 && TechnologyTree.Active(n) == null;
                bool build = i % 6 == Time.MonthIndex % 6;
                if (!research && !build) continue;
                bool atWar = false;
                foreach (var war in Diplomacy.Wars)
                    if (!war.Ended && war.Involves(n.Id)) { atWar = true; break; }
                if (build) Development.TryAiBuild(n, atWar, double.PositiveInfinity);
                if (!research) continue;
                var choice = TechnologyTree.ChooseForNation(n, atWar, double.PositiveInfinity);
                // A null goal clears the decision text. A next step that is not the goal itself
                // gets the goal's name added to its reason.
                if (choice.Goal == null) n.ResearchDecision = null;
                else if (choice.Next != null)
                {
                    TechnologyTree.Start(n, choice.Next);
                    n.ResearchDecision = choice.Next.Id == choice.Goal.Id ? choice.Reason : choice.Reason + " · 目标 " + choice.Goal.Name;
                }
                else n.ResearchDecision = choice.Reason;
            }
        }

        /// <summary>
        /// Spends 15 gold for 10 stability, with stability clamped to 0 through 100.
        /// </summary>
        public string ImproveStability()
        {
            if (IsObserver) return ObserverNotice;
            var n = Player;
            if (n == null) return "无国家";
            if (n.Treasury < 15) return "国库不足（需 15 金）";
            n.Treasury -= 15;
            n.Stability = Mathf.Clamp(n.Stability + 10f, 0f, 100f);
            return "稳定度提升。";
        }

        /// <summary>
        /// Resource bundle passed between the projection stages. From BaseResources, Income is the
        /// raw tax basis and Expenses is army plus naval upkeep. After ApplyResearchResources they
        /// are final income and expenses.
        /// </summary>
        public readonly struct ResearchResources
        {
            public readonly double Income, Expenses, Maintenance, TradeRevenue;
            public readonly int ManpowerMax, ResearchInput, Recovery;
            public ResearchResources(double income, double expenses, int manpowerMax, double maintenance, int researchInput, int recovery, double tradeRevenue = 0) { Income = income; Expenses = expenses; ManpowerMax = manpowerMax; Maintenance = maintenance; ResearchInput = researchInput; Recovery = recovery; TradeRevenue = tradeRevenue; }
        }
        /// <summary>
        /// One vassals.tsv row: active years inclusive, subject and overlord tags, relation type,
        /// and free-text note and source.
        /// </summary>
        public class VassalRow
        {
            public int YearFrom; public int YearTo; public string VassalTag; public string OverlordTag;
            public string Type; public string Note; public string Source;
        }
        /// <summary>
        /// Starts true, but field initialization does not run the setter, so SetObserver is not
        /// called at construction.
        /// </summary>
        bool _historicalMode = true;
        public float AIAggression = 1f;
        public bool ShowForeignInfo = true;
        public bool ShowGlobalNotices = true;
        public bool ShowHistoryEvents = true;
        /// <summary>
        /// Tags whose foreign information the user chose to hide.
        /// </summary>
        readonly HashSet<string> _infoBlocked = new HashSet<string>();

        /// <summary>
        /// Turning historical mode on immediately clears the player. Turning it off does not
        /// restore one.
        /// </summary>
        public bool HistoricalMode
        {
            get { return _historicalMode; }
            set
            {
                _historicalMode = value;
                if (value) SetObserver();
            }
        }

        public bool IsObserver { get { return HistoricalMode; } }

        /// <summary>
        /// Clears the player id, player armies and every IsPlayer flag. It tolerates a null Armies
        /// or Map.
        /// </summary>
        public void SetObserver()
        {
            PlayerNationId = "";
            Armies?.Clear();
            if (Map == null) return;
            Map.PlayerTag = "";
            foreach (var kv in Map.Nations) kv.Value.IsPlayer = false;
        }

        public void ClearInfoBlocked() { _infoBlocked.Clear(); }

        /// <summary>
        /// With ShowForeignInfo off, every non-empty tag is hidden. Otherwise only individually
        /// blocked tags are hidden. An empty tag is never hidden.
        /// </summary>
        public bool IsInfoHidden(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            if (!ShowForeignInfo) return true;
            return _infoBlocked.Contains(tag);
        }

        /// <summary>
        /// Unlike IsInfoHidden, this ignores the global ShowForeignInfo switch.
        /// </summary>
        public bool IsInfoBlocked(string tag)
        {
            return !string.IsNullOrEmpty(tag) && _infoBlocked.Contains(tag);
        }

        public int InfoBlockedCount => _infoBlocked.Count;

        /// <summary>
        /// Flips a tag's block and returns whether it is now blocked.
        /// </summary>
        public bool ToggleInfoBlock(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            if (_infoBlocked.Contains(tag))
            {
                _infoBlocked.Remove(tag);
                return false;
            }
            _infoBlocked.Add(tag);
            return true;
        }
        // ===== 勝利條件 =====
        public double PlayerScore
        {
            get
            {
                var n = Player;
                if (n == null || !n.IsAlive) return 0;
                double score = n.OwnedProvinceIds.Count * 10;
                score += n.Army * 2;
                score += n.Treasury / 50.0;
                score += n.TechLevel * 20;
                score += n.Stability / 10.0;
                score += n.Legitimacy / 20.0;
                if (n.FormedTag.Length > 0) score += 150;
                return score;
            }
        }

        public float PlayerShare
        {
            get
            {
                var n = Player;
                if (n == null || Map.LandProvinceIds.Count == 0) return 0;
                return (float)n.OwnedProvinceIds.Count / Map.LandProvinceIds.Count;
            }
        }

        /// <summary>
        /// Counts the player's provinces plus those of direct alive vassals (not vassals of
        /// vassals), capped at the land total. Division by zero is avoided by returning 0 for an
        /// empty map.
        /// </summary>
        public float PlayerBlocShare
        {
            get
            {
                var n = Player;
                if (n == null || Map.LandProvinceIds.Count == 0) return 0;
                int owned = n.OwnedProvinceIds.Count;
                foreach (var kv in Map.Nations)
                {
                    var v = kv.Value;
                    if (v == null || !v.IsAlive) continue;
                    if (ReferenceEquals(v, n)) continue;
                    if (v.OverlordTag == n.Id) owned += v.OwnedProvinceIds.Count;
                }
                if (owned > Map.LandProvinceIds.Count) owned = Map.LandProvinceIds.Count;
                return (float)owned / Map.LandProvinceIds.Count;
            }
        }

        public int VassalCount => VassalsOf(PlayerNationId).Count;

        /// <summary>
        /// Alive nations whose overlord is the tag, excluding the tag itself, sorted by descending
        /// province count. An empty tag gives an empty list.
        /// </summary>
        public List<Nation> VassalsOf(string tag)
        {
            var list = new List<Nation>();
            if (string.IsNullOrEmpty(tag)) return list;
            foreach (var kv in Map.Nations)
            {
                var n = kv.Value;
                if (n != null && n.IsAlive && n.OverlordTag == tag && n.Id != tag) list.Add(n);
            }
            list.Sort((a, b) => b.OwnedProvinceIds.Count.CompareTo(a.OwnedProvinceIds.Count));
            return list;
        }

        /// <summary>
        /// Removes the historical binding before clearing the overlord, so the released nation is
        /// no longer tracked as a historical vassal.
        /// </summary>
        public void ReleaseVassal(string vassalTag)
        {
            if (IsObserver) return;
            var v = Map.GetNation(vassalTag);
            if (v == null) return;
            ForgetHistoricalVassalOwnership(v.Id);
            v.OverlordTag = "";
            MapDirty = true;
            PushNotice("解除宗藩", "你释放了附庸国「" + v.NameZh + "」，其省份不再计入你的势力范围。");
        }

        // ===== 史實模式 =====
        public int HistoricalEndYear => Map == null ? 0 : Map.TimelineLastYear;
        /// <summary>
        /// True only in historical mode once the calendar has passed the timeline's last year.
        /// </summary>
        public bool BeyondLedgerYear =>
            HistoricalMode && HistoricalEndYear > 0 && Time.Year > HistoricalEndYear;

        /// <summary>
        /// Historical runs end on reaching the timeline's last year. Sandbox runs end only when
        /// victory is achieved.
        /// </summary>
        public bool EndReached
        {
            get
            {
                if (HistoricalMode)
                    return HistoricalEndYear > 0 && Time.Year >= HistoricalEndYear;
                return VictoryAchieved;
            }
        }

        /// <summary>
        /// Content key for a vassal row, built from years, trimmed tags and the lowercased type.
        /// Note and source are left out. Fields are prefixed with their UTF-8 byte length so
        /// concatenations cannot collide, then hashed with SHA-256 into lowercase hex.
        /// </summary>
        public static string HistoricalVassalRowKey(VassalRow row)
        {
            string[] text =
            {
                row.YearFrom.ToString(CultureInfo.InvariantCulture),
                row.YearTo.ToString(CultureInfo.InvariantCulture),
                (row.VassalTag ?? "").Trim(), (row.OverlordTag ?? "").Trim(),
                (row.Type ?? "").Trim().ToLowerInvariant()
            };
            var key = new StringBuilder();
            foreach (string value in text)
                key.Append(Encoding.UTF8.GetByteCount(value).ToString(
                    CultureInfo.InvariantCulture)).Append(':').Append(value);
            using (SHA256 sha = SHA256.Create())
            {
                var result = new StringBuilder();
                foreach (byte value in sha.ComputeHash(
                    Encoding.UTF8.GetBytes(key.ToString())))
                    result.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return result.ToString();
            }
        }

        public void ForgetHistoricalVassalOwnership(string subjectId)
        {
            _historicalVassalOwners.Remove(subjectId);
        }

        /// <summary>
        /// Exports only bindings whose subject is alive and still under the recorded lord. Row keys
        /// and bindings are sorted ordinally so the output is deterministic.
        /// </summary>
        public S_HistoricalVassalBinding[] ExportHistoricalVassalBindings()
        {
            var result = new List<S_HistoricalVassalBinding>();
            foreach (var pair in _historicalVassalOwners)
            {
                var subject = Map.GetNation(pair.Key);
                if (subject == null || !subject.IsAlive ||
                    subject.OverlordTag != pair.Value.LordId) continue;
                var rows = new List<string>(pair.Value.RowKeys);
                rows.Sort(StringComparer.Ordinal);
                result.Add(new S_HistoricalVassalBinding
                {
                    subjectId = pair.Key,
                    overlordId = pair.Value.LordId,
                    rowKeys = rows.ToArray()
                });
            }
            result.Sort((a, b) => StringComparer.Ordinal.Compare(a.subjectId, b.subjectId));
            return result.ToArray();
        }

        /// <summary>
        /// Rebuilds historical bindings from exported data without changing any OverlordTag, so
        /// overlord tags must already be restored. Only row keys that still match a loaded row
        /// resolving to the same subject and lord are kept. A binding left with no matching rows is
        /// dropped.
        /// </summary>
        public void RestoreHistoricalVassalBindings(S_HistoricalVassalBinding[] bindings)
        {
            _historicalVassalOwners.Clear();
            if (bindings == null) return;
            LoadVassals();
            foreach (var binding in bindings)
            {
                if (binding == null || string.IsNullOrEmpty(binding.subjectId) ||
                    string.IsNullOrEmpty(binding.overlordId) ||
                    binding.subjectId == binding.overlordId || binding.rowKeys == null) continue;
                var subject = Map.GetNation(binding.subjectId);
                var overlord = Map.GetNation(binding.overlordId);
                if (subject == null || overlord == null || !subject.IsAlive ||
                    !overlord.IsAlive || subject.OverlordTag != overlord.Id) continue;
                var expected = new HashSet<string>(binding.rowKeys, StringComparer.Ordinal);
                var owner = new HistoricalVassalOwner { LordId = overlord.Id };
                foreach (var row in VassalRows)
                {
                    // Uses the same row filter as ApplyHistoricalVassals, so restored keys match
                    // the keys that method produces.
                    if (!IsHistoricalVassalType(row.Type) || row.OverlordTag == "HRERO") continue;
                    var rowVassal = Map.ResolveHistoricalNation(row.VassalTag);
                    var rowLord = Map.ResolveHistoricalNation(row.OverlordTag);
                    string key = HistoricalVassalRowKey(row);
                    if (expected.Contains(key) && rowVassal != null && rowLord != null &&
                        rowVassal.Id == subject.Id && rowLord.Id == overlord.Id)
                        owner.RowKeys.Add(key);
                }
                if (owner.RowKeys.Count > 0) _historicalVassalOwners[subject.Id] = owner;
            }
        }

        /// <summary>
        /// Marks a subject whose overlord was imposed by vassal rows. RowKeys lists the rows that
        /// justify it in the current year.
        /// </summary>
        private sealed class HistoricalVassalOwner
        {
            public string LordId;
            public readonly HashSet<string> RowKeys =
                new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads vassals.tsv once. There is no explicit header skip: a first line whose year
        /// columns do not parse is dropped like any other. Rows with from &gt; to, empty tags or a
        /// nation listed as its own vassal are skipped, and any read error leaves the rows read so
        /// far.
        /// </summary>
        public int LoadVassals()
        {
            if (_vassalsLoaded) return VassalRows.Count;
            _vassalsLoaded = true;
            try
            {
                string path = Path.Combine(WorldMap.DataDir, "vassals.tsv");
                if (!File.Exists(path)) return 0;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.Length == 0) continue;
                    string[] a = line.Split('\t');
                    if (a.Length < 5) continue;
                    if (!int.TryParse(a[0], out int yf) || !int.TryParse(a[1], out int yt)) continue;
                    if (yf > yt) continue;
                    var row = new VassalRow
                    {
                        YearFrom = yf,
                        YearTo = yt,
                        VassalTag = a[2],
                        OverlordTag = a[3],
                        Type = a.Length > 4 ? a[4] : "",
                        Note = a.Length > 5 ? a[5] : "",
                        Source = a.Length > 6 ? a[6] : ""
                    };
                    if (row.VassalTag.Length == 0 || row.OverlordTag.Length == 0 ||
                        row.VassalTag == row.OverlordTag) continue;
                    VassalRows.Add(row);
                }
            }
            catch
            {
            }
            return VassalRows.Count;
        }

        /// <summary>
        /// Counts the rows active this year regardless of type or whether their tags resolve. It
        /// reads VassalRows as loaded and does not trigger loading.
        /// </summary>
        public int HistoricalVassalCount
        {
            get
            {
                int year = Time.Year, count = 0;
                for (int i = 0; i < VassalRows.Count; i++)
                    if (year >= VassalRows[i].YearFrom && year <= VassalRows[i].YearTo) count++;
                return count;
            }
        }
        /// <summary>
        /// Accepts five relation types, ignoring case and surrounding spaces. A null type is
        /// treated as empty and rejected.
        /// </summary>
        public static bool IsHistoricalVassalType(string type)
        {
            string k = (type ?? "").Trim().ToLowerInvariant();
            return k == "vassal" || k == "appanage" || k == "lordship" ||
                   k == "papal_fief" || k == "imperial_fief";
        }

        /// <summary>
        /// All rows active in the year that involve the nation as subject or lord, of any type.
        /// Tags are resolved first so historical aliases match; tags that do not resolve are
        /// compared as written.
        /// </summary>
        public List<VassalRow> HistoricalRelationsFor(string tag, int year)
        {
            var result = new List<VassalRow>();
            if (string.IsNullOrEmpty(tag) || Map == null) return result;
            LoadVassals();
            var want = Map.ResolveHistoricalNation(tag);
            string wantId = want != null ? want.Id : tag;
            for (int i = 0; i < VassalRows.Count; i++)
            {
                var row = VassalRows[i];
                if (year < row.YearFrom || year > row.YearTo) continue;
                var subject = Map.ResolveHistoricalNation(row.VassalTag);
                var lord = Map.ResolveHistoricalNation(row.OverlordTag);
                string subjectId = subject != null ? subject.Id : row.VassalTag;
                string lordId = lord != null ? lord.Id : row.OverlordTag;
                if (subjectId == wantId || lordId == wantId) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Syncs overlords with the vassal rows active this year. It picks one lord per subject and
        /// refreshes the row keys of existing bindings. It then drops bindings whose subject died
        /// or changed lord by other means, and releases subjects with no active rows. Free subjects
        /// are bound only on the initial application or in a row's starting year. Outside
        /// historical mode only the release step runs, so every tracked vassal is released.
        /// </summary>
        public void ApplyHistoricalVassals(bool initial)
        {
            if (Map == null) return;
            LoadVassals();
            int year = Time.Year; bool changed = false;
            foreach (var owner in _historicalVassalOwners.Values) owner.RowKeys.Clear();

            var nationForId = new Dictionary<string, string>();
            // The first qualifying row for each subject in file order decides its lord, so a
            // subject listed under several lords in the same year follows the earliest row.
            if (HistoricalMode)
                foreach (var row in VassalRows)
                    if (year >= row.YearFrom && year <= row.YearTo &&
                        IsHistoricalVassalType(row.Type) && row.OverlordTag != "HRERO")
                    {
                        var subject = Map.ResolveHistoricalNation(row.VassalTag);
                        var lord = Map.ResolveHistoricalNation(row.OverlordTag);
                        if (subject != null && lord != null && subject.IsAlive && lord.IsAlive &&
                            subject.Id != lord.Id && !nationForId.ContainsKey(subject.Id))
                            nationForId[subject.Id] = lord.Id;
                    }

            if (HistoricalMode)
            {
                foreach (var row in VassalRows)
                {
                    if (year < row.YearFrom || year > row.YearTo || !IsHistoricalVassalType(row.Type) || row.OverlordTag == "HRERO") continue;
                    var subject = Map.ResolveHistoricalNation(row.VassalTag);
                    var lord = Map.ResolveHistoricalNation(row.OverlordTag);
                    if (subject == null || lord == null || !subject.IsAlive || !lord.IsAlive ||
                        subject.Id == lord.Id || subject.OverlordTag != lord.Id ||
                        !nationForId.ContainsKey(subject.Id) || nationForId[subject.Id] != lord.Id ||
                        !_historicalVassalOwners.TryGetValue(subject.Id, out HistoricalVassalOwner owner) ||
                        owner.LordId != lord.Id) continue;
                    owner.RowKeys.Add(HistoricalVassalRowKey(row));
                }
            }

            var subjectIds = new List<string>(_historicalVassalOwners.Keys);
            foreach (var subjectId in subjectIds)
            {
                var owner = _historicalVassalOwners[subjectId];
                var subject = Map.GetNation(subjectId);
                // A subject that died or got a different overlord another way loses only its
                // tracking; its current OverlordTag is left alone.
                if (subject == null || !subject.IsAlive || subject.OverlordTag != owner.LordId)
                {
                    _historicalVassalOwners.Remove(subjectId); continue;
                }

                // No active row supports this binding any more, so the history-made overlord is
                // removed.
                if (owner.RowKeys.Count == 0)
                {
                    subject.OverlordTag = "";
                    _historicalVassalOwners.Remove(subjectId);
                    changed = true;
                }
            }
            if (HistoricalMode)
                foreach (var row in VassalRows)
                {
                    if (year < row.YearFrom || year > row.YearTo ||
                        !IsHistoricalVassalType(row.Type) || row.OverlordTag == "HRERO") continue;
                    var subject = Map.ResolveHistoricalNation(row.VassalTag);
                    var lord = Map.ResolveHistoricalNation(row.OverlordTag);
                    if (subject == null || lord == null || !subject.IsAlive || !lord.IsAlive ||
                        subject.Id == lord.Id || !nationForId.ContainsKey(subject.Id) ||
                        nationForId[subject.Id] != lord.Id) continue;
                    // A subject with no overlord is bound only on the initial application or in
                    // the row's starting year. A relation that began in an earlier year is
                    // therefore not imposed later in a run.
                    if (string.IsNullOrEmpty(subject.OverlordTag))
                    {
                        if (!initial && year != row.YearFrom) continue;
                        subject.OverlordTag = lord.Id;
                        _historicalVassalOwners[subject.Id] =
                            new HistoricalVassalOwner { LordId = lord.Id };
                        changed = true;
                    }
                    else if (!_historicalVassalOwners.TryGetValue(subject.Id, out HistoricalVassalOwner owner) ||
                             owner.LordId != lord.Id || subject.OverlordTag != lord.Id) continue;
                    // Rows already added in the refresh pass are added again here; the HashSet
                    // keeps only one copy.
                    _historicalVassalOwners[subject.Id].RowKeys.Add(HistoricalVassalRowKey(row));
                }
            if (changed) MapDirty = true;
        }

        /// <summary>
        /// Sets victory once the player's bloc reaches the full land share and queues the victory
        /// notice. Otherwise every 120 months, with more than 10% held, it writes a progress line.
        /// It is called yearly from ProcessMonth in sandbox mode only.
        /// </summary>
        void CheckVictory()
        {
            if (VictoryAchieved) return;
            var n = Player;
            if (n == null || !n.IsAlive) return;
            float share = PlayerBlocShare;
            if (share >= VictoryProvinceShare - 0.001f)
            {
                VictoryAchieved = true;
                VictoryText = "本国与附庸国已占有全球全部陆地省份，达成「混一宇内」！  最终分数 " +
                              (int)PlayerScore + "，附庸 " + VassalCount + " 国。";
                PushNotice("达成目标 · 混一宇内", VictoryText + "\n\n（沙盒模式目标：本国 + 附庸国占有全球 100% 的陆地省份。继续游玩仍可扩张。）");
            }
            else if (Time.TotalMonths % 120 == 0 && share > 0.1f)
            {
                // 每 10 年來看一次進度
                LastNotice = "沙盒进度：" + n.NameZh + " 势力范围已占 " + (share * 100f).ToString("0.0") + "%（含附庸 " + VassalCount + " 国），分数 " + (int)PlayerScore + "。";
            }
        }

        public CampaignReplay Replay = new CampaignReplay();

        public GameTime Time = new GameTime();
        public PlayerDelegation Delegation = new PlayerDelegation();
        /// <summary>
        /// Many actions overwrite this; only the most recent notice is kept.
        /// </summary>
        public string LastNotice = "";

        /// <summary>
        /// StartAtYear replaces this instance, which is why the transfer handler reaches it through
        /// a lambda.
        /// </summary>
        public AnnualReview Annual = new AnnualReview();
        public FiscalRecord Fiscal = new FiscalRecord();
        /// <summary>
        /// Builds the player's monthly report from the snapshot taken at the previous close. The
        /// report is ready only when that snapshot belongs to the same nation and was opened for
        /// this month. It shows cash, manpower and grain changes, the three provinces with the
        /// largest grain change, and the three largest money lines. A new snapshot is then taken
        /// for the next month.
        /// </summary>
        void CloseFiscalMonth(Nation n)
        {
            var e = Fiscal;
            float grain = 0;
            foreach (int id in n.OwnedProvinceIds)
                grain += Civilians.GrainAt(id);

            if (e.owner == n.Id && e.openMonth == Time.TotalMonths)
            {
                e.ready = true;
                var lines = new List<KeyValuePair<string, double>>();
                // Lines under 0.005 in magnitude are left out, since they would print as 0.00.
                void AddLine(string name, double value)
                {
                    if (Math.Abs(value) >= 0.005)
                        lines.Add(new KeyValuePair<string, double>(name, value));
                }
                var grainDeltas = new List<KeyValuePair<int, float>>();
                if (e.provinces != null && e.stocks != null && e.provinces.Length == e.stocks.Length)
                {
                    for (int i = 0; i < e.provinces.Length; i++)
                    {
                        int id = e.provinces[i];
                        var p = Map.GetProvinceById(id);
                        // Provinces lost during the month are skipped. Provinces gained during the
                        // month are not in the snapshot, so they do not appear among the grain
                        // changes.
                        if (p?.OwnerId != n.Id) continue;
                        float delta = Civilians.GrainAt(id) - e.stocks[i];
                        if (Math.Abs(delta) >= .005f) grainDeltas.Add(new KeyValuePair<int, float>(id, delta));
                    }
                }
                grainDeltas.Sort((a, b) => Math.Abs(b.Value).CompareTo(Math.Abs(a.Value)));
                int count = Math.Min(3, grainDeltas.Count);
                e.grainLeaders = new int[count]; e.grainChanges = new float[count];
                for (int i = 0; i < count; i++)
                {
                    e.grainLeaders[i] = grainDeltas[i].Key;
                    e.grainChanges[i] = grainDeltas[i].Value;
                }
                e.cash = n.Treasury - e.openCash; e.man = n.Manpower - e.openMan; e.grain = grain - e.openGrain;
                e.month = Time.Month; e.year = Time.Year;
                AddLine("经常收支", n.OperatingCash);
                AddLine("建设", n.ConstructionRefunds - n.ConstructionSpent);
                AddLine("货贸及关税", n.GoodsSold + n.ExportDuty - n.GoodsSpent);
                AddLine("地方事务", -n.ReliefSpent);
                AddLine("外交", n.GiftsReceived + n.AidReceived - n.GiftsPaid - n.AidPaid
                    - n.InfluenceSpent);
                AddLine("科研", -n.ResearchSpent);
                AddLine("征兵", -n.RecruitmentSpent);
                AddLine("造船", -n.ShipbuildingSpent);
                AddLine("其他", n.OtherCash);
                lines.Sort((a, b) => Math.Abs(b.Value).CompareTo(Math.Abs(a.Value)));
                e.major = ""; for (int i = 0; i < Math.Min(3, lines.Count); i++)
                    e.major += string.Format("{0} {1:+0.00;-0.00} 金\u3000", lines[i].Key, lines[i].Value);
            }
            else e.ready = false;
            e.provinces = n.OwnedProvinceIds.ToArray();
            e.stocks = new float[e.provinces.Length];
            for (int i = 0; i < e.stocks.Length; i++) e.stocks[i] = Civilians.GrainAt(e.provinces[i]);
            // Opened for the next TotalMonths because ProcessMonth advances the calendar right
            // after this close.
            e.owner = n.Id; e.openMonth = Time.TotalMonths + 1;
            e.openCash = n.Treasury; e.openMan = n.Manpower; e.openGrain = grain;
        }

        public string VictoryText = "";

        /// <summary>
        /// Rows keep file order, which decides the lord when a subject has several active rows in
        /// one year.
        /// </summary>
        public readonly List<VassalRow> VassalRows = new List<VassalRow>();

        /// <summary>
        /// Keyed by subject nation id. Only subjects whose overlord was set by historical rows
        /// appear here.
        /// </summary>
        private readonly Dictionary<string, HistoricalVassalOwner> _historicalVassalOwners =
            new Dictionary<string, HistoricalVassalOwner>();

        int _lastEraSeen = int.MinValue;
        readonly List<HistoryEventDef> _pendingEvents = new List<HistoryEventDef>();
        /// <summary>
        /// Indices into _allEvents. Indices are valid only because that list is only ever appended
        /// to.
        /// </summary>
        readonly HashSet<int> _firedEvents = new HashSet<int>();
        int _lastEventCheckYear = int.MinValue;
        int _lastAncientActivationYear = int.MinValue;

        readonly List<Nation> _significant = new List<Nation>();
        readonly List<Nation> _alive = new List<Nation>();
        readonly List<HistoryEventDef> _allEvents = new List<HistoryEventDef>();

        /// <summary>
        /// A reign period with an inclusive year range and the display name built from two TSV
        /// columns.
        /// </summary>
        struct EraNamePeriod { public int Start, End; public string Name; }
    }
}

/*
 * Keeps at most one fleet per nation and the maritime treaties between nations, and turns orders
 * from players or computer nations into fleet movement, sea battles, blockades and new coastal
 * provinces. Order methods such as Commission, Deploy, Recall, StartSettlement and Propose check
 * their conditions in a fixed order. They return the first refusal message, or change fleet or
 * treaty fields and return a success message. Advance moves fleets along sea lanes by elapsed
 * seconds and fights battles on arrival. AdvanceMonth prunes treaties, counts settlement months,
 * repairs ships and gives orders to the player's enemies. A destination of 0 means the fleet is
 * stationed, and a settlement of 0 means it has no expedition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public sealed class MaritimeSystem
    {
        public const int ShipCost = 8;
        /// <summary>
        /// Default fleet cap. Capacity raises it to 12 with NavalAdministration, and 12 is also the
        /// largest ship count that Restore accepts.
        /// </summary>
        public const int MaxShips = 8;
        /// <summary>
        /// Monthly upkeep per ship. For example, 10 ships with PortSchedules cost 10 × 0.15 × 0.9 =
        /// 1.35 a month.
        /// </summary>
        public const double ShipMaintenance = 0.15;
        /// <summary>
        /// SettlementCost is paid from the treasury when the expedition leaves. SettlementDuration
        /// is the number of counted months the fleet must stay on the target coast.
        /// </summary>
        public const int SettlementCost = 24, SettlementDuration = 6;
        readonly GameState _state; WorldMap Map => _state.Map;
        /// <summary>
        /// Keyed by nation id. Fleets whose ships drop to 0 are removed only at the end of Advance,
        /// so zero-ship entries can exist in between.
        /// </summary>
        readonly Dictionary<string, NavalFleet> _fleets = new Dictionary<string, NavalFleet>();
        readonly List<MaritimeTreaty> _treaties = new List<MaritimeTreaty>();
        public IEnumerable<NavalFleet> Fleets => _fleets.Values;
        public MaritimeSystem(GameState state) { _state = state; }
        /// <summary>
        /// A null nation id gives null instead of an exception, so callers can pass nation?.Id.
        /// </summary>
        public NavalFleet Fleet(string nation) => nation != null && _fleets.TryGetValue(nation, out var f) ? f : null;
        public static int Capacity(Nation nation) => TechnologyTree.Has(nation, TechId.NavalAdministration) ? 12 : MaxShips;
        /// <summary>
        /// Returns null when the expedition may start, otherwise the first failing reason. The
        /// checks run in this order: target coast, technology, fleet readiness, funds, blockades at
        /// both ends, the supply chain, a reachable lane, and finally a duplicate target.
        /// </summary>
        public string SettlementBlockReason(Nation nation, Province coast)
        {
            if (_state.IsObserver || nation == null || coast == null || coast.IsSea || !coast.IsCoastal ||
                !string.IsNullOrEmpty(coast.OwnerId) || _state.Conflict.IsHeld(coast.Id)) return "请选择未归属的沿海陆地。";
            if (!TechnologyTree.Has(nation, TechId.OverseasSettlement)) return "需先研究远洋补给。";
            var fleet = Fleet(nation.Id);
            // Intact ships are ships - damaged. A fleet of 3 with 2 damaged has 1 intact ship and
            // is refused.
            if (fleet == null || fleet.destination != 0 || fleet.settlement != 0 || !IsDomesticPort(nation.Id, fleet.station) || fleet.ships - fleet.damaged < 2)
                return "需在本国港口集结至少两艘完好舰船。";
            if (nation.Restructuring || nation.Treasury < SettlementCost || nation.Manpower < 1) return "远征需财政正常、24 金和 1k 人力。";
            if (Blockades(nation.Id, fleet.station)) return "出发港正受封锁。";
            if (Blockades(nation.Id, coast.Id)) return "目标海岸正受封锁。";
            if (SupplyInterrupted(nation, fleet.station)) return "中转港与本土的补给已中断。";
            if (FleetLane(fleet, coast.Id) == null) return "当前航程内没有可通行的海路。";
            // Scans every nation's fleet, so two nations can never send expeditions to the same
            // coast at once.
            foreach (var other in _fleets.Values) if (other.settlement == coast.Id) return "该海岸已有定居远征。";
            return null;
        }
        public string StartSettlement(Nation nation, Province coast)
        {
            var block = SettlementBlockReason(nation, coast); if (block != null) return block;
            // The fleet is non-null here, because SettlementBlockReason returned null only after
            // finding it.
            var fleet = Fleet(nation.Id); nation.Treasury -= SettlementCost; nation.ConstructionSpent += SettlementCost; nation.Manpower--;
            // The embarkation port is recorded so AdvanceMonth can use it later as the new
            // settlement's supply origin. Both destination and settlement are set to the coast. On
            // arrival, Stop clears only destination, and the remaining settlement marks the
            // staying phase.
            fleet.embarkation = fleet.station; fleet.destination = fleet.settlement = coast.Id; fleet.settlementMonths = 0; _state.Trade.Invalidate();
            return "远征已出航，到岸后驻留六个月建立定居点。";
        }
        /// <summary>
        /// Routes from the fleet's current station. The flag passed to SeaRoute is whether the
        /// fleet's owner has OverseasSettlement.
        /// </summary>
        SeaLane FleetLane(NavalFleet fleet, int destination) => _state.Armies.SeaRoute(fleet.station, destination,
            TechnologyTree.Has(Map.GetNation(fleet.nation), TechId.OverseasSettlement));
        /// <summary>
        /// Lane for display only. It is null when there is no fleet, when the coast cannot be
        /// settled, or when the fleet is already sailing somewhere other than this expedition's
        /// coast.
        /// </summary>
        internal SeaLane PreviewLane(Nation nation, Province coast)
        {
            var fleet = Fleet(nation?.Id);
            return fleet == null || coast == null || !OpenCoast(coast.Id) ||
                   (fleet.destination != 0 && fleet.settlement != coast.Id) ? null : FleetLane(fleet, coast.Id);
        }
        /// <summary>
        /// Additive percentage bonus: a navigator advisor gives 10, Navigation 20, SailingGuides 8
        /// and SeaClocks 10, for at most 48. The advisor is read from the nation, but the
        /// technologies are read from the mask passed in.
        /// </summary>
        public static int SailingBonus(Nation nation, TechBits mask) =>
            (CivilianSystem.AdvisorFor(nation).Field == CivilianSystem.Expertise.Navigator ? 10 : 0) +
            (TechnologyTree.Has(mask, TechId.Navigation) ? 20 : 0) + (TechnologyTree.Has(mask, TechId.SailingGuides) ? 8 : 0) +
            (TechnologyTree.Has(mask, TechId.SeaClocks) ? 10 : 0);
        /// <summary>
        /// For a lane of distance 58 with a bonus of 20, the crossing takes (1.1 + 2) / 1.2 ≈ 2.58
        /// seconds. Advance divides elapsed seconds by this value to get the progress gained.
        /// </summary>
        internal static float SailingSeconds(Nation nation, SeaLane lane) =>
            (1.1f + lane.Distance / 29f) / (1f + SailingBonus(nation, nation.TechMask) * .01f);
        /// <summary>
        /// Follows the SupplyOrigin chain upward from the province. If the province has no origin,
        /// it returns false straight away, even when the province is blockaded. Otherwise, a
        /// blockade or hold on the province, or any link that repeats, is no longer a domestic
        /// port, or is blockaded, interrupts supply.
        /// </summary>
        public bool SupplyInterrupted(Nation owner, int province)
        {
            int origin = _state.Development.SupplyOrigin(province);
            if (origin == 0) return false;
            if (Blockades(owner.Id, province) || _state.Conflict.IsHeld(province)) return true;
            // The start province is seeded into the set, so a chain that loops back to it counts
            // as interrupted.
            var seen = new HashSet<int> { province };
            while (origin != 0)
            {
                if (!seen.Add(origin) || !IsDomesticPort(owner.Id, origin) || Blockades(owner.Id, origin)) return true;
                origin = _state.Development.SupplyOrigin(origin);
            }
            return false;
        }
        /// <summary>
        /// Unowned coastal land not held in a conflict, which are the same coast conditions
        /// SettlementBlockReason checks.
        /// </summary>
        bool OpenCoast(int id) { var p = Map.GetProvinceById(id); return p != null && p.IsCoastal && !p.IsSea && string.IsNullOrEmpty(p.OwnerId) && !_state.Conflict.IsHeld(id); }
        public double Maintenance(string nation) => Maintenance(nation, Map.GetNation(nation)?.TechMask ?? default);
        public double Maintenance(string nation, TechBits mask) =>
            (Fleet(nation)?.ships ?? 0) * ShipMaintenance * (TechnologyTree.Has(mask, TechId.PortSchedules) ? .9 : 1);
        public NavalFleet[] ExportFleets() => new List<NavalFleet>(_fleets.Values).ToArray();
        /// <summary>
        /// Only active treaties are exported, so expired or wartime entries are dropped from saves.
        /// </summary>
        public MaritimeTreaty[] ExportTreaties() => _treaties.FindAll(Active).ToArray();
        /// <summary>
        /// Both collections are emptied first, and observer or historical games keep them empty. A
        /// loaded fleet is dropped for any of these reasons: it is null, its ship count is outside
        /// 1–12, its nation is dead, its station has no sea shore, or its home is not a domestic
        /// port. A later fleet for the same nation overwrites an earlier one.
        /// </summary>
        public void Restore(NavalFleet[] fleets, MaritimeTreaty[] treaties)
        {
            _fleets.Clear(); _treaties.Clear();
            if (_state.IsObserver || _state.HistoricalMode) return;
            // The uint cast turns negative kinds into large values, so one comparison rejects both
            // negative kinds and kinds above 2. Duplicate treaties are skipped.
            if (treaties != null) foreach (var treaty in treaties) if (Active(treaty) && (uint)treaty.kind <= 2u && Find(treaty.first, treaty.second, treaty.kind) == null) _treaties.Add(treaty);
            if (fleets == null) return;
            foreach (var fleet in fleets)
                if (fleet == null || fleet.ships < 1 || fleet.ships > 12 || Map.GetNation(fleet.nation)?.IsAlive != true ||
                    Map.SeaShore(fleet.station).Length == 0 || !IsDomesticPort(fleet.nation, fleet.home)) continue;
                else
                {
                    fleet.damaged = Mathf.Clamp(fleet.damaged, 0, fleet.ships);
                    // A voyage with no destination, progress outside 0–1 or NaN, or no lane left
                    // is cancelled, and the fleet stays at its station.
                    if (fleet.destination == 0 || fleet.progress < 0 || fleet.progress > 1 || float.IsNaN(fleet.progress) ||
                        FleetLane(fleet, fleet.destination) == null) Stop(fleet);
                    _fleets[fleet.nation] = fleet;
                }
        }

        /// <summary>
        /// Checked live on every lookup. A treaty is inactive as soon as war starts, a nation dies
        /// or the current month reaches until, even before PruneTreaties removes it.
        /// </summary>
        bool Active(MaritimeTreaty treaty) => treaty != null && treaty.first != treaty.second && treaty.until > _state.Time.TotalMonths &&
            Map.GetNation(treaty.first)?.IsAlive == true && Map.GetNation(treaty.second)?.IsAlive == true && !_state.Diplomacy.AtWar(treaty.first, treaty.second);
        /// <summary>
        /// Returns null for a missing or identical pair. Inactive treaties are never returned.
        /// </summary>
        public MaritimeTreaty Find(string a, string b, MaritimeTreatyKind kind) =>
            a == null || b == null || a == b ? null : _treaties.Find(t => t.kind == kind && t.Partner(a) == b && Active(t));
        public IEnumerable<string> TradePartners(string nation)
        {
            foreach (var treaty in _treaties) if (treaty.kind == MaritimeTreatyKind.Trade) { var other = treaty.Partner(nation); if (other != null && Active(treaty)) yield return other; }
        }
        /// <summary>
        /// Relation thresholds are 60 for a Charter, 20 for a Trade treaty and 40 for any other
        /// kind. An alliance bypasses the threshold. A Charter also needs an active Trade treaty
        /// with the same partner.
        /// </summary>
        public string Propose(Nation nation, Nation other, MaritimeTreatyKind kind)
        {
            if (_state.HistoricalMode || nation == null || other == null || nation == other || !nation.IsAlive || !other.IsAlive || _state.Diplomacy.AtWar(nation.Id, other.Id)) return "海事条约需要两国处于和平。";
            if (Find(nation.Id, other.Id, kind) != null) return "该条约已生效。";
            var trade = Find(nation.Id, other.Id, MaritimeTreatyKind.Trade);
            if (kind == MaritimeTreatyKind.Charter && trade == null) return "通商特许须先签商贸条约。";
            int required = kind == MaritimeTreatyKind.Charter ? 60 : kind == MaritimeTreatyKind.Trade ? 20 : 40;
            if (!_state.Diplomacy.IsAllied(nation.Id, other.Id) && _state.Diplomacy.GetRelation(nation.Id, other.Id) < required)
                return $"对方拒绝，需同盟或关系达到 {required}。";
            // A Charter ends at the earlier of the Trade treaty's end and 36 months from now. If
            // the Trade treaty ends in 20 months, the Charter lasts 20. Other kinds run 60 months.
            long until = kind == MaritimeTreatyKind.Charter ? Math.Min(trade.until, _state.Time.TotalMonths + 36) : _state.Time.TotalMonths + 60;
            _treaties.Add(new MaritimeTreaty { first = nation.Id, second = other.Id, kind = kind, until = until });
            _state.Trade.Invalidate(); _state.RecomputeResources(nation); _state.RecomputeResources(other);
            return kind == MaritimeTreatyKind.Charter ? $"通商特许生效 {until - _state.Time.TotalMonths} 个月，双方出口税最高 5%。" :
                (kind == MaritimeTreatyKind.Trade ? "商贸条约" : "港口通行条约") + "已生效 · 60 个月。";
        }
        /// <summary>
        /// Creates or extends both a Trade treaty and a Charter for 36 months, with no relation or
        /// war checks. The lookup ignores Active, so a stale entry is extended rather than
        /// duplicated. Max keeps a later end date from being shortened.
        /// </summary>
        internal void SignPeaceCharter(string first, string second)
        {
            long until = _state.Time.TotalMonths + 36;
            foreach (var kind in new[] { MaritimeTreatyKind.Trade, MaritimeTreatyKind.Charter })
            {
                var found = _treaties.Find(t => t.kind == kind && t.Partner(first) == second);
                if (found == null) _treaties.Add(new MaritimeTreaty { first = first, second = second, kind = kind, until = until });
                else found.until = Math.Max(found.until, until);
            }
            _state.Trade.Invalidate();
        }
        public void PruneTreaties() { if (_treaties.RemoveAll(t => !Active(t)) > 0) _state.Trade.Invalidate(); }
        /// <summary>
        /// True only when the nation owns the province and PortFacility accepts it for that nation.
        /// </summary>
        public bool IsDomesticPort(string nation, int id) { var p = Map.GetProvinceById(id); var n = Map.GetNation(nation); return p?.OwnerId == nation && n != null && _state.Armies.PortFacility(p, n); }
        /// <summary>
        /// The fleet must be idle at this port, have no expedition, and be below capacity. Building
        /// also uses up one unit of timber from the port's store, which is floored at 0.
        /// </summary>
        public string Commission(Nation nation, Province port)
        {
            if (_state.HistoricalMode || nation == null || port == null || !IsDomesticPort(nation.Id, port.Id)) return "需要本国可用港口。";
            var fleet = Fleet(nation.Id);
            if (fleet != null && fleet.settlement != 0) return "舰队正在定居远征。";
            if (fleet != null && fleet.ships >= Capacity(nation)) return "舰队已达到船只上限。";
            if (fleet != null && (fleet.destination != 0 || fleet.station != port.Id)) return "请先让舰队返回该港。";
            if (nation.Restructuring) return "破产整顿期间暂停新造船。";
            int cost = CommissionCost(nation, port); if (nation.Treasury < cost) return $"国库不足，造船需要 {cost} 金。";
            nation.Treasury -= cost; nation.ShipbuildingSpent += cost;
            var store = _state.Civilians.Store(port.Id); store.timber = Mathf.Max(0f, store.timber - 1f);
            // The first ship creates the fleet with both its home and its station at this port.
            if (fleet == null) _fleets[nation.Id] = fleet = new NavalFleet { nation = nation.Id, home = port.Id, station = port.Id };
            fleet.ships++; _state.Trade.Invalidate(); _state.RecomputeResources(nation);
            return $"新船已编入舰队，共 {fleet.ships} 艘。";
        }
        /// <summary>
        /// For example, a timber adjustment of +2 and shipyard service of 3 give 8 + 2 − 3 = 7. The
        /// cost never drops below 1.
        /// </summary>
        public int CommissionCost(Nation nation, Province port) => Math.Max(1, ShipCost +
            _state.Trade.MaterialAdjustment(port, RegionalTrade.Good.Timber) - _state.Development.Service(port, nation, BuildingId.Shipyard));
        /// <summary>
        /// The province must exist, have sea shore and not be held. In blockade mode, being at war
        /// with the owner is enough. Otherwise the province must be the owner's port, and the
        /// fleet's nation must either be the owner or have an active PortAccess treaty with it.
        /// </summary>
        bool MayOperate(string nation, int id, bool blockade)
        {
            var p = Map.GetProvinceById(id);
            if (p == null || Map.SeaShore(id).Length == 0 || _state.Conflict.IsHeld(id)) return false;
            if (blockade) return _state.Diplomacy.AtWar(nation, p.OwnerId);
            return IsDomesticPort(p.OwnerId, id) && (nation == p.OwnerId || Find(nation, p.OwnerId, MaritimeTreatyKind.PortAccess) != null);
        }
        public string Deploy(Nation nation, int destination)
        {
            var fleet = Fleet(nation?.Id);
            if (fleet == null || fleet.ships == 0) return "请先在本国港口造船。";
            if (fleet.settlement != 0) return "定居远征中，可下令返航。";
            if (fleet.destination != 0) return "舰队正在航行，可返航后重新部署。";
            if (fleet.station == destination) return "舰队已驻守该港。";
            // Blockade mode is fixed when the order is given and stored on the fleet. Advance then
            // rechecks the destination each step using this stored flag.
            bool blockade = _state.Diplomacy.AtWar(nation.Id, Map.GetProvinceById(destination)?.OwnerId);
            if (!MayOperate(nation.Id, destination, blockade)) return "请选择本国、条约伙伴的港口，或敌方海岸。";
            if (FleetLane(fleet, destination) == null) return "两地之间没有可用航线。";
            fleet.destination = destination; fleet.destinationBlockade = blockade; _state.Trade.Invalidate(); return "舰队已出航 · " + Map.ProvLabel(destination);
        }
        /// <summary>
        /// Always cancels any expedition. A sailing fleet reverses along its lane. A stationed
        /// fleet is deployed home, and Deploy refuses with a message if the fleet is already there.
        /// </summary>
        public string Recall(Nation nation)
        {
            var fleet = Fleet(nation?.Id); if (fleet == null) return "目前没有舰队。";
            fleet.settlement = fleet.settlementMonths = 0;
            if (fleet.destination != 0) { if (fleet.returning) return "舰队已在返航。"; fleet.returning = true; return "舰队将沿航线返航。"; }
            return Deploy(nation, fleet.home);
        }
        public Vector2 Position(NavalFleet fleet)
        {
            if (fleet.destination != 0)
            {
                var lane = FleetLane(fleet, fleet.destination);
                if (lane != null) return lane.At(fleet.progress);
            }
            Map.TryProvinceAnchor(fleet.station, out var at); return at;
        }
        /// <summary>
        /// Counts only a stationed fleet at either endpoint that may still operate there. Otherwise
        /// it returns 0.
        /// </summary>
        public int Escort(string nation, int first, int second)
        {
            var fleet = Fleet(nation);
            return fleet == null || fleet.destination != 0 ||
                (fleet.station != first && fleet.station != second) || !MayOperate(nation, fleet.station, fleet.stationBlockade)
                ? 0 : fleet.ReadyShips;
        }
        /// <summary>
        /// Sums the ready ships of enemy fleets stationed at the port that are allowed to operate
        /// there.
        /// </summary>
        int HostileShips(string nation, int port)
        {
            int total = 0;
            foreach (var fleet in _fleets.Values)
                if (fleet.destination == 0 && fleet.station == port && _state.Diplomacy.AtWar(nation, fleet.nation) &&
                    MayOperate(fleet.nation, port, fleet.stationBlockade)) total += fleet.ReadyShips;
            return total;
        }
        /// <summary>
        /// A tie goes to the defender: 3 hostile ships against an escort of 3 is no blockade.
        /// </summary>
        public bool Blockades(string nation, int port) => HostileShips(nation, port) > Escort(nation, port, port);
        /// <summary>
        /// The stronger of the two ports' hostile forces is compared against the escort stationed
        /// at either endpoint.
        /// </summary>
        public bool Intercepts(string nation, int first, int second) => Math.Max(HostileShips(nation, first), HostileShips(nation, second)) > Escort(nation, first, second);
        public void AdvanceMonth()
        {
            PruneTreaties();
            foreach (var fleet in _fleets.Values)
            {
                if (fleet.settlement == 0) continue;
                // The expedition is abandoned if the coast is no longer open or the fleet's home
                // port is lost.
                if (!OpenCoast(fleet.settlement) || !IsDomesticPort(fleet.nation, fleet.home)) { Recall(Map.GetNation(fleet.nation)); continue; }
                // Months are counted only while the fleet sits on the target coast.
                if (fleet.destination != 0 || fleet.station != fleet.settlement) continue;
                var owner = Map.GetNation(fleet.nation);
                int origin = fleet.embarkation > 0 ? fleet.embarkation : fleet.home;
                // While supply is cut, the count pauses but is not reset.
                if (!IsDomesticPort(fleet.nation, origin) || Blockades(fleet.nation, origin) ||
                    Blockades(fleet.nation, fleet.station) || SupplyInterrupted(owner, origin)) continue;
                // The pre-increment means the province transfers on the sixth counted month.
                if (++fleet.settlementMonths < SettlementDuration) continue;
                int coast = fleet.settlement; fleet.settlementMonths = 0; fleet.settlement = 0;
                Map.TransferProvince(coast, fleet.nation); _state.Development.EstablishSettlement(coast, origin);
                _state.RecomputeResources(Map.GetNation(fleet.nation)); _state.MapDirty = true;
                // After founding, Recall sends the fleet back home.
                if (fleet.nation == _state.PlayerNationId) _state.LastNotice = Map.ProvLabel(coast) + "定居点建成，初始控制 35。"; Recall(Map.GetNation(fleet.nation));
            }
            // An idle fleet at its own unblockaded port repairs as many ships as the shipyard's
            // service value.
            foreach (var fleet in _fleets.Values) if (fleet.damaged != 0 && fleet.destination == 0 && IsDomesticPort(fleet.nation, fleet.station))
                {
                    var nation = Map.GetNation(fleet.nation); var port = Map.GetProvinceById(fleet.station);
                    int service = _state.Development.Service(port, nation, BuildingId.Shipyard);
                    if (service != 0 && !Blockades(fleet.nation, fleet.station)) { fleet.damaged = Math.Max(0, fleet.damaged - service); _state.Trade.Invalidate(); }
                }
            // Computer orders are given only to the player's enemies, and only when the player has
            // a fleet, since that fleet is both the target and the yardstick. The ordinal
            // SortedSet makes the order of enemies fixed.
            var player = _state.Player; var opposingFleet = Fleet(player?.Id); if (opposingFleet == null) return;
            var enemies = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var war in _state.Diplomacy.WarsOf(player.Id)) enemies.UnionWith(war.SideOf(player.Id) > 0 ? war.Defenders : war.Attackers);
            foreach (var id in enemies)
            {
                var nation = Map.GetNation(id); if (nation == null || !nation.IsAlive) continue;
                var fleet = Fleet(id);
                if (fleet == null)
                {
                    // List<int>.Find gives 0 when no port qualifies. A new fleet is started only
                    // with at least 24 gold in the treasury, three times ShipCost.
                    int port = nation.OwnedProvinceIds.Find(candidate => IsDomesticPort(id, candidate) && _state.Armies.SeaRoute(candidate, opposingFleet.home, false) != null);
                    if (port != 0 && nation.Treasury >= ShipCost * 3) Commission(nation, Map.GetProvinceById(port));
                    continue;
                }
                if (fleet.destination != 0) continue;
                // An enemy builds up to 4 ships at home first. After that, it sails for the
                // player's home port once its ready ships outnumber the player's.
                if (fleet.station == fleet.home && fleet.ships < 4 && nation.Treasury >= ShipCost * 3) Commission(nation, Map.GetProvinceById(fleet.home));
                else if (fleet.ReadyShips > opposingFleet.ReadyShips && fleet.station != opposingFleet.home) Deploy(nation, opposingFleet.home);
            }
        }
        /// <summary>
        /// When advanceEnemy is false, only the player's fleet moves, but fleets of dead nations
        /// are still zeroed first. A lost home port is replaced by the first owned port. If no port
        /// remains, the fleet is dissolved.
        /// </summary>
        public void Advance(float seconds, bool advanceEnemy = true)
        {
            foreach (var fleet in _fleets.Values)
            {
                var nation = Map.GetNation(fleet.nation);
                if (fleet.ships == 0 || nation?.IsAlive != true) { fleet.ships = 0; continue; }
                if (!advanceEnemy && fleet.nation != _state.PlayerNationId) continue;
                if (!IsDomesticPort(nation.Id, fleet.home))
                {
                    fleet.home = nation.OwnedProvinceIds.Find(id => IsDomesticPort(nation.Id, id));
                    if (fleet.home == 0) { fleet.ships = 0; _state.Trade.Invalidate(); continue; }
                }
                // A stationed fleet that may no longer operate at its station heads home, or is
                // dissolved when no lane exists. The exception is a settlement fleet sitting on
                // its still-open target coast.
                if (fleet.destination == 0 && (fleet.settlement == 0 || fleet.station != fleet.settlement || !OpenCoast(fleet.station)) &&
                    !MayOperate(nation.Id, fleet.station, fleet.stationBlockade))
                {
                    if (FleetLane(fleet, fleet.home) == null) { fleet.ships = 0; _state.Trade.Invalidate(); continue; }
                    fleet.destination = fleet.home; fleet.destinationBlockade = false;
                }
                if (fleet.destination == 0) continue;
                var lane = FleetLane(fleet, fleet.destination);
                if (lane == null) { Stop(fleet); continue; }
                // A destination that has become off-limits turns the fleet back and cancels any
                // expedition.
                if ((fleet.settlement != fleet.destination || !OpenCoast(fleet.destination)) &&
                    !MayOperate(nation.Id, fleet.destination, fleet.destinationBlockade)) { fleet.settlement = fleet.settlementMonths = 0; fleet.returning = true; }
                float delta = seconds / SailingSeconds(nation, lane);
                // A returning fleet runs progress down to 0. Its station never changed, so
                // stopping leaves it where it started.
                if (fleet.returning) { fleet.progress -= delta; if (fleet.progress <= 0) { Stop(fleet); _state.Trade.Invalidate(); } continue; }
                fleet.progress += delta; if (fleet.progress < 1f) continue;
                int destination = fleet.destination;
                // Only winning every battle at the port lets the fleet take up station there. A
                // beaten fleet with ships left turns back from progress 1.
                if (Engage(fleet, destination)) { fleet.station = destination; fleet.stationBlockade = fleet.destinationBlockade; Stop(fleet); }
                else if (fleet.ships > 0) { fleet.settlement = fleet.settlementMonths = 0; fleet.progress = 1f; fleet.returning = true; }
                _state.Trade.Invalidate();
            }
            List<string> wrecks = null;
            // Removal is deferred until after the loop because a Dictionary cannot change while
            // its Values are being enumerated.
            foreach (var fleet in _fleets.Values) if (fleet.ships == 0) (wrecks ?? (wrecks = new List<string>())).Add(fleet.nation);
            if (wrecks != null) foreach (var id in wrecks) _fleets.Remove(id);
        }
        /// <summary>
        /// Fights each enemy fleet stationed at the port in turn and returns false at the first
        /// loss. Strength is ReadyShips, but losses come off total ships. Say 5 ready attackers
        /// meet 3 defenders: the attacker wins, loses (3+1)/2 = 2 ships, and the defender drops to
        /// 0. Say instead 2 attackers meet 4: the attacker loses 2 and is wrecked, and the defender
        /// keeps max(1, 4 − 1) = 3.
        /// </summary>
        bool Engage(NavalFleet attack, int port)
        {
            foreach (var defend in _fleets.Values)
            {
                if (defend.ships == 0 || defend.station != port || defend.destination != 0 || !_state.Diplomacy.AtWar(attack.nation, defend.nation) || !MayOperate(defend.nation, defend.station, defend.stationBlockade)) continue;
                int attackerShips = attack.ships, defenderShips = defend.ships, attackStrength = attack.ReadyShips, defenseStrength = defend.ReadyShips;
                bool attackerWins = attackStrength > defenseStrength;
                attack.ships = Math.Max(0, attackerShips - (defenseStrength + 1) / 2);
                defend.ships = attackerWins ? 0 : Math.Max(1, defenderShips - attackStrength / 2);
                // Each battle adds one damaged ship per side, capped at the surviving ship count.
                attack.damaged = Math.Min(attack.ships, attack.damaged + 1);
                defend.damaged = Math.Min(defend.ships, defend.damaged + 1);
                if (attack.nation == _state.PlayerNationId || defend.nation == _state.PlayerNationId)
                    _state.LastNotice = $"{Map.ProvLabel(port)}海战 · 来袭舰队损失 {attackerShips - attack.ships} 艘，驻守舰队损失 {defenderShips - defend.ships} 艘。";
                if (!attackerWins) return false;
            }
            return true;
        }
        /// <summary>
        /// Clears only the voyage fields. The station, settlement and months are left unchanged.
        /// </summary>
        static void Stop(NavalFleet fleet) { fleet.destination = 0; fleet.progress = 0f; fleet.returning = false; fleet.destinationBlockade = false; }
    }
}

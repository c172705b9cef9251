/*
 * Prices grain, iron and timber per province from stock, demand, war and blockade, and builds each
 * nation's trade routes once per game month, caching routes and per-port blockade results until
 * the month changes or Invalidate runs. Purchase orders are stored on the destination province's
 * civilian record, and a sorted set of destination ids drives SettleGoods, which moves at most one
 * unit per order each month through Deliver and appends a receipt to a rolling twelve-month
 * ledger. AdvanceMonth updates port disruption counters, and later route builds read them as
 * recovery months. Restore clears the order set, so RestoreOrders must run after it when both are
 * used on load; both reset the settlement month so nothing settles twice in the load month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Keeps only orders, ledger, disruption counters and month caches; goods, treaties, buildings
    /// and armies are read through the shared GameState.
    /// </summary>
    public sealed class RegionalTrade
    {
        /// <summary>
        /// FindHub scores provinces up to six steps from a source but expands no neighbours past
        /// that depth.
        /// </summary>
        const int MaxLegs = 6;
        private readonly GameState _state;
        public RegionalTrade(GameState state) { _state = state; }
        public IReadOnlyList<TradeReceipt> Ledger => _ledger;

        public enum Good { Grain, Iron, Timber }
        /// <summary>
        /// Indexed by the Good value; Restore uses its length to reject ledger rows carrying an
        /// unknown good.
        /// </summary>
        public static readonly string[] GoodNames = { "粮食", "铁", "船材" };
        /// <summary>
        /// Any value other than Iron or Grain reads the timber stock.
        /// </summary>
        public static float Stock(CivilianProvince cell, Good good) => good == Good.Iron ? cell.iron : good == Good.Grain ? cell.grain : cell.timber;
        public MarketQuote Quote(Province p, Good good)
        {
            var owner = _state.Map.GetNation(p.OwnerId);
            var war = false; var industry = 0;
            // For unowned provinces, or in historical mode, the war and industry terms stay zero,
            // and blockade still needs an owner.
            if (owner != null && !_state.HistoricalMode)
            {
                // The owner counts as at war if it is on either side of any unfinished war; the
                // scan stops at the first match.
                foreach (var item in _state.Diplomacy.AllWars) if (!item.Ended && item.SideOf(owner.Id) != 0) { war = true; break; }
                // Iron demand follows the owner's active workshop level, timber the active
                // shipyard level, and grain uses neither.
                if (good == Good.Iron) industry = Level(p, owner, BuildingId.Workshop);
                if (good == Good.Timber) industry = Level(p, owner, BuildingId.Shipyard);
            }
            return new MarketQuote(good, _state.Civilians.Snapshot(p.Id), war, owner != null && p.IsCoastal && IsBlockaded(p.Id), industry);
        }
        public double Price(Province province, Good good) => Quote(province, good).Price;
        public readonly struct MarketQuote
        {
            /// <summary>
            /// Each term is kept alongside the final Price so callers can show how the price was
            /// built.
            /// </summary>
            public readonly double Base, Inventory, Demand, War, Blockade, Price;
            public MarketQuote(Good good, CivilianProvince cell, bool war, bool blocked, int industry)
            {
                Base = good == Good.Grain ? 3 : 2;
                // Stock below the base raises the price and stock above it lowers it: grain with 1
                // in stock gives (3 − 1) × .2 = .4.
                Inventory = (Base - Stock(cell, good)) * .2;
                // Grain demand is 30% of the consumption surplus clamped to −.15..+.25; iron and
                // timber add .06 per industry level, counting at most three levels.
                Demand = good == Good.Grain ? Math.Max(-.15, Math.Min(.25, (cell.consumption - cell.production) * .3)) : Math.Min(3, industry) * .06;
                War = war ? good == Good.Iron ? .25 : .1 : 0; Blockade = blocked ? .25 : 0;
                // The multiplier is clamped to .5..2, so grain ranges 1.5–6 and the others 1–4.
                // Example: grain with inventory .4, demand .15 and war .1 gives 3 × 1.65 = 4.95.
                Price = Math.Round(Base * Math.Max(.5, Math.Min(2, 1 + Inventory + Demand + War + Blockade)), 2);
            }
        }
        /// <summary>
        /// Grain keeps 1.5 units back from export; iron and timber can be sold down to zero.
        /// </summary>
        public static float Exportable(CivilianProvince cell, Good good) => Mathf.Max(0, Stock(cell, good) - (good == Good.Grain ? 1.5f : 0));
        /// <summary>
        /// Returns (-1, +infinity) when no usable source exists; otherwise picks the route endpoint
        /// with the lowest delivered cost: price plus buyer freight plus export duty.
        /// </summary>
        public (int Source, double Cost) CheapestImport(Province dest, Nation buyer, Good good)
        {
            int source = -1; double cost = double.PositiveInfinity;
            if (_state.Conflict.IsHeld(dest.Id)) return (source, cost);
            foreach (var line in Routes(buyer))
            {
                if (line.Blockaded) continue;
                // Only routes with the destination at one end qualify; the province at the other
                // end is the candidate source, and -1 marks a route that does not touch the
                // destination.
                int other = line.Provinces[0] == dest.Id ? line.Provinces[line.Provinces.Length - 1] : line.Provinces[line.Provinces.Length - 1] == dest.Id ? line.Provinces[0] : -1;
                if (other < 0 || _state.Conflict.IsHeld(other)) continue;
                var origin = _state.Map.GetProvinceById(other); var vendor = _state.Map.GetNation(origin.OwnerId);
                // Sources owned by the buyer itself are skipped, so only foreign routes can win;
                // so are hostile sellers and sellers with under .01 to spare.
                if (vendor == null || vendor == buyer || _state.Diplomacy.AtWar(buyer.Id, vendor.Id) || Exportable(_state.Civilians.Snapshot(other), good) < .01f) continue;
                double c = Price(origin, good) + PurchaseFreight(line, buyer) + Duty(vendor, buyer, good, Price(origin, good));
                if (c < cost) { cost = c; source = other; }
            }
            return (source, cost);
        }
        /// <summary>
        /// Whole-unit shift from a base price of 2: a price of 4.95 gives round(2.95) = 3, and a
        /// price of 1.2 gives −1. It is zero in historical mode or for a null province.
        /// </summary>
        public int MaterialAdjustment(Province province, Good good) => province != null && !_state.HistoricalMode ? Mathf.RoundToInt((float)(Price(province, good) - 2)) : 0;

        public void ConsumeIron(Province province, int batches)
        {
            var cell = _state.Civilians.Store(province.Id);
            // Each batch uses half a unit of iron, and the stock is floored at zero.
            cell.iron = Mathf.Max(0, cell.iron - batches * .5f);
        }

        public void RestoreOrders(CivilianProvince[] cells)
        {
            // Setting the settlement month to now stops SettleGoods from running again in the
            // month of loading.
            _orders.Clear(); _settledGoods = _state.Time.TotalMonths;
            if (cells == null || _state.IsObserver) return;
            // A cell is taken as an open order only if it has deliveries left, a commodity of 0–2,
            // an agreed price within the 0–6 range a quote can produce, and a destination province
            // that exists.
            foreach (var c in cells) if (c != null && c.deliveries > 0 && (uint)c.commodity <= 2 && c.agreedPrice > 0 && c.agreedPrice <= 6 && _state.Map.GetProvinceById(c.province) != null) _orders.Add(c.province);
        }
        public string StoreGrain(Province p, Nation owner)
        {
            // The caller must own the province and not have it held in conflict.
            if (_state.IsObserver || owner == null || p?.OwnerId != owner.Id || _state.Conflict.IsHeld(p.Id)) return "需控制本省。";
            var cell = _state.Civilians.Store(p.Id); var price = Price(p, Good.Grain);
            // At least 2.5 grain is needed so that 1.5 stays in the market after one unit moves,
            // and the reserve must be 3 or less, which caps it at 4.
            if (cell.grain < 2.5 || cell.reserve > 3 || owner.Treasury < price) return "需留足 1.5 粮、1 空仓位和收储款。";
            // One grain moves from market stock to reserve at the current local grain price.
            owner.Treasury -= price; owner.GoodsSpent += price; cell.grain--; cell.reserve++;
            return "已收储 1 粮，市粮低于 1.5 时自动开仓。";
        }

        public static string ContractName(Good good) => good == Good.Iron ? "铁料供应" : good == Good.Grain ? "粮食保供" : "造船供材";

        public string ContractBlocker(Province dest, Nation buyer, Nation seller, Good good)
        {
            // Returns null when the contract is allowed, otherwise the first failing reason; every
            // state contract needs a trade treaty with a distinct seller.
            if (seller == null || buyer == null || buyer == seller || _state.Maritime.Find(buyer.Id, seller.Id, MaritimeTreatyKind.Trade) == null) return "须与对方签订商贸条约";
            if (good == Good.Grain && _state.Civilians.Snapshot(dest.Id).grain >= 3) return "粮食保供要求收货省存粮低于 3";
            if (good == Good.Iron && Level(dest, buyer, BuildingId.Workshop) == 0) return "铁料供应要求收货省有运作中的工坊";
            if (good == Good.Timber && Level(dest, buyer, BuildingId.Harbor) == 0) return "造船供材要求收货省有运作中的商港";
            return null;
        }
        public string Order(Province dest, Nation buyer, int source, Good good, bool stateContract = false)
        {
            // Each destination province can hold only one open order, enforced through the order
            // set; the uint cast also rejects negative goods.
            if (_state.IsObserver || buyer == null || dest?.OwnerId != buyer.Id || (uint)good > 2 || _orders.Contains(dest.Id)) return "本省暂不能签新单。";
            var origin = _state.Map.GetProvinceById(source);
            // The source must be the other end of one of the buyer's current routes; for plain
            // orders it may be one of the buyer's own provinces.
            if (origin == null || Link(buyer, dest.Id, source) == null) return "两省之间没有商路。";
            if (stateContract) { var checkBlocker = ContractBlocker(dest, buyer, _state.Map.GetNation(origin.OwnerId), good); if (checkBlocker != null) return checkBlocker; }
            var cell = _state.Civilians.Store(dest.Id); cell.stateContract = stateContract; cell.buyer = buyer.Id; cell.vendor = origin.OwnerId;
            // The price is fixed at the source's quote on signing and used for all six deliveries;
            // the installment number is later derived as 7 − deliveries.
            cell.supplier = source; cell.commodity = (int)good; cell.deliveries = 6; cell.agreedPrice = Price(origin, good); cell.receipt = "待下月交割";
            _orders.Add(dest.Id);
            return "采购单已生效，每月最多一单位，执行六个月。";
        }
        public string CancelOrder(Province dest, Nation buyer)
        {
            if (_state.IsObserver || buyer == null || dest?.OwnerId != buyer.Id || !_orders.Contains(dest.Id)) return "本省没有可取消的采购单。";
            var cell = _state.Civilians.Store(dest.Id);
            if (cell.buyer != buyer.Id) return "仅签约买方可取消采购单。";
            cell.receipt = $"买方已取消剩余 {cell.deliveries} 期采购。";
            // Ending a state contract early costs 8 relations, but only while the two sides are at
            // peace and the supplier province still belongs to the seller.
            if (cell.stateContract && !_state.Diplomacy.AtWar(cell.buyer, cell.vendor) && _state.Map.GetProvinceById(cell.supplier)?.OwnerId == cell.vendor) { _state.Diplomacy.AddRelation(cell.buyer, cell.vendor, -8); cell.receipt += " 提前解约，双方关系 −8。"; }
            // Zeroing deliveries and dropping the id stops SettleGoods from touching this province
            // again.
            cell.deliveries = 0; _orders.Remove(dest.Id); return cell.receipt;
        }
        private RegionalTradeRoute Link(Nation buyer, int destination, int source)
        { foreach (var r in Routes(buyer)) { int a = r.Provinces[0], b = r.Provinces[r.Provinces.Length - 1]; if ((a == destination && b == source) || (a == source && b == destination)) return r; } return null; }
        public double PurchaseFreight(RegionalTradeRoute route, Nation buyer)
            => Freight(route, buyer) * CanalFactor(route, buyer) * (_state.Civilians.Serving(buyer, "fr_jacques_coeur") ? .8 : route.SeaLine == null && _state.Civilians.Serving(buyer, "tang_jiadan") ? .75 : CivilianSystem.AdvisorFor(buyer).Field == CivilianSystem.Expertise.Trade ? .88 : 1);
        private double CanalFactor(RegionalTradeRoute route, Nation buyer)
        {
            // The 10% canal discount applies only to land routes and only with CanalFreight, once
            // per route however many canal legs it has.
            if (route.SeaLine != null || !TechnologyTree.Has(buyer, TechId.CanalFreight)) return 1;
            var p = route.Provinces; for (int i = 1; i < p.Length; i++) if (_state.Transport.Active(p[i - 1], p[i]) == LinkKind.Canal) return .9;
            return 1;
        }
        /// <summary>
        /// Land freight starts from the route's own LandFreight, and with all six techs it falls to
        /// about .49 of that value. Sea freight starts at a flat .3 and falls to about .175 with
        /// all four techs.
        /// </summary>
        public static double Freight(RegionalTradeRoute route, Nation buyer) => route.SeaLine == null
            ? route.LandFreight * (TechnologyTree.Has(buyer, TechId.PaperCurrency) ? .95 : 1) * (TechnologyTree.Has(buyer, TechId.RelayFreight) ? .8 : 1) * (TechnologyTree.Has(buyer, TechId.CaravanRoads) ? .9 : 1) * (TechnologyTree.Has(buyer, TechId.RailFreight) ? .8 : 1) * (TechnologyTree.Has(buyer, TechId.CaravanBells) ? .95 : 1) * (TechnologyTree.Has(buyer, TechId.Geodesy) ? .94 : 1)
            : 0.3 * (TechnologyTree.Has(buyer, TechId.CoastalFreight) ? .75 : 1) * (TechnologyTree.Has(buyer, TechId.Convoys) ? .9 : 1) * (TechnologyTree.Has(buyer, TechId.Pilots) ? .94 : 1) * (TechnologyTree.Has(buyer, TechId.SeaCharts) ? .92 : 1);
        public double Duty(Nation seller, Nation buyer, Good good, double price)
        {
            // Domestic trade and duty-free grain pay nothing; otherwise duty is a percentage of
            // the goods payment.
            if (seller == buyer || (good == Good.Grain && seller.DutyFreeGrain)) return 0;
            bool charter = _state.Maritime.Find(buyer.Id, seller.Id, MaritimeTreatyKind.Charter) != null;
            return price * Rate(seller, good, charter) / 100;
        }
        public static int Rate(Nation seller, Good good, bool charter)
        {
            if (good == Good.Grain && seller.DutyFreeGrain) return 0;
            // The export rate is capped by the seller's tariff cap, and a charter treaty caps it
            // further at 5%. Example: export 12%, cap 10%, charter gives 5%, so a price of 4 pays
            // .2.
            int raw = Math.Min(seller.ExportPercent, CivicReforms.TariffCap(seller));
            return charter ? Math.Min(5, raw) : raw;
        }
        /// <summary>
        /// Month of the last settlement, which makes SettleGoods run at most once per month.
        /// </summary>
        private long _settledGoods;
        /// <summary>
        /// Destination ids with open orders; the sorted set fixes the order in which deliveries
        /// settle.
        /// </summary>
        private readonly SortedSet<int> _orders = new SortedSet<int>();
        public void SettleGoods()
        {
            if (_state.IsObserver || _settledGoods == _state.Time.TotalMonths) return;
            _settledGoods = _state.Time.TotalMonths;
            // Keeps twelve months of rows: in month 20, rows from month 8 and earlier are dropped
            // and months 9–20 stay.
            _ledger.RemoveAll(row => row.month <= _settledGoods - LedgerMonths);
            if (_orders.Count == 0) return;
            // Iterates a copy because finished orders are removed from the set inside the loop.
            foreach (var dest in new List<int>(_orders))
            {
                var c = _state.Civilians.Store(dest);
                var target = _state.Map.GetProvinceById(dest); var source = _state.Map.GetProvinceById(c.supplier);
                var buyer = _state.Map.GetNation(c.buyer); var vendor = _state.Map.GetNation(c.vendor);
                // Installment counts up from remaining deliveries: 6 left gives installment 1, and
                // 1 left gives installment 6.
                var row = new TradeReceipt { month = _settledGoods, source = c.supplier, destination = dest, installment = 7 - c.deliveries, buyer = c.buyer, seller = c.vendor, good = (Good)c.commodity, ordered = 1 };
                // If either nation is gone or either province has changed hands, the order ends at
                // once and no goods move.
                if (buyer == null || vendor == null || target?.OwnerId != c.buyer || source?.OwnerId != c.vendor) { c.deliveries = 0; row.status = "归属改变，合同终止"; }
                else { row.status = Deliver(c, target, source, buyer, vendor, row); c.deliveries--; }
                c.receipt = $"{row.status} · 实到 {row.delivered:0.##}/{row.ordered:0} · 支出 {row.BuyerCost:0.00} 金";
                _ledger.Add(row); if (c.deliveries <= 0) _orders.Remove(dest);
            }
        }

        /// <summary>One-time grain instalment sold at the source province's current price and recorded in the ledger.</summary>
        internal TradeReceipt DeliverPetitionGrain(Province dest, Nation buyer, int sourceId)
        {
            // A source with no owner, or one owned by the buyer or an enemy, gives a ledger row
            // with a failure status and nothing moves.
            var source = _state.Map.GetProvinceById(sourceId); var seller = source == null ? null : _state.Map.GetNation(source.OwnerId);
            var row = new TradeReceipt { month = _state.Time.TotalMonths, source = sourceId, destination = dest.Id, buyer = buyer.Id, seller = seller?.Id, good = Good.Grain, ordered = 1 };
            if (seller == null || buyer == seller || _state.Diplomacy.AtWar(buyer.Id, seller.Id)) row.status = "粮源失效";
            else
            {
                var cell = _state.Civilians.Store(dest.Id);
                // The destination's civilian cell is passed as the order, but no order fields are
                // read in petition mode and no deliveries count is changed.
                row.status = Deliver(cell, dest, source, buyer, seller, row, true);
            }
            _ledger.Add(row);
            return row;
        }

        private string Deliver(CivilianProvince order, Province dest, Province source, Nation buyer, Nation seller, TradeReceipt row, bool petition = false)
        {
            var line = Link(buyer, dest.Id, source.Id);
            // A missing or blockaded route, or either end held in conflict, suspends the month
            // without payment or contract penalty.
            if (line == null || line.Blockaded || _state.Conflict.IsHeld(dest.Id) || _state.Conflict.IsHeld(source.Id)) return "本月停运 · 商路中断";
            var good = (Good)(petition ? 0 : order.commodity);
            var origin = _state.Civilians.Store(source.Id);
            // Grain room is the capacity from Civilians.Preview minus current stock; iron and
            // timber use a flat cap of 6.
            float need = good == Good.Grain ? _state.Civilians.Preview(dest, buyer).Capacity : 6, ready = Exportable(origin, good), room = need - Stock(order, good);
            // A recovering route carries at most half a unit; otherwise the ordered unit, limited
            // by what the source can spare and the room left at the destination.
            float moved = Mathf.Min(line.Recovering ? .5f : row.ordered, Mathf.Min(ready, room));
            // Checks run in order, so ready .3 with room 2 gives the source-short outcome, while
            // ready 2 and room 2 on a recovering route moves .5 and reports limited capacity.
            string outcome = moved >= row.ordered ? "足额到货" : moved == ready ? "货源不足" : moved == room ? "收货仓位不足" : "商路恢复中，运力受限";
            // An empty delivery counts as a breach only when the source or the destination had no
            // capacity at all.
            if (moved < .01f) return petition ? outcome : ContractOutcome(order, outcome, ready < .01f || room < .01f);
            double payment = moved * (petition ? Price(source, good) : order.agreedPrice), freight = moved * PurchaseFreight(line, buyer), duty = Duty(seller, buyer, good, payment);
            // The cost is all or nothing: if the treasury cannot cover payment, freight and duty
            // together, nothing moves and a contract counts it as a breach.
            if (buyer.Treasury < payment + freight + duty) return petition ? "国库不足" : ContractOutcome(order, "本月未交割 · 国库不足", true);
            buyer.Treasury -= payment + freight + duty; buyer.GoodsSpent += payment + freight + duty;
            // The seller is credited with payment and duty but not freight. Under a charter,
            // merchant support rises by the moved amount in both provinces.
            if (buyer != seller) { seller.Treasury += payment + duty; seller.GoodsSold += payment; seller.ExportDuty += duty; if (_state.Maritime.Find(buyer.Id, seller.Id, MaritimeTreatyKind.Charter) != null) { origin.opinion.Set(SocialClass.Merchants, origin.opinion.Support(SocialClass.Merchants) + moved); order.opinion.Set(SocialClass.Merchants, order.opinion.Support(SocialClass.Merchants) + moved); } }
            // Each unit of grain received also lowers destination distress by 2, floored at zero.
            if (good == Good.Grain) { origin.grain -= moved; order.grain += moved; order.distress = Mathf.Max(0, order.distress - moved * 2); }
            else if (good == Good.Iron) { origin.iron -= moved; order.iron += moved; } else { origin.timber -= moved; order.timber += moved; }
            row.delivered = moved; _state.Civilians.Contact(row.source, row.destination, moved, false); row.payment = payment; row.freight = freight; row.duty = duty;
            // A shortfall is a breach only if supply or room caused it; a shortfall from a
            // recovering route is not.
            return petition ? outcome : ContractOutcome(order, outcome, moved < row.ordered && (moved == ready || moved == room));
        }
        private string ContractOutcome(CivilianProvince order, string result, bool breach)
        {
            // Only state contracts take the 2-point relation penalty, and only on a breach.
            if (!order.stateContract || !breach) return result;
            _state.Diplomacy.AddRelation(order.buyer, order.vendor, -2);
            return result + " · 违约，关系 −2";
        }
        /// <summary>
        /// Disruption record per port id, holding its owner and the months left before recovery.
        /// </summary>
        private readonly Dictionary<int, TradeDisruption> _disruptions = new Dictionary<int, TradeDisruption>();
        /// <summary>
        /// Sorted by port id so the saved array has a fixed order.
        /// </summary>
        public TradeDisruption[] Export() { var rows = new List<TradeDisruption>(_disruptions.Values); rows.Sort((a, b) => a.port.CompareTo(b.port)); return rows.ToArray(); }
        public const int LedgerMonths = 12;
        private readonly List<TradeReceipt> _ledger = new List<TradeReceipt>();
        public TradeReceipt[] ExportLedger() => _ledger.ToArray();
        public void Restore(TradeDisruption[] records, TradeReceipt[] ledger = null)
        {
            _orders.Clear(); _settledGoods = _state.Time.TotalMonths; _ledger.Clear();
            // Ledger rows are kept only inside the same twelve-month window SettleGoods keeps, and
            // none are kept in historical mode.
            if (ledger != null && !_state.HistoricalMode) foreach (var row in ledger) if (row != null && (uint)row.good < GoodNames.Length && row.month > _settledGoods - LedgerMonths && row.month <= _settledGoods) _ledger.Add(row);
            _disruptions.Clear();
            // A disruption is accepted only with 1–3 recovery months and only if the port still
            // belongs to the recorded owner.
            if (records != null) foreach (var item in records) if (item != null && item.recoveryMonths >= 1 && item.recoveryMonths <= 3 && _state.Map.GetProvinceById(item.port)?.OwnerId == item.owner) _disruptions[item.port] = item;
            Invalidate();
        }
        /// <summary>
        /// A port that changes hands loses its disruption counter, and the route and blockade
        /// caches are dropped.
        /// </summary>
        internal void OwnershipChanged(Province province, string former) { _disruptions.Remove(province.Id); Invalidate(); }
        public void AdvanceMonth()
        {
            // Clearing the caches first makes the blockade checks below see the current map and
            // wars.
            Invalidate();
            if (_state.IsObserver) return;
            var blockedNow = new HashSet<int>();
            foreach (var id in _state.Map.LandProvinceIds.ToArray())
            {
                var port = _state.Map.GetProvinceById(id);
                if (_state.Development.Level(port, BuildingId.Harbor) == 0 || _state.Conflict.IsHeld(id)) continue;
                var owner = _state.Map.GetNation(port.OwnerId);
                if (owner == null || Level(port, owner, BuildingId.Harbor) == 0 || !IsBlockaded(id)) continue;
                blockedNow.Add(id);
                if (!_disruptions.TryGetValue(id, out var item)) _disruptions[id] = item = new TradeDisruption { port = id, owner = owner.Id };
                // A port blockaded this month is reset to 3 recovery months. After the blockade
                // lifts it counts down 2, 1 and is then removed, so routes see two months of
                // recovery.
                item.recoveryMonths = 3;
            }
            foreach (var id in new List<int>(_disruptions.Keys))
            {
                if (blockedNow.Contains(id)) continue;
                var item = _disruptions[id];
                if (--item.recoveryMonths <= 0) _disruptions.Remove(id);
            }
        }

        /// <summary>
        /// Per-nation route lists and per-port blockade results, valid only for the month held in
        /// _month.
        /// </summary>
        readonly Dictionary<string, List<RegionalTradeRoute>> _routes = new Dictionary<string, List<RegionalTradeRoute>>();
        readonly Dictionary<int, bool> _blockades = new Dictionary<int, bool>();
        long _month = long.MinValue;
        /// <summary>
        /// Setting _month to MinValue makes the next Refresh rebuild even within the same month.
        /// </summary>
        public void Invalidate() { _month = long.MinValue; _routes.Clear(); _blockades.Clear(); }
        private void Refresh() { if (_month == _state.Time.TotalMonths) return; Invalidate(); _month = _state.Time.TotalMonths; }
        public IReadOnlyList<RegionalTradeRoute> Routes(Nation nation)
        {
            if (_state.IsObserver || nation == null) return Array.Empty<RegionalTradeRoute>();
            Refresh();
            // Routes are built once per nation per month; later calls return the same list.
            if (!_routes.TryGetValue(nation.Id, out var result)) _routes.Add(nation.Id, result = Build(nation));
            return result;
        }
        public double Revenue(Nation nation, out double lost)
        { double total = 0, loss = 0; foreach (var item in Routes(nation)) { total += item.Revenue; loss += item.Gross - item.Revenue; } lost = loss; return total; }
        public double LocalShare(Nation nation, int province)
        {
            double total = 0;
            foreach (var item in Routes(nation))
            {
                if (item.Provinces[0] != province && item.Provinces[item.Provinces.Length - 1] != province) continue;
                // If the far endpoint belongs to the nation, the route is domestic and each
                // endpoint gets half its revenue; on a foreign route only the first endpoint gets
                // any revenue. Example: a domestic route with revenue 2 gives 1 to each end.
                total += _state.Map.GetProvinceById(item.Provinces[item.Provinces.Length - 1]).OwnerId == nation.Id ? item.Revenue * .5 : item.Provinces[0] == province ? item.Revenue : 0;
            }
            return total;
        }
        private List<RegionalTradeRoute> Build(Nation nation)
        {
            var list = new List<RegionalTradeRoute>();
            var markets = new Dictionary<int, int>();
            var ports = new Dictionary<int, int>();
            var sources = new List<(int Id, int Market, int Industry)>();
            foreach (var id in nation.OwnedProvinceIds)
            {
                var p = _state.Map.GetProvinceById(id); if (p == null || _state.Conflict.IsHeld(id)) continue;
                int market = Level(p, nation, BuildingId.Market), industry = Level(p, nation, BuildingId.Workshop), harbor = Level(p, nation, BuildingId.Harbor);
                if (market > 0) markets[id] = market;
                // A port needs an active harbor and a sea shore; its harbor level feeds foreign
                // sea cargo.
                if (harbor > 0 && _state.Map.SeaShore(id).Length > 0) ports[id] = harbor;
                if (market > 0 || industry > 0) sources.Add((id, market, industry));
            }
            // Sorting by id fixes the route order whatever order the provinces are owned in.
            sources.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (var source in sources)
            {
                var p = _state.Map.GetProvinceById(source.Id);
                // Example: market 2, workshop 1 and base production 4 with no irrigation gives .44
                // + .34 + .14 = .92 cargo.
                double cargo = source.Market * .22 + source.Industry * .34 + (p.BaseProduction + _state.Development.Service(p, nation, BuildingId.Irrigation)) * .035;
                var hub = FindHub(nation, source.Id, cargo, markets, ports);
                if (hub != null) list.Add(hub);
            }
            foreach (var partnerId in _state.Maritime.TradePartners(nation.Id))
            {
                var partner = _state.Map.GetNation(partnerId);
                // At most one sea route per treaty partner, plus a land route from each domestic
                // market to every bordering partner province with an active market.
                if (ports.Count > 0) AddForeignRoute(list, ports, partner);
                foreach (var hub in markets)
                    foreach (var adjacent in _state.Map.Adjacent(hub.Key))
                    {
                        var other = _state.Map.GetProvinceById(adjacent);
                        if (other?.OwnerId != partnerId || _state.Conflict.IsHeld(adjacent)) continue;
                        int level = Level(other, partner, BuildingId.Market);
                        // Land routes to partners are never blockaded or recovering; market levels
                        // 1 and 2 give .30 + .12 × 3 = .66.
                        if (level > 0) list.Add(new RegionalTradeRoute(new[] { hub.Key, adjacent }, false, false, 0, .30 + .12 * (level + hub.Value)));
                    }
            }
            return list;
        }
        private void AddForeignRoute(List<RegionalTradeRoute> routes, Dictionary<int, int> domestic, Nation partner)
        {
            int from = 0, to = 0, arrivalPorts = 0; SeaLane best = null; double near = double.PositiveInfinity;
            foreach (var id in partner.OwnedProvinceIds)
            {
                var p = _state.Map.GetProvinceById(id); if (p == null || !p.IsCoastal || _state.Conflict.IsHeld(id)) continue;
                int level = Level(p, partner, BuildingId.Harbor); if (level == 0) continue;
                foreach (var origin in domestic.Keys)
                {
                    var line = _state.Armies.SeaRoute(origin, id, false); if (line == null) continue;
                    // A blockaded end adds 300 to the distance for ranking, so blocked ports lose
                    // to any open pair that is not too far away.
                    double d = line.Distance + (IsBlockaded(origin) || IsBlockaded(id) ? 300 : 0);
                    var candidatePair = (Math.Min(origin, id), Math.Max(origin, id)); var current = (Math.Min(from, to), Math.Max(from, to));
                    // Ties in distance go to the pair with the lower ordered (smaller id, larger
                    // id) tuple, which keeps the choice stable.
                    if (d < near || (d == near && candidatePair.CompareTo(current) < 0)
                    ) { from = origin; to = id; arrivalPorts = level; best = line; near = d; }
                }
            }
            if (best == null) return;
            // Recovery is the larger of the two ports' disruption counters.
            int recovery = Math.Max(_disruptions.TryGetValue(from, out var a) ? a.recoveryMonths : 0, _disruptions.TryGetValue(to, out var b) ? b.recoveryMonths : 0);
            // Cargo uses the true distance, not the ranked one, and falls off with distance down
            // to 55%. Example: harbors 1 and 2 at distance 90 give (.45 + .72) × .7 = .819.
            double cargo = (.45 + .24 * (domestic[from] + arrivalPorts)) * Math.Max(.55, 1 - best.Distance / 300f);
            routes.Add(new RegionalTradeRoute(new[] { from, to }, true, IsBlockaded(from) || IsBlockaded(to), recovery, cargo, best.Points));
        }
        private int Level(Province p, Nation nation, BuildingId id) => _state.Development.ActiveLevel(p, nation, id);
        private RegionalTradeRoute FindHub(Nation owner, int origin, double cargo, Dictionary<int, int> markets, Dictionary<int, int> ports)
        {
            // The origin maps to 0, which ends the path walk below; 0 also means no hub has been
            // found yet.
            var parent = new Dictionary<int, int> { [origin] = 0 };
            // Breadth-first search reaches each province first by its fewest steps, so parent
            // links give a shortest path.
            var queue = new Queue<(int Id, int Distance, int Station)>(); queue.Enqueue((origin, 0, 0));
            int hub = 0, bestDistance = int.MaxValue, recovery = 0; bool port = false, blocked = false; double gross = 0, bestNet = -1;
            while (queue.Count > 0)
            {
                var step = queue.Dequeue(); var p = _state.Map.GetProvinceById(step.Id);
                // Station carries the highest caravanserai level met along the path so far.
                int station = Math.Max(step.Station, Level(p, owner, BuildingId.Caravanserai));
                void Consider(bool harbor, int level)
                {
                    bool bottled = harbor && IsBlockaded(step.Id);
                    int wait = harbor && _disruptions.TryGetValue(step.Id, out var item) ? item.recoveryMonths : 0;
                    // Example: cargo .92 at distance 2 with market level 2 and station 1 gives
                    // (.92 × .92 + .2) × 1.12 ≈ 1.172.
                    double value = (cargo * Math.Max(.55, 1 - (step.Distance - 1) * .08) + level * (harbor ? .22 : .10)) * (1 + station * .12);
                    double net = RegionalTradeRoute.Net(value, bottled, wait);
                    // A higher net wins; ties go to the shorter distance, then the lower id. A
                    // market and a harbor in one province with equal net keep the market.
                    if (net < bestNet || (net == bestNet && (step.Distance > bestDistance || step.Distance == bestDistance && step.Id >= hub))) return;
                    hub = step.Id; bestDistance = step.Distance; port = harbor; blocked = bottled; recovery = wait; gross = value; bestNet = net;
                }
                // The origin itself is never its own hub, since only provinces at distance 1 or
                // more are scored.
                if (step.Distance > 0 && markets.TryGetValue(step.Id, out int market)) Consider(false, market);
                if (step.Distance > 0 && ports.TryGetValue(step.Id, out int harbor)) Consider(true, harbor);
                if (step.Distance >= MaxLegs) continue;
                foreach (var next in _state.Map.Adjacent(step.Id))
                {
                    if (parent.ContainsKey(next)) continue;
                    var neighbour = _state.Map.GetProvinceById(next);
                    // The search goes only through the owner's own provinces that are not held in
                    // conflict.
                    if (neighbour?.OwnerId != owner.Id || _state.Conflict.IsHeld(next)) continue;
                    // The parent is set when a province is queued, so each one is queued only
                    // once.
                    parent[next] = step.Id; queue.Enqueue((next, step.Distance + 1, station));
                }
            }
            if (hub == 0) return null;
            var path = new List<int>(); for (int id = hub; id != 0; id = parent[id]) path.Add(id); path.Reverse();
            double freight = HandlingFreight(path);
            // The route value adds .08 per leg and subtracts the summed handling freight; freight
            // is also passed on separately.
            double cost = .08 * (path.Count - 1) - freight;
            return new RegionalTradeRoute(path.ToArray(), port, blocked, recovery, gross + cost, null, freight);
        }
        double HandlingFreight(List<int> path)
        {
            // Sums the transport freight of each consecutive pair of provinces on the path.
            double value = 0; for (int i = 1; i < path.Count; i++) value += _state.Transport.Freight(path[i - 1], path[i]); return value;
        }
        public bool IsBlockaded(int portId)
        {
            if (_state.IsObserver) return false;
            Refresh();
            // Each port is checked once per month and the result is cached until the month changes
            // or Invalidate runs.
            if (_blockades.TryGetValue(portId, out bool cached)) return cached;
            bool value = PortUnderPressure(portId);
            _blockades.Add(portId, value);
            return value;
        }
        private bool PortUnderPressure(int portId)
        {
            var map = _state.Map; var port = map.GetProvinceById(portId);
            if (port == null || !map.TryProvinceAnchor(portId, out var coordinate)) return false;
            // An explicit maritime blockade wins first; otherwise any escort clears the port
            // before enemies are checked.
            if (_state.Maritime.Blockades(port.OwnerId, portId)) return true;
            if (_state.Maritime.Escort(port.OwnerId, portId, portId) > 0) return false;
            var hostiles = new HashSet<string>();
            // A positive side means the owner is among the attackers, so its enemies are the
            // defenders, and the reverse.
            foreach (var war in _state.Diplomacy.AllWars) if (!war.Ended && war.SideOf(port.OwnerId) != 0) hostiles.UnionWith(war.SideOf(port.OwnerId) > 0 ? war.Defenders : war.Attackers);
            foreach (var enemyId in hostiles)
            {
                var enemy = map.GetNation(enemyId); if (enemy == null || enemy.Army < 5) continue;
                foreach (var enemyProvinceId in enemy.OwnedProvinceIds)
                {
                    // An enemy coastal province counts only within 28 map units, since 784 is 28
                    // squared, and only if it shares a sea with the port.
                    var enemyProvince = map.GetProvinceById(enemyProvinceId); if (enemyProvince == null || !enemyProvince.IsCoastal || _state.Conflict.IsHeld(enemyProvinceId) || !map.TryProvinceAnchor(enemyProvinceId, out var point) || (point - coordinate).sqrMagnitude > 784 || !map.SharesSea(portId, enemyProvinceId)) continue;
                    // A player enemy needs a garrison of 5 there. Any other enemy needs 5
                    // stationed there, or 5 spare troops beyond its field strength plus a capital,
                    // harbor or outpost in that province.
                    bool fitted = enemy == _state.Player ? _state.Armies.Garrison(enemyProvinceId) >= 5 : _state.Campaign.Stationed(enemy.Id, enemyProvinceId) >= 5 || enemy.Army - _state.Campaign.FieldStrength(enemy.Id) >= 5 && (enemyProvinceId == enemy.CapitalProvinceId || Level(enemyProvince, enemy, BuildingId.Harbor) > 0 || Level(enemyProvince, enemy, BuildingId.Outpost) > 0);
                    if (fitted) return true;
                }
            }
            return false;
        }
    }
}

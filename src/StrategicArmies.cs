/*
 * Keeps one persistent field army per enemy nation and drives it each month and each frame.
 * AdvanceMonth gathers the nations on the opposite side of the player's live wars and creates or
 * relocates their armies. It tops each army up at a home province, drains supply through Supply,
 * and hands survivors to Plan. Plan either retreats and offers peace, or picks a staging province
 * and a player province to invade. Advance moves marching armies along their routes and starts a
 * siege when an Advance route reaches its player-owned last step. Reachable's breadth-first parent
 * map feeds both target scoring and SetOrder's route building.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>Persistent non-player field armies operating on the shared province graph.</summary>
    public sealed class StrategicArmies
    {
        private readonly GameState _state;
        /// <summary>
        /// Keyed by nation id, so a nation has at most one field army; in Restore a later duplicate
        /// overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, CampaignArmy> _armies = new Dictionary<string, CampaignArmy>();
        public IEnumerable<CampaignArmy> Armies => _armies.Values;
        private WorldMap Map => _state.Map;
        public StrategicArmies(GameState state)
        {
            _state = state;
        }
        public CampaignArmy Army(string nation) => nation != null && _armies.TryGetValue(nation, out var a) ? a : null;
        public int FieldStrength(string nation) => Army(nation)?.unit?.strength ?? 0;
        public int Stationed(string nation, int province)
        {
            var a = Army(nation)?.unit;
            // A marching army counts as stationed nowhere, not even in the province it is leaving.
            return a != null && a.province == province && !a.IsMarching ? a.strength : 0;
        }
        public bool Threatens(CampaignArmy army)
        {
            // True only for a siege of a province the player currently owns, by an army with
            // troops, whose nation is at war with the player; siege is 0 when not besieging.
            if (army == null || army.siege <= 0 || army.unit.strength <= 0 ||
                Map.GetProvinceById(army.siege)?.OwnerId != _state.PlayerNationId) return false;
            return _state.Diplomacy.AtWar(army.nation, _state.PlayerNationId);
        }
        public static string IntentText(CampaignIntent intent) => intent switch
        {
            CampaignIntent.Guard => "守备",
            CampaignIntent.Advance => "进攻",
            CampaignIntent.Siege => "围攻",
            CampaignIntent.Retreat => "撤往补给区",
            _ => "预备",
        };
        public CampaignArmy[] Export()
        {
            var items = new List<CampaignArmy>(_armies.Values);
            // Ordinal sort by nation id makes the exported order independent of dictionary
            // enumeration order.
            items.Sort((a, b) => string.CompareOrdinal(a.nation, b.nation));
            return items.ToArray();
        }
        public void Restore(CampaignArmy[] armies)
        {
            _armies.Clear();
            // The clear runs first, so null input or an observer game leaves no armies at all.
            if (armies == null || _state.IsObserver) return;
            foreach (var item in armies)
            {
                if (item?.unit == null) continue;
                var nation = Map.GetNation(item.nation);
                // Armies of dead nations and of the player's own nation are dropped.
                if (nation?.IsAlive != true || item.nation == _state.PlayerNationId) continue;
                // Clamped to the ranges Supply works in: reserve 0 to 100, shortage months 0 to 2.
                item.unit.SupplyReserve = Mathf.Clamp(item.unit.SupplyReserve, 0, 100);
                item.unit.ShortageMonths = Mathf.Clamp(item.unit.ShortageMonths, 0, 2);
                // Any march state Advance cannot continue is halted: a negative step index, not
                // marching, progress outside [0, 1) or NaN, or sea transport.
                if (item.unit.next < 0 || !item.unit.IsMarching || item.unit.progress < 0f || item.unit.progress >= 1f ||
                    float.IsNaN(item.unit.progress) || item.unit.SeaTransport) item.unit.Stop();
                _armies[item.nation] = item;
                // Trims the loaded roster if it exceeds the nation's current Army total.
                SyncStrength(item, nation);
            }
        }
        public void AdvanceMonth()
        {
            var player = _state.Player;
            if (_state.IsObserver || player == null || !player.IsAlive) return;
            // The ordinal SortedSet removes nations that appear in several wars and fixes the
            // order in which nations are processed.
            var active = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var war in _state.Diplomacy.AllWars)
            {
                if (war.Ended || !war.Involves(player.Id)) continue;
                // Takes the side opposite the player: the defenders when SideOf is positive for
                // the player, otherwise the attackers.
                active.UnionWith(war.SideOf(player.Id) > 0 ? war.Defenders : war.Attackers);
            }
            foreach (var id in active)
            {
                // The opponent of a pending assault is left untouched this month.
                if (id == _state.Armies.PendingAssault?.OpponentId) continue;
                var nation = Map.GetNation(id);
                if (nation?.IsAlive != true || nation.Army <= 0) continue;
                if (!_armies.TryGetValue(id, out var army))
                {
                    // A new army starts at the capital or the first usable owned province; with
                    // none, no army is created.
                    int fallback = Home(nation, 0);
                    if (fallback == 0) continue;
                    army = _armies[id] = new CampaignArmy { nation = id, unit = new ProvinceArmy { province = fallback } };
                }
                SyncStrength(army, nation);
                // An army standing on a province that is no longer usable is moved to an adjacent
                // usable one, or home, and stopped.
                if (!Owns(army.unit.province, nation.Id))
                {
                    army.unit.province = Home(nation, army.unit.province);
                    Hold(army, CampaignIntent.Reserve);
                }
                int muster = Home(nation, 0);
                // An emptied army waits until retryAfter, then moves back to the muster province
                // to rebuild.
                if (army.unit.strength == 0 && _state.Time.TotalMonths >= army.retryAfter) army.unit.province = muster;
                if (!army.unit.IsMarching && !Threatens(army) && army.unit.province == muster &&
                    _state.Time.TotalMonths >= army.retryAfter)
                {
                    // Target size is two thirds of the nation's Army, clamped to 1..36: Army 30
                    // gives 20, Army 90 gives 60 capped to 36. Only the shortfall is mustered, and
                    // only while the army is idle at the muster province and not besieging the
                    // player.
                    int wanted = Mathf.Min(36, Mathf.Max(1, nation.Army * 2 / 3));
                    if (wanted > army.unit.strength)
                        army.unit.Roster += Muster(nation, Map.GetProvinceById(muster), wanted - army.unit.strength);
                }
                if (army.unit.strength == 0) continue;
                Supply(army, nation);
                // Checked again because shortage losses in Supply can empty the army.
                if (army.unit.strength == 0) continue;
                var war = _state.Diplomacy.WarBetween(id, player.Id);
                // Plans only against a direct war with the player; without one the army just
                // musters and draws supply.
                if (war != null) Plan(army, nation, player, war);
            }
            // Armies of nations no longer fighting the player stay in the dictionary but are
            // stopped in Reserve.
            foreach (var army in _armies.Values)
                if (!active.Contains(army.nation)) Hold(army, CampaignIntent.Reserve);
        }
        private void Supply(CampaignArmy army, Nation nation)
        {
            var unit = army.unit;
            var province = Map.GetProvinceById(unit.province);
            int control = province == null ? 0 : _state.Development.Economy(province, nation.TechMask).Control;
            // Supply target comes from province control: 80 or more gives 100, 45 to 79 gives 55,
            // below 45 gives 0; it is capped at 65 while besieging the player.
            int target = control >= 80 ? 100 : control >= 45 ? 55 : 0;
            if (Threatens(army)) target = Math.Min(target, 65);
            // Moves at most 25 per month upward and 18 downward: reserve 70 at control 50 drops to
            // 55, and reserve 40 at control 20 drops to 22.
            unit.SupplyReserve = (int)Mathf.MoveTowards(unit.SupplyReserve, target, target > unit.SupplyReserve ? 25f : 18f);
            // Counts consecutive months below 20 up to 2 and resets on any month at 20 or more, so
            // attrition starts on the second short month.
            unit.ShortageMonths = unit.SupplyReserve < 20 ? Math.Min(2, unit.ShortageMonths + 1) : 0;
            if (unit.ShortageMonths < 2) return;
            var troops = unit.Roster;
            // Loses 4% of strength rounded up, so any non-empty army loses at least one troop:
            // strength 20 gives 0.8, rounded to 1. The removed total is reported to the nation's
            // reserve.
            int removed = troops.TakeProportional(Mathf.CeilToInt(unit.strength * .04f)).Total;
            unit.Roster = troops;
            nation.Reserve.Loss(nation, removed);
            if (unit.strength == 0) Hold(army, CampaignIntent.Reserve);
        }
        private void Plan(CampaignArmy army, Nation nation, Nation player, War war)
        {
            var unit = army.unit;
            float fatigue = _state.Conflict.FatigueValue(nation.Id);
            // Retreats when supply is below 30, fewer than 4 troops remain, or fatigue is 55 or
            // more.
            if (unit.SupplyReserve < 30 || unit.strength < 4 || fatigue >= 55f)
            {
                // An army already marching on a retreat keeps its route instead of being re-routed
                // every month.
                if (!unit.IsMarching || army.intent != CampaignIntent.Retreat)
                {
                    var rout = Reachable(unit.province, nation.Id);
                    // DefensiveSite returns 0 when no reachable province has control 60; SetOrder
                    // then only halts the army.
                    SetOrder(army, rout, DefensiveSite(nation, rout), 0, CampaignIntent.Retreat);
                }
                TryOfferPeace(army, nation, player, war, fatigue);
                return;
            }
            // New orders wait for retryAfter, for the current march to end and for any siege of
            // the player to lift.
            if (_state.Time.TotalMonths < army.retryAfter || unit.IsMarching || Threatens(army)) return;
            var reachable = Reachable(unit.province, nation.Id);
            // If any marching unit ends its route in a province this army can reach and its nation
            // owns, the army moves there to guard; the first such unit in Units order decides.
            foreach (var other in _state.Armies.Units)
            {
                if (!other.IsMarching) continue;
                int destination = other.route[other.route.Length - 1];
                if (reachable.ContainsKey(destination) && Owns(destination, nation.Id))
                {
                    SetOrder(army, reachable, destination, 0, CampaignIntent.Guard);
                    return;
                }
            }
            // Each reachable province is a staging point, and each adjacent player-owned province
            // not held in the conflict is a candidate target.
            int bestStage = 0, bestTarget = 0; float bestScore = float.NegativeInfinity;
            foreach (var item in reachable)
                foreach (int other in Map.Adjacent(item.Key))
                {
                    var target = Map.GetProvinceById(other);
                    if (target?.OwnerId != player.Id || _state.Conflict.IsHeld(other)) continue;
                    int garrison = _state.Armies.Garrison(other);
                    // Needs at least max(4, ceil(1.2 × garrison)) troops: a garrison of 5 requires
                    // 6.
                    if (unit.strength < Mathf.Max(4, Mathf.CeilToInt(garrison * 1.2f))) continue;
                    bool seaReady = _state.Armies.HasTransportPort(target);
                    // +90 for the war goal when this nation's side is positive, +28 for a
                    // transport port, +20 for the player capital, +0.8 per development, −1.4 per
                    // garrison troop, −4 per step from the army. Development 20, garrison 5 and 2
                    // steps with no bonuses give 16 − 7 − 8 = 1.
                    float score = (war.SideOf(nation.Id) > 0 && war.GoalProvince == other ? 90 : 0) +
                        (seaReady ? 28 : 0) + (other == player.CapitalProvinceId ? 20 : 0) + target.Development * .8f -
                        garrison * 1.4f - item.Value.Item2 * 4f;
                    // A clearly higher score replaces the best; a near-equal one replaces it only
                    // with a lower target id, so the pick does not depend on enumeration order.
                    if (!(score < bestScore) && (!Mathf.Approximately(score, bestScore) || other < bestTarget))
                    { bestScore = score; bestStage = item.Key; bestTarget = other; }
                }
            // With no beatable target the army guards its best defensive site and considers peace.
            if (bestTarget > 0) SetOrder(army, reachable, bestStage, bestTarget, CampaignIntent.Advance);
            else
            {
                int site = DefensiveSite(nation, reachable);
                SetOrder(army, reachable, site, 0, CampaignIntent.Guard);
                TryOfferPeace(army, nation, player, war, fatigue);
            }
        }
        private void TryOfferPeace(CampaignArmy army, Nation nation, Nation player, War war, float fatigue)
        {
            // Only the lead attacker or lead defender may propose, and only to a player who also
            // leads a side.
            if (nation.Id != war.Attacker && nation.Id != war.Defender) return;
            if (player.Id != war.Attacker && player.Id != war.Defender) return;
            long month = _state.Time.TotalMonths;
            // No offer while one is pending for the war or within 6 months of this army's last
            // one. With fatigue under 55, an offer also needs this nation's side-adjusted score at
            // −25 or worse, e.g. −30.
            if (_state.Conflict.Offer(war.Id) != null || month - army.lastPeaceOffer < 6 ||
                (fatigue < 55f && war.Score * war.SideOf(nation.Id) > -25f)) return;
            var terms = new PeaceTerms { war = war.Id, proposer = nation.Id, recipient = player.Id, years = 5 };
            _state.Conflict.PreferCampaignTerms(war, terms);
            // lastPeaceOffer is set only after terms validate, so rejected terms are tried again
            // the next month.
            if (_state.Conflict.Validate(terms) != null) return;
            army.lastPeaceOffer = month;
            _state.Conflict.Propose(terms);
        }
        private int DefensiveSite(Nation nation, Dictionary<int, (int, int)> reachable)
        {
            // Returns 0 when no reachable province has control 60 or more.
            int best = 0; float score = float.NegativeInfinity;
            foreach (var item in reachable)
            {
                int id = item.Key;
                var province = Map.GetProvinceById(id);
                var economy = _state.Development.Economy(province, nation.TechMask);
                if (economy.Control < 60) continue;
                bool port = province.IsCoastal && _state.Development.Level(province, BuildingId.Harbor) > 0;
                // +16 for the capital, +22 for a coastal province with a harbor, +5 per Guard,
                // +0.1 per control, +0.3 per development, −2.2 per step; near ties go to the lower
                // id.
                float value = (id == nation.CapitalProvinceId ? 16 : 0) + (port ? 22 : 0) +
                    economy.Guard * 5 + economy.Control * .1f + province.Development * .3f - item.Value.Item2 * 2.2f;
                if (!(value < score) && (!Mathf.Approximately(value, score) || id < best)) { score = value; best = id; }
            }
            return best;
        }
        /// <summary>
        /// Breadth-first search through provinces usable by the nation. It maps each province to
        /// its parent and its step count, with the origin at (0, 0), so the depths are shortest hop
        /// counts. The result is empty when the origin itself is not usable.
        /// </summary>
        private Dictionary<int, (int, int)> Reachable(int origin, string nation)
        {
            var result = new Dictionary<int, (int, int)>();
            if (!Owns(origin, nation)) return result;
            var queue = new Queue<int>();
            result[origin] = (0, 0); queue.Enqueue(origin);
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                foreach (int other in Map.Adjacent(id))
                {
                    if (result.ContainsKey(other) || !Owns(other, nation)) continue;
                    result[other] = (id, result[id].Item2 + 1);
                    queue.Enqueue(other);
                }
            }
            return result;
        }
        private void SetOrder(CampaignArmy army, Dictionary<int, (int parent, int depth)> reachable,
            int staging, int invasion, CampaignIntent intent)
        {
            // Halts first, clearing siege and objective, so an unreachable staging leaves the army
            // stopped with the new intent.
            Hold(army, intent);
            if (!reachable.ContainsKey(staging)) return;
            var route = new List<int>();
            // Walks parent links back to the current province, so the route excludes it; the map
            // must have been built from that province.
            for (int id = staging; id != army.unit.province; id = reachable[id].parent) route.Add(id);
            route.Reverse();
            // The invasion target is the final step outside owned land; Advance treats that step
            // as a conquest.
            if (invasion > 0) route.Add(invasion);
            army.objective = invasion > 0 ? invasion : staging;
            // When staging is the current province and there is no invasion, the route is empty
            // and the army stays stopped.
            if (route.Count > 0) army.unit.route = route.ToArray();
            _state.Trade.Invalidate();
        }
        private static void Hold(CampaignArmy army, CampaignIntent intent)
        { army.unit.Stop(); army.intent = intent; army.siege = army.objective = 0; }
        private bool Owns(int id, string nation)
        { return id > 0 && Map.GetProvinceById(id)?.OwnerId == nation && !_state.Conflict.IsHeld(id) && Map.TryProvinceAnchor(id, out _); }
        private int Home(Nation nation, int from)
        {
            // Prefers a usable neighbour of from, then the capital, then the first usable owned
            // province; returns 0 when none exists.
            if (from > 0) foreach (int other in Map.Adjacent(from)) if (Owns(other, nation.Id)) return other;
            if (Owns(nation.CapitalProvinceId, nation.Id)) return nation.CapitalProvinceId;
            foreach (int id in nation.OwnedProvinceIds) if (Owns(id, nation.Id)) return id;
            return 0;
        }
        /// <summary>
        /// Spends the given seconds across as many route steps as they cover.
        /// </summary>
        public void Advance(float seconds)
        {
            if (_state.Player == null) return;
            foreach (var army in _armies.Values)
            {
                var nation = Map.GetNation(army.nation);
                if (nation == null || army.nation == _state.Armies.PendingAssault?.OpponentId) continue;
                SyncStrength(army, nation);
                var unit = army.unit;
                // Armies of dead nations, empty armies and armies not at war with the player are
                // halted on every call.
                if (!nation.IsAlive || unit.strength == 0 ||
                    !_state.Diplomacy.AtWar(army.nation, _state.PlayerNationId))
                {
                    Hold(army, CampaignIntent.Reserve);
                    continue;
                }
                if (!Owns(unit.province, army.nation))
                {
                    unit.province = Home(nation, unit.province);
                    Hold(army, CampaignIntent.Retreat);
                    continue;
                }
                // A siege that no longer threatens the player is dropped to Guard.
                if (army.siege != 0 && !Threatens(army)) Hold(army, CampaignIntent.Guard);
                // When a defense begins, the method returns, so the remaining armies do not move
                // until the next call.
                if (Threatens(army) && _state.Armies.BeginDefense(army)) return;
                float remaining = seconds;
                while (unit.IsMarching)
                {
                    int next = unit.route[unit.next];
                    // A conquest step is the final step of an Advance route into a province the
                    // player owns.
                    bool conquest = unit.next + 1 == unit.route.Length && army.intent == CampaignIntent.Advance &&
                        Map.GetProvinceById(next)?.OwnerId == _state.PlayerNationId;
                    // The next step must be adjacent and, unless it is a conquest, usable;
                    // otherwise the army halts on Guard.
                    if (Array.IndexOf(Map.Adjacent(unit.province), next) < 0 ||
                        (!conquest && !Owns(next, army.nation))) { Hold(army, CampaignIntent.Guard); break; }
                    float duration = _state.Armies.LandTravelSeconds(unit.province, next, unit.SupplyReserve);
                    // Seconds left to finish this step. With duration 10 and progress 0.4, 6
                    // seconds are needed, and 3 available seconds only raise progress to 0.7.
                    float stepRemaining = (1f - unit.progress) * duration;
                    if (remaining < stepRemaining) { unit.progress += remaining / duration; break; }
                    unit.SupplyReserve = _state.Armies.AiLandSupply(unit.province, next, unit.SupplyReserve, !conquest);
                    _state.Trade.Invalidate();
                    if (conquest)
                    {
                        unit.Stop(); army.siege = next; army.intent = CampaignIntent.Siege;
                        _state.LastNotice = nation.NameZh + " 军已抵达 " + Map.ProvLabel(next);
                        // If no defense begins, the army stays in siege and the loop ends.
                        if (!_state.Armies.BeginDefense(army)) break;
                        return;
                    }
                    unit.province = next; unit.next++; unit.progress = 0;
                    // Leftover seconds carry into the next step.
                    remaining -= stepRemaining;
                    if (!unit.IsMarching) unit.Stop();
                }
            }
        }
        internal void SyncStrength(CampaignArmy army, Nation nation)
        {
            // Only trims, never adds: Army 10 against strength 14 removes 4 troops proportionally.
            // A negative nation total counts as zero and empties the army.
            if (army.unit.strength > nation.Army)
            {
                var troops = army.unit.Roster;
                troops.TakeProportional(army.unit.strength - Mathf.Max(0, nation.Army));
                army.unit.Roster = troops;
            }
        }
        internal void AfterBattle(CampaignArmy army, TroopRoster committed, TroopRoster survivors, bool playerDefended, bool playerWon)
        {
            if (army == null) return;
            var troops = army.unit.Roster;
            // Committed troops are removed and survivors added back, so the army loses committed
            // minus survivors.
            troops.TakeAtMost(committed);
            army.unit.Roster = troops + survivors;
            if (playerDefended)
            {
                // Read before Hold clears siege.
                int from = army.siege;
                Hold(army, playerWon ? CampaignIntent.Retreat : CampaignIntent.Guard);
                // If the player defended and lost, survivors occupy the province they were
                // besieging.
                if (!playerWon && army.unit.strength > 0) army.unit.province = from;
            }
            else Hold(army, CampaignIntent.Guard);
            // New orders wait 6 months after the army is destroyed and 2 months otherwise.
            army.retryAfter = _state.Time.TotalMonths + (army.unit.strength == 0 ? 6 : 2);
            _state.Trade.Invalidate();
        }
        internal static TroopRoster Muster(Nation nation, Province province, int strength)
        {
            // Strength 12 on terrain with a cavalry modifier of 0.9 or more gives 3 archers, 2
            // cavalry and 7 infantry. A recruitable specialty then takes min(7, 3) infantry,
            // leaving 4. Below 3 troops the army is all infantry, and cavalry needs at least 5.
            int archers = strength >= 3 ? Mathf.Max(1, strength / 4) : 0;
            int cavalry = strength >= 5 && TerrainMod.Cavalry(province) >= .9f ? strength / 5 : 0;
            var roster = new TroopRoster { Infantry = strength - archers - cavalry, Archers = archers, Cavalry = cavalry };
            var specialty = TroopCatalog.Specialty(nation?.Id);
            if (specialty != null && strength >= 3 && TroopCatalog.CanRecruit(specialty.Value, nation))
            {
                int move = Math.Min(roster.Infantry, Mathf.Max(1, strength / 4));
                roster.Infantry -= move; roster.Add(specialty.Value, move);
            }
            return roster;
        }
    }
}

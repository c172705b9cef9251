/*
 * Tracks the consequences of war outside historical mode: per-nation fatigue, occupied provinces,
 * rebel cells, pending peace offers and signed treaties. Battles and occupations add pending
 * fatigue, which AdvanceMonth folds into each nation's value. AdvanceMonth also ages goal-province
 * control, grows rebel risk into uprisings and lets AI leaders offer peace every six months. Peace
 * terms go through Validate, then Acceptance and Propose or Respond, and finally Sign. Conference
 * splits gold and ceded land among a coalition, and Sign writes the treaty that later truce
 * queries read. Rebellions end through Concede or ResolveRebelBattle, and Export and Restore carry
 * all five collections through saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>Nation-wide war suffering plus durable sieges, rebellion spillover, and negotiated settlements.  Historical mode does not enter this interactive war layer.</summary>
    public sealed class WarConsequences
    {
        /// <summary>
        /// Shared game state; map ownership, diplomacy, time and armies are all read and changed
        /// through it.
        /// </summary>
        private readonly GameState _state;
        /// <summary>
        /// The value 12 is also used as the months-per-year factor in Acceptance and as the rebel
        /// cooldown length in ResolveRebelBattle, so changing it shifts those as well.
        /// </summary>
        public const int CharterMonths = 36;
        public const int CharterScore = 12;
        public const int WithdrawalYears = 5;
        /// <summary>
        /// Also caps the garrison counted as relief in Pressure and sets the per-province cost of a
        /// peasant concession.
        /// </summary>
        public const int GoalGold = 10;
        /// <summary>
        /// Keyed by nation tag; entries are created lazily by Account and are never removed except
        /// by Restore.
        /// </summary>
        private readonly Dictionary<string, WarFatigue> _fatigue = new Dictionary<string, WarFatigue>();
        /// <summary>
        /// Keyed by province id, so a province carries at most one occupation record at a time
        /// across all wars.
        /// </summary>
        private readonly Dictionary<int, WarOccupation> _occupations = new Dictionary<int, WarOccupation>();
        /// <summary>
        /// Keyed by province id. A cell can exist with zero strength, holding only accumulated risk
        /// or a cooldown.
        /// </summary>
        private readonly Dictionary<int, RebelCell> _rebels = new Dictionary<int, RebelCell>();
        /// <summary>
        /// At most one pending offer per war id; only offers whose recipient is the player are
        /// stored here.
        /// </summary>
        private readonly Dictionary<int, PeaceTerms> _offers = new Dictionary<int, PeaceTerms>();
        /// <summary>
        /// Signed treaties are kept for good, and truce lookups scan the whole list.
        /// </summary>
        private readonly List<PeaceTerms> _treaties = new List<PeaceTerms>();
        public WarConsequences(GameState state) { _state = state; }

        /// <summary>
        /// Lookup only: unknown or null tags give null instead of creating an entry.
        /// </summary>
        public WarFatigue Fatigue(string tag) => tag != null && _fatigue.TryGetValue(tag, out WarFatigue f) ? f : null;
        /// <summary>
        /// Finds the nation's effort row or appends a new one, so calling it changes war.Efforts.
        /// </summary>
        private static WarEffort Effort(War war, string tag)
        {
            WarEffort e = war.Efforts.Find(row => row.country == tag);
            if (e == null) war.Efforts.Add(e = new WarEffort { country = tag });
            return e;
        }

        /// <summary>
        /// Returns null for separate peaces and two-nation wars; callers then settle directly
        /// between proposer and recipient. Otherwise it returns every participant, ranked by
        /// contribution, with its gold, land and charter share.
        /// </summary>
        public ConferenceShare[] Conference(PeaceTerms terms)
        {
            War war = WarById(terms.war);
            if (war == null || terms.separate || war.Attackers.Count + war.Defenders.Count <= 2) return null;
            // SideOf above zero means the attacking side; "side" is the proposer's camp, and only
            // that camp can receive land.
            List<string> side = war.SideOf(terms.proposer) > 0 ? war.Attackers : war.Defenders;
            List<string> other = war.SideOf(terms.proposer) > 0 ? war.Defenders : war.Attackers;
            int[] claims = terms.cede ?? Array.Empty<int>();
            // Only occupations whose occupier still owns the province on the map count as
            // holdings.
            WarOccupation[] holdings = TreatyOccupations(war, terms).Where(o => _state.Map.GetProvinceById(o.province)?.OwnerId == o.occupier).ToArray();
            List<ConferenceShare> rows = new List<ConferenceShare>();
            foreach (string tag in side.Concat(other).Distinct())
            {
                if (_state.Map.GetNation(tag) == null) continue;
                WarEffort effort = war.Efforts.Find(r => r.country == tag);
                // Worked example: 5 battle credits, 2 held provinces and 70 gold spent give combat
                // 5, occupation 16 and finance min(30, 35) = 30.
                rows.Add(new ConferenceShare { country = tag, combat = effort != null ? effort.battles : 0, occupation = 8 * holdings.Count(o => o.occupier == tag), finance = (int)Math.Min(30, (effort != null ? effort.spending : 0) / 2) });
            }
            // The ordinal tie-break keeps the ranking the same on every run with equal weights.
            ConferenceShare[] all = rows.OrderByDescending(r => r.Weight).ThenBy(r => r.country, StringComparer.Ordinal).ToArray();
            ConferenceShare[] winners = all.Where(r => side.Contains(r.country)).ToArray();
            if (winners.Length == 0) return null;
            // Land must be allocated before KeepsLand runs, because KeepsLand counts each share's
            // awarded land.
            AllocateLand(war, terms, winners, holdings, claims);
            // Projects a nation's province count after the treaty. Provinces it occupies leave it
            // (returned or ceded), and its own occupied provinces come back unless ceded. Example:
            // it owns 3 provinces, 2 of them occupations, and gets no land: 3 − 2 = 1, so it keeps
            // land.
            bool KeepsLand(ConferenceShare share)
            {
                int retained = _state.Map.GetNation(share.country).ProvinceCount + share.land.Count;
                foreach (WarOccupation hold in holdings)
                {
                    if (hold.occupier == share.country) retained--;
                    if (hold.original == share.country && !claims.Contains(hold.province)) retained++;
                }
                return retained > 0;
            }
            // With payGold the proposer's camp pays, so the opposing camp receives; otherwise the
            // proposer's camp receives. Recipients left with no land are excluded.
            ConferenceShare[] payees = all.Where(r => (terms.payGold ? other : side).Contains(r.country) && KeepsLand(r)).ToArray();
            if (payees.Length != 0 && terms.gold > 0)
            {
                // Largest-remainder split. Gold 10 over weights 3, 3, 1 (sum 7) floors to 4, 4, 1;
                // the single leftover goes to the highest remainder (30%7 = 2, 2, 10%7 = 3),
                // giving 4, 4, 2.
                int weight = payees.Sum(r => r.Weight);
                foreach (ConferenceShare row in payees) row.gold = terms.gold * row.Weight / weight;
                int remainder = terms.gold - payees.Sum(r => r.gold);
                foreach (ConferenceShare row in payees.OrderByDescending(r => terms.gold * r.Weight % weight).Take(remainder)) row.gold++;
            }
            // Both war leaders get the charter if they keep land. So does the first ranked
            // attacking ally with weight above 1.
            if (terms.tradeCharter)
            {
                foreach (ConferenceShare row in all)
                    if ((row.country == war.Attacker || row.country == war.Defender) && KeepsLand(row)) row.charter = true;
                ConferenceShare ally = all.FirstOrDefault(r => war.Attackers.Contains(r.country) && r.country != war.Attacker && r.Weight > 1 && KeepsLand(r));
                if (ally != null) ally.charter = true;
            }
            return all;
        }
        /// <summary>
        /// Gives each ceded province held by a winner to exactly one winner. The goal province goes
        /// first, then the rest in id order. Each round awards every province that borders land a
        /// winner would hold. If none do, one province goes to a winner that can reach it by sea.
        /// If neither works, the occupier keeps the first pending province.
        /// </summary>
        private void AllocateLand(War war, PeaceTerms terms, ConferenceShare[] winners, WarOccupation[] holdings, int[] claims)
        {
            if (claims.Length == 0) return;
            WorldMap map = _state.Map;
            HashSet<int> chosen = new HashSet<int>(claims);
            List<WarOccupation> pending = holdings.Where(o => chosen.Contains(o.province) && winners.Any(r => r.country == o.occupier)).OrderBy(o => o.province == war.GoalProvince ? 0 : 1).ThenBy(o => o.province).ToList();
            Dictionary<int, string> projected = new Dictionary<int, string>();
            // Ceded provinces start with no projected owner until awarded; unceded holdings are
            // projected back to their original owner.
            foreach (WarOccupation hold in holdings) projected[hold.province] = chosen.Contains(hold.province) ? null : hold.original;
            // Rebel-held provinces and occupations outside this treaty count as owned by nobody,
            // so they never create a border.
            string ProjectedOwner(int id)
            {
                if (IsHeld(id)) return null;
                if (projected.TryGetValue(id, out string owner)) return owner;
                if (Occupation(id) != null) return null;
                return map.GetProvinceById(id)?.OwnerId;
            }
            // Needs a coastal destination, plus a port of the winner that is unoccupied, not
            // rebel-held, domestic, unblockaded and linked to it by sea route.
            bool ReachesBySea(string tag, int destination)
            {
                if (map.SeaShore(destination).Length == 0) return false;
                foreach (int port in map.GetNation(tag).OwnedProvinceIds)
                    if (Occupation(port) == null && !IsHeld(port) && _state.Maritime.IsDomesticPort(tag, port) && !_state.Trade.IsBlockaded(port) && _state.Armies.SeaRoute(port, destination, false) != null) return true;
                return false;
            }
            // The goal province in an attacker-proposed treaty goes first to the war leader.
            // Otherwise weight per (1 + land already won) decides: weight 10 holding one province
            // scores 5.0 and loses to weight 6 holding none, at 6.0. Remaining ties go to the
            // occupier.
            void Award(WarOccupation hold, IEnumerable<ConferenceShare> candidates, string reason)
            {
                bool goal = terms.proposer == war.Attacker && hold.province == war.GoalProvince;
                ConferenceShare pick = candidates.OrderByDescending(r => goal && r.country == war.Attacker).ThenByDescending(r => (double)r.Weight / (1 + r.land.Count)).ThenByDescending(r => r.country == hold.occupier).First();
                pick.land.Add(hold.province);
                pick.reasons.Add(reason);
                // Reconquest of the goal by the leader costs 3 expansion; every other award costs
                // 6.
                pick.expansion += goal && pick.country == war.Attacker && war.Goal == WarGoal.Reconquest ? 3 : 6;
                // Recording the new owner lets later rounds treat this province as border for
                // neighbouring pending ones.
                projected[hold.province] = pick.country;
                pending.Remove(hold);
            }
            // Each pass awards at least one province, so the loop always ends.
            while (pending.Count > 0)
            {
                List<(WarOccupation hold, ConferenceShare[] neighbors)> bordering = new List<(WarOccupation hold, ConferenceShare[] neighbors)>();
                foreach (WarOccupation hold in pending)
                {
                    HashSet<string> borders = new HashSet<string>(map.Adjacent(hold.province).Select(ProjectedOwner));
                    ConferenceShare[] neighbors = winners.Where(r => borders.Contains(r.country)).ToArray();
                    if (neighbors.Length != 0) bordering.Add((hold, neighbors));
                }
                if (bordering.Count > 0)
                {
                    // Neighbour lists were all built before this round's awards, so one round
                    // cannot chain borders; the next round picks up new ones.
                    foreach ((WarOccupation hold, ConferenceShare[] neighbors) in bordering) Award(hold, neighbors, "接壤");
                    continue;
                }
                bool shipped = false;
                foreach (WarOccupation hold in pending)
                {
                    ConferenceShare[] fleets = winners.Where(r => ReachesBySea(r.country, hold.province)).ToArray();
                    // Only one sea award per round, so the next round can check land borders again
                    // first.
                    if (fleets.Length != 0) { Award(hold, fleets, "近海航线"); shipped = true; break; }
                }
                if (!shipped)
                {
                    WarOccupation first = pending[0];
                    // The pending filter keeps only provinces whose occupier is a winner, so this
                    // candidate list is never empty.
                    Award(first, winners.Where(r => r.country == first.occupier), "占领国保留");
                }
            }
        }
        /// <summary>
        /// Only attacker-proposed terms that cede the goal province qualify. Without a conference,
        /// ceding it is enough; with one, the attacker must actually be awarded it.
        /// </summary>
        private bool SecuresGoal(War war, PeaceTerms terms)
        {
            if (war == null || terms.proposer != war.Attacker || war.GoalProvince <= 0 || terms.cede == null || !terms.cede.Contains(war.GoalProvince)) return false;
            ConferenceShare[] awards = Conference(terms);
            return awards == null || awards.Any(r => r.country == war.Attacker && r.land.Contains(war.GoalProvince));
        }
        public string AwardText(ConferenceShare row)
        {
            // reasons is index-aligned with land, so each province label is followed by the reason
            // it was awarded.
            string land = row.land.Count == 0 ? "" : " · " + string.Join("、", row.land.Select((id, i) => _state.Map.ProvLabel(id) + (row.reasons != null && i < row.reasons.Count ? "〔" + row.reasons[i] + "〕" : ""))) + $"（扩张 +{row.expansion}）";
            return $"{_state.Diplomacy.Name(row.country)}\u3000贡献 {row.Weight}（战斗 {row.combat} / 占领 {row.occupation} / 军费 {row.finance}）" + (row.gold > 0 ? $"\u3000获 {row.gold} 金" : "") + land + (row.charter ? " · 通商特许" : "");
        }

        /// <summary>
        /// Historical mode always reports zero fatigue, so the derived factors below stay at 1.
        /// </summary>
        public float FatigueValue(string tag) => _state.HistoricalMode ? 0f : (Fatigue(tag)?.value ?? 0f);
        /// <summary>
        /// Fatigue 100 gives a tax factor of 0.76 and, on the next line, a recovery factor of 0.65.
        /// </summary>
        public float TaxFactor(string tag) => 1f - 0.24f * FatigueValue(tag) / 100f;
        public float RecoveryFactor(string tag) => 1f - 0.35f * FatigueValue(tag) / 100f;
        public bool AtWar(string tag) => !_state.HistoricalMode && _state.Diplomacy.AllWars.Any(w => !w.Ended && w.Involves(tag));
        /// <summary>
        /// Example: army 20 at war gives 0.25 + 0.7 = 0.95. The cap of 4 is reached from about army
        /// 108.
        /// </summary>
        public double Surcharge(Nation nation)
        {
            if (!AtWar(nation.Id)) return 0;
            return Math.Min(4, 0.25 + nation.Army * 0.035);
        }

        public RebelCell Cell(int province) => _rebels.TryGetValue(province, out RebelCell c) ? c : null;
        public bool HasRebels(int province) => !_state.HistoricalMode && (Cell(province)?.strength ?? 0) > 0;
        /// <summary>
        /// A province counts as held only while it has a cell with positive strength.
        /// </summary>
        public bool IsHeld(int province) => HasRebels(province) && Cell(province).Held;
        public PeaceTerms Offer(int war) => _offers.TryGetValue(war, out PeaceTerms terms) ? terms : null;
        public IEnumerable<WarOccupation> Occupations => _occupations.Values;
        public WarOccupation Occupation(int province) => _occupations.TryGetValue(province, out WarOccupation hold) ? hold : null;
        public IEnumerable<RebelCell> Rebels => _rebels.Values;
        public IEnumerable<PeaceTerms> Offers => _offers.Values;
        public IReadOnlyList<PeaceTerms> Treaties => _treaties;

        /// <summary>
        /// Only unfinished wars are returned, so a null here is how stale offers and saved
        /// occupations are detected.
        /// </summary>
        public War WarById(int id) => _state.Diplomacy.AllWars.Find(war => war.Id == id && !war.Ended);
        public bool IsOccupiedParticipant(int war, string nation) => _occupations.Values.Any(o => o.war == war && o.original == nation);
        /// <summary>
        /// For a foreign province it checks war with its owner; for an own province, whether any
        /// neighbour belongs to an enemy.
        /// </summary>
        public bool WarFront(Province province, string player)
        {
            if (province.OwnerId != player) return _state.Diplomacy.AtWar(player, province.OwnerId);
            foreach (int neighbor in _state.Map.Adjacent(province.Id)) if (_state.Diplomacy.AtWar(player, _state.Map.GetProvinceById(neighbor)?.OwnerId)) return true;
            return false;
        }

        /// <summary>
        /// Creates the fatigue account on first use, so callers never get null.
        /// </summary>
        private WarFatigue Account(string nation)
        {
            if (!_fatigue.TryGetValue(nation, out WarFatigue state)) _fatigue.Add(nation, state = new WarFatigue { nation = nation });
            return state;
        }
        /// <summary>
        /// Losses add 0.38 per unit to pending fatigue, which AdvanceMonth caps at 12 per month.
        /// Each side's battle credit is 1 plus the losses it inflicted: losses of 3 and 5 credit
        /// the battle attacker 6 and the defender 4.
        /// </summary>
        public void RecordBattle(string attacker, string defender, int attackLosses, int defenseLosses)
        {
            if (_state.HistoricalMode) return;
            Account(attacker).pendingLosses += attackLosses * .38f;
            Account(defender).pendingLosses += defenseLosses * .38f;
            War war = _state.Diplomacy.WarBetween(attacker, defender);
            if (war == null) return;
            Effort(war, attacker).battles += 1 + Math.Max(0, defenseLosses);
            Effort(war, defender).battles += 1 + Math.Max(0, attackLosses);
            // The battle attacker may belong to the war's defending side, so losses are assigned
            // by the side it belongs to.
            bool attackerIsAttacker = war.SideOf(attacker) > 0;
            war.AttackerLosses += attackerIsAttacker ? attackLosses : defenseLosses;
            war.DefenderLosses += attackerIsAttacker ? defenseLosses : attackLosses;
        }
        public void RecordOccupation(int province, string original, string occupier)
        {
            if (_state.HistoricalMode) return;
            War war = _state.Diplomacy.WarBetween(original, occupier);
            if (war == null) return;
            // The nation losing the province gains 2 pending land fatigue.
            Account(original).pendingLand += 2f;
            // Every change of hands moves the score 8 toward the new occupier's side, clamped to
            // ±100.
            war.OccupationScore += 8 * war.SideOf(occupier);
            war.Score = Mathf.Clamp(war.Score + 8 * war.SideOf(occupier), -100f, 100f);
            if (_occupations.TryGetValue(province, out WarOccupation record) && record.war == war.Id)
            {
                // When the first owner retakes a province in the same war, the occupation ends;
                // otherwise only the occupier changes and the first original owner is kept.
                if (record.original == occupier) _occupations.Remove(province);
                else record.occupier = occupier;
            }
            else _occupations[province] = new WarOccupation { province = province, war = war.Id, original = original, occupier = occupier };
            // Any previous cell is replaced, which drops its risk. former feeds the separatist
            // grievance in Pressure.
            _rebels[province] = new RebelCell { province = province, former = original, owner = occupier };
        }

        /// <summary>The exiting participant of a separate treaty is the signatory that does not lead its side.</summary>
        public string ExitingParticipant(War war, PeaceTerms terms)
        {
            // Two leaders would make a general treaty and two non-leaders have no one to sign for
            // a side, so both give null.
            if (!terms.separate || !war.OppositeSides(terms.proposer, terms.recipient)) return null;
            bool proposerLeads = terms.proposer == war.Attacker || terms.proposer == war.Defender;
            bool recipientLeads = terms.recipient == war.Attacker || terms.recipient == war.Defender;
            if (proposerLeads == recipientLeads) return null;
            return proposerLeads ? terms.recipient : terms.proposer;
        }

        /// <summary>
        /// A general treaty covers every occupation of the war. A separate one covers only
        /// provinces the exiting nation lost or holds, and nothing if there is no valid exiting
        /// nation.
        /// </summary>
        public IEnumerable<WarOccupation> TreatyOccupations(War war, PeaceTerms terms)
        {
            string exiting = ExitingParticipant(war, terms);
            return _occupations.Values.Where(o => o.war == war.Id && (!terms.separate || exiting != null && (o.original == exiting || o.occupier == exiting)));
        }

        /// <summary>
        /// Demandable provinces: held by the proposer's side, taken from an enemy, and still owned
        /// by the occupier on the map. They are sorted by id so callers see a stable order.
        /// </summary>
        public IEnumerable<WarOccupation> Claims(War war, string proposer, PeaceTerms terms = null)
        {
            IEnumerable<WarOccupation> source = terms != null ? TreatyOccupations(war, terms) : _occupations.Values;
            return source.Where(o => o.war == war.Id && war.SideOf(proposer) == war.SideOf(o.occupier) && war.OppositeSides(o.original, o.occupier) && _state.Map.GetProvinceById(o.province)?.OwnerId == o.occupier).OrderBy(o => o.province);
        }
        /// <summary>
        /// The amount is split evenly over all of the nation's current wars: 30 gold across 3 wars
        /// credits 10 to each.
        /// </summary>
        internal void RecordWarSpending(string nation, double paid)
        {
            if (paid <= 0) return;
            List<War> concurrent = _state.Diplomacy.WarsOf(nation);
            foreach (War war in concurrent)
            {
                Effort(war, nation).spending += paid / concurrent.Count;
                if (war.SideOf(nation) > 0) war.AttackerSpending += paid / concurrent.Count;
                else war.DefenderSpending += paid / concurrent.Count;
            }
        }
        public string GoalProgress(War war)
        {
            switch (war.Goal)
            {
                case WarGoal.Province: case WarGoal.Reconquest:
                    // The goal shows as claimable only while it appears in the attacker's Claims.
                    bool held = Claims(war, war.Attacker).Any(o => o.province == war.GoalProvince);
                    return $"{_state.Map.ProvLabel(war.GoalProvince)} · {(held ? "已占领，可索取" : "等待占领")} · 连续控制 {war.GoalMonths} 月 · 目标战分 +{war.GoalScore:0}";
                case WarGoal.Reparations: return $"守方支付至少 {GoalGold} 金 · 守方国库 {_state.Map.GetNation(war.Defender)?.Treasury:0.0} 金";
                case WarGoal.Withdrawal: return $"双方归还全部占领区 · 当前涉及 {_occupations.Values.Count(o => o.war == war.Id)} 省 · 停战至少 {WithdrawalYears} 年";
                case WarGoal.TradeCharter: return $"双方通商 {CharterMonths} 个月 · 攻方索取需 {CharterScore} 战分，当前 {war.Score:0}";
                default: return "";
            }
        }
        /// <summary>
        /// Separate peaces never settle the main goal. Province goals need the attacker to secure
        /// and still claim the goal province. Reparations need the attacker to receive at least
        /// GoalGold. Withdrawal needs no cession and a truce of at least WithdrawalYears.
        /// </summary>
        public string GoalResult(War war, PeaceTerms terms)
        {
            if (war == null || war.Goal == WarGoal.None) return "";
            if (terms.separate) return "单独退战 · 主战目标继续";
            bool met; string label;
            switch (war.Goal)
            {
                case WarGoal.Province: case WarGoal.Reconquest:
                    label = (war.Goal == WarGoal.Province ? "争夺" : "收复") + _state.Map.ProvLabel(war.GoalProvince);
                    met = SecuresGoal(war, terms) && Claims(war, war.Attacker).Any(o => o.province == war.GoalProvince);
                    break;
                case WarGoal.Reparations: label = "索取赔款"; met = Payee(terms) == war.Attacker && terms.gold >= GoalGold; break;
                case WarGoal.Withdrawal: label = "撤军停战"; met = (terms.cede?.Length ?? 0) == 0 && terms.years >= WithdrawalYears; break;
                case WarGoal.TradeCharter: label = "争取通商"; met = terms.tradeCharter; break;
                default: return "";
            }
            return $"攻方目标「{label}」{(met ? "达成" : "未达成")}";
        }
        /// <summary>
        /// Fills an AI draft with the war's goal demand. Defenders do this only while the score
        /// favours attackers by 12 or more, so a losing defender offers the concession.
        /// </summary>
        internal void PreferCampaignTerms(War war, PeaceTerms draft)
        {
            if (draft.separate) return;
            bool att = draft.proposer == war.Attacker;
            if (!att && war.Score < 12) return;
            if (war.Goal == WarGoal.TradeCharter && war.Score >= 12) draft.tradeCharter = true;
            else if (att && war.GoalProvince != 0 && Claims(war, war.Attacker).Any(o => o.province == war.GoalProvince)) draft.cede = new[] { war.GoalProvince };
            else if (war.Goal == WarGoal.Reparations && _state.Map.GetNation(war.Defender).Treasury >= 10) { draft.gold = Math.Max(GoalGold, att ? draft.gold : 0); draft.payGold = !att; }
            // If the filled draft fails validation, all demands are stripped, leaving a plain
            // truce for the same years.
            if (Validate(draft) != null) { draft.cede = null; draft.tradeCharter = false; draft.gold = 0; draft.payGold = false; }
        }
        /// <summary>
        /// Each ceded province costs 12 score, minus 6 if it secures the goal. Demanded gold costs
        /// ceil(gold/5), or ceil(gold/8) for an attacker in a reparations war. Example: ceding the
        /// goal plus 20 gold by that attacker gives 6 + 3 = 9.
        /// </summary>
        public int Cost(PeaceTerms terms)
        {
            War war = WarById(terms.war);
            int cession = CharterScore * (terms.cede?.Length ?? 0) - (SecuresGoal(war, terms) ? 6 : 0);
            int compensation = terms.payGold ? 0 : Mathf.CeilToInt(terms.gold / (war != null && war.Goal == WarGoal.Reparations && war.Attacker == terms.proposer ? 8f : 5f));
            int charter = terms.tradeCharter && terms.proposer == war?.Attacker ? CharterScore : 0;
            return cession + compensation + charter;
        }

        /// <summary>
        /// Six per ceded province, minus 3 when a reconquest goal is secured. Sign applies this
        /// only when there is no conference.
        /// </summary>
        public int Expansion(PeaceTerms terms)
        {
            War war = WarById(terms.war);
            return 6 * (terms.cede?.Length ?? 0) - (war != null && war.Goal == WarGoal.Reconquest && SecuresGoal(war, terms) ? 3 : 0);
        }
        /// <summary>
        /// payGold means the proposer is the one paying.
        /// </summary>
        public string Payer(PeaceTerms terms) => terms.payGold ? terms.proposer : terms.recipient;
        public string Payee(PeaceTerms terms) => terms.payGold ? terms.recipient : terms.proposer;
        public string PaymentText(PeaceTerms terms) => terms.gold == 0 ? "无赔款" : $"{_state.Diplomacy.Name(Payer(terms))} 支付 {terms.gold} 金 → {(terms.awards != null && terms.awards.Length > 0 ? "按贡献分配" : _state.Diplomacy.Name(Payee(terms)))}";

        /// <summary>
        /// Returns null when the terms can be signed, otherwise the first failing reason.
        /// </summary>
        public string Validate(PeaceTerms terms)
        {
            if (_state.HistoricalMode || terms == null) return "没有可签署的和约。";
            War war = WarById(terms.war);
            if (war == null) return "战争已经结束。";
            if (terms.separate)
            {
                if (ExitingParticipant(war, terms) == null) return "单独和谈须由一方领袖与敌方普通参战国签署。";
                // A separate peace needs six months of war when the start month is known,
                // otherwise a later calendar year. An advantage of 20 war score on either side
                // also allows it.
                if (!(war.StartMonth > 0 ? _state.Time.TotalMonths - war.StartMonth >= 6 : _state.Time.Year > war.StartYear) && Mathf.Abs(war.Score) < 20) return "单独和谈需开战满 6 个月，或任一方战分优势达到 20。";
            }
            else if (terms.proposer != war.Attacker || terms.recipient != war.Defender)
            {
                if (terms.proposer != war.Defender || terms.recipient != war.Attacker) return "只有双方战争领袖能代表本方签署总和约。";
            }
            if (terms.years < 1 || terms.years > 10 || terms.gold < 0 || terms.gold > 500) return "停战期限或赔款超出可用范围。";
            if (terms.payGold && (terms.cede?.Length ?? 0) > 0) return "主动赔款方案请先取消领土索求。";
            Nation recipient = _state.Map.GetNation(terms.recipient);
            Nation payer = _state.Map.GetNation(Payer(terms));
            if (recipient == null || _state.Map.GetNation(terms.proposer) == null || payer == null || payer.Treasury < terms.gold) return "支付方国库不足。";
            int[] cede = terms.cede ?? Array.Empty<int>();
            ConferenceShare[] award = Conference(terms);
            // The sums differ when no receiving nation would keep land, which leaves the gold
            // unallocated.
            if (award != null && award.Sum(r => r.gold) != terms.gold) return "收款阵营没有可接收赔款的国家。";
            if (terms.tradeCharter)
            {
                if (war.Goal != WarGoal.TradeCharter || terms.separate) return "通商须由双方领袖在通商战争的总和约中签署。";
                if (award != null)
                {
                    if (!award.Any(r => r.country == war.Attacker && r.charter) || !award.Any(r => r.country == war.Defender && r.charter)) return "通商双方须在分配后保有领土。";
                }
                else foreach (string side in new[] { war.Attacker, war.Defender })
                {
                    int retained = _state.Map.GetNation(side).OwnedProvinceIds.Count;
                    foreach (WarOccupation hold in TreatyOccupations(war, terms))
                        if (!cede.Contains(hold.province) && _state.Map.GetProvinceById(hold.province)?.OwnerId == hold.occupier)
                            retained += (hold.original == side ? 1 : 0) - (hold.occupier == side ? 1 : 0);
                    if (retained < 1) return "签署通商特许后，双方都须保有领土。";
                }
            }
            HashSet<int> available = new HashSet<int>(Claims(war, terms.proposer, terms).Select(o => o.province));
            // Ceded ids must be unique and each must still be claimable by the proposer under
            // these terms.
            if (cede.Distinct().Count() != cede.Length || cede.Any(id => !available.Contains(id))) return "割让省份已易手或无法由本方索取。";
            // War score is signed toward attackers, so multiplying by the proposer's side gives
            // its own advantage.
            if (Cost(terms) > 0 && war.Score * war.SideOf(terms.proposer) < Cost(terms)) return "当前战分不足以支持所选条款。";
            if (_state.Armies.PendingAssault != null) return "请先结束正在进行的战场交战。";
            return null;
        }

        /// <summary>
        /// Willingness = own-side score − cost + min(25, fatigue/2) + min(18, months/2) + offered
        /// gold/5 + 12 for a charter offered to the attacker − 12. Example: score 20, cost 9,
        /// fatigue 30, 24 months: 20 − 9 + 15 + 12 − 12 = 26, so accept.
        /// </summary>
        public string Acceptance(PeaceTerms terms)
        {
            string validation = Validate(terms);
            if (validation != null) return validation;
            War war = WarById(terms.war);
            float proposerScore = war.Score * war.SideOf(terms.proposer);
            float pressure = Mathf.Min(25, FatigueValue(terms.recipient) * .5f);
            // Without a start month, whole years are converted at 12 months each.
            long warMonths = war.StartMonth > 0 ? _state.Time.TotalMonths - war.StartMonth : Math.Max(0, _state.Time.Year - war.StartYear) * CharterScore;
            float warWeariness = Mathf.Min(18, warMonths * .5f);
            float payment = terms.payGold ? terms.gold / 5f : 0;
            float charter = terms.tradeCharter && terms.recipient == war.Attacker ? CharterScore : 0;
            float willingness = proposerScore - Cost(terms) + pressure + warWeariness + payment + charter - 12;
            // The reply begins with the accept or reject word; Propose checks that prefix.
            return $"{(willingness >= 0 ? "接受" : "拒绝")} · 意愿 {willingness:+0.0;-0.0;0}（≥0接受）\n战分 {proposerScore:+0;-0;0} − 条款 {Cost(terms)} + 疲劳 {pressure:0.0} + 战期 {warWeariness:0.0} + 赔款诱因 {payment:0.0}" + (charter > 0 ? $" + 通商让步 {charter:0}" : "") + " − 继续作战意愿 12";
        }
        public string Propose(PeaceTerms terms)
        {
            string validation = Validate(terms);
            if (validation != null) return validation;
            // The JSON round trip stores a separate copy, so later edits to the caller's draft do
            // not change the offer.
            terms = JsonUtility.FromJson<PeaceTerms>(JsonUtility.ToJson(terms));
            if (terms.recipient == _state.PlayerNationId)
            {
                // Offers to the player wait for Respond and replace any earlier offer in the same
                // war; other recipients decide at once.
                _offers[terms.war] = terms;
                return "收到和平提案。";
            }
            string reply = Acceptance(terms);
            if (!reply.StartsWith("接受", StringComparison.Ordinal)) return reply;
            return Sign(terms);
        }
        public string Respond(int war, string actor, bool accept)
        {
            PeaceTerms terms = Offer(war);
            // Only the stored recipient can answer, and only the pending offer of that war.
            if (terms == null || terms.recipient != actor) return "没有可回应的提案。";
            if (accept) return Sign(terms);
            _offers.Remove(war);
            return "已拒绝提案，战争继续。";
        }
        /// <summary>
        /// Validates again because the state may have changed since the offer was stored.
        /// </summary>
        private string Sign(PeaceTerms terms)
        {
            string validation = Validate(terms);
            if (validation != null) return validation;
            War war = WarById(terms.war);
            string exiting = ExitingParticipant(war, terms);
            // Awards and the goal result are computed before occupations are removed, since both
            // read them.
            terms.awards = Conference(terms);
            terms.campaignResult = GoalResult(war, terms);
            HashSet<int> chosen = new HashSet<int>(terms.cede ?? Array.Empty<int>());
            List<int> returned = new List<int>();
            // Unceded provinces still held by the occupier go back to their original owners. Every
            // treaty occupation record is then dropped, including ceded ones that the awards
            // transfer below.
            foreach (WarOccupation hold in TreatyOccupations(war, terms).ToArray())
            {
                if (!chosen.Contains(hold.province) && _state.Map.GetProvinceById(hold.province)?.OwnerId == hold.occupier)
                {
                    Transfer(hold.province, hold.original);
                    returned.Add(hold.province);
                }
                _occupations.Remove(hold.province);
            }
            _state.Map.GetNation(Payer(terms)).Treasury -= terms.gold;
            if (terms.awards == null) _state.Map.GetNation(Payee(terms)).Treasury += terms.gold;
            else foreach (ConferenceShare share in terms.awards)
                {
                    foreach (int province in share.land) Transfer(province, share.country);
                    _state.Map.GetNation(share.country).Treasury += share.gold;
                    if (share.expansion > 0) _state.Diplomacy.AddAE(share.country, share.expansion);
                }
            terms.returnLand = returned.OrderBy(id => id).ToArray();
            // A separate peace gives a truce only between the exiting nation and the whole other
            // side.
            terms.attackers = exiting != null && war.SideOf(exiting) > 0 ? new[] { exiting } : war.Attackers.ToArray();
            terms.defenders = exiting != null && war.SideOf(exiting) < 0 ? new[] { exiting } : war.Defenders.ToArray();
            terms.signed = _state.Time.TotalMonths;
            // Truce expiry is measured in total months.
            terms.expires = terms.signed + terms.years * 12;
            // With a conference, expansion was already applied per share, so the treaty-level
            // value is zero.
            int expansion = terms.awards == null ? Expansion(terms) : 0;
            if (exiting == null) _state.Diplomacy.ConcludeTreaty(war, terms.proposer, terms.years, expansion);
            else _state.Diplomacy.ConcludeSeparatePeace(war, exiting, terms, expansion);
            if (terms.tradeCharter)
            {
                _state.Maritime.SignPeaceCharter(war.Attacker, war.Defender);
                if (terms.awards != null) foreach (ConferenceShare third in terms.awards)
                        if (third.charter && third.country != war.Attacker && third.country != war.Defender)
                            _state.Maritime.SignPeaceCharter(third.country, war.Defender);
            }
            PeaceTerms offer = Offer(terms.war);
            // A general treaty clears the war's pending offer; a separate one clears it only if
            // the exiting nation is party to it.
            if (exiting == null || offer?.proposer == exiting || offer?.recipient == exiting) _offers.Remove(terms.war);
            _treaties.Add(terms);
            _state.Armies.Advance(0);
            foreach (string tag in terms.attackers.Concat(terms.defenders))
                if (_state.Map.GetNation(tag) is Nation nation) _state.RecomputeResources(nation);
            return $"和约生效 · {(exiting == null ? "总和约" : _state.Diplomacy.Name(exiting) + " 退出")} · 割让 {chosen.Count} 省 · 撤出 {returned.Count} 省 · {PaymentText(terms)} · 停战 {terms.years} 年" + (string.IsNullOrEmpty(terms.campaignResult) ? "" : " · " + terms.campaignResult);
        }
        /// <summary>
        /// Order-independent pair key: ("B", "A") and ("A", "B") both give "A|B".
        /// </summary>
        private static string TrucePair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        public bool HasTruce(string a, string b) => TruceExpiry(a, b) > _state.Time.TotalMonths;
        /// <summary>
        /// Returns the latest expiry among treaties that put the two on opposite sides and were not
        /// broken for this pair; zero means no truce.
        /// </summary>
        public long TruceExpiry(string a, string b)
        {
            long until = 0;
            if (_state.HistoricalMode) return until;
            string key = TrucePair(a, b);
            foreach (PeaceTerms term in _treaties)
                if (term.expires > until && (term.broken == null || !term.broken.Contains(key))
                    && (term.attackers.Contains(a) && term.defenders.Contains(b) || term.attackers.Contains(b) && term.defenders.Contains(a))) until = term.expires;
            return until;
        }
        /// <summary>
        /// Only still-running treaties are marked, and each pair key is appended once.
        /// </summary>
        internal void BreakTruce(string a, string b)
        {
            string key = TrucePair(a, b);
            foreach (PeaceTerms term in _treaties)
                if (term.expires > _state.Time.TotalMonths && (term.attackers.Contains(a) && term.defenders.Contains(b) || term.attackers.Contains(b) && term.defenders.Contains(a))
                    && (term.broken == null || !term.broken.Contains(key))) term.broken = (term.broken ?? Array.Empty<string>()).Append(key).ToArray();
        }
        /// <summary>
        /// Does nothing for unknown provinces, unknown new owners or unchanged ownership.
        /// </summary>
        private void Transfer(int province, string owner)
        {
            Province changed = _state.Map.GetProvinceById(province);
            if (changed == null || changed.OwnerId == owner || _state.Map.GetNation(owner) == null) return;
            Nation previous = _state.Map.GetNation(changed.OwnerId);
            _state.Map.TransferProvince(province, owner);
            Nation nation = _state.Map.GetNation(owner);
            nation.IsAlive = true;
            // The receiver is revived, and this province becomes its capital if its recorded
            // capital is not among its provinces.
            if (!nation.OwnedProvinceIds.Contains(nation.CapitalProvinceId)) nation.CapitalProvinceId = province;
            if (previous != null)
            {
                // A previous owner left without provinces dies, and its capital is reset to 0.
                previous.IsAlive = previous.ProvinceCount > 0;
                if (previous.CapitalProvinceId == province) previous.CapitalProvinceId = previous.IsAlive ? previous.OwnedProvinceIds[0] : 0;
            }
            // Any rebel cell there is discarded, because cells belong to the owner they rose
            // against.
            _rebels.Remove(province);
            _state.MapDirty = true;
        }

        public static string Name(RebelFaction faction) => faction == RebelFaction.Separatists ? "分离派" : faction == RebelFaction.Nobles ? "地方贵族" : faction == RebelFaction.Mutiny ? "哗变军队" : "民变";
        public static string Demand(RebelFaction faction) => faction == RebelFaction.Separatists ? "归附或独立 · 须控制满 6 个月" : faction == RebelFaction.Nobles ? "地方自治 · 省份控制降至最多 65" : faction == RebelFaction.Mutiny ? "补发军饷 · 20 金" : "民生纾困 · 10 金";

        /// <summary>
        /// Monthly risk increment for a province. Example: control 60 adds 3.6, fatigue 40 adds
        /// 3.0, stability 45 adds 1.2 and a treasury under 10 adds 4. With no identity or unrest,
        /// relief is 2, so risk is 9.8, plus 3 per active neighbouring cell up to two.
        /// </summary>
        private float Pressure(Province p, Nation n, out RebelFaction faction, out string details)
        {
            ProvinceDevelopment.LocalEconomy economy = _state.Development.Economy(p, n.TechMask);
            // Garrisons count as relief only for the player's provinces.
            int garrison = ReferenceEquals(n, _state.Player) ? _state.Armies.Garrison(p.Id) : 0;
            float control = (100 - economy.Control) * .09f, fatigue = FatigueValue(n.Id) * .075f, instability = Mathf.Max(0, 55 - n.Stability) * .12f;
            float poverty = n.Treasury < 10 ? 4 : 0, recoveryPolicy = economy.Policy == IntegrationPolicy.Autonomy ? 6 : economy.Policy == IntegrationPolicy.TaxRelief ? 3 : 0;
            float civilRelief = TechnologyTree.CivilUnrestRelief(n.TechMask);
            float relief = civilRelief + 2 + Mathf.Min(garrison, GoalGold) * .3f + economy.ControlRecovery * .65f + recoveryPolicy;
            RebelCell existing = Cell(p.Id);
            string former = existing?.former;
            Province capital = _state.Map.GetProvinceById(n.CapitalProvinceId);
            bool distinctCulture = economy.Control <= 75 && capital != null && !string.IsNullOrEmpty(p.Culture) && !string.IsNullOrEmpty(capital.Culture) && p.Culture != capital.Culture;
            bool ethnicGrievance = distinctCulture || former != null && former != p.OwnerId && _state.Map.GetNation(former) != null;
            float identity = ethnicGrievance && economy.Control < 95 ? 6 : 0;
            float civilGrievance = _state.Civilians.Unrest(p.Id);
            float risk = control + fatigue + instability + poverty + identity + civilGrievance - relief;
            // Faction precedence: separatists if there is an ethnic grievance and control is under
            // 95, or prior risk is 65+ and still rising. Next, mutiny when broke with a garrison
            // of 3+ or in the capital. Then nobles for low control or stability in the capital or
            // a province of development 10+. Otherwise peasants.
            faction = ethnicGrievance && (economy.Control < 95 || (existing?.risk ?? 0) >= 65 && risk > 0) ? RebelFaction.Separatists
                : poverty > 0 && (garrison >= 3 || p.Id == n.CapitalProvinceId) ? RebelFaction.Mutiny
                : (economy.Control <= 75 || n.Stability < 35) && (p.Id == n.CapitalProvinceId || p.Development >= 10) ? RebelFaction.Nobles : RebelFaction.Peasants;
            int shared = RegionalNeighbors(p, faction);
            details = $"低控制 +{control:0.0} · 疲劳 +{fatigue:0.0} · 稳定 +{instability:0.0} · 财政 +{poverty:0} · 地方身份 +{identity:0} · 民生困苦 +{civilGrievance:0.0} · 邻省响应 +{shared * 3} · 缓解 −{relief:0.0}（含民生科技 {civilRelief:0}）";
            return risk + shared * 3;
        }
        /// <summary>
        /// Counts adjacent active cells of the same owner and faction whose province the owner
        /// still holds. Separatists must also share identity, and the count is capped at 2.
        /// </summary>
        private int RegionalNeighbors(Province province, RebelFaction faction)
        {
            int count = 0;
            foreach (int id in _state.Map.Adjacent(province.Id))
            {
                RebelCell c = Cell(id);
                if (c != null && c.owner == province.OwnerId && c.faction == faction && c.strength > 0 && _state.Map.GetProvinceById(id)?.OwnerId == c.owner && SameSeparatistIdentity(province, Cell(province.Id)?.former, c)) count++;
            }
            return Math.Min(2, count);
        }
        /// <summary>
        /// Non-separatist neighbours always match. If either side records a former owner, the
        /// formers must be equal; otherwise the provinces' cultures decide.
        /// </summary>
        private bool SameSeparatistIdentity(Province province, string former, RebelCell neighbor)
        {
            if (neighbor.faction != RebelFaction.Separatists) return true;
            if (!string.IsNullOrEmpty(former) || !string.IsNullOrEmpty(neighbor.former)) return former == neighbor.former;
            return province.Culture == _state.Map.GetProvinceById(neighbor.province)?.Culture;
        }
        /// <summary>
        /// Flood fill from the seed over adjacent active cells with the same owner and faction. In
        /// mature mode the seed and every member need 9+ months. Identity is compared against the
        /// cell being expanded, not the seed.
        /// </summary>
        public List<RebelCell> Region(int province, bool mature = false)
        {
            List<RebelCell> result = new List<RebelCell>();
            RebelCell seed = Cell(province);
            if (seed == null || seed.strength <= 0 || mature && seed.months < 9) return result;
            HashSet<int> seen = new HashSet<int> { province };
            result.Add(seed);
            for (int i = 0; i < result.Count; i++)
            {
                RebelCell cell = result[i];
                Province cellProvince = _state.Map.GetProvinceById(cell.province);
                foreach (int id in _state.Map.Adjacent(cell.province))
                {
                    if (seen.Contains(id)) continue;
                    RebelCell c = Cell(id);
                    if (c != null && c.strength > 0 && (!mature || c.months >= 9) && c.owner == seed.owner && c.faction == seed.faction && _state.Map.GetProvinceById(id)?.OwnerId == c.owner && SameSeparatistIdentity(cellProvince, cell.former, c)) { seen.Add(id); result.Add(c); }
                }
            }
            return result;
        }
        public string RiskText(Province p, Nation n)
        {
            float risk = Pressure(p, n, out RebelFaction faction, out string details);
            RebelCell state = Cell(p.Id);
            if (state != null && state.strength > 0)
            {
                List<RebelCell> region = Region(p.Id);
                return $"{Name(state.faction)} · 当地 {state.strength}k · 区域 {region.Count} 省 / {region.Sum(c => c.strength)}k · " + (state.Held ? "控制据点" : "集结活动") + $" · {Demand(state.faction)}";
            }
            // The cooldown text shows only while the province has no active rebels.
            if (state != null && state.cooldown > 0) return $"叛乱冷却 · 剩余 {state.cooldown} 月";
            return $"风险 {(state != null ? state.risk : 0):0}/100 · {risk:+0.0;-0.0;0}/月 · {Name(faction)}\n{details}";
        }
        /// <summary>
        /// Ends a whole connected rebellion on the owner's terms. Separatists take their provinces
        /// away, nobles cap control at 65, and others cost 20 (mutiny) or 10 gold per province: a
        /// 3-province mutiny costs 60.
        /// </summary>
        public string Concede(int province, string actor)
        {
            RebelCell seed = Cell(province);
            Nation owner = _state.Map.GetNation(actor);
            if (seed == null || seed.owner != actor || seed.strength <= 0 || owner == null || _state.Map.GetProvinceById(province)?.OwnerId != actor) return "没有可谈判的叛军。";
            List<RebelCell> region = Region(province);
            // Refused while any member province is the target of the pending assault.
            if (region.Any(member => _state.Armies.PendingAssault?.Destination.Id == member.province)) return "请先结束当前战场交战。";
            switch (seed.faction)
            {
                case RebelFaction.Separatists:
                    return SettleSeparatists(province, owner);
                case RebelFaction.Nobles:
                    foreach (RebelCell cell in region) _state.Development.LimitControl(cell.province, 65);
                    break;
                default:
                    int cost = (seed.faction == RebelFaction.Mutiny ? 20 : GoalGold) * region.Count;
                    if (owner.Treasury < cost) return $"国库不足，需 {cost} 金。";
                    owner.Treasury -= cost;
                    break;
            }
            // Resolving as won clears each cell and starts its cooldown.
            foreach (RebelCell cell in region) ResolveRebelBattle(cell.province, 0, true);
            _state.RecomputeResources(owner);
            return $"已接受派系条件，{region.Count} 省的同一派系结束叛乱。";
        }
        /// <summary>
        /// Only cells active for 9+ months take part. The seed's former owner receives them; if
        /// that nation is gone or dead, a new state needs at least two connected provinces.
        /// </summary>
        private string SettleSeparatists(int province, Nation owner)
        {
            List<RebelCell> region = Region(province, true);
            if (region.Count == 0) return "分离派需持续控制据点至少 6 个月。";
            Nation target = _state.Map.GetNation(region[0].former);
            bool creatingIndependence = target == null || !target.IsAlive;
            if (creatingIndependence)
            {
                if (region.Count < 2) return "无可归附国家。独立至少需要两个相连的成熟据点。";
                // The lowest province id names the new nation and becomes its capital, and its
                // army equals the total rebel strength.
                int capital = region.Min(cell => cell.province);
                target = _state.Map.EnsureNation("SEP_" + capital);
                target.NameZh = _state.Map.ProvLabel(capital) + " 自治国";
                target.NameEn = "Independent " + _state.Map.GetProvinceById(capital).Name;
                target.CapitalProvinceId = capital;
                target.Treasury = 20;
                target.Stability = 60;
                target.Army = region.Sum(cell => cell.strength);
                TechnologyTree.Initialize(target, owner.TechLevel);
            }
            // Transfer already removes each rebel cell, so only occupation records need clearing.
            foreach (RebelCell cell in region) { Transfer(cell.province, target.Id); _occupations.Remove(cell.province); }
            _state.Armies.Advance(0);
            _state.RecomputeResources(owner);
            _state.RecomputeResources(target);
            _state.RebuildSignificant();
            return creatingIndependence ? $"已承认{target.NameZh}独立，共 {region.Count} 省。" : $"已同意 {region.Count} 省归附{target.NameZh}。";
        }
        /// <summary>
        /// Returns the default roster when there are no active rebels. Example: nobles of strength
        /// 10 give 3 archers, 3 cavalry and 4 infantry.
        /// </summary>
        public TroopRoster RebelArmy(int province)
        {
            RebelCell state = Cell(province);
            if (state == null || state.strength <= 0) return default;
            int ranged = state.faction == RebelFaction.Peasants ? state.strength / 5 : state.strength / 3;
            int cavalry = state.faction == RebelFaction.Nobles ? state.strength / 3 : 0;
            return new TroopRoster { Infantry = state.strength - ranged - cavalry, Archers = ranged, Cavalry = cavalry };
        }
        public void ResolveRebelBattle(int province, int survivors, bool won)
        {
            RebelCell state = Cell(province);
            if (state == null || state.strength <= 0) return;
            // A lost battle always leaves at least 1 strength, so a defeat never ends the
            // rebellion.
            state.strength = won ? 0 : Math.Max(1, survivors);
            if (!won) return;
            // Victory resets risk and age and starts a 12-month cooldown before risk can build
            // again.
            state.risk = 0; state.months = 0; state.cooldown = CharterScore; state.faction = RebelFaction.None; _state.Trade.Invalidate();
        }

        /// <summary>
        /// Runs in order: goal-province control, fatigue, offer pruning, rebel risk and uprisings,
        /// then AI peace offers on every sixth month.
        /// </summary>
        public void AdvanceMonth()
        {
            if (_state.HistoricalMode) return;
            HashSet<string> active = new HashSet<string>();
            foreach (War war in _state.Diplomacy.AllWars)
                if (!war.Ended)
                {
                    active.UnionWith(war.Attackers); active.UnionWith(war.Defenders);
                    if (war.GoalProvince != 0)
                    {
                        // The goal counts as held only if an attacking-side occupier of this war
                        // still owns it on the map.
                        bool held = _occupations.TryGetValue(war.GoalProvince, out WarOccupation hold) && hold.war == war.Id && war.SideOf(hold.occupier) > 0 && _state.Map.GetProvinceById(war.GoalProvince)?.OwnerId == hold.occupier;
                        war.GoalMonths = held ? war.GoalMonths + 1 : 0;
                        // After two straight months of control, the score rises by 2 each month
                        // until GoalScore reaches 20.
                        if (war.GoalMonths >= 2 && war.GoalScore < 20) { war.GoalScore += 2; war.Score = Mathf.Clamp(war.Score + 2, -100, 100); }
                    }
                }
            // Every current war participant gets an account, so the duration charge applies from
            // the first month.
            foreach (string tag in active) Account(tag);
            foreach (WarFatigue state in _fatigue.Values)
            {
                Nation nation = _state.Map.GetNation(state.nation);
                if (nation == null) continue;
                bool war = active.Contains(state.nation);
                state.duration = war ? .7f : 0;
                state.fiscal = war && nation.Treasury < Math.Max(10, nation.Expenses * 2) ? .65f : 0;
                state.losses = Mathf.Min(12, state.pendingLosses);
                state.land = Mathf.Min(12, state.pendingLand);
                state.recovery = war ? 0 : Mathf.Min(1.65f, state.value);
                // Each month adds 0.7 duration, 0.65 if at war and short of gold, and up to 12
                // each from losses and land. In peace it recovers up to 1.65 per month, so 30
                // falls to 28.35.
                state.value = Mathf.Clamp(state.value + state.duration + state.fiscal + state.losses + state.land - state.recovery, 0, 100);
                state.pendingLosses = state.pendingLand = 0;
            }
            // Offers of ended wars are dropped here.
            foreach (int id in _offers.Keys.Where(id => WarById(id) == null).ToArray()) _offers.Remove(id);
            // Counts each owner's active cells in provinces it still owns; later code uses it both
            // to skip calm nations and to cap simultaneous uprisings.
            Dictionary<string, int> activeCells = new Dictionary<string, int>();
            foreach (RebelCell c in _rebels.Values)
                if (c.strength > 0 && _state.Map.GetProvinceById(c.province)?.OwnerId == c.owner)
                    activeCells[c.owner] = activeCells.TryGetValue(c.owner, out int held) ? held + 1 : 1;
            foreach (int id in _state.Map.LandProvinceIds)
            {
                Province province = _state.Map.GetProvinceById(id);
                // Provinces with a battle in progress are frozen for this month.
                if (_state.Armies.BattleProvince(id)) continue;
                Nation nation = _state.Map.GetNation(province.OwnerId);
                if (nation == null || !nation.IsAlive)
                    continue;
                RebelCell cell = Cell(id);
                // A cell raised against an earlier owner is discarded when the province changes
                // hands.
                if (cell != null && cell.owner != province.OwnerId)
                {
                    _rebels.Remove(id); 
                    cell = null;
                }
                if (cell != null && cell.strength > 0)
                {
                    cell.months++;
                    if (cell.months == 3) _state.RecomputeResources(nation);
                    // AI owners concede automatically once a rebellion reaches 9 months; the
                    // player must act.
                    if (!ReferenceEquals(nation, _state.Player) && cell.months >= 9) Concede(id, nation.Id);
                    continue;
                }
                if (cell != null && cell.cooldown > 0) { cell.cooldown--; continue; }
                // Stable, solvent, rested nations with no active rebels skip provinces that have
                // no cell.
                if (cell == null && nation.Treasury >= 10 && nation.Stability >= 55 && FatigueValue(nation.Id) < 20 && !activeCells.ContainsKey(nation.Id)) continue;
                float risk = Pressure(province, nation, out RebelFaction faction, out _);
                // A new cell is created only when the monthly risk is positive.
                if (cell == null) { if (risk <= 0) continue; _rebels[id] = cell = new RebelCell { province = id, owner = province.OwnerId }; }
                cell.risk = Mathf.Clamp(cell.risk + risk, 0, 100);
                activeCells.TryGetValue(cell.owner, out int ownerActiveCells);
                // An active same-faction neighbour lowers the uprising threshold from 100 to 80.
                // An owner with 3 active cells gets no new uprisings.
                float threshold = RegionalNeighbors(province, faction) > 0 ? 80 : 100;
                if (cell.risk >= threshold && ownerActiveCells < 3)
                {
                    // Strength is 4 + manpower/2 + fatigue/20, clamped to 4..14: manpower 6 and
                    // fatigue 45 give 4 + 3 + 2 = 9.
                    cell.strength = Mathf.Clamp(4 + province.BaseManpower / 2 + Mathf.FloorToInt(FatigueValue(nation.Id) / 20), 4, 14);
                    cell.faction = faction; activeCells[cell.owner] = ownerActiveCells + 1;
                }
            }
            if (_state.Time.TotalMonths % 6 != 0 || _state.Armies.PendingAssault != null) return;
            foreach (War war in _state.Diplomacy.AllWars.ToArray())
            {
                // Only wars at least two calendar years old with no pending offer are considered.
                if (war.Ended || _state.Time.Year - war.StartYear < 2 || _offers.ContainsKey(war.Id)) continue;
                // The attacker proposes unless the player is the attacker; then the defender
                // proposes, so the player is always the recipient.
                string proposer = war.Attacker == _state.PlayerNationId ? war.Defender : war.Attacker;
                string recipient = proposer == war.Attacker ? war.Defender : war.Attacker;
                if (war.Involves(_state.PlayerNationId) && recipient != _state.PlayerNationId) continue;
                // The AI proposes only once its own fatigue reaches 24.
                if (FatigueValue(proposer) < 24) continue;
                // It demands 20 gold when its side leads by 25 or more and the recipient can pay
                // 20.
                int gold = war.Score * war.SideOf(proposer) >= 25 && (_state.Map.GetNation(recipient)?.Treasury ?? 0) >= 20 ? 20 : 0;
                PeaceTerms terms = new PeaceTerms { war = war.Id, proposer = proposer, recipient = recipient, years = 5, gold = gold };
                PreferCampaignTerms(war, terms);
                if (Validate(terms) == null) Propose(terms);
            }
        }
        /// <summary>
        /// Sorted so the same state always writes the same save output.
        /// </summary>
        public ConflictSave Export() => new ConflictSave
        {
            fatigue = _fatigue.Values.OrderBy(f => f.nation, StringComparer.Ordinal).ToArray(),
            occupations = _occupations.Values.OrderBy(o => o.province).ToArray(),
            rebels = _rebels.Values.OrderBy(c => c.province).ToArray(),
            treaties = _treaties.ToArray(), offers = _offers.Values.OrderBy(t => t.war).ToArray()
        };
        /// <summary>
        /// Clears everything first, so a null save or historical mode leaves the layer empty.
        /// </summary>
        public void Restore(ConflictSave save)
        {
            _fatigue.Clear(); _occupations.Clear(); _rebels.Clear(); _offers.Clear(); _treaties.Clear();
            if (save == null || _state.HistoricalMode) return;
            foreach (WarFatigue f in save.fatigue ?? Array.Empty<WarFatigue>()) if (f != null && !string.IsNullOrEmpty(f.nation)) _fatigue[f.nation] = f;
            // Occupations and offers of wars that have ended are dropped, as are rebel cells whose
            // province changed owner.
            foreach (WarOccupation o in save.occupations ?? Array.Empty<WarOccupation>()) if (o != null && WarById(o.war) != null) _occupations[o.province] = o;
            foreach (RebelCell c in save.rebels ?? Array.Empty<RebelCell>()) if (c != null && c.owner != null && _state.Map.GetProvinceById(c.province)?.OwnerId == c.owner) _rebels[c.province] = c;
            // Treaties without both side lists are skipped because truce lookups read them.
            foreach (PeaceTerms t in save.treaties ?? Array.Empty<PeaceTerms>()) if (t != null && t.attackers != null && t.defenders != null) _treaties.Add(t);
            foreach (PeaceTerms t in save.offers ?? Array.Empty<PeaceTerms>()) if (t != null && WarById(t.war) != null) _offers[t.war] = t;
        }
    }
}

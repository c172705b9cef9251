/*
 * Keeps every nation-pair diplomatic state in maps and sets keyed by an ordered "a|b" pair string,
 * plus per-nation aggressive expansion, a list of live wars and lists of envoys, aid and
 * guarantees. Once a year ApplyHistoricalDiplomacy turns data-table rows whose year range covers
 * the current year into real alliances, marriages, relation shifts, truces or wars, and undoes
 * them when the range ends. Wars are opened either by DeclareWar (checked and penalised, for the
 * player) or DeclareWarSilent (for AI and history), and every ending path goes through EndWar,
 * which truces each attacker with each defender. MonthlyTickCore decays relations and expansion,
 * prunes dead war participants and then runs random AI diplomacy. Historical bookkeeping is
 * exported and restored through content hashes of rows, so LoadDiplomacyRows must have run before
 * any row index means anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// 外交与战争：关系(-200..200)、协定、宣战/停战、和谈、效果执行。
    /// </summary>
    public class DiplomacySystem
    {
        /// <summary>
        /// Shared game state; Map, Year, the conflict, trade, maritime and empire subsystems are
        /// all reached through it, and most methods read it without a null check, so the system
        /// expects a non-null GameState.
        /// </summary>
        private readonly GameState _state;
        /// <summary>
        /// Values are kept within -200..200 by AddRelation; a pair with no entry reads as 0 in
        /// GetRelation.
        /// </summary>
        private readonly Dictionary<string, float> _rel = new Dictionary<string, float>();     // 无序对 -> 关系
        /// <summary>
        /// IsTruce treats a pair as at truce while the current year is strictly below the stored
        /// year; a local entry is checked before the conflict system's own truces.
        /// </summary>
        private readonly Dictionary<string, int> _truce = new Dictionary<string, int>();     // 无序对 -> 停战截至年
        /// <summary>
        /// Holds pair keys from Key; CallAllies and RelevantTo split them back on '|' to find the
        /// partner.
        /// </summary>
        private readonly HashSet<string> _allies = new HashSet<string>();                    // 军事同盟
        /// <summary>
        /// A marriage here is enough for HasCasusBelli and lowers AllianceThreshold by 8.
        /// </summary>
        private readonly HashSet<string> _marriage = new HashSet<string>();                 // 王室联姻（继承宣称）
        private readonly HashSet<string> _nap = new HashSet<string>();                          // 互不侵犯条约
        /// <summary>
        /// Keyed by a single nation tag, not a pair; AddAE clamps to 0..300 and the monthly tick
        /// removes 0.6 per month.
        /// </summary>
        private readonly Dictionary<string, float> _ae = new Dictionary<string, float>();     // 侵略扩张 0..300
        /// <summary>
        /// Only live wars should stay here: EndWar removes a war at once, and the monthly tick
        /// drops any war flagged Ended.
        /// </summary>
        private readonly List<War> _wars = new List<War>();
        private int _nextWarId = 1;  // 战争唯一号，跨战争结束不复用
        public int DeclaredWarCount;  // cumulative — survives the immediate EndWar cleanup that would reset a live-list count
        /// <summary>
        /// Created without a seed, so AI alliance calls, war choices and envoy picks differ from
        /// run to run.
        /// </summary>
        private System.Random _rng = new System.Random();

        /// <summary>
        /// Gold moved per aid payment; OfferAid also requires the payer to hold at least this much
        /// before committing.
        /// </summary>
        public const int AidPayment = 5;
        /// <summary>
        /// Number of monthly aid payments per commitment; AllianceThreshold also reuses this value
        /// as the extra relation needed when the target dwarfs the sender.
        /// </summary>
        public const int AidMonths = 12;

        // 从 diplomacy.tsv 装载的史料外交关系
        public readonly List<DiploRow> DiploRows = new List<DiploRow>();
        /// <summary>
        /// Maps a row index to the War that row is bound to; a null value is kept when a restored
        /// row's war could not be found, so the row counts as handled without ending anything on
        /// revert.
        /// </summary>
        private readonly Dictionary<int, War> _diploHistoricalWars = new Dictionary<int, War>();
        /// <summary>
        /// Indexes into DiploRows for rows currently in force; they only stay valid because rows
        /// are loaded once and never reordered.
        /// </summary>
        private readonly HashSet<int> _diploApplied = new HashSet<int>();
        /// <summary>
        /// Alliances that the historical layer itself created; reverting a row removes an alliance
        /// only if its key is in this set, so alliances made before or outside the layer survive.
        /// </summary>
        private readonly HashSet<string> _diploHistAllies = new HashSet<string>();
        /// <summary>
        /// Marriages created by the historical layer, used by RevertDiploRow in the same way as the
        /// historical alliance set.
        /// </summary>
        private readonly HashSet<string> _diploHistMarriage = new HashSet<string>();
        /// <summary>
        /// Set before parsing begins, so a missing or unreadable file is never read again.
        /// </summary>
        private bool _diploRowsLoaded;

        public DiplomacySystem(GameState state) { _state = state; }

        // Historical diplomacy is the campaign's authored causal layer, so its
        // currently active rows are state rather than evidence to infer back from
        // vanished war objects, marriages, or allies.
        public string HistoricalRowKey(DiploRow r)
        {
            // A null row maps to the empty string rather than a hash.
            if (r == null) return "";
            // Note and Source are left out of the identity, so editing those columns does not
            // change a row's key; two rows with identical years, tags and relation share one key.
            var parts = new[] {
                r.YearFrom.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.YearTo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.TagA ?? "", r.TagB ?? "", r.Relation ?? ""
            };
            // Each field is framed as its UTF-8 byte length, a colon and the text, so field
            // boundaries cannot shift: tags "AB","C" give "2:AB1:C" while "A","BC" give "1:A2:BC".
            var ambiguity_free = new System.Text.StringBuilder();
            foreach (var p in parts) ambiguity_free.Append(System.Text.Encoding.UTF8.GetByteCount(p)).Append(':').Append(p);
            // The framed text is hashed with SHA-256 and written as 64 lowercase hex characters
            // with the dashes removed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ambiguity_free.ToString()))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Turns the applied index set into a set of row keys, so rows sharing a key collapse into
        /// one entry; the result is ordinally sorted so the output is stable.
        /// </summary>
        public string[] ExportHistoricalAppliedRows()
        {
            // Loading first guarantees the stored indexes point at the rows they were taken from.
            LoadDiplomacyRows();
            var keys = new HashSet<string>();
            foreach (var idx in _diploApplied)
                if (idx >= 0 && idx < DiploRows.Count) keys.Add(HistoricalRowKey(DiploRows[idx]));
            return SortedHistoricalKeys(keys);
        }
        /// <summary>
        /// Maps each bound row key to its war's Id, or -1 when the binding is null; if two rows
        /// share a key the later index overwrites the earlier one.
        /// </summary>
        public Dictionary<string, int> ExportHistoricalWarIds()
        {
            LoadDiplomacyRows();
            var result = new Dictionary<string, int>();
            foreach (var kv in _diploHistoricalWars)
                if (kv.Key >= 0 && kv.Key < DiploRows.Count) result[HistoricalRowKey(DiploRows[kv.Key])] = kv.Value == null ? -1 : kv.Value.Id;
            return result;
        }
        /// <summary>
        /// Ordinal comparison keeps the order independent of the machine's culture settings.
        /// </summary>
        private static string[] SortedHistoricalKeys(HashSet<string> keys)
        {
            var sorted = new List<string>(keys);
            sorted.Sort(StringComparer.Ordinal);
            return sorted.ToArray();
        }
        /// <summary>
        /// These sets already hold pair keys, not hashes, so they are sorted and returned as they
        /// are.
        /// </summary>
        public string[] ExportHistoricalAllies() { return SortedHistoricalKeys(_diploHistAllies); }
        public string[] ExportHistoricalMarriages() { return SortedHistoricalKeys(_diploHistMarriage); }
        /// <summary>
        /// Clears only the bookkeeping; live alliances, marriages and wars stay as they are.
        /// </summary>
        public void ResetHistoricalBindings()
        {
            _diploApplied.Clear(); _diploHistoricalWars.Clear(); _diploHistAllies.Clear(); _diploHistMarriage.Clear();
        }
        /// <summary>
        /// Rebuilds the bookkeeping from saved keys and expects wars, alliances and marriages to be
        /// restored already. In legacy mode every row whose range covers the current year counts as
        /// applied; otherwise a row counts if its key was saved as applied or has a saved war id.
        /// Saved owned alliances and marriages are kept only where the pair still exists in the
        /// live sets.
        /// </summary>
        public void RestoreHistoricalBindings(string[] appliedRows, Dictionary<string, int> warIds,
            string[] ownedAllies, string[] ownedMarriages, bool legacy)
        {
            LoadDiplomacyRows();
            ResetHistoricalBindings();
            var applied = new HashSet<string>(appliedRows ?? Array.Empty<string>());
            for (int idx = 0; idx < DiploRows.Count; idx++)
            {
                var row = DiploRows[idx];
                string key = HistoricalRowKey(row);
                // This only tests whether the key has a saved war id; the id itself is read again
                // below when the war is looked up.
                bool currentBinding = !legacy && warIds != null && warIds.TryGetValue(key, out int warId);
                // Example: a legacy save in 1500 marks a 1494..1559 row as applied, while a
                // 1501..1510 row waits for ApplyHistoricalDiplomacy.
                bool shouldApply = legacy ? Year >= row.YearFrom && Year <= row.YearTo : applied.Contains(key) || currentBinding;
                if (!shouldApply) continue;
                _diploApplied.Add(idx);
                if (row.Relation != "war") continue;
                War historicalWar = null;
                if (!legacy && warIds != null && warIds.TryGetValue(key, out int restoredWarId)) {
                    // Only a live war with the saved Id is rebound; an ended or absent war leaves
                    // the binding null.
                    foreach (var w in _wars) if (w != null && w.Id == restoredWarId && !w.Ended) { historicalWar = w; break; }
                }
                // The null entry still matters: RevertDiploRow finds it, ends nothing and removes
                // it.
                _diploHistoricalWars[idx] = historicalWar;
            }
            // Legacy saves carry no owned lists, so their alliances and marriages are never marked
            // as historical and later reverts leave them in place.
            if (legacy) return;
            if (ownedAllies != null) foreach (var key in ownedAllies) if (key != null && _allies.Contains(key)) _diploHistAllies.Add(key);
            if (ownedMarriages != null) foreach (var key in ownedMarriages) if (key != null && _marriage.Contains(key)) _diploHistMarriage.Add(key);
        }

        private WorldMap Map => _state.Map;
        /// <summary>
        /// Read from the game clock on every use, so each check sees the current year.
        /// </summary>
        private int Year => _state.Time.Year;

        /// <summary>
        /// Parses the table once and returns the row count: comment lines starting with '#', blank
        /// lines, lines with fewer than six tab fields, unparseable or reversed years, and empty or
        /// identical tags are skipped, and the seventh field is optional.
        /// </summary>
        public int LoadDiplomacyRows()
        {
            if (_diploRowsLoaded) return DiploRows.Count;
            _diploRowsLoaded = true;
            try
            {
                string p = Path.Combine(WorldMap.DataDir, "diplomacy.tsv");
                // A missing file returns 0; the loaded flag is already set, so
                // ApplyHistoricalDiplomacy will call again but never reread.
                if (!File.Exists(p)) return 0;
                foreach (string raw in File.ReadAllLines(p, System.Text.Encoding.UTF8))
                {
                    if (string.IsNullOrEmpty(raw) || raw[0] == '#') continue;
                    string[] f = raw.Split('\t');
                    if (f.Length < 6) continue;
                    // Example: "1500\t1490\t..." is dropped because the start year is after the
                    // end year; equal years give a one-year row.
                    if (!int.TryParse(f[0], out int yf) || !int.TryParse(f[1], out int yt) || yf > yt) continue;
                    var row = new DiploRow { YearFrom = yf, YearTo = yt, TagA = f[2], TagB = f[3],
                        Relation = f[4], Note = f[5], Source = f.Length > 6 ? f[6] : "" };
                    // Tags are compared as raw text here, so two different tags that resolve to
                    // the same nation still pass and are rejected later in ApplyDiploRow.
                    if (row.TagA.Length == 0 || row.TagB.Length == 0 || row.TagA == row.TagB) continue;
                    DiploRows.Add(row);
                }
                Debug.Log("[Diplomacy] diplomacy.tsv rows=" + DiploRows.Count);
            }
            catch (Exception ex) { Debug.LogWarning("[Diplomacy] load failed: " + ex.Message); }
            return DiploRows.Count;
        }

        /// <summary>每年调用：把史料覆盖年份内的关系转为实际外交，覆盖期过后撤销。</summary>
        public void ApplyHistoricalDiplomacy(bool initial)
        {
            // Rows are loaded lazily on the first call; with no rows at all the method does
            // nothing.
            if (DiploRows.Count == 0 && LoadDiplomacyRows() == 0) return;
            int year = Year;
            // Outside historical mode nothing is applied and the second loop retires every row
            // still marked applied.
            bool enforce = _state != null && _state.HistoricalMode;
            int applied = 0, retired = 0;
            for (int i = 0; i < DiploRows.Count; i++)
            {
                var r = DiploRows[i];
                if (enforce && year >= r.YearFrom && year <= r.YearTo && !_diploApplied.Contains(i))
                {
                    if (ApplyDiploRow(r, i)) { _diploApplied.Add(i); applied++; }
                    // else: persistent, unresolved row — will be retried each subsequent year
                    // until the war the historical record requires actually exists.
                }
            }
            // Retiring runs after all applying so that a row newly applied this year still counts
            // as cover: in 1511 an ally row 1511..1520 is applied first, then retiring the
            // 1500..1510 row for the same pair finds that cover and keeps the alliance.
            for (int i = 0; i < DiploRows.Count; i++)
            {
                var r = DiploRows[i];
                bool inRange = enforce && year >= r.YearFrom && year <= r.YearTo;
                if (!inRange && _diploApplied.Contains(i))
                {
                    RevertDiploRow(r, i);
                    _diploApplied.Remove(i);
                    retired++;
                }
            }
            // Only the initial call logs, so the yearly calls stay quiet.
            if (initial && (applied > 0 || retired > 0))
                Debug.Log("[Diplomacy] 史料外交关系 " + year + " 年：套用 " + applied + " 条 / 解除 " + retired + " 条（共 " + DiploRows.Count + " 条）");
        }

        /// <summary>建立一条史料关系。返回 false 表示本年尚不能落实（如双方尚存或战争尚未成立），
        /// 该记录在之后的年份重试。</summary>
        private bool ApplyDiploRow(DiploRow r, int rowIndex)
        {
            // Tags go through the map's historical resolver, and all keys below use the resolved
            // nation ids rather than the raw tags.
            Nation na = Map.ResolveHistoricalNation(r.TagA);
            Nation nb = Map.ResolveHistoricalNation(r.TagB);
            // A missing, dead or merged-into-one pair returns false, so the row is retried the
            // next year.
            if (na == null || nb == null || !na.IsAlive || !nb.IsAlive || na.Id == nb.Id) return false;
            string k = Key(na.Id, nb.Id);
            switch (r.Relation)
            {
                case "ally":
                    // Add fails for a pair that is already allied, so no bonus is given and the
                    // alliance is not marked historical, which keeps a revert from removing it.
                    if (_allies.Add(k)) { _diploHistAllies.Add(k); AddRelation(na.Id, nb.Id, 30f); }
                    break;
                case "royal_marriage":
                    if (_marriage.Add(k)) {
                        _diploHistMarriage.Add(k);
                        AddRelation(na.Id, nb.Id, 25f);
                    }
                    break;
                // Trade, tributary and rival rows are one-off relation shifts that RevertDiploRow
                // reverses with the opposite sign; because of clamping and monthly decay the old
                // value is not restored exactly, e.g. 190 + 15 clamps to 200 and the revert leaves
                // 185.
                case "trade":
                    AddRelation(na.Id, nb.Id, 15f);
                    break;
                case "tributary":
                    AddRelation(na.Id, nb.Id, 20f);
                    break;
                case "rival":
                    AddRelation(na.Id, nb.Id, -40f);
                    break;
                case "truce":
                    // The truce runs to five years past the row's last year and never shortens a
                    // later truce: a 1520..1525 row gives 1530.
                    _truce[k] = Mathf.Max(TruceUntil(na.Id, nb.Id), r.YearTo + 5);
                    break;
                case "war":
                    // Any live war with the two on opposite sides, in any role, is reused rather
                    // than opening a second one.
                    var war = WarBetween(na.Id, nb.Id);
                    if (war == null)
                    {
                        // 同盟双方不开战：等待同盟解除后再重试。
                        if (IsAllied(na.Id, nb.Id)) return false;
                        // DeclareWarSilent can still decline, for a system identity for example,
                        // so the war is looked up again rather than assumed.
                        DeclareWarSilent(na.Id, nb.Id);
                        war = WarBetween(na.Id, nb.Id);
                    }
                    // A failed declaration returns false and the row is retried the next year.
                    if (war == null || war.Ended) return false;
                    _diploHistoricalWars[rowIndex] = war;
                    break;
            }
            // An unknown relation string falls through and the row still counts as applied.
            return true;
        }

        /// <summary>When the final row for a relation window retires, remove only bindings that did not
        /// predate the historical layer and no other covering row still depends on (Habsburg-Valois!).</summary>
        private bool HistoricalRelationStillCovered(string relation, string key, int excludingIndex)
        {
            // Outside historical mode nothing counts as cover. Otherwise it looks for another
            // applied row with the same relation whose range covers the current year and whose
            // resolved pair key matches; unresolved tags fall back to raw text exactly as
            // RevertDiploRow does, so both build the same key.
            if (_state == null || !_state.HistoricalMode) return false;
            foreach (int other in _diploApplied)
            {
                if (other == excludingIndex || other < 0 || other >= DiploRows.Count) continue;
                var candidate = DiploRows[other];
                if (candidate.Relation != relation || Year < candidate.YearFrom || Year > candidate.YearTo) continue;
                var a = Map.ResolveHistoricalNation(candidate.TagA);
                var b = Map.ResolveHistoricalNation(candidate.TagB);
                if (Key(a != null ? a.Id : candidate.TagA, b != null ? b.Id : candidate.TagB) == key) return true;
            }
            return false;
        }

        private void RevertDiploRow(DiploRow r, int rowIndex)
        {
            Nation na = Map.ResolveHistoricalNation(r.TagA);
            Nation nb = Map.ResolveHistoricalNation(r.TagB);
            // If a nation no longer resolves, the raw tag is used, so the key only matches the one
            // built at apply time when the tag still resolves to the same id or equals it.
            string a = na != null ? na.Id : r.TagA;
            string b = nb != null ? nb.Id : r.TagB;
            string k = Key(a, b);
            switch (r.Relation)
            {
                case "ally":
                    // The alliance is dropped only when no other row covers it and the historical
                    // layer created it; the order means a still-covered alliance stays marked
                    // historical.
                    if (!HistoricalRelationStillCovered("ally", k, rowIndex) &&
                        _diploHistAllies.Remove(k)) _allies.Remove(k);
                    break;
                case "royal_marriage":
                    if (!HistoricalRelationStillCovered("royal_marriage", k, rowIndex) &&
                        _diploHistMarriage.Remove(k)) _marriage.Remove(k);
                    break;
                case "trade":
                    // Reverses the +15 given at apply time.
                    AddRelation(a, b, -15f); break;
                case "tributary":
                    AddRelation(a, b, -20f); break;
                case "rival":
                    AddRelation(a, b, 40f); break;
                case "truce":
                    // The truce is removed only if it has not been pushed past this row's end plus
                    // five: a peace in 1528 with a five-year truce sets 1533, which is kept.
                    if (TruceUntil(a, b) <= r.YearTo + 5) _truce.Remove(k);
                    break;
                case "war":
                    // The bound war ends with a five-year truce only if no other applied, in-range
                    // row is bound to the same War object and the war is still live and listed.
                    if (_diploHistoricalWars.TryGetValue(rowIndex, out War hw))
                    {
                        _diploHistoricalWars.Remove(rowIndex);
                        bool stillNeeded = false;
                        foreach (var other in _diploHistoricalWars)
                            if (hw != null && other.Value != null && other.Key >= 0 && other.Key < DiploRows.Count)
                            {
                                var candidate = DiploRows[other.Key];
                                if (_diploApplied.Contains(other.Key) && ReferenceEquals(other.Value, hw) && _state.HistoricalMode && Year >= candidate.YearFrom && Year <= candidate.YearTo) { stillNeeded = true; break; }
                            }
                        // The list check skips a war that an earlier peace already removed through
                        // EndWar.
                        if (!stillNeeded && hw != null && !hw.Ended && _wars.Contains(hw)) EndHistoricalWar(hw, 5);
                    }
                    break;
            }
        }

        /// <summary>Applies a battle result to the score of the war between the two nations.</summary>
        public bool ApplyBattleResult(string tagA, string tagB, bool aWon, float magnitude)
        {
            // Observers change nothing, and a result between nations not at war is ignored.
            if (_state.IsObserver) return false;
            var war = WarBetween(tagA, tagB); if (war == null) return false;
            // Score is kept from the attackers' side, matching OfferPeace, where side > 0 faces
            // the Defender. Example: tagA is a defender (side -1) and wins with magnitude 10, so
            // winner is -1 and Score falls by 10.
            float winner = war.SideOf(tagA) * (aWon ? 1f : -1f);
            // BattleScore builds up without a limit, while Score below is held to -100..100.
            war.BattleScore += winner * magnitude;
            war.Score = Mathf.Clamp(war.Score + (winner * magnitude), -100f, 100f);
            return true;
        }

        private bool IsSystemEndpoint(string tag)
        {
            // A tag counts as a system identity if it is one itself or if its nation's FormedTag
            // is one.
            Nation node = Map.GetNation(tag);
            return WorldMap.IsSystemIdentity(tag) || node != null && WorldMap.IsSystemIdentity(node.FormedTag);
        }
        public void SetVassal(string vassalTag, string overlordTag)
        {
            // Vassalage is refused for system identities, a missing vassal, self-vassalage and,
            // with a notice, when the empire blocks it for that year.
            if (IsSystemEndpoint(vassalTag) || IsSystemEndpoint(overlordTag)) return; // 制度身份不参与附庸关系
            var v = Map.GetNation(vassalTag); if (v == null || vassalTag == overlordTag) return;
            if (_state != null && _state.Hre != null && _state.Hre.BlocksOrdinaryVassalage(overlordTag, vassalTag, Year)) {
                _state.LastNotice = "神圣罗马帝国成员保留自身法律与军队，不能如此附庸化。"; return;
            }
            // Historical ownership of the vassal is cleared before the new overlord is set.
            if (_state != null) _state.ForgetHistoricalVassalOwnership(v.Id);
            v.OverlordTag = overlordTag; if (_state != null) _state.MapDirty = true;
            // 封臣与新领主之间的战争以白和平 + 5 年停战结束。
            var wars = WarsOf(vassalTag);
            for (int i = wars.Count - 1; i >= 0; i--) {
                var w = wars[i];
                // Only the leading Attacker or Defender is compared with the new overlord, and
                // OfferPeace returns without effect in observer mode.
                if (w.Attacker == overlordTag || w.Defender == overlordTag) OfferPeace(w, vassalTag, "white");
            }
        }
        /// <summary>强制和平：参战一方立即结束战争，全体交战国互相停战。</summary>
        public bool ForcePeace(War w, string byTag, int truceYears)
        {
            // The caller must be a participant; the war ends with truces for every
            // attacker-defender pair.
            if (w == null || w.Ended || w.SideOf(byTag) == 0) return false;
            EndWar(w, byTag, null, truceYears);
            if (_state != null) _state.MapDirty = true;
            return true;
        }

        private void EndHistoricalWar(War w, int truceYears)
        {
            // Historical wars end without any participant check and without any payment.
            if (w == null || w.Ended) return;
            EndWar(w, null, null, truceYears); if (_state != null) _state.MapDirty = true;
        }
        public bool ForceAlliance(string a, string b)
        {
            // Has no observer or contact checks, and the alliance it makes is not marked
            // historical, so history reverts never remove it.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return false;
            if (_allies.Contains(Key(a, b))) return false;
            _allies.Add(Key(a, b)); AddRelation(a, b, 15f); return true;
        }
        /// <summary>
        /// These accessors hand out the live collections, so changes made through them act directly
        /// on diplomacy; pair keys written through them must follow Key's "a|b" form.
        /// </summary>
        public Dictionary<string,float> RawRelations { get { return _rel; } }
        public Dictionary<string,float> RawAE { get { return _ae; } }
        public Dictionary<string,int> RawTruces { get { return _truce; } }
        public HashSet<string> RawAllies { get { return _allies; } }
        public HashSet<string> RawNaps { get { return _nap; } }
        public HashSet<string> RawMarriages { get { return _marriage; } }
        public List<War> AllWars { get { return _wars; } }
        /// <summary>
        /// After a restore this must be set above every restored war Id so that new wars get unique
        /// ids.
        /// </summary>
        public int NextWarId { get { return _nextWarId; } set { _nextWarId = value; } }

        // ---------------- 关系 ----------------
        public List<War> Wars { get { return _wars; } }

        /// <summary>
        /// Orders the two tags ordinally so either argument order gives the same key:
        /// Key("FRA","ENG") and Key("ENG","FRA") are both "ENG|FRA".
        /// </summary>
        private static string Key(string a, string b) { return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a; }

        public float GetRelation(string a, string b) { float v; return _rel.TryGetValue(Key(a, b), out v) ? v : 0f; }
        public void AddRelation(string a, string b, float delta)
        {
            var k = Key(a, b);
            float v; _rel.TryGetValue(k, out v);
            // A missing pair starts at 0; example 195 + 12 clamps to 200.
            _rel[k] = Mathf.Clamp(v + delta, -200f, 200f);
        }

        public bool IsAllied(string a, string b) { return _allies.Contains(Key(a, b)); }
        public bool HasMarriage(string a, string b) { return _marriage.Contains(Key(a, b)); }
        public bool HasNap(string a, string b) { return _nap.Contains(Key(a, b)); }

        public bool IsTruce(string a, string b)
        {
            // A truce lasting until 1530 is active through 1529 and over in 1530; without a local
            // truce the conflict system's truces are checked.
            int until; if (_truce.TryGetValue(Key(a, b), out until) && Year < until) return true;
            return _state.Conflict.HasTruce(a, b);
        }
        public int TruceUntil(string a, string b)
        {
            // Returns 0 when the pair has no local truce, which any max() comparison treats as no
            // truce.
            int until; return _truce.TryGetValue(Key(a, b), out until) ? until : 0;
        }

        public float GetAE(string tag) { float v; return _ae.TryGetValue(tag, out v) ? v : 0f; }

        // ---------------- 战争查询 ----------------
        public War WarBetween(string a, string b)
        {
            // Returns the first live war with the two on opposite sides; co-belligerents on the
            // same side do not match.
            for (int i = 0; i < _wars.Count; i++)
                if (!_wars[i].Ended && _wars[i].OppositeSides(a, b)) return _wars[i];
            return null;
        }
        public bool AtWar(string a, string b) { return WarBetween(a, b) != null; }
        public List<War> WarsOf(string tag)
        {
            var list = new List<War>();
            // Builds a new list on each call, so callers may end wars while iterating over it.
            for (int i = 0; i < _wars.Count; i++) if (!_wars[i].Ended && _wars[i].Involves(tag)) list.Add(_wars[i]);
            return list;
        }

        // Casus belli: marriage claim or directly adjacent land.
        public bool HasCasusBelli(string a, string b)
        {
            // A marriage gives a claim anywhere; otherwise only a shared land border does.
            if (HasMarriage(a, b)) return true;
            return ShareBorder(a, b);
        }
        public bool ShareBorder(string a, string b)
        {
            // Scans only a's provinces for a neighbouring province owned by b, so an unknown a
            // returns false.
            Nation na = Map.GetNation(a); if (na == null) return false;
            for (int i = 0; i < na.OwnedProvinceIds.Count; i++)
            {
                var adj = Map.Adjacent(na.OwnedProvinceIds[i]);
                for (int k = 0; k < adj.Length; k++)
                {
                    var p = Map.GetProvinceById(adj[k]);
                    if (p != null && p.OwnerId == b) return true;
                }
            }
            return false;
        }

        // ---------------- 玩家外交行动 ----------------
        internal readonly List<Envoy> Envoys = new List<Envoy>();

        /// <summary>
        /// Each sender has at most one envoy, and lookups use the sender alone.
        /// </summary>
        public Envoy EnvoyOf(string sender) { return Envoys.Find(e => e.sender == sender); }
        /// <summary>
        /// Returns null when contact is allowed, otherwise a refusal message; observer mode is
        /// checked first, then same or dead nations, then an ongoing war.
        /// </summary>
        private string ContactError(string sender, string target)
        {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (sender == target || Map.GetNation(sender)?.IsAlive != true || Map.GetNation(target)?.IsAlive != true) return "请选择另一个现存国家。";
            return AtWar(sender, target) ? "双方正在交战，须先议和。" : null;
        }
        /// <summary>
        /// Moves 25 gold from sender to target and adds 12 relation; a pair at 195 is accepted and
        /// ends at 200.
        /// </summary>
        public string SendGift(string player, string target)
        {
            var refusal = ContactError(player, target); if (refusal != null) return refusal;
            // ContactError has already confirmed that both nations exist and are alive.
            var p = Map.GetNation(player);
            if (GetRelation(player, target) >= 200f) return "关系已达上限";
            if (p.Restructuring) return "破产整顿期间暂停对外赠礼。";
            if (p.Treasury < 25.0) return "赠礼需要 25 金。";
            p.Treasury -= 25.0; p.GiftsPaid += 25.0;
            var recipient = Map.GetNation(target); recipient.GiftsReceived += 25.0; recipient.Treasury += 25.0;
            AddRelation(player, target, 12f);
            return Name(target) + " 已收到 25 金，双方关系为 " + GetRelation(player, target).ToString("0") + "。";
        }
        /// <summary>
        /// An envoy spends six months adding 3 per month, up to 18 relation in all, while the
        /// sender has no other envoy out.
        /// </summary>
        public string ImproveRelations(string player, string target)
        {
            var refusal = ContactError(player, target); if (refusal != null) return refusal;
            var envoy = EnvoyOf(player);
            if (envoy != null) return "使节正在 " + Name(envoy.target) + "，还需 " + envoy.months + " 个月。";
            if (GetRelation(player, target) >= 200f) return "关系已达上限";
            Envoys.Add(new Envoy { sender = player, target = target, months = 6 });
            return "已派使节前往 " + Name(target) + "，六个月内每月改善 3 点关系。";
        }
        public string RecallEnvoy(string sender)
        {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (Envoys.RemoveAll(e => e.sender == sender) <= 0) return "没有外派使节。";
            return "使节已召回，已取得的关系改善保留。";
        }
        /// <summary>
        /// Adds 3 relation per envoy per call while contact stays valid; an envoy leaves when its
        /// months run out, when relation reaches 200, or at once without gain if the pair goes to
        /// war or a side dies. Example: 6 months gives a sixth call that brings months to 0 and
        /// removes it.
        /// </summary>
        internal void AdvanceEnvoys()
        {
            // Runs backwards so RemoveAt does not skip the next envoy.
            for (int i = Envoys.Count - 1; i >= 0; i--)
            {
                var e = Envoys[i];
                if (ContactError(e.sender, e.target) == null) { AddRelation(e.sender, e.target, 3f); if (--e.months > 0 && GetRelation(e.sender, e.target) < 200f) continue; }
                Envoys.RemoveAt(i);
            }
        }
        /// <summary>
        /// Needed relation is 40 plus ceil(0.3 × sender AE), plus 12 if the target has more than
        /// six times the sender's provinces plus 8, minus 8 for a marriage and minus the powers
        /// bonus. Example: AE 25 gives 8; sender 3 and target 30 provinces (more than 26) gives 12;
        /// with a marriage and no bonus the threshold is 52.
        /// </summary>
        public int AllianceThreshold(string sender, string target) {
            var s = Map.GetNation(sender); var t = Map.GetNation(target);
            int need = s != null && t != null && t.ProvinceCount > s.ProvinceCount * 6 + 8 ? AidMonths : 0;
            return 40 + Mathf.CeilToInt(GetAE(sender) * 0.3f) + need - (HasMarriage(sender, target) ? 8 : 0) - _state.Powers.AllianceBonus(sender, target);
        }
        /// <summary>
        /// The player and the AI both use this path; ForceAlliance adds 15 relation once the
        /// threshold is met.
        /// </summary>
        public string ProposeAlliance(string player, string target) {
            var refusal = ContactError(player, target); if (refusal != null) return refusal;
            if (IsAllied(player, target)) return "双方已是同盟";
            int threshold = AllianceThreshold(player, target);
            if (GetRelation(player, target) < threshold) return Name(target) + " 暂不接受结盟，关系需达到 " + threshold + "。";
            ForceAlliance(player, target);
            return "与 "+Name(target)+" 缔结军事同盟。";
        }
        public string BreakAlliance(string player, string target) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            // The alliance is removed whether or not history created it, at a cost of 50 relation.
            if (!IsAllied(player, target)) return "双方并非同盟"; _allies.Remove(Key(player, target)); AddRelation(player, target, -50f); return "已与 "+Name(target)+" 断盟，关系 −50。";
        }
        public string RoyalMarriage(string player, string target) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            var refusal = ContactError(player, target); if (refusal != null) return refusal;
            if (HasMarriage(player, target)) return "双方已有王室联姻";
            if (AtWar(player, target)) return "双方正在交战";
            // Needs relation of at least 10 and gives 20, which also creates a casus belli through
            // HasCasusBelli.
            if (GetRelation(player, target) < 10f) return Name(target)+" 拒绝了联姻（关系需 ≥ 10）。";
            _marriage.Add(Key(player, target)); AddRelation(player, target, 20f);
            return "与 "+Name(target)+" 王室联姻，关系改善，并获得了对其宣战的理由（继承宣称）。";
        }
        internal readonly List<Subsidy> Subsidies = new List<Subsidy>();
        /// <summary>
        /// At most one aid commitment per payer, found by payer alone.
        /// </summary>
        public Subsidy AidFrom(string payer) { return Subsidies.Find(a => a.payer == payer); }
        /// <summary>
        /// Only checks that the first payment is affordable; nothing is paid until the next
        /// AdvanceAid call.
        /// </summary>
        public string OfferAid(string payer, string recipient)
        {
            var refusal = ContactError(payer, recipient); if (refusal != null) return refusal;
            if (Map.GetNation(payer).Restructuring) return "破产整顿期间暂停对外援助。";
            if (AidFrom(payer) != null) return "已有对外援助承诺，请先结束现有援助。";
            if (Map.GetNation(payer).Treasury < AidPayment) return "国库不足以支付首月援助。";
            Subsidies.Add(new Subsidy { payer=payer, recipient=recipient, remaining=AidMonths });
            return "自下月起向 " + Name(recipient) + " 每月援助 5 金，为期一年。";
        }
        public int ExpectedAidBalance(string id) {
            // Net gold per month for a nation: paying one aid and receiving two gives +5.
            int v=0; foreach (var a in Subsidies) { if (a.payer==id) v-=AidPayment; if (a.recipient==id) v+=AidPayment; } return v;
        }
        public string CancelAid(string payer) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (Subsidies.RemoveAll(a => a.payer == payer) <= 0) return "没有对外援助。";
            return "已停止后续援助。";
        }
        /// <summary>
        /// Payments are deducted inside the loop but credited only after it, so aid received this
        /// month cannot cover a payment checked this month.
        /// </summary>
        internal void AdvanceAid()
        {
            var ready = new List<Subsidy>();
            for (int i = Subsidies.Count - 1; i >= 0; i--) {
                var a = Subsidies[i]; var payer = Map.GetNation(a.payer);
                // ContactError runs first, so the payer is known to exist before its treasury is
                // read; a broken contact or an empty treasury ends the aid without payment.
                if (ContactError(a.payer, a.recipient) != null || payer.Treasury < AidPayment) {
                    if (a.payer == _state.PlayerNationId || a.recipient == _state.PlayerNationId) _state.LastNotice = "援助因国库不足或外交状态变化而结束。";
                    Subsidies.RemoveAt(i); continue;
                }
                payer.Treasury -= AidPayment; payer.AidPaid += AidPayment; ready.Add(a);
                // With 12 remaining months the twelfth payment brings the count to 0 and removes
                // the entry.
                if (--a.remaining == 0) Subsidies.RemoveAt(i);
            }
            // Every completed payment also adds 1 relation between payer and recipient.
            foreach (var a in ready) { var recipient = Map.GetNation(a.recipient); recipient.Treasury += AidPayment; recipient.AidReceived += AidPayment; AddRelation(a.payer, a.recipient, 1f); }
        }

        internal readonly List<Guarantee> Guarantees = new List<Guarantee>();
        /// <summary>
        /// Each sponsor holds at most one guarantee.
        /// </summary>
        public Guarantee GuaranteeOf(string sponsor) { return Guarantees.Find(g => g.sponsor == sponsor); }
        /// <summary>
        /// Valid only for a live target with no overlord, a live sponsor other than the target, and
        /// no war between the two.
        /// </summary>
        private bool ValidGuarantee(string sponsor, string target) {
            var beneficiary = Map.GetNation(target);
            return sponsor != target && beneficiary != null && beneficiary.IsAlive && string.IsNullOrEmpty(beneficiary.OverlordTag) && Map.GetNation(sponsor)?.IsAlive == true && !AtWar(sponsor, target);
        }
        public string GuaranteeIndependence(string sponsor, string target) {
            var refusal = ContactError(sponsor, target); if (refusal != null) return refusal;
            if (!ValidGuarantee(sponsor, target)) return "只能保障独立国家。";
            if (GuaranteeOf(sponsor) != null) return "本国已有保障承诺，请先撤保。";
            Guarantees.Add(new Guarantee { sponsor=sponsor, beneficiary=target });
            return "已保障 " + Name(target) + " 的独立。该国遭直接宣战时，我国将加入守方。";
        }
        public string WithdrawGuarantee(string sponsor, string target) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (Guarantees.RemoveAll(g => g.sponsor == sponsor && g.beneficiary == target) <= 0) return "双方没有此项保障。";
            return "已撤回对 " + Name(target) + " 的独立保障。";
        }
        /// <summary>
        /// Drops guarantees that have become invalid, for example when the beneficiary gains an
        /// overlord or goes to war with its sponsor.
        /// </summary>
        internal void PruneGuarantees() { Guarantees.RemoveAll(g => !ValidGuarantee(g.sponsor, g.beneficiary)); }
        /// <summary>
        /// Lists only the guarantors that are still valid, joined with the Chinese list separator.
        /// </summary>
        public string GuarantorNames(string target) { return string.Join("、", Guarantees.FindAll(g => g.beneficiary == target && ValidGuarantee(g.sponsor, target)).ConvertAll(g => Name(g.sponsor))); }
        /// <summary>受保障国遭直接宣战时，仍有效的保障国加入守方。</summary>
        private void CallGuarantors(War w)
        {
            if (_state.IsObserver) return;
            // Only guarantees of the war's leading Defender are called; sponsors already involved
            // are skipped, and since this runs before alliances are called, CallAllies later skips
            // the guarantors.
            foreach (var g in Guarantees)
                if (g.beneficiary == w.Defender && !w.Involves(g.sponsor) && ValidGuarantee(g.sponsor, g.beneficiary))
                    w.Defenders.Add(g.sponsor);
        }

        public string BreakNap(string player, string target) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            // Relation drops by 20 only when a treaty was actually removed.
            if (!_nap.Remove(Key(player,target))) return "没有互不侵犯条约。"; AddRelation(player,target,-20f); return "已解除互不侵犯条约，双方关系 −20。";
        }
        public string ProposeNap(string player, string target) {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            var refusal = ContactError(player,target); if(refusal!=null)return refusal;
            if(HasNap(player,target))return "双方已有互不侵犯条约";
            // A non-negative relation is required; the treaty then adds 10 relation.
            if(AtWar(player,target))return "双方正在交战"; if(GetRelation(player,target)<0)return Name(target)+" 拒绝了互不侵犯条约（关系为负）。";
            _nap.Add(Key(player,target)); AddRelation(player,target,10f); return "与 "+Name(target)+" 签订互不侵犯条约。";
        }
        /// <summary>该省截至本年是否曾由该国控制（史料时间线或冲突记录中的前任业主）。</summary>
        public bool WasHeldBy(int province, string nation) {
            // True if the timeline shows the nation owning the province in any year up to the
            // current one, or if the conflict system records it as the former owner.
            return Map.TimelineOf(province, false).Exists(entry => entry.Key <= Year && entry.Value == nation) || _state.Conflict.Cell(province)?.former == nation;
        }
        /// <summary>
        /// Checks run in order and return a refusal message on the first failure; only then is the
        /// war counted, penalties applied, the war built with its guarantors and allies, and
        /// contacts, aid, cross-side pacts and trade caches updated.
        /// </summary>
        public string DeclareWar(string attacker, string target, bool breakTruce = false, WarGoal goal = WarGoal.None, int goalProvince = 0)
        {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (IsSystemEndpoint(attacker) || IsSystemEndpoint(target)) return "帝国是制度身份，不能作为国家宣战或受战";
            if (attacker == target) return "不能对自己宣战";
            if (AtWar(attacker, target)) return "双方已在交战中";
            if (GuaranteeOf(attacker)?.beneficiary == target) return "须先撤回对该国的独立保障。";
            if (HasNap(attacker,target)) return "须先解除互不侵犯条约，再宣战。";
            if (IsAllied(attacker, target)) return "不能对盟国宣战（请先断盟）";
            // The goal province must exist, be land and belong to the target right now.
            if ((goal == WarGoal.Province || goal == WarGoal.Reconquest) && (Map.GetProvinceById(goalProvince) is not { IsSea: false } prov || prov.OwnerId != target)) return "战争目标必须是对方当前控制的陆地省份。";
            if (goal == WarGoal.Reconquest && !WasHeldBy(goalProvince, attacker)) return "缺少本国曾控制该省的记录。";
            // Includes truces kept by the conflict system as well as local ones.
            bool wasTruce = IsTruce(attacker, target);
            if (wasTruce && !breakTruce) return "处于停战期。撕约宣战的代价为稳定 −25、侵略扩张 +30、双边关系 −40。";
            // Counted only after every refusal has passed, so rejected declarations leave the
            // counter unchanged.
            DeclaredWarCount++;
            bool imperialWar = _state != null && _state.Hre != null && _state.Hre.IsImperialWar(attacker, target, Year);
            bool fehde = imperialWar && _state.Hre.ImperialWarLawful(Year);
            bool reichskrieg = _state != null && _state.Hre != null && _state.Hre.IsReichskrieg(attacker, target, Year);
            // A reconquest goal is justified on its own, even without a marriage or border.
            bool justified = goal == WarGoal.Reconquest || HasCasusBelli(attacker, target);
            var aN = Map.GetNation(attacker);
            // Truce breaking replaces the unjustified penalty rather than adding to it, and it
            // also replaces the later -80 relation and base AE. Example: stability 20 falls to 0,
            // AE +30, relation -40.
            if (wasTruce)
            {
                _truce.Remove(Key(attacker, target));
                _state.Conflict.BreakTruce(attacker, target);
                if (aN != null) { aN.Stability = Mathf.Max(0f, aN.Stability - 25f); }
                AddAE(attacker, 30f); AddRelation(attacker, target, -40f);
            }
            else if (!justified && aN != null && !fehde)
            {
                // An unjustified declaration outside a truce adds up to stability -20, AE 25 + 18
                // = 43 and relation -80.
                aN.Stability = Mathf.Clamp(aN.Stability - 20f, 0f, 100f);
                AddAE(attacker, 25f);
                _state.LastNotice = "无故宣战：稳定度 -20，并招致各国反感。";
            }
            // Ids only grow; the goal province is kept only for province and reconquest goals.
            var w = new War { Id = _nextWarId++, Attacker = attacker, Defender = target, StartYear = Year, StartMonth = _state.Time.TotalMonths, Goal = goal, GoalProvince = goal == WarGoal.Province || goal == WarGoal.Reconquest ? goalProvince : 0 };
            w.Attackers.Add(attacker); w.Defenders.Add(target);
            CallGuarantors(w);
            // Empire-internal wars gather empire members instead of alliances; only the other
            // branch can also call an imperial war.
            if (imperialWar) {
                CallHreMembers(w, attacker, true); CallHreMembers(w, target, false);
            } else { CallAllies(w, attacker, true); CallAllies(w, target, false); if (reichskrieg) CallHreReichskrieg(w, target); }
            // Guarantees are pruned after the war is listed so AtWar sees it; an attacker's ally
            // that guaranteed the defender loses that guarantee here.
            _wars.Add(w); PruneGuarantees();
            // Envoys and aid between nations now on opposite sides end at once.
            Envoys.RemoveAll(e => w.OppositeSides(e.sender, e.target)); Subsidies.RemoveAll(a => w.OppositeSides(a.payer, a.recipient));
            // In historical mode pacts between opposing sides are kept.
            if(!_state.HistoricalMode)foreach(var sa in w.Attackers)foreach(var sd in w.Defenders)_nap.Remove(Key(sa,sd));
            _state.Maritime.PruneTreaties();
            _state.Trade.Invalidate();
            if (!wasTruce) AddRelation(attacker, target, -80f);
            // Base AE is 0 for a lawful feud, 10 when justified and 18 otherwise.
            if (!wasTruce) AddAE(attacker, fehde ? 0f : justified ? 10f : 18f);
            // Every other defender, including guarantors and allies, loses 30 relation with the
            // attacker.
            foreach (var ally in w.Defenders) if (ally != target) AddRelation(attacker, ally, -30f);
            _state.MapDirty = true;
            return Name(attacker) + " 向 " + Name(target) + " 宣战！" + (wasTruce ? "（撕毁停战 · 稳定 −25 · 侵略扩张 +30 · 关系 −40）" : justified ? "（有宣战理由）" : fehde ? "（帝国内部私战 Fehde，1495 年前属合法手段）" : "（无宣战理由，已受惩罚）")
                + (imperialWar && !fehde ? "　★ 违反 1495 年永久邦国和平（Landfriede）。" : "") + (reichskrieg ? "　★ 帝国战争（Reichskrieg）：皇帝可召集帝国成员驰援。" : "");
        }
        private void CallAllies(War w, string caller, bool asAttacker)
        {
            // 盟友自愿参战：关系 ≥ 30 必然跟进，否则 25% 概率；拒绝者与召集方关系 −15。
            // 进攻方的盟友若与任一守方有互不侵犯条约则不参战。
            foreach (var key in new List<string>(_allies))
            {
                var parts = key.Split('|'); if (parts.Length != 2) continue;
                string other = parts[0] == caller ? parts[1] : parts[1] == caller ? parts[0] : null;
                if (other == null || w.Involves(other)) continue;
                // An attacker-side ally with a non-aggression pact with any defender sits the war
                // out and suffers no refusal penalty.
                if (asAttacker && w.Defenders.Exists(id => HasNap(other, id))) continue;
                float rel = GetRelation(caller, other);
                // Example: an ally at relation 20 that draws 0.3 refuses and loses 15 more; at 30
                // or above it always joins.
                if (rel < 30f && _rng.NextDouble() >= 0.25) { AddRelation(caller, other, -15f); continue; }
                if (asAttacker) w.Attackers.Add(other); else w.Defenders.Add(other);
            }
        }

        /// <summary>
        /// 帝国成员按接壤与关系自愿参战：1495 年前须接壤且关系 ≥ 50，再有 25% 概率；
        /// 之后须接壤或关系 ≥ 40，关系低于 30 时仅 20% 概率。参战总数上限 8。
        /// </summary>
        private void CallHreMembers(War w, string caller, bool asAttacker)
        {
            if (_state == null || _state.Hre == null) return;
            var members = _state.Hre.MembersAt(Year);
            int year = Year;
            for (int i = 0; i < members.Count; i++)
            {
                string m = members[i];
                if (m == caller || w.Involves(m)) continue;
                // The cap of 8 counts every participant on both sides, including guarantors, so
                // the attacker's call, which runs first, can take up most of it.
                if (w.Attackers.Count + w.Defenders.Count >= 8) break;
                float rel = GetRelation(caller, m);
                bool border = ShareBorder(caller, m);
                // Before 1495 a member must border the caller with relation of at least 50 and
                // then pass a 25% draw; later, bordering or relation 40 is enough, and below 30
                // only 20% join.
                if (year < 1495) { if (!border || rel < 50f) continue; if (_rng.NextDouble() >= 0.25) continue; }
                else
                {
                    if (!border && rel < 40f) continue;
                    if (rel < 30f && _rng.NextDouble() >= 0.20) continue;
                }
                if (asAttacker) w.Attackers.Add(m); else w.Defenders.Add(m);
            }
        }

        /// <summary>
        /// 帝国战争（Reichskrieg）：皇帝召集帝国成员作为守方驰援。参战总数上限 14。
        /// </summary>
        private void CallHreReichskrieg(War w, string defender)
        {
            if (_state == null || _state.Hre == null) return;
            string emperor = _state.Hre.GetEmperor(Year);
            // The emperor is asked for members to call on the defender's behalf, and only those
            // not yet involved are added, until 14 participants in all.
            var called = _state.Hre.CallUpMembers(emperor, defender, w.Attacker, Year, 6);
            for (int i = 0; i < called.Count; i++)
            {
                if (w.Involves(called[i])) continue;
                if (w.Attackers.Count + w.Defenders.Count >= 14) break;
                w.Defenders.Add(called[i]);
            }
            // The notice counts every member returned, including any skipped above.
            if (called.Count > 0) _state.LastNotice = "帝国战争：皇帝召集 " + called.Count + " 个帝国成员驰援 " + Name(defender) + "。";
        }

        /// <summary>
        /// A missing tag starts at 0 and the result is clamped to 0..300.
        /// </summary>
        internal void AddAE(string tag, float amount) { float v; _ae.TryGetValue(tag, out v); _ae[tag] = Mathf.Clamp(v + amount, 0f, 300f); }

        /// <summary>提出和约：白色和平或索取赔款（需战果 ≥ 25），停战 5 年。</summary>
        public string OfferPeace(War w, string player, string terms)
        {
            if (_state.IsObserver) return "史实旁观模式无法干预国家或历史进程。";
            if (w == null || w.Ended) return "没有进行中的战争";
            int side = w.SideOf(player); if (side == 0) return "你并未参与这场战争";
            // Positive means the caller's side leads, since Score is kept from the attackers'
            // side.
            float playerScore = w.Score * side;
            if (terms == "annex") return "领土由部队进攻并赢得战斗后占领。";
            if (terms == "gold")
            {
                if (playerScore < 25f) return "战果不足，无法索取赔款（需优势 ≥ 25）";
                // Only the opposing leader pays, not its co-belligerents.
                string loserTag = side > 0 ? w.Defender : w.Attacker;
                Nation loser = Map.GetNation(loserTag), pn = Map.GetNation(player);
                if (loser == null || pn == null) return "和谈失败";
                // Compensation is at least 20 gold or half the loser's treasury, whichever is
                // larger; the loser's treasury floors at 0 but the winner receives the full sum,
                // so a loser with 10 gold pays 10 while the winner gains 20.
                double amt = Math.Max(20.0, loser.Treasury * 0.5);
                loser.Treasury = Math.Max(0.0, loser.Treasury - amt); pn.Treasury += amt;
                EndWar(w, player, loserTag, 5);
                return "和约达成：获得赔款 " + amt.ToString("0") + " 金。停战 5 年。";
            }
            EndWar(w, player, null, 5);
            return "缔结白色和平，双方罢兵。停战 5 年。";
        }

        /// <summary>
        /// AE is added only for a positive expansion, before the war ends with truces for every
        /// pair.
        /// </summary>
        internal void ConcludeTreaty(War war, string proposer, int years, float expansion) {
            if (expansion > 0f) AddAE(proposer, expansion);
            EndWar(war, proposer, null, years);
        }

        /// <summary>分立和平：和约双方互相停战，退出方离开战争，其余参战国继续作战。</summary>
        internal void ConcludeSeparatePeace(War war, string exiting, PeaceTerms treaty, float expansion) {
            // Only the nations named in the treaty get truces; the war object stays live, and if a
            // side empties the monthly tick ends it.
            if (expansion > 0f) AddAE(treaty.proposer, expansion);
            foreach (var a in treaty.attackers) foreach (var d in treaty.defenders) ApplyTruce(a, d, treaty.years);
            war.Attackers.Remove(exiting); war.Defenders.Remove(exiting);
            _state.Trade.Invalidate();
        }

        private void ApplyTruce(string attacker, string defender, int years)
        {
            // Never shortens an existing truce, and each call also adds 10 relation, so repeated
            // truces between one pair keep raising it.
            _truce[Key(attacker, defender)] = Mathf.Max(TruceUntil(attacker, defender), Year + years);
            AddRelation(attacker, defender, 10f);
        }

        private void EndWar(War w, string playerTag, string loserTag, int truceYears)
        {
            // Ended is set first so any held reference to this war sees it as finished.
            w.Ended = true;
            // Every attacker is truced with every defender: two attackers and three defenders give
            // six truces and six +10 relation changes.
            for (int i = 0; i < w.Attackers.Count; i++)
                for (int j = 0; j < w.Defenders.Count; j++) ApplyTruce(w.Attackers[i], w.Defenders[j], truceYears);
            _wars.Remove(w);
            _state.Trade.Invalidate();
        }


        // ---------------- 每月结算 ----------------
        public void MonthlyTick() { MonthlyTickCore(true); }
        /// <summary>史实模式的月度结算：不运行随机 AI 外交。</summary>
        public void MonthlyTickHistorical() { MonthlyTickCore(false); }
        /// <summary>
        /// Relations move 0.08 per month toward 0 and snap to 0 once within 0.05, so 0.1 becomes
        /// 0.02 and then 0; AE falls 0.6 per month, so 30 clears in 50 months. After war cleanup,
        /// random AI diplomacy runs only when requested.
        /// </summary>
        private void MonthlyTickCore(bool randomAiDiplomacy)
        {
            // 关系与 AE 的衰减
            if (_rel.Count > 0)
            {
                // Values are changed through a key copy because changing a dictionary while
                // enumerating its Keys throws.
                var keys = new List<string>(_rel.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    float cur = _rel[keys[i]];
                    if (Mathf.Abs(cur) < 0.05f) { _rel[keys[i]] = 0f; continue; }
                    _rel[keys[i]] = cur - Mathf.Sign(cur) * 0.08f;
                }
            }
            if (_ae.Count > 0)
            {
                var ks = new List<string>(_ae.Keys);
                for (int i = 0; i < ks.Count; i++) { float v = _ae[ks[i]] - 0.6f; _ae[ks[i]] = v < 0f ? 0f : v; }
            }
            // 战争清理：灭亡的参战国退出（随机 AI 模式下仍占有领土的除外）；一方无人则战争结束。
            for (int i = _wars.Count - 1; i >= 0; i--)
            {
                var w = _wars[i];
                // Wars flagged Ended in the check below are only removed on the next tick.
                if (w.Ended) { _wars.RemoveAt(i); continue; }
                // A dead participant leaves the war unless random AI mode is on and the conflict
                // system still counts it as occupying land in this war.
                w.Attackers.RemoveAll(delegate(string t) { return Map.GetNation(t) is not { IsAlive: true } && (!randomAiDiplomacy || !_state.Conflict.IsOccupiedParticipant(w.Id, t)); });
                w.Defenders.RemoveAll(delegate(string t) { return Map.GetNation(t) is not { IsAlive: true } && (!randomAiDiplomacy || !_state.Conflict.IsOccupiedParticipant(w.Id, t)); });
                if (w.Attackers.Count == 0 || w.Defenders.Count == 0) w.Ended = true;
            }
            if (randomAiDiplomacy) RunAIDiplomacy();
        }

        private void RunAIDiplomacy()
        {
            // Historical mode runs no random AI diplomacy, even when asked.
            if (_state != null && _state.HistoricalMode) return;
            var nations = _state.AliveNations;
            if (nations == null || nations.Count == 0) return;
            // Integer division happens before the aggression factor: 700 nations at aggression 1
            // give 50 tries and a 35-war ceiling, while 100 nations give 7, clamped up to 8 tries.
            int baseTry = Mathf.Clamp((int)((nations.Count / 14) * _state.AIAggression), 8, 120);
            int maxWars = Mathf.Clamp((int)((nations.Count / 20) * _state.AIAggression), 24, 90);
            for (int t = 0; t < baseTry; t++)
            {
                // Nations are drawn at random with replacement, so one nation can act several
                // times in a month.
                var a = nations[_rng.Next(nations.Count)];
                if (a == null || !a.IsAlive) continue;
                if (a.IsPlayer || a.OwnedProvinceIds.Count == 0) continue;
                string target = FindWeakNeighbor(a);
                if (target == null) continue;

                // AI 之间的海上条约与粮食订单
                if (target != _state.PlayerNationId && !AtWar(a.Id, target) && GetRelation(a.Id, target) >= 20f && _rng.NextDouble() < 0.12 && a.Treasury >= 30.0)
                {
                    var targetNation = Map.GetNation(target);
                    var mar = _state.Maritime;
                    // 先订贸易条约，关系 ≥ 60 时再订特许条约
                    if (mar.Find(a.Id, target, MaritimeTreatyKind.Trade) == null)
                        mar.Propose(a, targetNation, MaritimeTreatyKind.Trade);
                    else if (GetRelation(a.Id, target) >= 60f && mar.Find(a.Id, target, MaritimeTreatyKind.Charter) == null)
                        mar.Propose(a, targetNation, MaritimeTreatyKind.Charter);
                    // 沿首条可用的贸易路线向对方港口下一笔粮食订单
                    foreach (var rt in _state.Trade.Routes(a)) {
                        // The first province of a route is the sending port and the last is the
                        // destination, which must belong to the target and not be blockaded.
                        var portA = Map.GetProvinceById(rt.Provinces[0]); int last = rt.Provinces[rt.Provinces.Length-1];
                        if (Map.GetProvinceById(last).OwnerId != target || rt.Blockaded) continue; // 终点港口须在对方境内
                        // Skips a port that already has deliveries and a destination whose grain
                        // snapshot is below 2.5.
                        if (_state.Civilians.Snapshot(portA.Id).deliveries > 0 || _state.Civilians.Snapshot(last).grain < 2.5f) continue;
                        if (_state.Trade.ContractBlocker(portA, a, targetNation, RegionalTrade.Good.Grain) != null) continue;
                        // Places at most one grain order per try, then stops scanning routes.
                        _state.Trade.Order(portA, a, last, RegionalTrade.Good.Grain, true); break;
                    }
                }

                // Truce, alliance, pact or an ongoing war rule out any further action with this
                // target.
                if (IsTruce(a.Id, target) || IsAllied(a.Id, target) || HasNap(a.Id, target) || AtWar(a.Id, target)) continue;

                float rel = GetRelation(a.Id, target);
                bool playerTarget = target == _state.PlayerNationId;
                // 按关系依次尝试：独立保障、结盟、联姻、互不侵犯、修复关系，否则考虑开战。
                if (rel >= 25f && a.Army > Map.GetNation(target).Army * 2 && GuaranteeOf(a.Id) == null && string.IsNullOrEmpty(Map.GetNation(target).OverlordTag) && _rng.NextDouble() < 0.04)
                    GuaranteeIndependence(a.Id, target);
                else if (!playerTarget && rel >= AllianceThreshold(a.Id, target) && _rng.NextDouble() < 0.12) ProposeAlliance(a.Id, target);
                else if (!playerTarget && rel >= 10f && !HasMarriage(a.Id, target) && _rng.NextDouble() < 0.06) RoyalMarriage(a.Id, target);
                else if (!playerTarget && rel > 15f && _rng.NextDouble() < 0.10) ProposeNap(a.Id, target);
                // 低关系主动修复
                else if (rel < 10f && _rng.NextDouble() < 0.05)
                {
                    // A gift is sent only when rich and relation is below -20; otherwise an envoy
                    // goes if none is already out.
                    if (a.Treasury >= 100.0 && rel < -20f) SendGift(a.Id, target);
                    else if (EnvoyOf(a.Id) == null) ImproveRelations(a.Id, target);
                }
                // 侵略扩张过高且关系恶劣时，对方向其宣战
                else if (GetAE(a.Id) > 45f && _wars.Count < maxWars && _rng.NextDouble() < 0.10 * _state.AIAggression
                    && rel < -25f
                    && !IsTruce(target, a.Id) && !IsAllied(target, a.Id))
                    DeclareWarSilent(target, a.Id);
                // 兵力占优时按是否有宣战理由的概率开战，并选定战争目标
                else
                {
                    var tn = Map.GetNation(target);
                    if (tn == null) continue;
                    bool hasCb = HasCasusBelli(a.Id, target);
                    // Example: a target army of 10 needs more than 13.5 (1.25 × 10 + 1), or 11.5
                    // against the player, and the attacker must own at least a third of the
                    // target's provinces (minimum 1); an army over three times the target's also
                    // qualifies.
                    float required = (tn.IsPlayer ? 1.05f : 1.25f) * tn.Army + 1f;
                    bool stronger = a.Army > required && a.ProvinceCount >= Mathf.Max(1, tn.ProvinceCount/3);
                    bool provoke = tn.Army * 3 < a.Army;
                    // The draw is 22% with a casus belli and 9% without, both scaled by AI
                    // aggression.
                    if ((stronger || provoke) && _wars.Count < maxWars && _rng.NextDouble() < (hasCb ? 0.22 : 0.09) * _state.AIAggression)
                    {
                        DeclareWarSilent(a.Id, target);
                        // 目标优先选本国曾控制的接壤省份，否则取接壤省份，皆无则以吞并为目标。
                        var w = WarBetween(a.Id, target);
                        // Goals are set only if a war now exists with this nation as its leading
                        // attacker.
                        if (w != null && w.Attacker == a.Id) {
                            foreach (int pid in tn.OwnedProvinceIds)
                                if (System.Linq.Enumerable.Any(Map.Adjacent(pid), adj => Map.GetProvinceById(adj)?.OwnerId == a.Id))
                                    { if (w.GoalProvince == 0 || WasHeldBy(pid, a.Id)) w.GoalProvince = pid; if (WasHeldBy(pid, a.Id)) break; }
                            w.Goal = w.GoalProvince == 0 ? WarGoal.None : WasHeldBy(w.GoalProvince, a.Id) ? WarGoal.Reconquest : WarGoal.Province;
                        }
                    }
                }
            }
        }

        /// <summary>随机寻找一个邻国。</summary>
        private string FindWeakNeighbor(Nation a)
        {
            // 每个自有省份随机抽一个相邻省份，返回首个属于他国的业主。
            for (int i = 0; i < a.OwnedProvinceIds.Count; i++)
            {
                var adj = Map.Adjacent(a.OwnedProvinceIds[i]);
                if (adj.Length == 0) continue;
                var p = Map.GetProvinceById(adj[_rng.Next(adj.Length)]);
                // Unowned provinces have an empty owner and are skipped.
                if (p != null && p.OwnerId.Length > 0 && p.OwnerId != a.Id) return p.OwnerId;
            }
            return null;
        }

        /// <summary>供 AI 与史料外交使用的开战入口：不做宣战合法性检查与惩罚。</summary>
        public void DeclareWarSilent(string attacker, string target)
        {
            // Has no observer, truce or legitimacy checks and applies no stability penalty; in
            // historical mode even guarantees, pacts and alliances do not block it, and
            // ApplyDiploRow does its own alliance check.
            if (IsSystemEndpoint(attacker) || IsSystemEndpoint(target)) return;
            if (AtWar(attacker, target) || !_state.HistoricalMode && (GuaranteeOf(attacker)?.beneficiary == target
                || HasNap(attacker, target) || IsAllied(attacker, target))) return;
            DeclaredWarCount++;
            var w = new War { Id = _nextWarId++, Attacker = attacker, Defender = target, StartYear = Year, StartMonth = _state.Time.TotalMonths };
            w.Attackers.Add(attacker); w.Defenders.Add(target);
            CallGuarantors(w);
            bool imperialWar = _state != null && _state.Hre != null && _state.Hre.IsImperialWar(attacker, target, Year);
            bool reichskrieg = _state != null && _state.Hre != null && _state.Hre.IsReichskrieg(attacker, target, Year);
            if (imperialWar) {
                CallHreMembers(w, attacker, true); CallHreMembers(w, target, false);
            } else {
                CallAllies(w, attacker, true); CallAllies(w, target, false);
                if (reichskrieg) CallHreReichskrieg(w, target);
            }
            _wars.Add(w);
            PruneGuarantees();
            Envoys.RemoveAll(e => w.OppositeSides(e.sender, e.target)); Subsidies.RemoveAll(a => w.OppositeSides(a.payer, a.recipient));
            if(!_state.HistoricalMode)foreach (var sa in w.Attackers) foreach (var sd in w.Defenders) _nap.Remove(Key(sa, sd));
            _state.Maritime.PruneTreaties();
            AddRelation(attacker, target, -60f);
            _state.Trade.Invalidate();
            // The AE is 0 for a lawful empire-internal feud and 8 for any other silent war, on top
            // of the -60 relation above.
            AddAE(attacker, (_state != null && _state.Hre != null && _state.Hre.IsImperialWar(attacker, target, Year) && _state.Hre.ImperialWarLawful(Year)) ? 0f : 8f);
            _state.MapDirty = true;
            var playerTag = _state.PlayerNationId;
            if (!string.IsNullOrEmpty(playerTag))
            {
                int playerSide = w.SideOf(playerTag);
                // A side of -1 means the player was called in as a defender, either directly or
                // through allies or guarantees.
                if (playerSide == -1)
                {
                    var atk = new System.Text.StringBuilder();
                    for (int i = 0; i < w.Attackers.Count; i++) atk.Append(Name(w.Attackers[i])).Append(' ');
                    _state.PushNotice("战争爆发：" + Name(attacker) + " 向你宣战！", "『" + Name(attacker) + "』联合 " + atk.ToString().Trim() + " 向你宣战。\n\n请打开顶栏【外交】查看战争进展，可征兵强化军力，或在战果不利时提出白色和平。\n\n（停战需在战争结束后才能签订。）");
                    _state.LastNotice = Name(attacker) + " 向你宣战！";
                }
                else if (playerSide == 1)
                {
                    _state.LastNotice = "你加入了针对 " + Name(target) + " 的战争。";
                }
            }
        }

        public string Name(string tag)
        {
            // Falls back to the tag itself, then to the Chinese word for "ownerless" when there is
            // no tag.
            var n = Map.GetNation(tag);
            if (n != null) return n.NameZh;
            if (!string.IsNullOrEmpty(tag)) return tag;
            return "无主";
        }
        public string ProvName(int id)
        {
            var p = Map.GetProvinceById(id);
            // Unknown ids are shown as "#" followed by the id.
            return p != null ? p.Name : "#" + id;
        }

        /// <summary>选取最值得关注的国家（交战方/盟友/紧邻）。</summary>
        public List<string> RelevantTo(string player, int max)
        {
            // Adds war participants first, then allies, then neighbours, skipping the player and
            // duplicates; max only limits the neighbour phase, so wars and alliances alone can
            // take the list past it.
            var set = new HashSet<string>();
            var list = new List<string>();
            void Push(string tag)
            {
                if (tag == null || tag == "" || tag == player) return;
                if (set.Add(tag)) list.Add(tag);
            }
            foreach (var w in WarsOf(player)) { foreach (var a in w.Attackers) Push(a); foreach (var d in w.Defenders) Push(d); }
            foreach (var key in _allies)
            {
                var parts = key.Split('|'); if (parts.Length != 2) continue;
                if (parts[0] == player) Push(parts[1]); else if (parts[1] == player) Push(parts[0]);
            }
            var me = Map.GetNation(player);
            if (me != null)
            {
                for (int i = 0; i < me.OwnedProvinceIds.Count && list.Count < max; i++)
                {
                    var adj = Map.Adjacent(me.OwnedProvinceIds[i]);
                    for (int k = 0; k < adj.Length && list.Count < max; k++)
                    {
                        var p = Map.GetProvinceById(adj[k]); if (p != null) Push(p.OwnerId);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A year source row translated into an explicit diplomatic relation.
        /// No tsv row is compiled in; these are parsed once, honoring 'from..to'.
        /// fields: y1 \t y2 \t nationA \t nationB \t relation \t note \t source
        /// relations: ally | royal_marriage | trade | tributary | rival | truce | war
        /// </summary>
        public class DiploRow
        {
            /// <summary>
            /// The loader guarantees YearFrom ≤ YearTo, and both ends are inclusive in every range
            /// check.
            /// </summary>
            public int YearFrom, YearTo;
            public string TagA, TagB, Relation, Note, Source;
        }

        /// <summary>外派使节：每月改善一次关系，直到期满或关系达上限。</summary>
        [Serializable] public sealed class Envoy { public string sender, target; public int months; }
        /// <summary>每月定额的对外援助，剩余月数归零即结束。</summary>
        [Serializable] public sealed class Subsidy { public string payer, recipient; public int remaining; }

        /// <summary>
        /// 独立保障：受保障国遭直接宣战时，保障国加入守方。
        /// </summary>
        [Serializable] public sealed class Guarantee { public string sponsor, beneficiary; }
    }
}

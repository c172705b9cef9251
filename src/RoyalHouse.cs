/*
 * Keeps one hereditary ruling house for each eligible nation, stored on the nation's Court and
 * aged one month per call to Advance. Ensure creates or reuses the house, and Prepare rolls the
 * ruler's lifespan and the month the heir is born. When age reaches lifespan, Advance reuses the
 * same object for the next reign: the direct heir, else a marriage partner found by Partner, else
 * a cadet branch. All randomness comes from Roll, keyed on nation id, reign or year and a salt, so
 * a campaign always rolls the same rulers.
 */
using System;
using UnityEngine;

namespace RiverOfHistory {
    // A reigning house. The government remains the abstract authority of a
    // dynastic or monarchical state; the person, age, heir and dynasty below
    // change through birth, death and succession.
    [Serializable] public sealed class RoyalHouse {
        /// <summary>
        /// Age, lifespan and birthAt count months, so the regency ends at 192 months (sixteen
        /// years). heirAge is -1 while no heir lives, and dispute counts the months of unrest left
        /// after a contested succession.
        /// </summary>
        public int reign, age, tenure, lifespan, birthAt, heirAge, dispute;
        public string house, ruler, heir, chronicle;
        public bool domesticOnly;
        public long settled;
        public bool Regency => age < 192; public bool HasHeir => heirAge >= 0;
        /// <summary>
        /// Ensure rebuilds any house that fails this check, so a damaged saved court is replaced
        /// rather than advanced.
        /// </summary>
        public bool Valid => reign > 0 && !string.IsNullOrEmpty(house) && !string.IsNullOrEmpty(ruler) && age >= 0 && lifespan > age && heirAge >= -1 && heirAge < age && (!HasHeir || !string.IsNullOrEmpty(heir));
        // Republics, city democracies, leagues, tribes and merchant cities
        // never receive a hereditary ruler.
        public static bool Eligible(Nation n) {
            if (n == null || !n.IsAlive || n.IsIndigenous) return false;
            var g = n.Government;
            if (g == "共和国" || g == "城邦民主" || g == "城邦联盟" || g == "部落" || g == "商业城邦") return false;
            return true;
        }
        /// <summary>
        /// Deterministic roll in [0, range). It takes an FNV-1a hash of the id, mixes in round and
        /// salt, and then bit-scrambles the result. Distinct salts give independent rolls for the
        /// same nation and reign, and range must be positive.
        /// </summary>
        static int Roll(string id, int round, int salt, int range) {
            unchecked {
                uint h = 2166136261u;
                foreach (char c in id) h = (h ^ c) * 16777619u;
                h ^= (uint)(round * -1640531535 + salt * -2048144777);
                h ^= h >> 16; h *= 0x85ebca77u; h ^= h >> 13;
                return (int)(h % (uint)range);
            }
        }
        /// <summary>
        /// Only the four listed ids draw a two-character name from the tables, indexed by reign;
        /// every other nation gets an ordinal label. The heir is named with reign + 1, which is
        /// what Name yields once succession increments reign.
        /// </summary>
        static string Name(Nation n, int round) {
            const string first = "承景绍明弘永元昭建崇文宣";
            const string second = "安宁德祐正和平泰远礼业盛";
            return (n.Id == "CHINAMING" || n.Id == "KOREA" || n.Id == "SONG" || n.Id == "TANG")
                ? first[Roll(n.Id, round, 8, first.Length)] + "" + second[Roll(n.Id, round, 9, second.Length)] : $"第{round}任"; }
        void Prepare(Nation n) {
            // Lifespan is 44 to 77 years plus 0 to 11 months, but at least three years past the
            // current age. For example, a 240-month heir with rolls 10 and 5 gets (54 × 12) + 5 =
            // 653. One reign in five never has an heir (birthAt -1); otherwise the heir arrives
            // when the ruler is 21 to 38.
            lifespan = Math.Max(age + 36, (44 + Roll(n.Id, reign, 1, 34)) * 12 + Roll(n.Id, reign, 2, 12));
            birthAt = Roll(n.Id, reign, 3, 5) == 0 ? -1 : (21 + Roll(n.Id, reign, 4, 18)) * 12;
            heirAge = birthAt < 0 || age < birthAt ? -1 : age - birthAt;
            heir = HasHeir ? Name(n, reign + 1) : "";
        }
        public static RoyalHouse Ensure(GameState state, Nation n) {
            // Historical mode tracks no ruling houses.
            if (state.HistoricalMode || !Eligible(n)) return null;
            if (n.Court != null && n.Court.Valid) return n.Court;
            var c = new RoyalHouse { reign = 1, ruler = Name(n, 1), settled = state.Time.TotalMonths,
                house = (n.NameZh ?? n.Id) + "本家", age = (29 + Roll(n.Id, state.Time.Year, 0, 14)) * 12 };
            c.Prepare(n); return n.Court = c;
        }
        // Without a direct heir, the best-related eligible marriage partner not
        // at war with the nation may supply the next ruler.
        public Nation Partner(GameState state, Nation n) {
            if (HasHeir || domesticOnly) return null;
            // The starting threshold of 10 means partners related below 10 are never chosen. Equal
            // scores go to the ordinally smaller id, so the result does not depend on list order.
            Nation best = null; float relation = 10f;
            foreach (var raw in state.Diplomacy.RawMarriages) {
                int split = raw.IndexOf('|'); if (split < 1) continue;
                var a = raw.Substring(0, split); var b = raw.Substring(split + 1);
                if (a != n.Id && b != n.Id) continue;
                var other = state.Map.GetNation(a == n.Id ? b : a);
                if (!Eligible(other) || state.Diplomacy.AtWar(n.Id, other.Id)) continue;
                float score = state.Diplomacy.GetRelation(n.Id, other.Id);
                if (score < relation) continue;
                if (score != relation || best == null || string.CompareOrdinal(other.Id, best.Id) < 0) { relation = score; best = other; }
            }
            return best;
        }
        void Record(GameState state, Nation n, string message) { chronicle = $"{state.Time.DisplayDate} · {message}"; if (state.Player == n) state.LastNotice = chronicle; }
        // Called once for every month in which the nation exists. When the
        // ruler reaches the end of life, a direct heir, a marriage partner's
        // house or a cadet branch takes the throne.
        public static void Advance(GameState state, Nation n) {
            var c = Ensure(state, n); if (c == null || c.settled >= state.Time.TotalMonths) return; c.settled = state.Time.TotalMonths;
            c.age++; c.tenure++; if (c.HasHeir) c.heirAge++;
            else if (c.age == c.birthAt) { c.heirAge = 0; c.heir = Name(n, c.reign + 1); c.Record(state, n, "直系继承人出生"); }
            if (c.age == 192) c.Record(state, n, "摄政结束，君主亲政");
            if (c.dispute > 0) { c.dispute--; n.Stability = Mathf.Max(0, n.Stability - .5f); if (c.dispute == 0) c.Record(state, n, "王位争议平息"); }
            if (c.Regency) n.Legitimacy = Mathf.Max(0, n.Legitimacy - .05f);
            else if (c.dispute == 0) n.Legitimacy = Mathf.Min(100, n.Legitimacy + .08f);
            if (c.age < c.lifespan) return;
            // Close the retiring reign before reusing the same object.
            var prior = c.Partner(state, n); bool direct = c.HasHeir; c.reign++; c.tenure = 0;
            c.age = direct ? c.heirAge : (20 + Roll(n.Id, c.reign, 7, 14)) * 12;
            c.ruler = direct ? c.heir : Name(n, c.reign); string route = "直系继位";
            // A marriage partner passes its own house to the throne.
            if (prior != null) { c.house = Ensure(state, prior).house; state.Diplomacy.AddRelation(n.Id, prior.Id, 15); route = prior.NameZh + "联姻家族继位"; }
            // Otherwise a cadet branch of the realm's own house succeeds.
            else if (!direct) { c.house = $"{n.NameZh ?? n.Id}旁支{c.reign}"; route = "本国旁支继位"; }
            // Contested successions leave 12 months of dispute for a marriage and 24 for a cadet
            // branch. Each of those months costs 0.5 stability and stops the legitimacy gain, so a
            // cadet line can lose 12 stability.
            c.dispute = direct ? 0 : prior != null ? 12 : 24;
            n.Legitimacy = Mathf.Clamp(n.Legitimacy + (direct ? 3 : prior != null ? -5 : -10), 0, 100);
            c.Prepare(n); c.Record(state, n, route + (c.Regency ? "，开始摄政" : ""));
        }
    }
}

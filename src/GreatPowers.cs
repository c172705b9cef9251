/*
 * Ranks independent nations each month and runs the contest in which the eight best fund influence
 * posts in weaker neighbours. Advance drives a month: it reranks, lets AI powers pick a target via
 * Choose, then pays or decays every post and rewards patrons with relation. Blocker is the one
 * eligibility gate shared by Assign, Leading, Choose and Advance, so a post that stops qualifying
 * is both ignored and pruned. Nothing runs in historical mode, and Export and Restore carry posts
 * across saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public sealed class GreatPowers
    {
        public sealed class Score
        {
            public Nation country;
            public int economy;
            public int military;
            public int science;
            public int diplomacy;
            public int Total => economy + military + science + diplomacy;
        }

        private readonly GameState state;
        /// <summary>
        /// Month of the last Advance, so repeat calls within one month do nothing.
        /// </summary>
        private long settled;
        private readonly List<Score> standings = new List<Score>();
        private readonly List<InfluencePost> posts = new List<InfluencePost>();
        private readonly Dictionary<string,int> ranks = new Dictionary<string,int>();
        public GreatPowers(GameState game) { state = game; }

        public IReadOnlyList<Score> Rankings
        {
            get
            {
                // Ranks lazily when empty, so the list can be read before the first Advance.
                if (standings.Count==0 && !state.HistoricalMode) RankCountries();
                return standings;
            }
        }
        private static bool Independent(Nation n)
        {
            return n!=null && n.IsAlive && n.ProvinceCount>0 && string.IsNullOrEmpty(n.OverlordTag);
        }
        public int Rank(string tag)
        {
            int v; return tag!=null && ranks.TryGetValue(tag,out v) ? v : 0;
        }
        public bool IsPower(string tag)
        {
            // Needs rank 1 to 8 from the last ranking and current independence, so a nation that
            // lost its last province stops counting before the next rerank.
            return Rank(tag)>0 && Rank(tag)<=8 && Independent(state.Map.GetNation(tag));
        }
        public InfluencePost Focus(string sponsor)
        {
            return posts.Find(p=>p.sponsor==sponsor && p.funded);
        }
        public int Points(string sponsor,string target)
        {
            return posts.Find(p=>p.sponsor==sponsor && p.target==target)?.points ?? 0;
        }
        public string Region(Nation n)
        {
            if (n==null || n.ProvinceCount==0) return "";
            Province p=state.Map.GetProvinceById(n.CapitalProvinceId);
            // Falls back to the first owned province when someone else holds the capital.
            if (p?.OwnerId!=n.Id) p=state.Map.GetProvinceById(n.OwnedProvinceIds[0]);
            return p?.Continent ?? "";
        }
        private void RankCountries()
        {
            standings.Clear(); ranks.Clear();
            // Diplomacy points per tag: 4 to each side of an alliance between independents, 5 to
            // an overlord per living vassal, and 2 per guarantee given; the total is capped at 32
            // below.
            var ties=new Dictionary<string,int>();
            foreach (string aid in state.Diplomacy.RawAllies)
            {
                string[] p=aid.Split('|');
                if (p.Length!=2 || !Independent(state.Map.GetNation(p[0])) || !Independent(state.Map.GetNation(p[1]))) continue;
                Add(p[0],4); Add(p[1],4);
            }
            foreach (Nation vassal in state.AliveNations)
            {
                if (vassal.IsAlive && vassal.ProvinceCount>0) Add(vassal.OverlordTag,5);
            }
            foreach (DiplomacySystem.Guarantee guarantee in state.Diplomacy.Guarantees) Add(guarantee.sponsor,2);
            void Add(string tag,int value)
            {
                if (string.IsNullOrEmpty(tag)) return;
                int old; ties.TryGetValue(tag,out old); ties[tag]=old+value;
            }
            foreach (Nation n in state.AliveNations)
            {
                if (!Independent(n)) continue;
                double grossIncome=Math.Max(0,n.Income-n.TradeRevenue)/state.TreasuryShare(n)+n.TradeRevenue;
                int tech=n.TechMask.Count;
                ties.TryGetValue(n.Id,out int diplomacy);
                // Logarithms flatten large values: an income of 99 gives 10×ln(100) ≈ 46 economy,
                // and an army of 999 gives 9×ln(1000) ≈ 62 military.
                standings.Add(new Score{
                    country=n,
                    economy=Mathf.RoundToInt((float)(10*Math.Log(1+Math.Max(0,grossIncome)))),
                    military=Mathf.RoundToInt((float)(9*Math.Log(1+Math.Max(0,n.Army)))),
                    science=tech+n.TechLevel*2,
                    diplomacy=Math.Min(32,diplomacy)
                });
            }
            // Equal totals fall back to ordinal tag order, so ranks stay deterministic.
            standings.Sort((a,b)=>a.Total==b.Total ? string.CompareOrdinal(a.country.Id,b.country.Id) : b.Total.CompareTo(a.Total));
            for (int i=0;i<standings.Count;i++) ranks[standings[i].country.Id]=i+1;
        }
        public string Blocker(string sponsor,string target)
        {
            // Returns null when posting is allowed, otherwise the refusal text; a relation of
            // exactly −25 still passes.
            if (state.HistoricalMode || !IsPower(sponsor)) return "仅前八名独立国家可派驻";
            if (!Independent(state.Map.GetNation(target)) || IsPower(target)) return "目标须为非列强独立国家";
            if (state.Diplomacy.AtWar(sponsor,target)) return "交战中";
            if (state.Diplomacy.GetRelation(sponsor,target)< -25f) return "关系需达 −25";
            return null;
        }
        public string Assign(string sponsor,string target)
        {
            if (target!=null)
            {
                // Checked before the old focus is unfunded, so a refused switch leaves the current
                // post running.
                string issue=Blocker(sponsor,target);
                if (issue!=null) return issue;
            }
            InfluencePost old=Focus(sponsor);
            if (old!=null) old.funded=false;
            if (target==null) return "已撤回使团，原有影响力将逐月衰减";
            // Returning to an earlier target reuses its post, so leftover points carry over.
            InfluencePost post=posts.Find(p=>p.sponsor==sponsor && p.target==target);
            if (post==null) posts.Add(post=new InfluencePost{sponsor=sponsor,target=target});
            post.funded=true;
            return "已派驻 "+state.Map.GetNation(target).NameZh+"，下月开始投入";
        }
        public InfluencePost Leading(string target,out int runner)
        {
            runner=0; InfluencePost best=null;
            foreach (InfluencePost p in posts)
            {
                if (p.target!=target || p.points<=0 || Blocker(p.sponsor,target)!=null) continue;
                // Example: points 45, then 60, then 55 give best 60 and runner 55.
                if (best==null || p.points>best.points) { runner=best?.points ?? 0; best=p; }
                else runner=Math.Max(runner,p.points);
            }
            return best;
        }
        public string Patron(string target)
        {
            InfluencePost best=Leading(target,out int runner);
            // Needs 50 points and a 10-point lead, so 60 against 55 has no patron; a funded post
            // reaches 50 after ten paid months.
            return best!=null && best.points>=50 && best.points-runner>=10 ? best.sponsor : null;
        }
        public int AllianceBonus(string sender,string target)
        {
            return sender!=null && Patron(target)==sender ? 10 : 0;
        }
        private void Choose(Nation sponsor)
        {
            // AI powers need 25 treasury to start a post but only 15 to keep paying it.
            if (sponsor==state.Player || sponsor.Restructuring || sponsor.Treasury<25 || Focus(sponsor.Id)!=
                null) return;
            string home=Region(sponsor); string chosen=null; float best=float.MinValue;
            for (int i=8;i<standings.Count;i++)
            {
                Nation target=standings[i].country;
                if (Region(target)!=home || Blocker(sponsor.Id,target.Id)!=null) continue;
                // Example: relation 20, a target total of 50 and an alliance give 20 + 20 + 15 =
                // 55; the first highest score wins.
                float score=state.Diplomacy.GetRelation(sponsor.Id,target.Id)+standings[i].Total*0.4f
                    +(state.Diplomacy.IsAllied(sponsor.Id,target.Id)?15:0);
                if (score>best) { best=score; chosen=target.Id; }
            }
            if (chosen!=null) Assign(sponsor.Id,chosen);
        }
        public void Advance()
        {
            if (state.HistoricalMode || settled==state.Time.TotalMonths) return;
            settled=state.Time.TotalMonths; RankCountries();
            for (int i=0;i<Math.Min(8,standings.Count);i++) Choose(standings[i].country);
            // Walks backwards so RemoveAt does not skip posts.
            for (int i=posts.Count-1;i>=0;i--)
            {
                InfluencePost p=posts[i]; p.paid=false;
                Nation sponsor=state.Map.GetNation(p.sponsor);
                if (Blocker(p.sponsor,p.target)!=null) { posts.RemoveAt(i); continue; }
                // The player pays down to 1 treasury, AI sponsors only at 15 or more; each payment
                // costs 1 and adds 5 points, up to 100.
                if (p.funded && !sponsor.Restructuring && sponsor.Treasury>=(sponsor==state.Player?1:15))
                {
                    sponsor.Treasury--; sponsor.InfluenceSpent++;
                    p.points=Math.Min(100,p.points+5); p.paid=true;
                }
                else
                {
                    p.points=Math.Max(0,p.points-3);
                    // A funded post that went unpaid decays but stays; only an unfunded one is
                    // removed at zero.
                    if (!p.funded && p.points==0) posts.RemoveAt(i);
                }
            }
            // Runs after all posts update, so Patron sees this month's final points; a paying
            // patron gains 1 relation a month while below 100.
            foreach (InfluencePost p in posts)
                if (p.paid && Patron(p.target)==p.sponsor && state.Diplomacy.GetRelation(p.sponsor,p.target)<100)
                    state.Diplomacy.AddRelation(p.sponsor,p.target,1f);
        }
        public InfluencePost[] Export() { return posts.ToArray(); }
        public void Restore(InfluencePost[] rows)
        {
            // Marks this month settled, so the first Advance after loading cannot pay a second
            // time this month.
            settled=state.Time.TotalMonths;
            standings.Clear(); ranks.Clear(); posts.Clear();
            if (state.HistoricalMode || rows==null) return;
            RankCountries();
            foreach (InfluencePost post in rows)
            {
                if (post==null || post.sponsor==null || post.target==null) continue;
                // Keeps the first row per sponsor and target and the first funded row per sponsor;
                // rows that fail Blocker stay until the next Advance prunes them.
                if (posts.Exists(p=>p.sponsor==post.sponsor && (p.target==post.target || p.funded && post.funded))) continue;
                post.points=Mathf.Clamp(post.points,0,100);
                posts.Add(post);
            }
        }
    }
}

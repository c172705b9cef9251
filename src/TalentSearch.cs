/*
 * Keeps a seeded list of known talent entries and caches the array of their advisor profiles
 * available in a given year. Roll advances the seed in place with an xorshift step, so saving the
 * seed reproduces the sequence. Add and Prune drop the cache, and Visible rebuilds it when the
 * year changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    [Serializable]
    public sealed class TalentEntry
    {
        public string id, name; public int start, end;
        public int field, focus; public bool selfOffered;
        /// <summary>
        /// Not serialized, so it must be reattached after loading before Prune or Visible read it.
        /// </summary>
        [NonSerialized] public CivilianSystem.AdvisorProfile Profile;
        public bool Local => id != null && id.StartsWith("local_", StringComparison.Ordinal);
    }

    public sealed class TalentLedger
    {
        public int seed; public long nextSearch;
        public readonly List<TalentEntry> known = new List<TalentEntry>();
        private CivilianSystem.AdvisorProfile[] _visible; private int _year;
        public static TalentLedger Create(int seed = 0)
        {
            // Xorshift on zero stays zero, so a zero seed is replaced, and a zero hash is forced
            // to 1.
            if (seed == 0) seed = Guid.NewGuid().GetHashCode();
            return new TalentLedger { seed = seed == 0 ? 1 : seed };
        }
        internal int Roll(int range)
        {
            uint x = (uint)seed; x ^= x << 13; x ^= x >> 17; x ^= x << 5; seed = (int)x;
            // range must be positive; the result lies in [0, range).
            return (int)(x % (uint)range);
        }
        public TalentEntry Find(string id)
        { foreach (var t in known) if (t.id == id) return t; return null; }
        public int LocalCount { get { int n = 0; foreach (var t in known) if (t.Local) n++; return n; } }
        internal void Add(TalentEntry t) { known.Add(t); _visible = null; }
        internal void Prune(int year) { for (int i = known.Count - 1; i >= 0; i--) if (!known[i].Profile.Available(year)) { known.RemoveAt(i); _visible = null; } }
        internal CivilianSystem.AdvisorProfile[] Visible(int year)
        {
            if (_visible != null && _year == year) return _visible;
            _year = year; var c = new List<CivilianSystem.AdvisorProfile>(known.Count);
            foreach (var t in known) if (t.Profile.Available(year)) c.Add(t.Profile);
            return _visible = c.ToArray();
        }
    }
}

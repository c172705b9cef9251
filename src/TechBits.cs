/*
 * Stores up to 189 technology flags in three longs, using only the low 63 bits of each. The
 * constructor masks off the sign bit, so ~ never sets it, and equality and Count see only valid
 * bits. Ids 0–62 go in Low, 63–125 in High and 126–188 in Extra.
 */
using System;

namespace RiverOfHistory
{
    public readonly struct TechBits : IEquatable<TechBits>
    {
        public readonly long Low, High, Extra;
        public const int Capacity = 63 * 3;
        public TechBits(long low, long high = 0, long extra = 0) { Low = low & Int64.MaxValue; High = high & Int64.MaxValue; Extra = extra & Int64.MaxValue; }
        /// <summary>
        /// A plain long fills Low only.
        /// </summary>
        public static implicit operator TechBits(long v) { return new TechBits(v); }
        public static TechBits Single(int id)
        {
            // The uint cast also rejects negative ids.
            if ((uint)id >= Capacity) throw new ArgumentOutOfRangeException("id");
            if (id >= 126) return new TechBits(0, 0, 1L << (id - 126));
            if (id >= 63) return new TechBits(0, 1L << (id - 63), 0);
            return new TechBits(1L << id, 0, 0);
        }
        public static TechBits Range(int count)
        {
            // Gives the low `bits` bits of one word: Range(70) yields Low full, High 0x7F and
            // Extra 0.
            long Word(int bits) => bits >= 63 ? Int64.MaxValue : bits <= 0 ? 0 : (1L << bits) - 1;
            if ((uint)count > Capacity) throw new ArgumentOutOfRangeException("count");
            return new TechBits(Word(count), Word(count - 63), Word(count - 126));
        }
        public static TechBits operator |(TechBits a, TechBits b) { return new TechBits(a.Low | b.Low, a.High | b.High, a.Extra | b.Extra); }
        public static TechBits operator &(TechBits a, TechBits b) { return new TechBits(a.Low & b.Low, a.High & b.High, a.Extra & b.Extra); }
        public static TechBits operator ~(TechBits a) { return new TechBits(~a.Low, ~a.High, ~a.Extra); }
        public static bool operator ==(TechBits a, TechBits b) => a.Equals(b);
        public static bool operator !=(TechBits a, TechBits b) => !a.Equals(b);
        public bool Equals(TechBits b) { return Low == b.Low && High == b.High && Extra == b.Extra; }
        public override bool Equals(object obj) => obj is TechBits b && Equals(b);
        public override int GetHashCode() => Low.GetHashCode() ^ High.GetHashCode() ^ Extra.GetHashCode();
        public int Count
        {
            get
            {
                int n = 0;
                // Each pass clears the lowest set bit, so the loop runs once per set bit.
                for (long x = Low; x != 0; x &= x - 1) n++;
                for (long x = High; x != 0; x &= x - 1) n++;
                for (long x = Extra; x != 0; x &= x - 1) n++;
                return n;
            }
        }
    }
}

/*
 * Holds one sponsor's influence in one target: its points, whether the sponsor funds it, and
 * whether this month's payment went through.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    // Influence a great power builds up in a smaller independent nation.
    // A funded post gains points each month; an unfunded one decays.
    [Serializable]
    public sealed class InfluencePost
    {
        public string sponsor;
        public string target;
        public int points;
        public bool funded;
        [NonSerialized] public bool paid;
    }
}

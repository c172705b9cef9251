/*
 * Serializable records of each country's war effort and its peace-conference share, including
 * claimed land ids and the reasons shown for them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    [Serializable]
    public sealed class WarEffort { public string country; public int battles; public double spending; }

    [Serializable]
    public sealed class ConferenceShare
    {
        public string country; public int combat, occupation, finance, gold, expansion;
        public bool charter;
        public List<int> land = new List<int>();
        public List<string> reasons = new List<string>();
        /// <summary>
        /// The base of 1 keeps a share with no contributions above zero; gold and expansion are not
        /// part of the weight.
        /// </summary>
        public int Weight { get { return 1 + combat + occupation + finance; } }
    }
}

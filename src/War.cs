/*
 * Stores one war's state as public fields and answers membership queries by matching tags against
 * the Attackers and Defenders lists. No code here adds anything to those lists or ties them to the
 * Attacker and Defender fields, so callers must add every participant, including the primary pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiverOfHistory
{
    // One war: attackers vs defenders (tag sets grow when allies are pulled in).
    public class War
    {
        public int Id;
        public string Attacker;               // the aggressor who started this
        public string Defender;               // the primary defender
        public List<string> Attackers = new List<string>();
        public List<string> Defenders = new List<string>();
        public int StartYear;
        public long StartMonth;
        public List<WarEffort> Efforts = new List<WarEffort>();
        public WarGoal Goal;
        public int GoalProvince;
        public int GoalMonths;
        public float GoalScore;
        public double AttackerSpending;      // cash+debt poured into the war, per side
        public double DefenderSpending;
        public float Score;
        public bool Ended;
        public float BattleScore;
        public float OccupationScore;
        public int AttackerLosses;
        public int DefenderLosses;

        public bool Involves(string tag) { return Attackers.Contains(tag) || Defenders.Contains(tag); }
        public bool OppositeSides(string a, string b)
        {
            bool aAtt = Attackers.Contains(a), bAtt = Attackers.Contains(b);
            bool aDef = Defenders.Contains(a), bDef = Defenders.Contains(b);
            // Tags that share a side, or where either tag is in neither list, give false; an
            // attacker and a defender give true in either order.
            return (aAtt && bDef) || (aDef && bAtt);
        }
        /// <summary>
        /// Attackers is checked first, so a tag present in both lists reports 1.
        /// </summary>
        public int SideOf(string tag) { return Attackers.Contains(tag) ? 1 : (Defenders.Contains(tag) ? -1 : 0); }
    }
}

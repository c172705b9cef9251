/*
 * Holds the civilian state of one province: population and its flows, stocks of grain, iron and
 * timber, a trade deal with buyer, vendor and price, relief timers, class opinion, and a pending
 * petition. Copy gives a separate snapshot of it.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    [Serializable]
    public sealed class CivilianProvince
    {
        public int province;
        public float population = 100f;
        public float distress;
        public float migration;
        public float integration;
        public Community[] communities;
        public int seat;
        public string districtOwner;
        public Governor governor;

        public float grain = 3f;
        public float iron = 2f;
        public float timber = 2f;
        public float reserve;
        public bool stocked;
        public int supplier;
        public int deliveries;
        public int commodity;
        public bool stateContract;
        public string buyer;
        public string vendor;
        public string receipt;
        public double agreedPrice;

        public float production;
        public float consumption;
        public float transfer;
        public float populationChange;
        public long lastMonth;
        public long reliefUntil;
        public long reliefAgain;

        public ClassOpinion opinion;
        public long nextAssembly;
        public long petitionAgain;
        public long petitionStart;
        public long petitionLast;
        public int petitionKind;
        public int petitionSource;
        public string petitionerNation;
        public string petitionReceipt;
        public float petitionGrain;
        public float petitionInitialSupport;
        public double petitionPaid;
        public CivilianProvince Copy()
        {
            // MemberwiseClone copies every field as it stands; opinion is a struct, so the copy
            // gets its own class values.
            var copy = (CivilianProvince)MemberwiseClone();
            // Only the communities array is replaced with a new one, so reassigning a slot in
            // either array leaves the other alone; a null or empty array is kept as it is.
            if (communities != null && communities.Length > 0) copy.communities = (Community[])communities.Clone();
            return copy;
        }
    }
}

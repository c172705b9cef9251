/*
 * Holds how each of six social classes regards its rulers, read and written on a 0 to 100 scale
 * while stored as offsets from the midpoint.
 */
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>Six normalized classes, represented as signed deviations from 50.</summary>
    [System.Serializable]
    public struct ClassOpinion
    {
        public float farmers;
        public float artisans;
        public float merchants;
        public float scholars;
        public float gentry;
        public float military;

        /// <summary>
        /// A default struct reads 50 for every class; any value not matched above falls to
        /// military.
        /// </summary>
        public float Support(SocialClass group)
        {
            switch (group)
            {
                case SocialClass.Farmers: return 50f + farmers;
                case SocialClass.Artisans: return 50f + artisans;
                case SocialClass.Merchants: return 50f + merchants;
                case SocialClass.Scholars: return 50f + scholars;
                case SocialClass.Gentry: return 50f + gentry;
                default: return 50f + military;
            }
        }

        public void Set(SocialClass group, float value)
        {
            // Clamping keeps each stored offset within -50 to 50; Set(Farmers, 120) stores 50 and
            // Support then returns 100.
            float d = Mathf.Clamp(value, 0f, 100f) - 50f;
            switch (group)
            {
                case SocialClass.Farmers: farmers = d; break;
                case SocialClass.Artisans: artisans = d; break;
                case SocialClass.Merchants: merchants = d; break;
                case SocialClass.Scholars: scholars = d; break;
                case SocialClass.Gentry: gentry = d; break;
                // A group with no case here changes nothing, unlike Support, which reads it as
                // military.
                case SocialClass.Military: military = d; break;
            }
        }
    }
}

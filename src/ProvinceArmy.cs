/*
 * Holds a unit's strength, troops, march and siege state, and the data of one assault on a
 * province. Marching follows route from index next with progress, and Stop clears that along with
 * the planned siege and sea flags. ProvinceAssault takes its defender from the destination's owner
 * when it is built, and gathers attacking units in Units.
 */
using System;
using System.Collections.Generic;
namespace RiverOfHistory
{
[Serializable]
public sealed class ProvinceArmy
{
    public int province;
    public int strength;
    [UnityEngine.SerializeField] TroopRoster troops;
    /// <summary>
    /// The getter falls back to all infantry when the roster total disagrees with strength; for
    /// example, strength 12 with a roster totalling 10 reads as 12 infantry. The setter keeps both
    /// in step.
    /// </summary>
    public TroopRoster Roster{get=>troops.Total==strength?troops:new TroopRoster{Infantry=strength};set{strength=value.Total;troops=value;}}
    public int[] route;
    public int next;
    public float progress;
    public int ShortageMonths;
    public int SupplyReserve=100;
    public int LandingPort;
    public bool SeaTransport,SeaReturning,KeepSeparate,Reservist;
    public int ControlGroups;
    public int SiegeTarget,PlannedSiege;
    public int[] Waypoints;
    public bool IsMarching=>route!=null&&next<route.Length;
    /// <summary>
    /// MemberwiseClone is shallow, so route, Waypoints and the roster's specialty array are shared
    /// with the original.
    /// </summary>
    internal ProvinceArmy Copy()=>(ProvinceArmy)MemberwiseClone();
    public void Stop(){PlannedSiege=0;route=null;next=0;progress=0;SeaTransport=SeaReturning=false;}
}
public sealed class ProvinceAssault
{
    public Province Destination{get;}public string DefenderId{get;}public string OpponentId{get;}
    public bool PlayerDefends{get;internal set;}public bool AgainstRebels{get;internal set;}
    public bool DefenderLineBroken{get;internal set;}
    public bool DefenderSortie{get;internal set;}
    public int SiegePreparation{get;internal set;}
    public bool AmphibiousLanding{get;internal set;}
    public ProvinceDevelopment.Fortification Fortification{get;internal set;}
    public int Engineering{get;internal set;}
    public TroopRoster Attackers{get;internal set;}
    public TroopRoster Defenders{get;}
    internal CampaignArmy EnemyField;
    internal TroopRoster FieldCommitted;
    public long AttackerTechnology{get;}
    public long DefenderTechnology{get;}
    /// <summary>
    /// A defending player's origin is the enemy field army's province; otherwise it is the first
    /// unit's province, and 0 when there is none.
    /// </summary>
    public int OriginProvinceId=>PlayerDefends?EnemyField?.unit.province??0:Units.Count>0?Units[0].province:0;
    internal readonly List<ProvinceArmy> Units=new List<ProvinceArmy>();
    /// <summary>
    /// OpponentId falls back to the defender when no opponent is given.
    /// </summary>
    internal ProvinceAssault(Province destination,TroopRoster defenders,long attackerTechnology,long defenderTechnology,string opponent=null)
    {Destination=destination;DefenderId=destination.OwnerId;OpponentId=opponent??DefenderId;Defenders=defenders;AttackerTechnology=attackerTechnology;DefenderTechnology=defenderTechnology;}
}
}

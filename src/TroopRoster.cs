/*
 * Counts troops by kind and supports adding, removing, splitting and a text summary. Negative
 * counts passed to Add perform removal. TakeAtMost and TakeProportional remove troops from the
 * roster they are called on and return them. Because this is a struct, calling them on a copy
 * changes only that copy.
 */
using System;
using UnityEngine;
namespace RiverOfHistory
{
/// <summary>Infantry, archers and cavalry are kept as three fixed fields; types 3+
/// live in an optional small array.</summary>
[Serializable]
public struct TroopRoster
{
    public int Infantry,Archers,Cavalry;
    [SerializeField] int[] specialties;
    public int Total { get { int total=Infantry+Archers+Cavalry;if(specialties!=null)foreach(var v in specialties)total+=v;return total; } }
    /// <summary>
    /// Kinds below 3 are the fixed fields; a specialty index beyond the array reads as 0.
    /// </summary>
    public int Count(TroopKind kind)=>kind==TroopKind.Infantry?Infantry:kind==TroopKind.Archers?Archers:kind==TroopKind.Cavalry?Cavalry:(int)kind<3||specialties==null||(int)kind-3>=specialties.Length?0:specialties[(int)kind-3];
    public void Add(TroopKind kind,int count)
    {
        if(count==0)return;
        if(kind==TroopKind.Infantry){Infantry+=count;return;}
        if(kind==TroopKind.Archers){Archers+=count;return;}
        if(kind==TroopKind.Cavalry){Cavalry+=count;return;}
        // Every specialty Add builds a new array sized to the catalog, so roster copies that
        // shared the old array are not altered.
        var next=new int[TroopCatalog.Count-3];if(specialties!=null)Array.Copy(specialties,next,Math.Min(specialties.Length,next.Length));
        next[(int)kind-3]+=count;specialties=next;
    }
    public static TroopRoster operator+(TroopRoster a,TroopRoster b)
    {
        a.Infantry+=b.Infantry;a.Archers+=b.Archers;a.Cavalry+=b.Cavalry;
        // a is a copy, and Add gives it a new array, so neither input roster changes.
        if(b.specialties!=null)for(int i=3;i<TroopCatalog.Count;i++)a.Add((TroopKind)i,b.Count((TroopKind)i));
        return a;
    }
    public TroopRoster TakeAtMost(TroopRoster limit)
    {
        TroopRoster took=new TroopRoster();
        // Per kind it takes the smaller of its own count and the limit, never below zero.
        for(int i=0;i<TroopCatalog.Count;i++){var kind=(TroopKind)i;int n=Math.Max(0,Math.Min(Count(kind),limit.Count(kind)));took.Add(kind,n);Add(kind,-n);}
        return took;
    }
    public TroopRoster TakeProportional(int amount)
    {
        int total=Total;amount=Math.Min(total,Math.Max(0,amount));if(amount==0)return new TroopRoster();
        var wanted=new TroopRoster();int[] fraction=new int[TroopCatalog.Count];
        for(int i=0;i<TroopCatalog.Count;i++){var kind=(TroopKind)i;int scaled=Count(kind)*amount;int n=scaled/total;wanted.Add(kind,n);fraction[i]=scaled%total;}
        // Remainders go one each to the largest leftover fractions, with ties going to the lower
        // index. Example: infantry 3, archers 1, amount 2, total 4 gives 1 and 0 with remainders 2
        // and 2, so the extra goes to infantry.
        for(int extra=amount-wanted.Total;extra>0;extra--){int best=0;for(int i=1;i<fraction.Length;i++)if(fraction[i]>fraction[best])best=i;wanted.Add((TroopKind)best,1);fraction[best]=-1;}
        return TakeAtMost(wanted);
    }
    public string Describe()
    {
        string text="枪 "+Infantry+"k · 弓 "+Archers+"k · 骑 "+Cavalry+"k";
        // Only specialty kinds with a nonzero count are listed, using their catalog mark.
        for(int i=3;i<TroopCatalog.Count;i++){var kind=(TroopKind)i;int n=Count(kind);if(n>0)text+=" · "+TroopCatalog.Get(kind).Mark+" "+n+"k";}
        return text;
    }
}
}

/*
 * Runs the player's delegated chores at most once per game month, paying from the player nation's
 * treasury within a monthly budget and above a kept reserve. Run checks the month counter and
 * clears the four report slots. It drops a research goal that has become unavailable or is already
 * researched, then calls the local Execute for each enabled task bit. Each Execute caps spending,
 * runs grain, recruitment, research or building, and writes the gold paid and a message into
 * report at that task's index.
 */
using System;
using UnityEngine;
namespace RiverOfHistory
{
[Serializable]
public sealed class PlayerDelegation
{
    /// <summary>
    /// Bit i enables the task Execute(i) runs; Normalize keeps only the lowest four bits.
    /// </summary>
    public int enabled;//1 grain,2 recruitment,4 tech,8 buildings
    public int researchGoal;//0 automatic; otherwise TechId+1
    public double spent;
    public int budget=60;
    public int reserve=100;
    public int target=50;
    /// <summary>
    /// Starting at long.MinValue makes the first Run differ from any real month, so it always acts.
    /// </summary>
    public long month=long.MinValue;
    public string[] report=new string[4];
    public TechnologyTree.Node Goal=>researchGoal>0&&researchGoal<=TechnologyTree.Nodes.Length?TechnologyTree.Nodes[researchGoal-1]:null;
    public TechnologyTree.Node VisibleGoal(Nation nation)=>Goal!=null&&TechnologyTree.AvailableTo(nation,Goal.Id)?Goal:null;
    /// <summary>
    /// Adding 1 keeps 0 free for automatic; setting a route also sets the research bit, and
    /// clearing it clears that bit.
    /// </summary>
    public void SetRoute(TechId? targetTech){researchGoal=targetTech.HasValue?(int)targetTech.Value+1:0;
        if(targetTech.HasValue)enabled|=4;else enabled&=~4;}
    /// <summary>
    /// Repairs loaded values: a goal outside the tree is cleared, and budget, reserve and target
    /// are clamped.
    /// </summary>
    public void Normalize(){enabled&=15;if(researchGoal!=0&&Goal==null)SetRoute(null);budget=Mathf.Clamp(budget,0,10000);reserve=Mathf.Clamp(reserve,0,100000);target=Mathf.Clamp(target,5,5000);if(report==null||report.Length!=4)report=new string[4];}
    public void Run(GameState s)
    {
        Nation n=s.Player;if(s.IsObserver||n==null||!n.IsAlive||month==s.Time.TotalMonths)return;month=s.Time.TotalMonths;spent=0;Array.Clear(report,0,4);
        var goal=VisibleGoal(n);
        // A goal that still exists but is no longer available to the nation is dropped.
        if(Goal!=null&&goal==null)SetRoute(null);
        if(goal!=null&&TechnologyTree.Has(n,goal.Id)){SetRoute(null);report[2]="路线完成 · "+goal.Name;}
        if(enabled==0)return;bool war=false;foreach(var d in s.Diplomacy.Wars)if(!d.Ended&&d.Involves(n.Id)){war=true;break;}
        // spent is measured from this opening treasury, so it counts every outflow during this
        // Run.
        double opening=n.Treasury;
        void Execute(int i)
        {
            if((enabled&(1<<i))==0)return;
            // Example: budget 60, spent 20, treasury 130, reserve 100 gives limit min(40, 30) =
            // 30.
            double limit=Math.Min(budget-spent,n.Treasury-reserve);double before=n.Treasury;
            string message=limit<=0?(budget<=spent?"本月额度已用完":"保留国库资金"):
                i==0?BuyGrain(s,n,limit):i==1?Recruit(s,n,limit):
                i==2?(TechnologyTree.Active(n)is TechnologyTree.Node active?"研究中 · "+active.Name:
                      (goal==null?TechnologyTree.ChooseForNation(n,war,limit).Next:TechnologyTree.Plan(n,goal.Id).Next) is TechnologyTree.Node next?
                      next.Cost>limit?next.Name+" · 需 "+next.Cost+" 金，"+(next.Cost>budget?"请调高月预算":"等待可用资金"):
                      TechnologyTree.Start(n,next) is var started?(TechnologyTree.Active(n)==next?"启动 · "+next.Name:started):null:
                      goal==null?"暂无可负担的研究":"路线不可用 · 请更换目标"):
                s.Development.TryAiBuild(n,war,limit)?n.BuildingDecision:"暂无符合预算与维护条件的工程";
            spent=opening-n.Treasury;
            report[i]=(before>n.Treasury?$"{before-n.Treasury:0.##} 金 · ":"")+message;
        }
        // In war, recruitment runs right after grain and ahead of research and buildings; in peace
        // it runs last and gets what is left.
        Execute(0);if(war)Execute(1);Execute(2);Execute(3);
        if(!war)Execute(1);
    }
    string Recruit(GameState s,Nation n,double limit)
    {
        const int unit=5;
        // Example: target 50 and army 46 refuses, since 46 + 5 = 51 exceeds the target.
        if(n.Army+unit>target)return"再征一批将超过目标";if(n.Manpower<unit)return"人力不足";
        var home=s.Map.GetProvinceById(s.Armies.Home(n));
        // A non-null quote result is treated as a refusal; otherwise the quote fills cost.
        if(home==null||s.RecruitmentQuote(home,TroopKind.Infantry,1,out int cost,out _)!=null)return"本国驻地暂不可征兵";
        if(cost>limit)return"剩余额度不足 · 需 "+cost+" 金";
        double before=n.Treasury;string result=s.Recruit(home,TroopKind.Infantry,1);
        // Success is judged by the treasury dropping; otherwise the game's own message is passed
        // on.
        return before>n.Treasury?s.Map.ProvLabel(home.Id)+" · 步兵 +"+unit+"k":result;
    }
    static string BuyGrain(GameState s,Nation n,double limit)
    {
        // need starts at 1.5, and each accepted province lowers it to its own grain, so the loop
        // ends on the hungriest eligible province.
        const float target=1.5f;Province body=null;int supplier=-1;float need=target;bool overbudget=false;
        foreach(var route in s.Trade.Routes(n))
        {
            if(route.Blockaded||route.Provinces.Length<2)continue;
            int eastern=route.Provinces[0],western=route.Provinces[route.Provinces.Length-1];
            // Tries the route's first province, then its last, and keeps whichever the nation
            // owns.
            var p=s.Map.GetProvinceById(eastern);if(p?.OwnerId!=n.Id)p=s.Map.GetProvinceById(western);
            if(p?.OwnerId!=n.Id)continue;
            var snapshot=s.Civilians.Snapshot(p.Id);if(snapshot.grain>=need||snapshot.deliveries>0)continue;
            var offer=s.Trade.CheapestImport(p,n,RegionalTrade.Good.Grain);if(offer.Item1<=0)continue;
            // overbudget only changes the message when no province qualifies.
            if(offer.Item2>limit){overbudget=true;continue;}
            need=snapshot.grain;body=p;supplier=offer.Item1;
        }
        if(body==null)return overbudget?"含运费和关税后超出额度":"暂无缺粮且可进口的省份";
        var r=s.Trade.DeliverPetitionGrain(body,n,supplier);return s.Map.ProvLabel(body.Id)+" · "+r.status;
    }
}
}

/*
 * Keeps the player's armies as a list of province units and moves them through recruitment,
 * marching, battle, supply and siege. Orders set a route on each unit. `Advance` then moves units
 * along their routes, starts an assault when one reaches an enemy or rebel province, and matches
 * the total troops in the units to the nation's `Army` figure. `FinishAssault` applies the battle
 * result and calls `Advance(0)` again to settle positions. Monthly hooks handle supply, desertion,
 * reserve release and siege preparation. `ReviewForeignReserves` runs a simpler reserve cycle for
 * every other nation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory {
/// <summary>
/// Holds all player unit state plus at most one pending assault and one siege; most public methods
/// refuse to act while an assault is pending.
/// </summary>
public sealed class ProvinceArmies {
	/// <summary>
	/// Scratch map rebuilt on every review: nation id to the largest per-member share of hostile
	/// army found across all its open wars.
	/// </summary>
	readonly Dictionary<string,int> _threat=new Dictionary<string,int>();
	/// <summary>
	/// Month in which `AdvanceLevy` last ran, so the levy step acts at most once per month.
	/// </summary>
	long _levyMonth;
	readonly GameState _state;
	readonly ArmyLogistics _logistics;
	/// <summary>
	/// Control groups are bits in `ControlGroups`; group 2 is bit 4, and a unit can sit in several
	/// groups at once.
	/// </summary>
	public int GroupStrength(int group) { if(group<0||group>=GroupCount) return 0; int total=0; foreach(var unit in _units) if((unit.ControlGroups&(1<<group))!=0) total+=unit.strength; return total; }
	/// <summary>
	/// Rewrites the bit on every unit: selected living units gain it and all others lose it, so the
	/// group matches the selection exactly.
	/// </summary>
	public void AssignGroup(int group,HashSet<ProvinceArmy> selected) { if(group<0||group>=GroupCount) return; int bit=1<<group; foreach(var unit in _units) unit.ControlGroups=selected.Contains(unit)&&unit.strength>0?(unit.ControlGroups|bit):(unit.ControlGroups&~bit); }
	public void SelectGroup(int group,HashSet<ProvinceArmy> selected,bool additive) { if(group<0||group>=GroupCount) return; if(!additive) selected.Clear(); foreach(var unit in _units) if(unit.strength>0&&(unit.ControlGroups&(1<<group))!=0) selected.Add(unit); }
	public const int GroupCount=5;
	/// <summary>
	/// Troop counts are in thousands (messages show "5k"), so `BatchSize` means one 5k batch and
	/// every recruitment or release step moves one batch.
	/// </summary>
	const int BatchSize=5,ShortContinuousLimit=15,ReserveRollCapacity=20,StandardContinuousLimit=30,MaxQueuedStops=6,SiegePreparationLimit=100,MaxSiegeMonths=1200,SiegePreparationGain=8,SiegeSupplyEffective=60,SiegeMinimumMonths=2,SiegeSupplyCritical=20;
	const float DaysPerSecond=15f;
	/// <summary>
	/// Per-kind counts are multiples of 5 and never exceed 500, because `RestoreTemplate` clamps
	/// and then rounds up.
	/// </summary>
	public TroopRoster RecruitmentTemplate{get;private set;}
	/// <summary>
	/// Rounds each kind up to a whole batch: 12 becomes (12+4)/5*5 = 15 and 0 stays 0. Counts above
	/// 500 are clamped to 500 first, which is already a multiple of 5.
	/// </summary>
	public void RestoreTemplate(TroopRoster roster) {var template=default(TroopRoster);for(int i=0;i<TroopCatalog.Count;i++) {TroopKind kind=(TroopKind)i;int count=Mathf.Clamp(roster.Count(kind),0,500);template.Add(kind,(count+BatchSize-1)/BatchSize*BatchSize);}RecruitmentTemplate=template;}
	/// <summary>
	/// Sums the rosters of the selected living units and refuses when the selection is empty or any
	/// kind exceeds 500. This keeps the clamp in `RestoreTemplate` from silently shrinking the
	/// saved template.
	/// </summary>
	public string SaveTemplate(HashSet<ProvinceArmy> selected) {var roster=default(TroopRoster);foreach(var unit in _units) if(selected.Contains(unit)&&unit.strength>0) roster+=unit.Roster;if(roster.Total==0) return "请先选中要保存编成的部队。";for(int i=0;i<TroopCatalog.Count;i++) if(roster.Count((TroopKind)i)>500) return "单个编成中每种兵最多 500k，请缩小选择后保存。";RestoreTemplate(roster);return "已保存编成 · "+RecruitmentTemplate.Describe()+"（各兵种按 5k 批次向上取整）";}
	/// <summary>
	/// Only the first ineligible kind is reported, but `cost` still adds up every kind. Each kind
	/// costs its batch count times the province's per-batch cost, so infantry 15 at cost 4 adds 3×4
	/// = 12. Eligibility is checked before manpower, and manpower before treasury.
	/// </summary>
	public string TemplateBlocker(Province province,out int cost) {cost=0;if(RecruitmentTemplate.Total==0) return "先选中混编部队并保存编成";if(province==null) return "请先选择一个招募省份";string blocker=null;for(int i=0;i<TroopCatalog.Count;i++) {var kind=(TroopKind)i;int count=RecruitmentTemplate.Count(kind);if(count<=0) continue;if(blocker==null) {var locked=_state.RecruitmentEligibility(province,kind);if(locked!=null) blocker=TroopCatalog.Get(kind).Name+" · "+locked;}cost+=(count/BatchSize)*_state.RecruitmentCost(province,kind);}if(blocker!=null) return blocker;if(_state.Player.Manpower<RecruitmentTemplate.Total) return "整编人力不足 · 需 "+RecruitmentTemplate.Total;if(_state.Player.Treasury<cost) return "整编国库不足 · 需 "+cost+" 金";return null;}
	/// <summary>
	/// `Advance(0)` runs before the battle check so that a unit arriving this tick has already
	/// started its assault. Iron is consumed once per batch of the whole template. The new unit is
	/// marked `KeepSeparate`, so `Advance` never merges it into the local garrison.
	/// </summary>
	public string RecruitTemplate(Province province) {int cost;string blocker=TemplateBlocker(province,out cost);if(blocker!=null) return blocker;Advance(0f);if(BattleProvince(province.Id)) return "请在本省交战结束后征兵。";var n=_state.Player;n.Treasury-=cost;n.RecruitmentSpent+=cost;_state.Trade.ConsumeIron(province,RecruitmentTemplate.Total/BatchSize);n.Manpower-=RecruitmentTemplate.Total;n.Army=n.Army+RecruitmentTemplate.Total;_units.Add(new ProvinceArmy{province=province.Id,Roster=RecruitmentTemplate,KeepSeparate=true,SupplyReserve=SupplyAt(province.Id)});return "已在"+_state.Map.ProvLabel(province.Id)+"招募独立混编部队 · "+RecruitmentTemplate.Describe()+" · "+cost+" 金";}
		/// <summary>
		/// Reserve troops counted against the current call-up limit. It can be higher than the
		/// reservists still alive, and it falls only by one batch per month of release.
		/// </summary>
		public int Called{get;private set;}
	public int RestMonths{get;private set;}
	public bool Releasing{get;private set;}
	/// <summary>
	/// Sum of the strength of living reservist units. `Called` is never allowed below this value.
	/// </summary>
	public int ReserveStrength {get {int total=0;foreach(var unit in _units) if(unit.Reservist) total+=unit.strength;return total;}}
	/// <summary>
	/// The limit is ManpowerMax divided by 15, 20 or 30, depending on technology, times one batch,
	/// with a floor of one batch; 300 manpower at the standard divisor gives 300/30*5 = 50.
	/// `Labour` lowers output by the share of reserves called, with at most a 20% cut and a divisor
	/// of at least 25: 20 called against 100 manpower gives 0.8.
	/// </summary>
	public int ReserveLimit(Nation n) {return Math.Max(BatchSize,n.ManpowerMax/(TechnologyTree.Has(n,TechId.ShortService)?ShortContinuousLimit:TechnologyTree.Has(n,TechId.ReserveRolls)?ReserveRollCapacity:StandardContinuousLimit)*BatchSize);}public float Labour(Nation n,int extra=0) { if(n==null||_state.HistoricalMode) return 1f;int reserve=(n==_state.Player?Called:n.Reserve.called)+extra;return 1f-Mathf.Min(.2f,reserve/(float)Math.Max(25,n.ManpowerMax)); }
	public void ReviewForeignReserves() {
		// Spreads the enemy side's total army evenly over the members of this side, so 90k of
		// enemies against 3 members gives each member 30. A nation in several wars keeps its
		// highest share.
		void Assess(List<string> side,List<string> enemies){int hostile=0;foreach(var id in enemies) hostile+=_state.Map.GetNation(id)?.Army??0;foreach(var id in side){_threat.TryGetValue(id,out var old);_threat[id]=Math.Max(old,hostile/Math.Max(1,side.Count));}}
		if(_state.HistoricalMode) return;
		// Threat is rebuilt from scratch every review, so a nation whose wars have all ended has
		// no entry and starts to release its reserves.
		_threat.Clear(); foreach(var war in _state.Diplomacy.AllWars) if(!war.Ended) {Assess(war.Attackers,war.Defenders);Assess(war.Defenders,war.Attackers);}
		// Each nation is reviewed at most once per month, and the player and the current assault
		// opponent are skipped. Releasing takes precedence: it drops up to one batch a month from
		// the army, and after the last batch the nation rests six months. A new batch is raised
		// only when the threat exceeds the army, the call-up limit allows it and the treasury
		// stays above 10 + 3×(monthly deficit). The province chosen has the most grain (at least
		// 2, ties go to the lower id) and must be held, supplied with iron, controlled and
		// affordable.
		foreach(var nation in _state.AliveNations) {if(nation==_state.Player||!nation.IsAlive||nation.Id==PendingAssault?.OpponentId) continue;var reserve=nation.Reserve;if(reserve.reviewed==_state.Time.TotalMonths) continue;reserve.reviewed=_state.Time.TotalMonths;if(reserve.rest>0) {reserve.rest--;continue;}bool threatened=_threat.TryGetValue(nation.Id,out int threat);if(!threatened&&reserve.called==0) continue;bool stressed=nation.Restructuring||nation.MissedPayments>0;if(reserve.called>0&&(!threatened||stressed||reserve.releasing)) {int release=Math.Min(BatchSize,Math.Min(nation.Army,reserve.active));nation.Army-=release;reserve.active-=release;reserve.called=Math.Max(reserve.active,reserve.called-BatchSize);reserve.releasing=reserve.called>0;if(!reserve.releasing) reserve.rest=6;var enemyArmy=_state.Campaign.Army(nation.Id);if(enemyArmy!=null) _state.Campaign.SyncStrength(enemyArmy,nation);continue;}if(stressed||threat<=nation.Army||reserve.called+BatchSize>ReserveLimit(nation)) continue;double emergency=10+3*Math.Max(0,-_state.OperatingNet(nation,nation.Income,nation.Expenses,nation.BuildingMaintenance));if(nation.Treasury<=emergency) continue;Province best=null;float bestGrain=0;int bestCost=0;foreach(int id in nation.OwnedProvinceIds) {float grain=_state.Civilians.GrainAt(id);if(grain<2||grain<bestGrain||(grain==bestGrain&&best!=null&&id>=best.Id)||_state.Conflict.IsHeld(id)||_state.Civilians.LevyHoliday(id)) continue;Province p=_state.Map.GetProvinceById(id);if(p==null||p.OwnerId!=nation.Id||_state.Civilians.Snapshot(id).iron<.5f||_state.Development.Economy(p,nation.TechMask).Control<60) continue;int cost=_state.RecruitmentCost(p,TroopKind.Infantry);if(nation.Treasury<cost+emergency) continue;best=p;bestGrain=grain;bestCost=cost;}if(best==null) continue;nation.Treasury-=bestCost;nation.RecruitmentSpent+=bestCost;_state.Trade.ConsumeIron(best,1);reserve.active+=BatchSize;reserve.called+=BatchSize;nation.Army+=BatchSize;
		}
	}
/// <summary>
/// True while any unfinished war has the player on either side. Levy mobilisation depends on this,
/// and release starts automatically once it is false.
/// </summary>
public bool AtWar() {
	foreach(var war in _state.Diplomacy.AllWars) if(!war.Ended&&war.SideOf(_state.PlayerNationId)!=0) return true;
	return false;
}
	/// <summary>
	/// Raises `Called` to at least the surviving reservist strength. Rest months are dropped while
	/// reserves are still called, and the month marker is reset so the current month is not
	/// processed again.
	/// </summary>
	public void RestoreLevy(int called,bool releasing,int rest) {Called=Math.Max(ReserveStrength,Math.Max(0,called));Releasing=Called>0&&releasing;RestMonths=Called>0?0:Mathf.Clamp(rest,0,6);_levyMonth=_state.Time.TotalMonths;}
	/// <summary>
	/// Checks run in a fixed order: an active release, then rest, then war, then the limit, then
	/// the province's recruitment rules, iron of at least 0.5, and the one-batch infantry cost.
	/// </summary>
	public string LevyBlocker(Province p) {var n=_state.Player;if(n==null||p==null) return "请选择本国省份";if(Releasing) return "复员进行中";if(RestMonths>0) return $"预备役休整还需 {RestMonths} 个月";if(!AtWar()) return "仅在战争期间可动员";if(Called+BatchSize>ReserveLimit(n)) return "本轮征召已达上限";string locked=_state.RecruitmentEligibility(p,TroopKind.Infantry);if(locked!=null) return locked;if(_state.Civilians.Snapshot(p.Id).iron<.5f) return "本省铁料不足 0.5，请先补充库存";if(n.Treasury<_state.RecruitmentCost(p,TroopKind.Infantry)) return "国库不足以支付装备费";return null;}
	/// <summary>
	/// The blocker is checked twice because `Advance(0)` can relocate or remove units and start
	/// battles, which may change whether the levy is still allowed. The batch becomes its own
	/// reservist unit marked `KeepSeparate`, so it never merges with regulars.
	/// </summary>
	public string CallReserves(Province p) {string blocker=LevyBlocker(p);if(blocker!=null) return blocker;var n=_state.Player;Advance(0);blocker=LevyBlocker(p);if(blocker!=null) return blocker;int cost=_state.RecruitmentCost(p,TroopKind.Infantry);n.Treasury-=cost;n.RecruitmentSpent+=cost;_state.Trade.ConsumeIron(p,1);n.Army+=BatchSize;Called+=BatchSize;_units.Add(new ProvinceArmy{province=p.Id,Roster=new TroopRoster{Infantry=BatchSize},SupplyReserve=SupplyAt(p.Id),KeepSeparate=true,Reservist=true});_state.RecomputeResources(n);return "已征召预备役 5k · 装备费 "+cost+" 金";}
	/// <summary>
	/// Only sets the flag. `AdvanceLevy` performs the actual release, one batch per month.
	/// </summary>
	public string ReleaseReserves() {if(Called==0||Releasing) return "没有待复员的预备役";Releasing=true;return "已安排复员，从下月起每月最多退役 5k。";}
	/// <summary>
	/// During peace a release is forced on whenever reserves are called. Each month up to one batch
	/// is taken, scanning units from the end and skipping any reservist unit that is marching, at
	/// sea, fighting, besieging, or in a province that is not owned or is held. `Called` drops by
	/// one batch but never below the surviving reservist strength; at zero a six-month rest begins.
	/// </summary>
	public void AdvanceLevy() {var n=_state.Player;if(n==null||_levyMonth==_state.Time.TotalMonths) return;_levyMonth=_state.Time.TotalMonths;if(RestMonths>0) RestMonths--;if(Called==0||!Releasing&&AtWar()) return;Releasing=true;int release=BatchSize;for(int i=_units.Count-1;i>=0&&release>0;i--) {var unit=_units[i];if(!unit.Reservist||unit.IsMarching||unit.SeaTransport||InBattle(unit)||Besieging(unit)||!Owns(unit.province)||_state.Conflict.IsHeld(unit.province))continue;int soldiers=Math.Min(release,unit.strength);unit.Roster=new TroopRoster{Infantry=unit.strength-soldiers};n.Army-=soldiers;release-=soldiers;if(unit.strength==0) Remove(i);}Called=Math.Max(ReserveStrength,Called-BatchSize);if(Called==0) {Releasing=false;RestMonths=6;_state.LastNotice="复员完成 · 预备役休整六个月";}}
	readonly List<ProvinceArmy> _units=new List<ProvinceArmy>();
	public IReadOnlyList<ProvinceArmy> Units=>_units;
	public ProvinceAssault PendingAssault{get;private set;}
	/// <summary>
	/// Scratch map reused by `Advance` to find the first idle, mergeable unit in each province.
	/// </summary>
	readonly Dictionary<int,ProvinceArmy> _stationary=new Dictionary<int,ProvinceArmy>();
	/// <summary>
	/// Any change of province owner clears the logistics cache, because routes and supply depend on
	/// who owns each province.
	/// </summary>
	public ProvinceArmies(GameState state){_state=state;_logistics=new ArmyLogistics(state);state.Map.ProvinceTransferred+=(province,former)=>_logistics.Invalidate();}
	public int SupplyAt(int province) => _logistics.SupplyAt(province);
	public bool HasTransportPort(Province province) => _logistics.Port(province);
	internal bool PortFacility(Province province,Nation owner)=>_logistics.PortFacility(province,owner);
	internal SeaLane SeaRoute(int from,int to,bool offshore=false)=>_logistics.Lane(from,to,offshore);
	internal float LandTravelSeconds(int from,int to,int reserve)=>_logistics.Seconds(from,to,false,reserve);
	/// <summary>
	/// Estimates the supply left after one land leg. With 50 supply and a leg cost of 20, 30
	/// remains; in friendly territory 6 is added, capped at 100, giving 36.
	/// </summary>
	internal int AiLandSupply(int from,int to,int reserve,bool friendly)
	{
		int arrived=Math.Max(0,reserve-_logistics.Land(from,to).Cost);
		return friendly?Math.Min(100,arrived+6):arrived;
	}
	/// <summary>
	/// Each unit's strength is zeroed before the list is dropped, so unit references kept
	/// elsewhere, such as selection sets, read as empty units.
	/// </summary>
	public void Clear(){foreach(var unit in _units) unit.strength=0;_units.Clear();RestoreLevy(0,false,0);_stationary.Clear();PendingAssault=null;Siege=null;RecruitmentTemplate=default;_logistics.Invalidate();}
	/// <summary>
	/// Saved units are copied and cleaned up. Empty units, and units stronger than the nation's
	/// whole army, are dropped. Supply is clamped to 0–100 and shortage to 0–2, or reset to 100 and
	/// 0 when `legacySupply` is set. Invalid march state stops the unit; a sea move must be a
	/// single leg at index 0. A queue longer than six stops is discarded. `Advance(0)` then matches
	/// the totals to `Army`.
	/// </summary>
	public void Restore(ProvinceArmy[] units,bool legacySupply=false){
		Clear();var n=_state.Player;if(units!=null&&n!=null)foreach(var source in units){if(source==null||source.strength<=0||source.strength>n.Army)continue;var unit=source.Copy();if(unit.Reservist)unit.KeepSeparate=true;unit.ControlGroups&=(1<<GroupCount)-1;unit.SupplyReserve=legacySupply?100:Mathf.Clamp(unit.SupplyReserve,0,100);unit.ShortageMonths=legacySupply?0:Mathf.Clamp(unit.ShortageMonths,0,2);if(unit.next<0||!unit.IsMarching||unit.progress<0||unit.progress>=1||float.IsNaN(unit.progress)||(unit.SeaTransport&&(unit.next!=0||unit.route.Length!=1))){unit.Stop();unit.Waypoints=null;}if(unit.Waypoints!=null&&unit.Waypoints.Length>6)unit.Waypoints=null;_units.Add(unit);}Advance(0);
	}
	/// <summary>
	/// Stationing needs an own land province that has a map anchor.
	/// </summary>
	public bool CanStation(Province province)=>province!=null&&!province.IsSea&&province.OwnerId==_state.PlayerNationId&&_state.Player!=null&&_state.Map.TryProvinceAnchor(province.Id,out _);
	bool Owns(int id)=>CanStation(_state.Map.GetProvinceById(id));
	bool CanStay(Province province)=>CanStation(province)||HasTransportPort(province);
	/// <summary>
	/// A province can be attacked when it is foreign and at war with the player, or when it is the
	/// player's own and has rebels.
	/// </summary>
	public bool CanAttack(Province province)=>province!=null&&!province.IsSea&&_state.Player!=null&&!string.IsNullOrEmpty(province.OwnerId)&&_state.Map.TryProvinceAnchor(province.Id,out _)&&(province.OwnerId!=_state.PlayerNationId?_state.Diplomacy.AtWar(_state.PlayerNationId,province.OwnerId):_state.Conflict.HasRebels(province.Id));
	/// <summary>
	/// Home is the capital if troops can be stationed there, otherwise the first own province that
	/// allows it, otherwise 0, meaning none.
	/// </summary>
	internal int Home(Nation player){if(player==null)return 0;if(Owns(player.CapitalProvinceId))return player.CapitalProvinceId;foreach(int id in player.OwnedProvinceIds)if(Owns(id))return id;return 0;}	public int Garrison(int province)=>GarrisonRoster(province).Total;
	public TroopRoster GarrisonRoster(int province){var roster=default(TroopRoster);foreach(var unit in _units)if(unit.province==province&&!unit.IsMarching)roster+=unit.Roster;return roster;}
	/// <summary>
	/// New troops join the first regular, idle, non-besieging unit in the province. Otherwise a new
	/// mergeable unit is created, and `Advance` may later combine it with others.
	/// </summary>
	public void Reinforce(int province,int strength,TroopKind kind=TroopKind.Infantry){var roster=default(TroopRoster);roster.Add(kind,strength);foreach(var unit in _units)if(!unit.Reservist&&!InBattle(unit)&&!unit.IsMarching&&unit.SiegeTarget==0&&unit.province==province){unit.Roster+=roster;return;}_units.Add(new ProvinceArmy{province=province,Roster=roster});}
	/// <summary>
	/// Besieging units must withdraw first. Orders are refused entirely while an assault is
	/// pending.
	/// </summary>
	public string Order(HashSet<ProvinceArmy> selected,Province destination,bool prepareSiege=false){if(PendingAssault!=null)return "请先结束正在进行的战场交战。";if(selected.Any(Besieging))return "所选部队正在围城，请先撤围再下达行军命令。";bool attack=CanAttack(destination);
		// A siege order needs an attackable enemy province whose fortification is active and no
		// other siege in progress.
		if(prepareSiege&&(!attack||Siege!=null||Owns(destination.Id)||_state.Development.Economy(destination,_state.Map.GetNation(destination.OwnerId)?.TechMask??(TechBits)0L).Cover.Active==false))return "围城需要有工事的敌省，且当前没有其他围城。";
		// If the destination is an own province with rebels and a selected unit already stands
		// idle there, the battle starts at once. Otherwise units marching toward the destination
		// are stopped in place, except ships already under way. Each routed unit keeps its
		// progress when its new first step matches its current leg in the same mode, so
		// redirecting along the same road loses no ground.
		if(attack&&Owns(destination.Id)&&_units.Exists(unit=>selected.Contains(unit)&&unit.province==destination.Id&&!unit.IsMarching)){foreach(var unit in selected)unit.Waypoints=null;BeginAssault(destination,selected);return "已接战 · "+_state.Map.ProvLabel(destination.Id);}var preview=Preview(selected,destination);if(prepareSiege&&preview.Routes.Any(route=>route.BySea))return "围城需要陆路进军。";int stay=0;if(CanStay(destination))foreach(var unit in _units)if(selected.Contains(unit)&&unit.province==destination.Id&&unit.IsMarching){if(!unit.SeaTransport||unit.progress==0){unit.Stop();unit.Waypoints=null;stay++;}}foreach(var item in preview.Routes){var army=item.Army;float progress=army.IsMarching&&army.SeaTransport==item.BySea&&army.route[army.next]==item.Provinces[0]?army.progress:0;army.Stop();army.Waypoints=null;army.route=item.Provinces;army.PlannedSiege=prepareSiege?destination.Id:0;army.SeaTransport=item.BySea;army.progress=progress;}
		// Reports the routed count and the blocked count. When nothing could be routed, it reports
		// a stop if units were halted, otherwise the reason from `Preview`.
		if(preview.Routes.Count==0)return stay>0?"已停止行军并原地驻扎。":preview.Message;return(prepareSiege?"已下令围城 ":attack?"已下令进攻 ":"已下令前往 ")+_state.Map.ProvLabel(destination.Id)+" · "+preview.Routes.Count+" 支部队"+(preview.Blocked>0?" · "+preview.Blocked+" 支无法抵达":"");
	}
	/// <summary>
	/// Splitting is allowed only on own land and not during a battle, a siege or a sea move.
	/// `TakeProportional` removes `troops` from the roster across all kinds. Both halves are marked
	/// `KeepSeparate` so `Advance` does not immediately merge them back, and the detachment copies
	/// supply, landing port, reserve flag and groups.
	/// </summary>
	public string Split(ProvinceArmy army,int troops){if(PendingAssault!=null||army==null||Besieging(army)||!_units.Contains(army)||!Owns(army.province)||army.SeaTransport)return "只能在本国陆地上分兵。";if(troops<1||troops>=army.strength)return "分出的兵力必须少于原部队。";var rest=army.Roster;var detached=new ProvinceArmy{province=army.province,Roster=rest.TakeProportional(troops),SupplyReserve=army.SupplyReserve,ShortageMonths=army.ShortageMonths,LandingPort=army.LandingPort,KeepSeparate=true,Reservist=army.Reservist,ControlGroups=army.ControlGroups};army.Roster=rest;army.KeepSeparate=true;_units.Add(detached);return $"已分出 {troops}k 留守{_state.Map.ProvLabel(army.province)}，主力 {army.strength}k 保留原军令。";}
	/// <summary>
	/// Every selected unit must be idle in the same own province, and regulars and reservists
	/// cannot mix. The first one found hosts the merge, and absorbed units drop to zero and are
	/// removed.
	/// </summary>
	public string Merge(HashSet<ProvinceArmy> selected){if(PendingAssault!=null||selected.Count<2)return "请框选同省驻扎的两支或更多部队。";ProvinceArmy host=null;foreach(var army in selected){if(!_units.Contains(army)||Besieging(army)||army.IsMarching||!Owns(army.province)||(host!=null&&army.province!=host.province))return "合兵要求所选部队在同一省份驻扎。";if(host!=null&&host.Reservist!=army.Reservist)return "预备役和常备军须分开编组。";if(host==null)host=army;}foreach(var army in selected)if(army!=host)Combine(host,army);_units.RemoveAll(army=>army.strength==0);return $"已合兵，共 {host.strength}k。";}
	/// <summary>
	/// Supply is weighted by strength: 10k at 80 merged with 30k at 40 gives (800+1200)/40 = 50.
	/// The worse shortage is kept, control-group bits are combined, and `other` is emptied so the
	/// caller can remove it.
	/// </summary>
	static void Combine(ProvinceArmy main,ProvinceArmy other){int total=main.strength+other.strength;main.SupplyReserve=Mathf.RoundToInt((float)(main.SupplyReserve*main.strength+other.SupplyReserve*other.strength)/total);main.ShortageMonths=Math.Max(main.ShortageMonths,other.ShortageMonths);if(main.LandingPort==0)main.LandingPort=other.LandingPort;main.ControlGroups|=other.ControlGroups;main.Roster+=other.Roster;other.strength=0;}
	/// <summary>
	/// When nothing selected is marching, the request becomes a normal order. Otherwise the
	/// destination is appended to each marching unit's queue, unless the queue already holds six
	/// stops or already ends at that province.
	/// </summary>
	public string QueueOrder(HashSet<ProvinceArmy> selected,Province destination){if(PendingAssault!=null)return "请先结束当前战斗。";if(selected.Any(Besieging))return "所选部队正在围城，请先撤围。";if(!CanStay(destination)&&!CanAttack(destination))return "无法将该省加入军令。";if(!_units.Exists(army=>selected.Contains(army)&&army.IsMarching))return Order(selected,destination);int added=0;foreach(var army in _units){if(!selected.Contains(army)||!army.IsMarching)continue;var queue=army.Waypoints??Array.Empty<int>();int final=queue.Length==0?army.route[army.route.Length-1]:queue[queue.Length-1];if(queue.Length>=MaxQueuedStops||final==destination.Id)continue;var next=new int[queue.Length+1];Array.Copy(queue,next,queue.Length);next[next.Length-1]=destination.Id;army.Waypoints=next;added++;}return added<=0?"目的地已排队或队列已满。":$"已将{_state.Map.ProvLabel(destination.Id)}加入 {added} 支部队的军令队列。";}
	/// <summary>
	/// Pops the next queued stop and routes to it. The queue is dropped for an empty unit or when
	/// the stop is no longer a place to stay or attack, and it is also dropped when no route is
	/// found.
	/// </summary>
	void ContinueQueue(ProvinceArmy army){var queue=army.Waypoints;army.Waypoints=null;if(queue==null||queue.Length==0||army.strength==0)return;var destination=_state.Map.GetProvinceById(queue[0]);if(!CanStay(destination)&&!CanAttack(destination))return;var preview=Preview(new HashSet<ProvinceArmy>{army},destination);if(preview.Routes.Count==0)return;army.route=preview.Routes[0].Provinces;army.SeaTransport=preview.Routes[0].BySea;if(queue.Length>1){army.Waypoints=new int[queue.Length-1];Array.Copy(queue,1,army.Waypoints,0,army.Waypoints.Length);}}
	/// <summary>
	/// Land routing is used only for destinations where troops can be stationed or that can be
	/// attacked; ports where the unit can only stay are reached by sea.
	/// </summary>
	public ArmyRoutePreview Preview(HashSet<ProvinceArmy> selected,Province destination){var result=new ArmyRoutePreview();var attack=CanAttack(destination);if(!CanStay(destination)&&!attack){result.Message="请选择本国省份、获准停靠的港口或敌省。";return result;}var land=CanStation(destination)||attack?LandRoutes(destination.Id):null;bool seaTransit=false,badLane=false,noLane=false,convoyBlocked=false;
		// Walks the predecessor map from the unit's province toward the destination: with A→B, B→D
		// and D→0, the route is [B, D]. Units with no land path may go by sea if they can embark
		// and the target allows a landing. A lane blocked by the enemy counts the unit as blocked.
		foreach(var unit in _units)if(selected.Contains(unit)){if(Besieging(unit)){result.Blocked++;continue;}if(unit.SeaTransport&&unit.progress>0){seaTransit=true;result.Blocked++;continue;}if(unit.province==destination.Id){result.Stationed++;continue;}if(land!=null&&land.ContainsKey(unit.province)){var path=new List<int>();int current=land[unit.province];while(current!=0){path.Add(current);current=land[current];}result.Routes.Add(Forecast(unit,path.ToArray()));continue;}if(!CanEmbark(unit,destination.Id)||!attack&&!_logistics.Port(destination)){badLane=true;result.Blocked++;continue;}if(destination.IsCoastal){var lane=_logistics.Lane(unit.province,destination.Id);if(lane!=null){if(_state.Maritime.Intercepts(_state.PlayerNationId,unit.province,destination.Id)){convoyBlocked=true;result.Blocked++;continue;}result.Routes.Add(Forecast(unit,new[]{destination.Id},lane));continue;}}noLane=true;result.Blocked++;}
		// Only one reason is reported, chosen in fixed priority order.
		result.Message=selected.Any(Besieging)?"围城部队需先撤围再行军。":seaTransit?"海运途中，靠岸或返航后可改令。":convoyBlocked?"敌方舰队封锁航线。请先调舰护航或击退封锁舰队。":noLane?"没有可用航线，或航程超出运兵范围。":badLane?"陆路不通。海运需要可停靠的出发港和目的港，或敌方登陆点。":attack&&result.Stationed>0?"右键与本省叛军交战。":"所选部队已在该省驻扎。";return result;
	}
	/// <summary>
	/// Runs Dijkstra outward from the destination over own provinces, using a sorted set and
	/// skipping stale entries. The destination maps to 0, which ends the walk in `Preview`. Each
	/// edge cost is measured in the direction of travel at full supply, so every unit gets the same
	/// road network. Held provinces can be reached but are never passed through.
	/// </summary>
	Dictionary<int,int> LandRoutes(int destination){var previous=new Dictionary<int,int>{[destination]=0};var best=new Dictionary<int,float>{[destination]=0};var pending=new SortedSet<(float Cost,int Province)>{(0,destination)};while(pending.Count>0){var current=pending.Min;pending.Remove(current);if(current.Cost!=best[current.Province])continue;if(current.Province!=destination&&_state.Conflict.IsHeld(current.Province))continue;foreach(int next in _state.Map.Adjacent(current.Province)){if(!Owns(next))continue;float cost=current.Cost+_logistics.Seconds(next,current.Province,false,100);if(best.TryGetValue(next,out float old)&&cost>=old)continue;best[next]=cost;previous[next]=current.Province;pending.Add((cost,next));}}return previous;}
	/// <summary>
	/// Replays the route leg by leg, reducing supply on arrival and tracking the lowest value
	/// reached. A first leg already partly marched counts only its remainder: progress 0.4 adds 60%
	/// of that leg's time. Rivers and rough ground are counted only on land legs.
	/// </summary>
	ArmyRoute Forecast(ProvinceArmy unit,int[] route,SeaLane lane=null) {int reserve=unit.SupplyReserve,from=unit.province;var info=new ArmyRoute{Army=unit,Provinces=route,SeaLine=lane?.Points,LowestSupply=reserve};for(int i=0;i<route.Length;i++) {int to=route[i];float head=i==0&&unit.IsMarching&&unit.SeaTransport==info.BySea&&unit.route[unit.next]==to?unit.progress:0;info.Seconds+=(1-head)*_logistics.Seconds(from,to,info.BySea,reserve);reserve=_logistics.Arrive(from,to,info.BySea,reserve);info.LowestSupply=Math.Min(info.LowestSupply,reserve);if(!info.BySea) {var leg=_logistics.Land(from,to);if(leg.River) info.RiverCrossings++;if(leg.Rough) info.RoughLegs++;}from=to;}info.FinalSupply=reserve;return info;}
	/// <summary>
	/// A returning ship moves progress back toward 0, so the remaining fraction is `progress`
	/// rather than 1−progress. Progress 0.25 on a 2-second leg gives 0.75×2×15 = 22.5.
	/// </summary>
	public float DaysToNextProvince(ProvinceArmy unit){if (!unit.IsMarching) return 0;return (unit.SeaReturning?unit.progress:1-unit.progress)*_logistics.Seconds(unit.province,unit.route[unit.next],unit.SeaTransport,unit.SupplyReserve)*DaysPerSecond;}
	bool CanLand(Province destination)=>destination!=null&&destination.IsCoastal&&(CanAttack(destination)||HasTransportPort(destination));
	/// <summary>
	/// Embarking needs a port at the origin, or a return to the port the unit landed from, provided
	/// the current province is owned and not held and that port is still usable.
	/// </summary>
	bool CanEmbark(ProvinceArmy unit,int destination){var origin=_state.Map.GetProvinceById(unit.province);return HasTransportPort(origin)||(unit.LandingPort==destination&&Owns(unit.province)&&!_state.Conflict.IsHeld(unit.province)&&HasTransportPort(_state.Map.GetProvinceById(destination)));}
	public bool InBattle(ProvinceArmy army)=>PendingAssault!=null&&PendingAssault.Units.Contains(army);
	public bool BattleProvince(int id)=>PendingAssault!=null&&(PendingAssault.Destination.Id==id||PendingAssault.Units.Any(a=>a.province==id));
	/// <summary>
	/// Moves every unit by `seconds`. Calls with 0 resettle units without moving them.
	/// </summary>
	public void Advance(float seconds)
	{
		// An invalid siege is released first. Without a living player nation, all units are
		// cleared.
		if(Siege!=null&&!SiegeValid()) ReleaseSiege();var nation=_state.Player;if(nation==null||!nation.IsAlive){Clear();return;}int guarding=0,home=0;
		for(int i=_units.Count-1;i>=0;i--)
		{
			var unit=_units[i];if(InBattle(unit)){guarding+=unit.strength;continue;}
			// A unit left in a province it can no longer occupy, and not in the middle of a
			// voyage, is sent home with its orders cleared. If there is no home, it is disbanded.
			if(!CanStay(_state.Map.GetProvinceById(unit.province))&&(!unit.SeaTransport||unit.progress<=0)){if(home==0)home=Home(nation);if(home==0){Remove(i);continue;}unit.province=home;unit.LandingPort=0;unit.Stop();unit.Waypoints=null;}
			float time=seconds;
			while(unit.IsMarching)
			{
				// One loop pass covers one leg. Time left over after a leg carries into the next,
				// so a large time step can cross several provinces.
				int next=unit.route[unit.next];bool sea=unit.SeaTransport;Province target=_state.Map.GetProvinceById(next);
				// A step is secured when a sea target allows staying, or a land target is owned,
				// and the province is not held. The final leg must also be free of rebels. An
				// unsecured target becomes the enemy to fight on arrival.
				bool secured=(sea?CanStay(target):Owns(next))&&!_state.Conflict.IsHeld(next)&&(unit.next+1!=unit.route.Length||!_state.Conflict.HasRebels(next));Province enemy=secured?null:target;SeaLane lane=sea?_logistics.Lane(unit.province,next):null;
				// A ship that cannot land, or that meets a blockade, turns back: progress winds
				// down to 0, and reaching port costs 8 supply and ends the order. A land unit
				// stops when an intermediate step is hostile, when the final hostile step cannot
				// be attacked, or when the next province is no longer adjacent.
				if(sea){bool landable=lane!=null&&CanLand(_state.Map.GetProvinceById(next));if(!unit.SeaReturning&&_state.Maritime.Intercepts(nation.Id,unit.province,next)){landable=false;_state.LastNotice="运输舰队遭遇封锁，已取消航程或沿原路返航。";}if(unit.progress==0&&(!landable||!CanEmbark(unit,next))){unit.Stop();unit.Waypoints=null;break;}if(lane==null){unit.Stop();unit.Waypoints=null;break;}if(unit.SeaReturning||!landable){unit.SeaReturning=true;unit.progress=Mathf.Max(0,unit.progress-time/_logistics.Seconds(unit.province,next,true,unit.SupplyReserve));if(unit.progress>0)break;unit.SupplyReserve=Mathf.Max(0,unit.SupplyReserve-8);unit.Stop();unit.Waypoints=null;break;}}else if((!secured&&(unit.next+1!=unit.route.Length||!CanAttack(enemy)))||Array.IndexOf(_state.Map.Adjacent(unit.province),next)<0){unit.Stop();unit.Waypoints=null;break;}
				float cost=_logistics.Seconds(unit.province,next,sea,unit.SupplyReserve),remaining=(1-unit.progress)*cost;
				if(time<remaining){unit.progress+=time/cost;break;}
				// With another battle already pending, the unit waits at 0.999 so it arrives on a
				// later tick. Otherwise the assault starts and the method returns at once, leaving
				// the rest of the units and the troop reconciliation for the next call.
				if(!secured){if(PendingAssault!=null){unit.progress=.999f;break;}BeginAssault(enemy,null,sea?unit:null);return;}
				// On arrival, supply is reduced by the leg, the landing port is forgotten, and any
				// queued stop is picked up once the route runs out.
				unit.SupplyReserve=_logistics.Arrive(unit.province,next,sea,unit.SupplyReserve);time-=remaining;unit.province=next;unit.LandingPort=0;unit.next++;unit.progress=0;if(!unit.IsMarching){unit.Stop();ContinueQueue(unit);}
			}
			guarding+=unit.strength;
		}
		// Compares the nation's army total with the troops actually present in units, including
		// units in battle.
		int deficit=nation.Army-guarding;
		// Missing troops reappear as infantry at home. For example, an army of 40 with 35 in units
		// adds 5 at home.
		if(deficit>0){if(home==0)home=Home(nation);if(home!=0)Reinforce(home,deficit);}
		// Surplus troops are removed from units not in battle, starting with the last unit and
		// going through the troop kinds in catalog order; units emptied this way are removed.
		for(int i=_units.Count-1;deficit<0&&i>=0;i--) if(!InBattle(_units[i])){int amount=Math.Min(-deficit,_units[i].strength);var r=_units[i].Roster;for(int j=amount,k=0;k<TroopCatalog.Count&&j>0;k++){int loss=Math.Min(j,r.Count((TroopKind)k));r.Add((TroopKind)k,-loss);j-=loss;}_units[i].Roster=r;deficit+=amount;if(_units[i].strength==0)Remove(i);}
		_stationary.Clear();
		// Idle, mergeable units sharing a province fold into one. Scanning backwards, each new
		// unit absorbs the one recorded before it, so the lowest-index unit ends up holding the
		// troops.
		for(int i=_units.Count-1;i>=0;i--){var unit=_units[i];if(InBattle(unit)||unit.IsMarching||unit.KeepSeparate||unit.SiegeTarget!=0)continue;if(_stationary.TryGetValue(unit.province,out var host))Combine(unit,host);_stationary[unit.province]=unit;}
		_units.RemoveAll(unit=>unit.strength==0);
	}
	/// <summary>
	/// Still valid only while the target keeps its owner. A defence also needs the player to be the
	/// owner and still at war with the opponent; an attack needs `CanAttack`.
	/// </summary>
	public bool CanResolveAssault(ProvinceAssault assault)=>assault!=null&&_state.Player!=null&&assault.Destination.OwnerId==assault.DefenderId&&(assault.PlayerDefends?assault.DefenderId==_state.PlayerNationId&&_state.Diplomacy.AtWar(_state.PlayerNationId,assault.OpponentId):CanAttack(assault.Destination));
	internal bool BeginDefense(CampaignArmy enemy)
	{
		// In a defence, the enemy roster fills the defender slot and the player's units fill the
		// attacker slot, with `PlayerDefends` marking the reversal. The fortification comes from
		// the player's own province.
		if(PendingAssault!=null||!_state.Campaign.Threatens(enemy))return false;var province=_state.Map.GetProvinceById(enemy.siege);var attacker=_state.Map.GetNation(enemy.nation);var assault=new ProvinceAssault(province,enemy.unit.Roster,_state.Player.TechMask.Low,attacker.TechMask.Low,attacker.Id){PlayerDefends=true,EnemyField=enemy,FieldCommitted=enemy.unit.Roster,Fortification=_state.Development.Economy(province,_state.Player.TechMask).Cover.InBattle(false)};
		// Every idle unit in the besieged province joins the battle. With none present, no battle
		// starts. The enemy's engineering then weakens the player's works.
		foreach(var unit in _units)if(unit.province==province.Id&&!unit.IsMarching&&unit.strength>0){assault.Units.Add(unit);assault.Attackers+=unit.Roster;}if(assault.Attackers.Total==0)return false;ApplyEngineering(assault,attacker);PendingAssault=assault;return true;
	}
	public string YieldUndefended(CampaignArmy enemy)
	{
		if(PendingAssault!=null||!_state.Campaign.Threatens(enemy))return "没有可撤守的被围省份。";
		// Giving up a province is allowed only when it has no garrison.
		int garrison=Garrison(enemy.siege);if(garrison>0)return "本省已有驻军，接敌后由 AI 自动组织守备。";
		var province=_state.Map.GetProvinceById(enemy.siege);var player=_state.Player;var attacker=_state.Map.GetNation(enemy.nation);
		// The province passes to the enemy as a battle result, with a fixed experience of 10 and
		// the enemy field army unharmed. `Advance(0)` then moves any unit that can no longer stay
		// there.
		TransferVictory(province,player,attacker);_state.Diplomacy.ApplyBattleResult(attacker.Id,player.Id,true,10);_state.Campaign.AfterBattle(enemy,enemy.unit.Roster,enemy.unit.Roster,true,false);_state.RecomputeResources(player);_state.RecomputeResources(attacker);Advance(0);return "已放弃无守军省份 · "+_state.Map.ProvLabel(province.Id);
	}
	ProvinceAssault CreateAssault(Province target,bool againstRebels,bool landing)
	{
		// Garrison = min(reserve, max(3, ceil(reserve×2/provinces) + base manpower/2) + guard),
		// where reserve is the owner's army not out in the field. With a reserve of 60, 10
		// provinces, base manpower 6 and guard 2: min(60, max(3, 12+3) + 2) = 17. The owner's
		// field army is added when it is stationed in the province. Rebels are fought without
		// fortification.
		var owner=_state.Map.GetNation(target.OwnerId);var local=owner==null?default(ProvinceDevelopment.LocalEconomy):_state.Development.Economy(target,owner.TechMask);var ownerField=owner!=null&&!againstRebels&&_state.Campaign.Stationed(owner.Id,target.Id)>0?_state.Campaign.Army(owner.Id):null;var fieldCommitted=ownerField?.unit.Roster??default;int reserveStrength=owner==null?0:Math.Max(0,owner.Army-_state.Campaign.FieldStrength(owner.Id));int targetGarrison=Math.Min(reserveStrength,Math.Max(3,Mathf.CeilToInt(reserveStrength*2f/Mathf.Max(1,owner?.ProvinceCount??1))+target.BaseManpower/2)+local.Guard);var defenders=againstRebels?_state.Conflict.RebelArmy(target.Id):StrategicArmies.Muster(owner,target,targetGarrison)+fieldCommitted;return new ProvinceAssault(target,defenders,_state.Player.TechMask.Low,againstRebels?0:owner?.TechMask.Low??0,null){AgainstRebels=againstRebels,AmphibiousLanding=landing,EnemyField=ownerField,FieldCommitted=fieldCommitted,Fortification=againstRebels?default:local.Cover.InBattle(landing)};
	}
	void BeginAssault(Province target,HashSet<ProvinceArmy> localSelection=null,ProvinceArmy transport=null)
	{
		// A rebel battle is one in the player's own province.
		bool rebels=target.OwnerId==_state.PlayerNationId&&_state.Conflict.HasRebels(target.Id);var assault=CreateAssault(target,rebels,transport!=null);bool prepare=false;
		foreach(var unit in _units)
		{
			// A unit joins when it was selected and stands in the target, or when it has arrived:
			// either the given transport, or a land unit on its last leg into the target from an
			// adjacent own province.
			bool local=localSelection!=null&&localSelection.Contains(unit)&&!unit.IsMarching&&unit.province==target.Id;bool arrived=transport!=null?unit==transport:unit.IsMarching&&!unit.SeaTransport&&unit.next+1==unit.route.Length&&unit.route[unit.next]==target.Id&&Owns(unit.province)&&Array.IndexOf(_state.Map.Adjacent(unit.province),target.Id)>=0;
			if(!local&&!arrived)continue;
			if(arrived)unit.SupplyReserve=_logistics.Arrive(unit.province,target.Id,unit.SeaTransport,unit.SupplyReserve);
			assault.Units.Add(unit);assault.Attackers+=unit.Roster;prepare|=unit.PlannedSiege==target.Id;unit.Stop();
		}
		// Engineering weakens fortifications only in land attacks on nations, never against rebels
		// or in landings.
		if(!rebels&&transport==null)ApplyEngineering(assault,_state.Player);
		// If any joining unit was ordered to besiege this province, the battle is turned into a
		// siege at once when allowed.
		PendingAssault=assault;if(prepare&&CanBesiege(assault))_state.LastNotice=StartSiege();
	}
	void ApplyEngineering(ProvinceAssault assault,Nation invader)
	{
		// Engineering comes from the engineer camp service in the province the assault started
		// from. The +3 bonus applies only when some engineering is already present.
		if(!assault.Fortification.Active)return;var origin=_state.Map.GetProvinceById(assault.OriginProvinceId);
		assault.Engineering=_state.Development.Service(origin,invader,BuildingId.EngineerCamp);
		if(assault.Engineering>0&&TechnologyTree.Has(invader,TechId.SiegeSurvey))assault.Engineering+=3;
		assault.Fortification=assault.Fortification.Weaken(assault.Engineering);
	}
	public string FinishAssault(ProvinceAssault assault,TroopRoster survivingAttackers,TroopRoster survivingDefenders,bool won)
	{
		// Clearing the pending battle comes first, so a stale battle cannot be finished twice. A
		// siege whose units fought here ends. If the battle is no longer valid, it returns before
		// any losses are applied.
		if(assault==null||assault!=PendingAssault)return"";PendingAssault=null;if(Siege!=null&&assault.Destination.Id==Siege.province&&assault.Units.Any(Besieging))ReleaseSiege();var attacker=_state.Player;var enemy=_state.Map.GetNation(assault.OpponentId);var target=assault.Destination;if(enemy==null||!CanResolveAssault(assault))return"战事已结束，部队返回原驻地。";
		// Survivors are capped at the committed troops so losses never go negative. Victory needs
		// attackers left and the defence either wiped out or its line broken.
		survivingAttackers=survivingAttackers.TakeAtMost(assault.Attackers);survivingDefenders=survivingDefenders.TakeAtMost(assault.Defenders);int attackerLosses=assault.Attackers.Total-survivingAttackers.Total;int defenderLosses=assault.Defenders.Total-survivingDefenders.Total;attacker.Army=Mathf.Max(0,attacker.Army-attackerLosses);if(!assault.AgainstRebels)enemy.Reserve.Loss(enemy,defenderLosses);won=won&&survivingAttackers.Total>0&&(survivingDefenders.Total==0||assault.DefenderLineBroken);
		// A defence is lost only when defenders survive. The enemy field army gets back its share
		// of each kind: 20 defending infantry with 10 from the field and 8 survivors return
		// 8×10/20 = 4.
		bool playerFell=assault.PlayerDefends&&!won&&survivingDefenders.Total>0;if(playerFell)TransferVictory(target,attacker,enemy);else if(won&&!assault.PlayerDefends&&!assault.AgainstRebels)TransferVictory(target,enemy,attacker);if(assault.EnemyField!=null){var fieldSurvivors=default(TroopRoster);for(int i=0;i<TroopCatalog.Count;i++){var kind=(TroopKind)i;int defending=assault.Defenders.Count(kind);if(defending>0)fieldSurvivors.Add(kind,Mathf.RoundToInt((float)(survivingDefenders.Count(kind)*assault.FieldCommitted.Count(kind))/defending));}_state.Campaign.AfterBattle(assault.EnemyField,assault.FieldCommitted,fieldSurvivors,assault.PlayerDefends,won||(!playerFell&&assault.PlayerDefends));}
		// Each unit keeps only survivors taken from the shared pool. Winners move into the target
		// and remember their port after a landing. After a lost defence, units fall back to the
		// first adjacent own province, or home. Experience is 10 plus enemy losses, clamped to
		// 10–30.
		foreach(var unit in assault.Units){unit.Roster=survivingAttackers.TakeAtMost(unit.Roster);if(won&&unit.province!=target.Id){unit.LandingPort=assault.AmphibiousLanding&&HasTransportPort(_state.Map.GetProvinceById(unit.province))?unit.province:0;unit.province=target.Id;}if(playerFell&&unit.strength>0){int fallback=Array.Find(_state.Map.Adjacent(target.Id),Owns);unit.province=fallback>0?fallback:Home(attacker);unit.LandingPort=0;}if(won)ContinueQueue(unit);else unit.Waypoints=null;}_units.RemoveAll(unit=>unit.strength==0);float experience=won?Mathf.Clamp(10+defenderLosses,10,30):playerFell?Mathf.Clamp(10+attackerLosses,10,30):Mathf.Min(15,attackerLosses);if(assault.AgainstRebels)_state.Conflict.ResolveRebelBattle(target.Id,survivingDefenders.Total,won);else{_state.Conflict.RecordBattle(attacker.Id,enemy.Id,attackerLosses,defenderLosses);_state.Diplomacy.ApplyBattleResult(attacker.Id,enemy.Id,won,experience);}_state.RecomputeResources(attacker);_state.RecomputeResources(enemy);Advance(0);
		string action=assault.PlayerDefends?(playerFell?"守军撤出，敌军占领 · ":"已守住 · "):won?(assault.AgainstRebels?"叛军已击溃 · ":"已占领 "):attackerLosses==assault.Attackers.Total?"战败 · ":assault.AmphibiousLanding?"撤回出发港 · ":"撤回边境 · ";
		string retreat="";
		if((!won&&!assault.PlayerDefends)||playerFell)
		{
			// The message names the first retreat province and the number of different retreat
			// provinces.
			var survivors=new HashSet<int>();foreach(var unit in assault.Units)if(unit.strength>0&&survivors.Add(unit.province)&&survivors.Count==1)retreat=" · 撤至 "+_state.Map.ProvLabel(unit.province);
			if(survivors.Count>1)retreat+=" 等 "+survivors.Count+" 处";
		}
		return action+_state.Map.ProvLabel(target.Id)+" · 归属 "+_state.Diplomacy.Name(target.OwnerId)+retreat+" · 我军损失 "+attackerLosses+"k · 敌军损失 "+defenderLosses+"k";
	}
	void TransferVictory(Province target,Nation loser,Nation winner)
	{
		// The loser dies when it has no provinces left. A lost capital moves to the loser's first
		// remaining province.
		_state.Conflict.RecordOccupation(target.Id,loser.Id,winner.Id);_state.Map.TransferProvince(target.Id,winner.Id);loser.IsAlive=loser.ProvinceCount>0;
		if(loser.CapitalProvinceId==target.Id)loser.CapitalProvinceId=loser.IsAlive?loser.OwnedProvinceIds[0]:0;
		_state.MapDirty=true;
	}
	/// <summary>
	/// Strength is zeroed before removal so stale references read as empty.
	/// </summary>
	void Remove(int index){_units[index].strength=0;_units.RemoveAt(index);}
	public Vector2 Position(ProvinceArmy unit)
	{
		// A marching unit is placed along its sea lane, or between the two province anchors by
		// progress.
		_state.Map.TryProvinceAnchor(unit.province,out var from);
		if(unit.IsMarching&&unit.SeaTransport) {var lane=_logistics.Lane(unit.province,unit.route[unit.next]);if(lane!=null)return lane.At(unit.progress);}
		if(unit.IsMarching&&_state.Map.TryProvinceAnchor(unit.route[unit.next],out var to))return Vector2.Lerp(from,to,unit.progress);
		return from;
	}
	public void AdvanceSupplyMonth()
	{
		// The logistics cache is cleared first so this month's supply uses fresh ownership and
		// stocks.
		_logistics.Invalidate();
		var nation=_state.Player;if(nation==null||_state.IsObserver)return;int loss=0;
		for(int i=_units.Count-1;i>=0;i--)
		{
			var unit=_units[i];
			if(Besieging(unit)||InBattle(unit))continue;
			unit.SupplyReserve=_logistics.Replenish(unit);
			// Shortage months rise while supply is below 20, capped at 2, and reset otherwise.
			// Desertion starts only at 2.
			unit.ShortageMonths=unit.SupplyReserve<20?Math.Min(2,unit.ShortageMonths+1):0;
			if(unit.ShortageMonths<2)continue;
			// Loses 4% rounded up: 30k loses ceil(1.2) = 2.
			int deserters=Math.Min(unit.strength,Mathf.CeilToInt(unit.strength*0.04f));
			var remaining=unit.Roster;
			// Each deserter leaves the kind with the most troops; ties go to infantry or the lower
			// index.
			for(int d=0;d<deserters;d++){TroopKind failed=TroopKind.Infantry;for(int j=1;j<TroopCatalog.Count;j++)if(remaining.Count((TroopKind)j)>remaining.Count(failed))failed=(TroopKind)j;remaining.Add(failed,-1);}
			unit.Roster=remaining;
			loss+=deserters;if(unit.strength==0)Remove(i);
		}
		if(loss==0)return;
		nation.Army=Mathf.Max(0,nation.Army-loss);_state.LastNotice="补给耗损 · 本月损失 "+loss+"k。将部队调回补给地区。";
	}
	public ProvinceSiege Siege{get;private set;}
	public bool Besieging(ProvinceArmy unit)=>Siege!=null&&unit.SiegeTarget==Siege.province;
	public int SiegeStrength=>_units.Where(Besieging).Sum(unit=>unit.strength);
	/// <summary>
	/// A siege is only as well supplied as its worst-supplied unit; 0 when no unit besieges.
	/// </summary>
	public int SiegeSupply=>_units.Where(Besieging).Select(unit=>unit.SupplyReserve).DefaultIfEmpty(0).Min();
	/// <summary>
	/// The best engineer camp service among the besieging units' provinces.
	/// </summary>
	public int SiegeEngineering=>Siege==null?0:_units.Where(Besieging).Select(unit=>_state.Development.Service(_state.Map.GetProvinceById(unit.province),_state.Player,BuildingId.EngineerCamp)).DefaultIfEmpty(0).Max();
	public bool CanBesiege(ProvinceAssault assault)
	{
		// A siege can only come from the current land attack on an enemy nation whose
		// fortification is active, and only one siege may exist at a time.
		if(Siege!=null||assault==null||assault!=PendingAssault||assault.PlayerDefends||assault.AgainstRebels||assault.AmphibiousLanding||assault.Attackers.Total<=0||!CanResolveAssault(assault))return false;
		var local=_state.Development.Economy(assault.Destination,(TechBits)assault.DefenderTechnology);return local.Cover.Active;
	}
	public string StartSiege()
	{
		var assault=PendingAssault;if(!CanBesiege(assault))return"围城需要敌方有效工事和陆路进攻部队；当前最多维持一处围城。";
		// Starting a siege cancels the pending battle, so no fight takes place now. `lastMonth` is
		// set so the first preparation comes next month.
		Siege=new ProvinceSiege{province=assault.Destination.Id,defender=assault.DefenderId,lastMonth=_state.Time.TotalMonths};
		foreach(var unit in assault.Units){unit.SiegeTarget=Siege.province;unit.Waypoints=null;}
		PendingAssault=null;return"开始围城 · "+_state.Map.ProvLabel(Siege.province)+"。逐月准备，可随时强攻或撤围。";
	}
	public string WithdrawSiege()
	{
		if(Siege==null)return"没有进行中的围城。";
		if(PendingAssault!=null)return"请先处理当前交战。";
		string label=_state.Map.ProvLabel(Siege.province);ReleaseSiege();return"已撤围 · "+label+"，部队留在出发省份。";
	}
	void ReleaseSiege()
	{
		foreach(var unit in _units)unit.SiegeTarget=0;Siege=null;
	}
	bool SiegeValid()
	{
		if(Siege==null||_state.IsObserver||_state.Player==null)return false;var target=_state.Map.GetProvinceById(Siege.province);
		// A siege is valid only while the defender still owns the target, war or rebels allow
		// attacking it, and every besieger is alive in an own province adjacent to it.
		return target!=null&&target.OwnerId==Siege.defender&&CanAttack(target)&&_units.Any(Besieging)&&_units.Where(Besieging).All(a=>a.strength>0&&Owns(a.province)&&Array.IndexOf(_state.Map.Adjacent(a.province),target.Id)>=0);
	}
	public void RestoreSiege(ProvinceSiege saved)
	{
		Siege=saved?.Copy();
		if(!SiegeValid()){ReleaseSiege();return;}
		// Loaded values are clamped and the month marker reset, so loading never grants a month of
		// preparation.
		Siege.preparation=Mathf.Clamp(Siege.preparation,0,SiegePreparationLimit);Siege.months=Mathf.Clamp(Siege.months,0,MaxSiegeMonths);Siege.lastMonth=_state.Time.TotalMonths;
		// Besiegers are held in place and every other unit loses a stale siege tag.
		foreach(var unit in _units)if(Besieging(unit)){unit.Stop();unit.Waypoints=null;}else unit.SiegeTarget=0;
	}
	ProvinceAssault PrepareSiegeAssault(bool sortie)
	{
		var target=_state.Map.GetProvinceById(Siege.province);var assault=CreateAssault(target,false,false);
		foreach(var unit in _units.Where(Besieging)){assault.Units.Add(unit);assault.Attackers+=unit.Roster;}ApplyEngineering(assault,_state.Player);
		// Each preparation point removes 0.6% of the works; at 50 a melee value of 20 becomes 14,
		// and at 100 only 40% remains.
		var defended=assault.Fortification;float remaining=1-Siege.preparation*.006f;
		// When the defenders sortie, they fight in the open, without works and without attacker
		// engineering.
		assault.Fortification=sortie?default:new ProvinceDevelopment.Fortification(Mathf.RoundToInt(defended.Melee*remaining),Mathf.RoundToInt(defended.Ranged*remaining),0,defended.Limit);
		assault.SiegePreparation=Siege.preparation;assault.DefenderSortie=sortie;
		if(sortie)assault.Engineering=0;
		return assault;
	}
	public string AssaultSiege(bool sortie=false)
	{
		if(PendingAssault!=null)return"请先结束当前交战。";
		if(!SiegeValid()){ReleaseSiege();return"围城条件已变化，部队解除围城军令。";}
		PendingAssault=PrepareSiegeAssault(sortie);
		return sortie?"守军出击，围城部队自动迎战。":"强攻开始，双方自动交战。";
	}
	public void AdvanceSiegeMonth()
	{
		if(Siege==null||PendingAssault!=null)return;
		if(!SiegeValid()){ReleaseSiege();_state.LastNotice="战争、归属或进军路线变化，围城已解除。";return;}
		// Preparation and attrition happen once per month.
		if(Siege.lastMonth>=_state.Time.TotalMonths)return;Siege.lastMonth=_state.Time.TotalMonths;Siege.months++;int loss=0;
		// Besiegers replenish and then lose 18 supply. Two months below 20 cost 4% of strength,
		// taken across kinds in proportion.
		foreach(var unit in _units.Where(Besieging)){unit.SupplyReserve=Math.Max(0,_logistics.Replenish(unit)-18);unit.ShortageMonths=unit.SupplyReserve<20?Math.Min(2,unit.ShortageMonths+1):0;if(unit.ShortageMonths>=2){var remaining=unit.Roster;var shortageLoss=remaining.TakeProportional(Mathf.CeilToInt(unit.strength*0.04f));unit.Roster=remaining;loss+=shortageLoss.Total;}}
		_state.Player.Army=Math.Max(0,_state.Player.Army-loss);_units.RemoveAll(a=>a.strength==0);
		if(!SiegeValid()){ReleaseSiege();_state.LastNotice="围城部队已耗尽，围城结束。";return;}
		var assault=PrepareSiegeAssault(false);int engineering=SiegeEngineering;if(engineering>0&&TechnologyTree.Has(_state.Player,TechId.SiegeSurvey))engineering+=3;
		// Monthly gain = 8 + min(12, engineering) + min(8, siege strength×4/defenders). With
		// engineering 5 plus the survey bonus of 3, and 40 against 20: 8+8+8 = 24. Supply below 60
		// stops all gain.
		int gain=SiegePreparationGain+Math.Min(12,engineering)+Math.Min(8,SiegeStrength*4/Math.Max(1,assault.Defenders.Total));if(SiegeSupply<SiegeSupplyEffective)gain=0;
		Siege.preparation=Math.Min(SiegePreparationLimit,Siege.preparation+gain);
		_state.LastNotice=$"围城 {_state.Map.ProvLabel(Siege.province)} · 准备 {Siege.preparation}% · 补给 {SiegeSupply}%"+(gain==0?" · 缺粮，准备暂停":"")+(loss>0?$" · 耗损 {loss}k":"");
		// After at least 2 months, the defenders sortie when they match the besiegers' strength or
		// when siege supply falls below 20.
		if(Siege.months>=SiegeMinimumMonths&&(assault.Defenders.Total>=SiegeStrength||SiegeSupply<SiegeSupplyCritical))_state.LastNotice=AssaultSiege(true);
	}
}
}

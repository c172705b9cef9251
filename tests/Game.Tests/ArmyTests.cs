// Jobs G1–G9 and the river leg: selecting and ordering armies on the map, splitting, merging, groups, templates,
// sieges both ways, a province assault fought on the map and its report; played as 澜国 in 1800 against 苇.
using System.Collections.Generic;
using System.Linq;
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ArmyTests
    {
        /// <summary>
        /// Reads the game's _selectedMapArmies set by field name through Play.Get, so the tests
        /// check the selection itself rather than the on-screen count. Renaming that field breaks
        /// every test that calls this.
        /// </summary>
        static HashSet<ProvinceArmy> Selected(Play play) => Play.Get<HashSet<ProvinceArmy>>(play.Game, "_selectedMapArmies");

        /// <summary>
        /// Keeps the key in Input.Held only while the action runs. The finally removes it even when
        /// an assertion inside throws, so a held Shift or Ctrl never carries over into later
        /// clicks.
        /// </summary>
        static void Held(KeyCode key, System.Action action)
        {
            Input.Held.Add(key);
            try { action(); } finally { Input.Held.Remove(key); }
        }

        /// <summary>
        /// Drags a rectangle around both armies' markers with 70 px of margin left and right and 30
        /// px above and below. Markers at (100, 200) and (300, 150) give a drag from (30, 120) to
        /// (370, 230). Two frames then run before the selection is read.
        /// </summary>
        static void Box(Play play, ProvinceArmy a, ProvinceArmy b)
        {
            Vector2 p = Front.Marker(play, a), q = Front.Marker(play, b);
            play.Host.Drag(Mathf.Min(p.x, q.x) - 70f, Mathf.Min(p.y, q.y) - 30f, Mathf.Max(p.x, q.x) + 70f, Mathf.Max(p.y, q.y) + 30f);
            play.Host.Frames(2);
        }

        [Fact]
        public void G1_ArmiesAreSelectedByClickShiftClickAndBox()
        {
            var play = Front.Lan();
            play.Click("暂停");
            var main = play.State.Armies.Units.Single();
            // Splitting the single starting army puts a second army in the same province, so there
            // is something to add to the selection.
            play.State.Armies.Split(main, 1);
            var detached = play.State.Armies.Units.Single(a => a != main);
            play.Host.Frames(2);
            Front.Click(play, Front.Marker(play, main));
            Assert.Equal(new[] { main }, Selected(play));
            Assert.True(play.Shows("已选 1 支"));
            // Shift-click adds the detached army to the selection instead of replacing it.
            Held(KeyCode.LeftShift, () => Front.Click(play, Front.Marker(play, detached)));
            Assert.Equal(2, Selected(play).Count);
            // Shift-clicking a selected army drops it.
            Held(KeyCode.LeftShift, () => Front.Click(play, Front.Marker(play, main)));
            Assert.Equal(new[] { detached }, Selected(play));
            // A plain click on a province without armies clears the selection and selects the province.
            Front.Click(play, Front.At(play, Front.Lanyin));
            Assert.Empty(Selected(play));
            Assert.Equal(Front.Lanyin, Play.Get<int>(play.Game, "_selProvId"));
            // The box selects both armies even though the previous click left only a province
            // selected.
            Box(play, main, detached);
            Assert.Equal(2, Selected(play).Count);
            Assert.True(play.Shows("已选 2 支"));
        }

        [Fact]
        public void G2_RightClickMarchesAttacksQueuesAndBesiegesWithARoutePreview()
        {
            var play = Front.Lan();
            // Without the war no 苇 province could be a destination, as the click on Jiahe below
            // shows for a province at peace.
            Front.DeclareWar(play, Front.Weize);
            play.Click("关闭");
            play.Click("暂停");
            var army = play.State.Armies.Units.Single();
            Front.Click(play, Front.Marker(play, army));
            Vector2 weiting = Front.At(play, Front.Weiting);
            play.Host.Move(weiting.x, weiting.y);
            play.Host.Frames(2);
            Assert.True(play.Shows("苇亭（Weiting） · 陆路 · 1 支"));
            // Route provinces leave out the one the army stands in. The army starts in Lanjing, so
            // the preview to Weiting runs through Lanyin, and a march to Lanyin alone is just
            // Lanyin.
            Assert.Equal(new[] { Front.Lanyin, Front.Weiting }, Play.Get<ArmyRoutePreview>(play.Game, "_armyRoutePreview").Routes.Single().Provinces);
            // The trailing 1 is the mouse button, so this is a right-click, which gives a march
            // order.
            Front.Click(play, Front.At(play, Front.Lanyin), 1);
            Assert.Equal("已下令前往 澜阴（Lanyin） · 1 支部队", Front.Feedback(play));
            Assert.Equal(new[] { Front.Lanyin }, army.route);
            // Shift with a right-click queues Weiting as a waypoint after the current order.
            Held(KeyCode.LeftShift, () => Front.Click(play, weiting, 1));
            Assert.Equal(new[] { Front.Weiting }, army.Waypoints);
            Assert.True(play.Shows("后续 1 项"));
            play.Click("清除后续军令");
            // Clearing sets Waypoints to null, not to an empty list.
            Assert.Null(army.Waypoints);
            // A province at peace is no destination; an unfortified one cannot be besieged.
            Front.Click(play, Front.At(play, Front.Jiahe), 1);
            Assert.Equal("请选择本国省份、获准停靠的港口或敌省。", Front.Feedback(play));
            Held(KeyCode.LeftControl, () => Front.Click(play, Front.At(play, Front.Shazhou), 1));
            Assert.Equal("围城需要有工事的敌省，且当前没有其他围城。", Front.Feedback(play));
            // Neither refused order changed the route.
            Assert.Equal(new[] { Front.Lanyin }, army.route);
            Front.Click(play, Front.At(play, Front.Shazhou), 1);
            Assert.Equal("已下令进攻 沙洲（Shazhou） · 1 支部队", Front.Feedback(play));
            // The attack route to Shazhou also runs through Lanyin.
            Assert.Equal(new[] { Front.Lanyin, Front.Shazhou }, army.route);
        }

        [Fact]
        public void MarchAcrossTheRiverTakesTheLongerLeg()
        {
            var play = Front.Lan();
            play.Click("暂停");
            Front.Click(play, Front.Marker(play, play.State.Armies.Units.Single()));
            // Moves the cursor onto the province and lets two frames draw the preview. It then
            // returns the preview's only route, and Single fails if there is not exactly one.
            ArmyRoute Hover(int province)
            {
                Vector2 p = Front.At(play, province);
                play.Host.Move(p.x, p.y);
                play.Host.Frames(2);
                return Play.Get<ArmyRoutePreview>(play.Game, "_armyRoutePreview").Routes.Single();
            }
            var toLanyin = Hover(Front.Lanyin);
            var toWeiting = Hover(Front.Weiting);
            Assert.Equal(0, toLanyin.RiverCrossings);
            Assert.Equal(1, toWeiting.RiverCrossings);
            // Lanyin–Weiting is parted by a river (map/rivers.tsv): the leg into marshland takes 1.2 times as long.
            var map = play.State.Map;
            map.TryProvinceAnchor(Front.Lanyin, out Vector2 a);
            map.TryProvinceAnchor(Front.Weiting, out Vector2 b);
            // Expected time of the Weiting leg without the crossing: the anchor distance over 35,
            // clamped to 0.4–2.5, times 1.32. At a distance of 70 that is 2 × 1.32 = 2.64, and
            // with the crossing 2.64 × 1.2 = 3.168. At a distance of 7 the clamp lifts 0.2 to 0.4.
            float plain = Mathf.Clamp(Vector2.Distance(a, b) / 35f, 0.4f, 2.5f) * 1.32f;
            // Both routes share the Lanyin leg, so their difference is the Weiting leg alone,
            // compared to three decimal places.
            Assert.Equal(plain * 1.2f, toWeiting.Seconds - toLanyin.Seconds, 3);
        }

        [Fact]
        public void G3_ArmiesAreSplitAndMerged()
        {
            var play = Front.Lan();
            play.Click("暂停");
            var armies = play.State.Armies;
            var main = armies.Units.Single();
            Front.Click(play, Front.Marker(play, main));
            // The detachment stays between 1k and the army's strength less 1k.
            play.Click("−5");
            Assert.True(play.Shows("分兵留守 1k"));
            play.Click("+5");
            play.Click("分兵留守 3k");
            Assert.Equal(new[] { 1, 3 }, armies.Units.Select(a => a.strength));
            Assert.StartsWith("已分出 3k 留守澜京（Lanjing）", Front.Feedback(play));
            Box(play, armies.Units[0], armies.Units[1]);
            play.Click("同省合兵");
            // Merging the two armies in one province gives back a single 4k army.
            Assert.Equal(4, armies.Units.Single().strength);
            // A marching army does not merge.
            armies.Split(main, 2);
            var detached = armies.Units.Single(a => a != main);
            play.Host.Frames(2);
            Front.Click(play, Front.Marker(play, detached));
            // Right-clicking Lanyin sets the detachment marching, which is what makes the merge
            // below fail.
            Front.Click(play, Front.At(play, Front.Lanyin), 1);
            Box(play, main, detached);
            play.Click("同省合兵");
            Assert.Equal("合兵要求所选部队在同一省份驻扎。", Front.Feedback(play));
            Assert.Equal(2, armies.Units.Count);
        }

        [Fact]
        public void G4_ArmyGroupsBySaveAndRecallKeysAndButtons()
        {
            var play = Front.Lan();
            play.Click("暂停");
            var army = play.State.Armies.Units.Single();
            Front.Click(play, Front.Marker(play, army));
            // Ctrl with a number key stores the selection as that group, and the group's button
            // then shows its number and strength.
            play.Host.Key("ctrl+Alpha1");
            Assert.True(play.Shows("1 · 4k"));
            play.Host.Key("Escape");
            Assert.Empty(Selected(play));
            // Recalling an empty group gives feedback and leaves the selection as it was, here
            // empty.
            play.Host.Key("Alpha2");
            Assert.Equal("编组 2 为空", Front.Feedback(play));
            Assert.Empty(Selected(play));
            play.Host.Key("Alpha1");
            Assert.Equal(new[] { army }, Selected(play));
            // The buttons do the same: Ctrl saves, a plain click recalls.
            Held(KeyCode.LeftControl, () => play.Click("2 · 空"));
            Assert.True(play.Shows("2 · 4k"));
            play.Host.Key("Escape");
            play.Click("2 · 4k");
            Assert.Equal(new[] { army }, Selected(play));
        }

        [Fact]
        public void G5_RecruitmentTemplateIsSavedRecruitedAndCleared()
        {
            var play = Front.Lan();
            play.Click("暂停");
            var nation = play.State.Player;
            Front.Click(play, Front.Marker(play, play.State.Armies.Units.Single()));
            play.Click("保存编成");
            Assert.Equal(5, play.State.Armies.RecruitmentTemplate.Total);
            play.Click("按编成招募 5k");
            // One recruitment adds a second army in Lanjing and leaves 30 gold, checked to one
            // decimal place.
            Assert.Equal(2, play.State.Armies.Units.Count(a => a.province == Front.Lanjing));
            Assert.Equal(30, nation.Treasury, 1);
            play.Click("按编成招募 5k");
            // Short of gold the button is off and says why.
            Assert.True(play.Shows("整编国库不足 · 需 20 金"));
            // ClickText reports in its result whether the text could be clicked, so false here
            // shows the recruit button is off.
            Assert.False(play.Host.ClickText("按编成招募"));
            play.Click("清模板");
            Assert.Equal(0, play.State.Armies.RecruitmentTemplate.Total);
            Assert.True(play.Shows("先选中混编部队并保存编成"));
        }

        [Fact]
        public void G6_EnemySiegeIsWarnedAndAnEmptyProvinceYielded()
        {
            var play = Front.Lan();
            Front.DeclareWar(play, Front.Weize);
            play.Click("关闭");
            play.Click("极速");
            var campaign = play.State.Campaign;
            // An enemy campaign army counts when it threatens a province where the player has no
            // garrison at all. Its siege field holds that province's id.
            bool Empty(CampaignArmy a) => campaign.Threatens(a) && play.State.Armies.Garrison(a.siege) == 0;
            // At the fastest speed the test waits up to a limit of 1500 for such an army, and
            // Front.Until gives false if none appears.
            Assert.True(Front.Until(play, () => campaign.Armies.Any(Empty), 1500));
            play.Click("暂停");
            int siege = campaign.Armies.First(Empty).siege;
            string name = play.State.Map.ProvLabel(siege);
            Assert.True(play.Shows("围攻 " + name));
            play.Click("定位");
            Assert.Equal(siege, Play.Get<int>(play.Game, "_selProvId"));
            play.Click("关闭");
            // The first click only asks for confirmation, so the province is still LAN's. The
            // second click hands it to WEI.
            play.Click("撤守无兵省份");
            Assert.Equal("LAN", play.State.Map.GetProvinceById(siege).OwnerId);
            play.Click("确认放弃省份");
            Assert.Equal("WEI", play.State.Map.GetProvinceById(siege).OwnerId);
            Assert.Equal("已放弃无守军省份 · " + name, Front.Feedback(play));
        }

        [Fact]
        public void G7_OwnSiegeIsLocatedWithdrawnAndAssaulted()
        {
            var play = Front.Lan();
            var s = play.State;
            Nation wei = s.Map.GetNation("WEI");
            Province shazhou = s.Map.GetProvinceById(Front.Shazhou);
            // 苇 walls 沙洲, as its own builder would.
            s.Development.Start(wei, shazhou, ProvinceDevelopment.Buildings[(int)BuildingId.Walls]);
            play.Click("极速");
            // Waits until the walls' cover is active under 苇's technology.
            Assert.True(Front.Until(play, () => s.Development.Economy(shazhou, wei.TechMask).Cover.Active, 600));
            play.Click("暂停");
            Front.DeclareWar(play, Front.Weize);
            play.Click("关闭");
            // ctrl: true makes Front.March order a siege instead of an attack, and its result is
            // compared as the feedback text.
            Assert.Equal("已下令围城 沙洲（Shazhou） · 1 支部队", Front.March(play, Front.Shazhou, ctrl: true));
            play.Click("中速");
            Assert.True(Front.Until(play, () => s.Armies.Siege != null, 900));
            play.Click("暂停");
            Assert.True(play.Shows("围城 · 沙洲（Shazhou）"));
            play.Click("定位围城");
            Assert.Equal(Front.Shazhou, Play.Get<int>(play.Game, "_selProvId"));
            // Withdrawing clears Siege at once, so the army has to be ordered to besiege again
            // before the assault.
            play.Click("撤围");
            Assert.Null(s.Armies.Siege);
            Assert.StartsWith("已撤围 · 沙洲（Shazhou）", Front.Feedback(play));
            var army = s.Armies.Units.Single();
            Front.Click(play, Front.Marker(play, army));
            Held(KeyCode.LeftControl, () => Front.Click(play, Front.At(play, Front.Shazhou), 1));
            play.Click("中速");
            Assert.True(Front.Until(play, () => s.Armies.Siege != null, 900));
            play.Click("强攻");
            // The assault is queued in PendingAssault with Shazhou as its destination, and the
            // battle view then opens for it.
            Assert.Equal(Front.Shazhou, s.Armies.PendingAssault.Destination.Id);
            Front.Battle(play);
            Assert.StartsWith("沙洲（Shazhou）", BattleView.Instance.Title);
        }

        [Fact]
        public void G8_ProvinceAssaultIsFoughtOnTheMapAndSettlesTheProvince()
        {
            var play = Front.Lan();
            var s = play.State;
            Front.DeclareWar(play, Front.Weize);
            play.Click("关闭");
            s.Player.Army += 6;
            play.Host.Frames(2);
            Front.March(play, Front.Shazhou);
            var battle = Front.Battle(play);
            Assert.Equal("沙洲（Shazhou） · 沿海沙漠 · 澜国 对阵 苇", BattleView.Instance.Title);
            // 沙洲 gives the plain layout; the river crossing later gives the river layout.
            Assert.Equal(TacticalTerrain.Layout.Plain, Play.Get<TacticalTerrain>(battle, "_terrain").Style);
            play.Click("暂停交战");
            float elapsed = battle.Elapsed;
            play.Host.Frames(30);
            // While the battle is paused, 30 frames leave Elapsed exactly as it was.
            Assert.Equal(elapsed, battle.Elapsed);
            // A local event met while the battle waits opens over the battle panel, which stays drawn.
            play.Click("极速");
            // The test runs at full speed, up to a limit of 4000, until a local event comes up,
            // while the battle itself stays paused.
            Assert.True(Front.Until(play, () => s.Events.Pending != null, 4000), "no local event");
            play.Click("地方事件");
            // The event's choice text and the battle title are on screen together.
            Assert.True(play.Shows(s.Events.Choice(false)) && play.Shows("澜国 对阵 苇"));
            play.Click("稍后");
            play.Click("慢速");
            play.Click("继续交战");
            play.Host.Frames(30);
            Assert.True(battle.Elapsed > elapsed);
            Front.FightOut(play);
            // Once the battle is fought out, the assault is cleared, Shazhou is LAN's and a LAN
            // army stands in it.
            Assert.Null(s.Armies.PendingAssault);
            Assert.Equal("LAN", s.Map.GetProvinceById(Front.Shazhou).OwnerId);
            Assert.Contains(s.Armies.Units, a => a.province == Front.Shazhou);
            // Across the river from 沙洲 to 苇泽: the ford layout, and a retreat in two clicks.
            var army = s.Armies.Units.Single(a => a.province == Front.Shazhou);
            Front.Click(play, Front.Marker(play, army));
            Front.Click(play, Front.At(play, Front.Weize), 1);
            battle = Front.Battle(play);
            Assert.Equal(TacticalTerrain.Layout.River, Play.Get<TacticalTerrain>(battle, "_terrain").Style);
            // The first retreat click only asks for confirmation, and the battle goes on until the
            // second click.
            play.Click("撤退");
            Assert.False(battle.Finished);
            play.Click("确认撤退");
            Assert.True(Front.Until(play, () => BattleView.Instance.Command == null, 600));
            // After the retreat, Weize is still WEI's and the army is sent back to the border.
            Assert.Equal("WEI", s.Map.GetProvinceById(Front.Weize).OwnerId);
            Assert.StartsWith("撤回边境 · 苇泽（Weize）", Front.Feedback(play));
        }

        [Fact]
        public void G9_BattleReportIsOpenedAndClosed()
        {
            var play = Front.Lan();
            // Front.TakeShazhou leaves a recent battle report whose button opens it. After
            // closing, no text with the report's label is left on screen.
            Front.TakeShazhou(play);
            play.Click("最近战报 · 点击查看");
            Assert.True(play.Shows("自动交战 · 最近战报"));
            Assert.True(play.Shows("已占领 沙洲（Shazhou） · 归属 澜国"));
            play.Click("关闭");
            Assert.False(play.Shows("最近战报"));
        }
    }
}

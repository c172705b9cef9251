// Jobs F1–F4: the war overview, drafting and sending a peace offer, answering an enemy's offer, the alert and
// treaty tabs and the map's conflict markers; played as 澜国 in 1800 against 苇 on the small world.
using System;
using System.Linq;
using System.Reflection;
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The war helpers the war and army tests share: screen points of provinces and armies through the
    /// game's own camera, a war declared through the diplomacy panel, a province taken by a battle on the map.</summary>
    static class Front
    {
        public const int Lanjing = 6, Lanyin = 11, Weiting = 12, Jiahe = 13, Shazhou = 15, Weize = 16;

        /// <summary>From the start screen: 沙盒乱斗模式, the era of 1800, 澜国, 开始游戏.</summary>
        public static Play Lan() => new Play().StartSandbox("澜国", "工业时代");

        /// <summary>A province's anchor on the screen, from the top left.</summary>
        public static Vector2 At(Play play, int province) => play.ProvincePoint(province);

        /// <summary>The centre of an army's marker on the map.</summary>
        public static Vector2 Marker(Play play, ProvinceArmy army) =>
            ((Rect)typeof(GameManager).GetMethod("ArmyMarker", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(play.Game, new object[] { army })).center;

        public static void Click(Play play, Vector2 at, int button = 0) => play.At(at.x, at.y, button);

        /// <summary>Right-clicks a province of the nation, opens the diplomacy panel (its row comes first), 宣战,
        /// the trade-charter goal, 确认宣战. The conflict panel opens on the new war.</summary>
        public static War DeclareWar(Play play, int province)
        {
            Click(play, At(play, province), 1);
            play.Click("打开外交面板");
            play.ClickExact("宣战", first: true, kind: "Button");
            play.Click("争取通商");
            play.Click("确认宣战");
            return play.State.Diplomacy.WarsOf("LAN").Single();
        }

        /// <summary>The last message the game gave the player (its bottom line).</summary>
        public static string Feedback(Play play) => Play.Get<string>(play.Game, "_feedback");

        /// <summary>Runs frames in steps until the condition holds; false when it never does.</summary>
        public static bool Until(Play play, Func<bool> done, int frames, int step = 20)
        {
            for (int i = 0; i < frames && !done(); i += step) play.Host.Frames(step);
            return done();
        }

        /// <summary>Selects the army in Lanjing by its marker and right-clicks the province: the march starts.</summary>
        public static string March(Play play, int province, bool ctrl = false)
        {
            var army = play.State.Armies.Units.First(a => a.province == Lanjing);
            Click(play, Marker(play, army));
            if (ctrl) Input.Held.Add(KeyCode.LeftControl);
            Click(play, At(play, province), 1);
            Input.Held.Remove(KeyCode.LeftControl);
            return Front.Feedback(play);
        }

        /// <summary>The battle view of a province assault, once the marching army has reached it.</summary>
        public static SandboxBattlefield Battle(Play play)
        {
            Assert.True(Until(play, () => BattleView.Instance?.Command != null, 900), "no battle opened");
            return BattleView.Instance.Command;
        }

        /// <summary>Fights the open battle to its end at the battle's top speed.</summary>
        public static void FightOut(Play play)
        {
            play.Click("战斗速度");
            play.Click("战斗速度");
            Assert.True(Until(play, () => BattleView.Instance.Command == null, 3000, 50), "the battle did not end");
        }

        /// <summary>War on 苇, and 沙洲 taken by the army of Lanjing (made 10k strong, so the assault is won).</summary>
        public static War TakeShazhou(Play play)
        {
            var war = DeclareWar(play, Weize);
            play.Click("关闭");
            play.State.Player.Army += 6;
            play.Host.Frames(2);
            March(play, Shazhou);
            Battle(play);
            FightOut(play);
            Assert.Equal("LAN", play.State.Map.GetProvinceById(Shazhou).OwnerId);
            return war;
        }
    }

    public class WarTests
    {
        [Fact]
        public void F1_WarOverviewShowsTheWarItsSidesScoresAndGoal()
        {
            var play = Front.Lan();
            Assert.True(play.Shows("战事"));
            Front.DeclareWar(play, Front.Weize);
            // The declaration opens the overview on the new war.
            Assert.True(play.Shows("● #1 · 澜国 对 苇"));
            Assert.True(play.Shows("攻方 · 澜国\\n守方 · 苇"));
            Assert.True(play.Shows("我方战分 0 · 战斗 0 · 占领 0"));
            Assert.True(play.Shows("攻方目标 · 争取通商"));
            play.Click("关闭");
            // The diplomacy panel's war row leads back to it.
            play.Click("外交");
            play.Click("战况与和平条约");
            Assert.True(play.Shows("● #1 · 澜国 对 苇"));
        }

        [Fact]
        public void F2_PeaceOfferIsDraftedAndSentWithTwoClicks()
        {
            var play = Front.Lan();
            var war = Front.TakeShazhou(play);
            play.Click("暂停");
            play.Click("战事");
            play.Click("战争与和谈");
            play.Click("要求割让");
            Assert.True(play.Shows("所选割让：沙洲"));
            play.Click("+10");
            play.Click("停战 5 年");
            Assert.True(play.Shows("苇 支付 10 金 → 澜国 · 割让 1 省"));
            Assert.True(play.Shows("停战 8 年"));
            // Turning the payment round drops the claims: gold one way only.
            play.Click("索取赔款 ↻");
            Assert.True(play.Shows("澜国 支付 10 金 → 苇 · 割让 0 省"));
            Assert.True(play.Shows("所选割让：无"));
            // The first click only asks for confirmation; a changed draft asks again.
            play.Click("审阅并送交和约");
            Assert.True(play.Shows("确认送交以上条款"));
            play.Click("−10");
            Assert.True(play.Shows("审阅并送交和约"));
            Assert.False(play.Shows("确认送交以上条款"));
            // The charter toggle belongs to the draft of a trade-charter war.
            play.Click("签订双边通商特许");
            Assert.True(play.Shows("攻方目标「争取通商」达成"));
            play.Click("白和平草案");
            Assert.True(play.Shows("无赔款 · 割让 0 省 / 归还 1 省"));
            Assert.True(play.Shows("攻方目标「争取通商」未达成"));
            play.Click("审阅并送交和约");
            play.Click("确认送交以上条款");
            Assert.True(war.Ended);
            Assert.Equal("WEI", play.State.Map.GetProvinceById(Front.Shazhou).OwnerId);
            var treaty = play.State.Conflict.Treaties.Single();
            Assert.Equal(8, treaty.years);
            Assert.Equal(new[] { Front.Shazhou }, treaty.returnLand);
        }

        [Fact]
        public void F2_CounterpartyCyclesAndAGeneralPeaceShowsTheConference()
        {
            var play = Front.Lan();
            // 嘉 guarantees 苇, so it joins the defenders.
            play.State.Diplomacy.GuaranteeIndependence("JIA", "WEI");
            var war = Front.DeclareWar(play, Front.Weize);
            Assert.Equal(new[] { "WEI", "JIA" }, war.Defenders);
            Assert.True(play.Shows("谈判对象 · 苇 ↻"));
            Assert.True(play.Shows("和平会议 · 签约分配预览"));
            Assert.True(play.Shows("总和约涵盖本场战争的所有参战国"));
            play.Click("谈判对象");
            Assert.True(play.Shows("谈判对象 · 嘉 ↻"));
            Assert.True(play.Shows("单独和约只处理退出国相关占领"));
            Assert.False(play.Shows("和平会议 · 签约分配预览"));
            // A separate peace in the war's first months is refused: nothing to send.
            Assert.True(play.Shows("单独和谈需开战满 6 个月"));
            Assert.DoesNotContain(play.Host.Screen, l => l.Contains("\tenabled\t审阅并送交和约"));
            play.Click("谈判对象");
            Assert.True(play.Shows("谈判对象 · 苇 ↻"));
        }

        [Fact]
        public void F3_EnemyOfferIsAnsweredFromTheAlertTab()
        {
            var play = Front.Lan();
            var war = Front.DeclareWar(play, Front.Weize);
            play.Click("关闭");
            play.Click("暂停");
            var conflict = play.State.Conflict;
            // 苇 offers a white peace, as its monthly review does once it tires of the war.
            PeaceTerms Offer() => new PeaceTerms { war = war.Id, proposer = "WEI", recipient = "LAN", years = 5 };
            Assert.Equal("收到和平提案。", conflict.Propose(Offer()));
            play.Host.Frames(2);
            Assert.True(play.Shows("战事 · 1"));
            play.Click("战事");
            play.Click("收到和约 · 查看提案");
            Assert.True(play.Shows("对方提案 · 苇 → 澜国"));
            play.Click("拒绝提案");
            Assert.Null(conflict.Offer(war.Id));
            Assert.False(war.Ended);
            conflict.Propose(Offer());
            play.Host.Frames(2);
            play.Click("接受提案");
            Assert.False(war.Ended);
            play.Click("确认接受和约");
            Assert.True(war.Ended);
            Assert.Equal("WEI", conflict.Treaties.Single().proposer);
        }

        [Fact]
        public void F4_AlertAndTreatyTabsAndTheMapsConflictMarkers()
        {
            var play = Front.Lan();
            Front.TakeShazhou(play);
            // A month on, the new province's unrest is reckoned.
            Assert.True(Front.Until(play, () => play.State.Conflict.Rebels.Any(r => r.province == Front.Shazhou), 600));
            play.Click("暂停");
            // The occupation is marked on the map, and the selected front province too.
            Assert.Contains(play.Host.Screen, l => l.StartsWith("Box") && l.EndsWith("\t占领"));
            Front.Click(play, Front.At(play, Front.Shazhou));
            Assert.Contains(play.Host.Screen, l => l.StartsWith("Box") && l.EndsWith("\t战区"));
            // Local alerts: the restless new province, with a button that finds it; a low treasury.
            play.State.Player.Treasury = 5;
            Front.Click(play, Front.At(play, Front.Lanjing));
            play.Click("战事");
            Assert.True(play.Shows("● 地方警报"));
            Assert.True(play.Shows("国库紧张 · 查看账本"));
            play.Click("沙洲（Shazhou） · 定位");
            Assert.Equal(Front.Shazhou, Play.Get<int>(play.Game, "_selProvId"));
            Assert.True(play.Shows("沙洲（Shazhou）    编号 15"));
            // Signed treaties: none, then the white peace.
            play.Click("关闭");
            play.Click("战事");
            play.Click("已签条约");
            Assert.True(play.Shows("暂无本国参与的已签条约。"));
            play.Click("战争与和谈");
            play.Click("审阅并送交和约");
            play.Click("确认送交以上条款");
            play.Click("已签条约");
            Assert.True(play.Shows("总和约 · 澜国 ↔ 苇"));
            Assert.True(play.Shows("撤出 沙洲（Shazhou）"));
            Assert.DoesNotContain(play.Host.Screen, l => l.EndsWith("\t占领"));
        }
    }
}

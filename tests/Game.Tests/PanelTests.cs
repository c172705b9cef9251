/*
 * Each test builds a fresh Play, which points the game at a new temporary settings folder and
 * boots it from the start screen. The test then drives the panels the way a player would. Click
 * finds an enabled control by its text, and At clicks a screen pixel (button 1 for a right click).
 * Both run two frames so the panel redraws before Shows searches every screen line for a
 * substring. State is checked on screen, directly through GameState, and through Play.Get's
 * reflection for private fields such as _camPos and _selNationId.
 */
using System.Linq;
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Jobs D: the province panel, the province info panel and the nation info panel, played from the start.
    // Map points are screen pixels of the sandbox camera (1920x1080): 澜京 580,460; 棠城 1380,460; 孤屿 1860,930.
    public class PanelTests
    {
        [Fact]
        public void OwnProvinceButtonsOpenTheirPanelsAndStabilityCostsGold()
        {
            // StartSandbox clicks through sandbox mode, the nation 岱 and 开始游戏, so the panel of 岱阳
            // is on screen without a map click.
            var play = new Play().StartSandbox("岱");
            Nation dai = play.State.Player;
            Assert.True(play.Shows("岱阳（Daiyang）"));
            play.Click("征兵…");
            Assert.True(play.Shows("兵种图鉴与招募"));
            play.Escape();
            play.Click("科技");
            Assert.True(play.Shows("岱 · 科技"));
            play.Escape();
            // Each raise costs 15 gold, as the refusal text shows. After three raises the treasury
            // must be under 15, so the fourth is refused and stability stays at 90.
            for (int i = 0; i < 3; i++) play.Click("稳定 +10");
            Assert.Equal(90f, dai.Stability);
            Assert.True(dai.Treasury < 15);
            play.Click("稳定 +10");
            Assert.True(play.Shows("国库不足（需 15 金）"));
            Assert.Equal(90f, dai.Stability);
            play.Click("省份详情");
            Assert.True(play.Shows("省份信息") && play.Shows("岱阳（Daiyang）    编号 2"));
            play.Escape();
            play.Click("建筑");
            Assert.True(play.Shows("岱阳 · 地方治理"));
        }

        [Fact]
        public void ForeignProvinceHidesItsFiguresUntilForeignInfoIsShown()
        {
            // The start is clicked out by hand because 他国信息 must be toggled between choosing the
            // mode and the nation, which StartSandbox does not do. Here the toggle switches
            // foreign figures off.
            var play = new Play();
            play.Click("沙盒乱斗模式");
            play.Click("他国信息");
            play.Click("岱");
            play.Click("开始游戏");
            play.At(580, 460);
            Assert.True(play.Shows("（他国信息显示已关闭，故不显示其军力/国库/科技）"));
            Assert.False(play.Shows("外交 / 宣战"));
            // ClickExact matches the whole text of the first enabled Button, so 设置 is not confused
            // with longer labels that contain it.
            play.ClickExact("设置", first: true, kind: "Button");
            play.Click("他国情报 · 关");
            play.Escape();
            play.At(580, 460);
            // With 他国情报 on, the same click on 澜京 now shows the owner's counts.
            Assert.True(play.Shows("省份 4   军力 4"));
            play.Click("查看该国首都");
            Assert.True(play.Shows("已定位到 澜国 的首都"));
            play.Click("外交 / 宣战");
            // Opening diplomacy from a foreign province preselects its owner, which is read here
            // from the private _selNationId.
            Assert.Equal("LAN", Play.Get<string>(play.Game, "_selNationId"));
            // Each screen line ends in its control's text, so EndsWith finds the diplomacy row of
            // 澜国 wherever it is drawn.
            Assert.Contains(play.Host.Screen, l => l.EndsWith("澜国  省份 4  军力 4"));
        }

        [Fact]
        public void ProvinceInfoPanelLocatesTheProvinceAndOpensItsNation()
        {
            // The unowned coast's page locates it; an observer's page of a held province opens its nation.
            var play = new Play().StartSandbox("岱");
            play.At(1860, 930);
            play.Click("定居远征详情");
            Assert.True(play.Shows("孤屿（Guyu）    编号 23") && play.Shows("相邻 0 省 · 孤岛"));
            var before = Play.Get<Vector2>(play.Game, "_camPos");
            play.Click("定位此省");
            // 孤屿 lies to the right of the opening view, so locating it raises the camera's x.
            Assert.True(Play.Get<Vector2>(play.Game, "_camPos").x > before.x);

            var observer = new Play();
            observer.Click("史实旁观模式");
            observer.Click("开始旁观");
            // In the observer's opening view, this point falls on 苇亭 (province 12), whose page
            // lists its historic owners.
            observer.At(900, 550);
            Assert.True(observer.Shows("苇亭（Weiting）    编号 12") && observer.Shows("史实归属变迁"));
            Assert.False(observer.Shows("打开外交面板"));
            // From an observer's page, 查看该国资料 opens the read-only dossier of the holding nation,
            // WEI.
            observer.Click("查看该国资料");
            Assert.True(observer.Shows("国家资料 · 旁观") && observer.Shows("tag WEI"));
        }

        [Fact]
        public void SettlementExpeditionSailsIsRecalledAndFoundsASettlement()
        {
            // Before the overseas technology the expedition is refused and its button greyed.
            var early = new Play().StartSandbox("岱");
            // Two ships are built so that fleet size is not what stops the expedition; only the
            // missing technology does.
            early.Click("造船"); early.Click("造船");
            early.At(1860, 930);
            early.Click("定居远征详情");
            Assert.True(early.Shows("需先研究远洋补给。"));
            // A greyed control's line carries disabled in its state field just before its text, so
            // the line's tail identifies the greyed 定居远征 button.
            Assert.Contains(early.Host.Screen, l => l.EndsWith("disabled\t定居远征"));

            // The same steps in the 工业时代 start find the fleet ready, because the technology is
            // already there.
            var play = new Play().StartSandbox("岱", "工业时代");
            Nation dai = play.State.Player;
            play.Click("造船"); play.Click("造船");
            play.At(1860, 930);
            play.Click("定居远征详情");
            Assert.True(play.Shows("舰队已就绪"));
            double gold = dai.Treasury;
            play.Click("定居远征");
            NavalFleet fleet = play.State.Maritime.Fleet("DAI");
            // The fleet's settlement field holds the target province id, 23 here, and a recall
            // resets it to 0.
            Assert.Equal(23, fleet.settlement);
            Assert.True(dai.Treasury < gold - 20);
            play.Click("召回远征");
            Assert.Equal(0, fleet.settlement);
            Assert.True(play.Shows("舰队将沿航线返航。"));
            play.Escape();
            play.Click("极速");
            // Waits at most 60 × 10 frames, until the recalled fleet has no destination and the
            // treasury has grown back to the 24 gold the expedition costs.
            for (int i = 0; i < 60 && (fleet.destination != 0 || dai.Treasury < 24); i++) play.Host.Frames(10);
            play.At(1860, 930);
            play.Click("定居远征详情");
            play.Click("定居远征");
            play.Escape();
            play.Click("极速");
            Province guyu = play.State.Map.GetProvinceById(23);
            // Allows at most 100 × 10 frames for the voyage and the founding. If the bound runs
            // out, the assert below fails instead of the test hanging.
            for (int i = 0; i < 100 && guyu.OwnerId != "DAI"; i++) play.Host.Frames(10);
            Assert.Equal("DAI", guyu.OwnerId);
        }

        [Fact]
        public void AcceptingRebelTermsEndsTheUprising()
        {
            // A long unjustified war wears the nation out until its provinces rise.
            var play = new Play().StartSandbox("岱");
            Nation dai = play.State.Player;
            // This point lies on a foreign province; the war is declared on its owner through the
            // diplomacy panel.
            play.At(1780, 540);
            play.Click("外交 / 宣战");
            // The exact match on the first Button picks the declare-war button, not the 外交 / 宣战
            // label that also contains 宣战.
            play.ClickExact("宣战", first: true, kind: "Button");
            play.Click("确认宣战");
            play.Escape();
            play.Click("极速");
            var conflict = play.State.Conflict;
            int rising = 0;
            // Runs at most 300 batches of 10 frames, checking after each batch for the first owned
            // province with rebels. FirstOrDefault gives 0 while no province has them.
            for (int i = 0; i < 300 && rising == 0; i++)
            {
                play.Host.Frames(10);
                rising = dai.OwnedProvinceIds.FirstOrDefault(id => conflict.HasRebels(id));
            }
            Assert.NotEqual(0, rising);
            play.Click("暂停");
            play.Click("战事");
            play.Click("地方警报");
            // The 地方警报 list labels each row with the province label plus " · 定位". Clicking that
            // row opens the province's info page, with its id shown after 编号.
            play.Click(play.State.Map.ProvLabel(rising) + " · 定位");
            Assert.True(play.Shows(play.State.Map.ProvLabel(rising) + "    编号 " + rising));
            double gold = dai.Treasury;
            // Accepting the terms costs gold and removes the rebels from that province at once.
            play.Click("接受派系条件");
            Assert.True(play.Shows("已接受派系条件"));
            Assert.False(conflict.HasRebels(rising));
            Assert.True(dai.Treasury < gold);
        }

        [Fact]
        public void NationInfoPanelShowsEmpireLinesAndBlocksInfo()
        {
            var play = new Play().StartSandbox("岱");
            // A right click on 棠城 opens the nation info panel of its owner, TAN, instead of the
            // province panel.
            play.At(1380, 460, 1);
            Assert.True(play.Shows("国家信息 · 外交") && play.Shows("tag TAN"));
            Assert.True(play.Shows("★ 神圣罗马帝国选帝侯"));
            play.Click("屏蔽信息");
            // Blocking is stored per tag in the game state, and the panel hides the province and
            // army counts while the block holds.
            Assert.True(play.State.IsInfoBlocked("TAN"));
            Assert.True(play.Shows("（你已屏蔽或关闭了这个国家的信息显示"));
            Assert.False(play.Shows("省份 3   军力 4"));
            play.Click("放行信息");
            Assert.False(play.State.IsInfoBlocked("TAN"));
            Assert.True(play.Shows("省份 3   军力 4"));
            play.Click("打开外交面板");
            Assert.Contains(play.Host.Screen, l => l.EndsWith("\t棠  省份 3  军力 4"));
            play.Escape();
            // A right click on the player's own province gives the own-nation notice instead of
            // diplomatic details.
            play.At(740, 260, 1);
            Assert.True(play.Shows("这是你自己的国家。"));
        }
    }
}

// Jobs C1–C3 of observer mode, played through the player's frame loop from the start screen.
using RiverOfHistory;
using Xunit;
using static Game.Tests.MapTests;

namespace Game.Tests
{
    public class ObserverTests
    {
        /// <summary>
        /// Reads the game manager's private _speedIndex through Play.Get's reflection. In these
        /// tests 0 is the paused state and 4 is the index that 极速 sets, as the popup buttons below
        /// show.
        /// </summary>
        static int Speed(Play play) => Play.Get<int>(play.Game, "_speedIndex");

        [Fact]
        public void NationDossierShowsTheNationsFiguresAndWars()
        {
            var play = Observer(1806);
            // Pausing first keeps the date fixed while the panels are read, so the figures
            // asserted below belong to 1806.
            play.Click("暂停");
            play.Click("国家资料");                        // no nation chosen yet: only the explanation
            Assert.True(play.Shows("没有国家可查询"));
            // Host.Key runs no frames itself; the two frames that follow the next click let the
            // dossier close before the province is clicked.
            play.Host.Key("Escape");
            // A right click (button 1) on province 6, the capital 澜京, opens the nation dossier
            // instead of the province panel.
            play.ClickProvince(6, 1);
            Assert.True(play.Shows("国家资料 · 旁观") && play.Shows("tag LAN") && play.Shows("首都 澜京（Lanjing）"));
            Assert.True(play.Shows("史实旁观 · 国家关系与战争按史料推进") && play.Shows("澜国 → 苇"));
            Assert.False(play.Shows("打开外交面板"));       // an observer cannot act
        }

        [Fact]
        public void HistoryEventPopupButtonsAndTheEventsToggle()
        {
            var play = Observer(1805);
            // At top speed, 20 frames are enough to reach the 1805 battle popup asserted next.
            play.Click("极速");
            play.Host.Frames(20);
            Assert.True(play.Shows("公元 1805 年  |  沙洲之役"));
            play.Click("暂停时间");
            // The popup's pause button drops the speed index to 0. Its resume button brings back
            // the 4 that 极速 set, not a default speed.
            Assert.Equal(0, Speed(play));
            play.Click("继续时间");
            Assert.Equal(4, Speed(play));
            play.Click("继续");
            Assert.Null(Play.Get<object>(play.Game, "_currentEvent"));
            // The toggle's label names its current state, so clicking 事件·开 turns the display off
            // and relabels the button 事件·关.
            play.Click("事件·开");
            Assert.False(play.State.ShowHistoryEvents);
            play.Click("事件·关");
            Assert.True(play.State.ShowHistoryEvents);

            // Each popup button gets a fresh game, because the buttons above have already closed
            // this popup. 30 frames at the starting speed bring it up again.
            play = Observer(1805);
            play.Host.Frames(30);
            play.Click("查阅史书");
            // 查阅史书 opens the history book and dismisses the event in one step.
            Assert.True(Play.Get<bool>(play.Game, "_showBook") && play.Shows("《澜岱纪略》"));
            Assert.Null(Play.Get<object>(play.Game, "_currentEvent"));

            play = Observer(1805);
            play.Host.Frames(30);
            play.Click("屏蔽事件");
            Assert.False(play.State.ShowHistoryEvents);
            Assert.True(play.Shows("已屏蔽历史事件显示") && play.Shows("事件·关"));
        }

        [Fact]
        public void OwnersDiplomacyAndActsFollowTheTimelineToItsEnd()
        {
            var play = Observer(1806, "历史事件");          // no event popups over the map
            var map = play.State.Map;
            play.Click("暂停");
            // In the C# string "\\n" is a backslash and an n, so the screen line is expected to
            // hold the ownership rows joined by that escaped newline.
            play.ClickProvince(13);
            Assert.True(play.Shows("归属：嘉（TAN 的附庸）") && play.Shows("公元前800年　嘉\\n1818年　棠"));
            play.Host.Key("Escape");
            play.ClickProvince(18);                       // with its evidence row for the year
            Assert.True(play.Shows("归属（区域合并推定）：汀州国") && play.Shows("证据说明：翠角由汀经营"));
            play.Host.Key("Escape");
            play.ClickProvince(24);                       // a sea has no owners to tell
            Assert.True(play.Shows("类型：海洋 / 海域") && !play.Shows("史实归属变迁"));
            play.Host.Key("Escape");
            // These two asserts fix the 1806 starting state, so the checks after the run show that
            // the timeline changed it.
            Assert.True(play.State.Diplomacy.AtWar("LAN", "WEI"));
            Assert.Equal("WEI", map.GetProvinceById(15).OwnerId);

            play.Click("极速");
            // 14 years × 12 months × 5 frames a month = 840 frames, plus 30 spare frames for the
            // final month and the end screen.
            play.Host.Frames(14 * 12 * 5 + 30);           // 1806 to the end year 1820 at 12 months a second
            Assert.True(play.Shows("游戏结束 · 史实台账走完"));
            Assert.Equal(1820, play.State.Time.Year);
            Assert.False(play.State.Diplomacy.AtWar("LAN", "WEI"));       // peace in 1808
            Assert.Equal("LAN", map.GetProvinceById(15).OwnerId);       // 沙洲 in 1808
            Assert.Equal("云澜", map.GetNation("LAN").NameZh);             // formed in 1816
            Assert.Equal("TAN", map.GetProvinceById(13).OwnerId);       // annexed in 1818
            Assert.Equal("WEI", map.GetProvinceById(12).OwnerId);       // the last row, 1820
            // After the end screen, 继续游戏 returns to the map so the last owner row can still be
            // read from province 12.
            play.Click("继续游戏");
            play.ClickProvince(12);
            Assert.True(play.Shows("归属：苇") && play.Shows("1550年　澜国\\n1820年　苇"));
        }

        [Fact]
        public void VassalRowsBindAtTheStartAndReleaseWhenTheyEnd()
        {
            var play = Observer(296);                     // 苇 is an appanage of 澜 from 400 BC to AD 299
            Nation wei = play.State.Map.GetNation("WEI");
            // The vassal row is bound as soon as the game starts, before any time has passed.
            Assert.Equal("LAN", wei.OverlordTag);
            play.Click("暂停");
            play.ClickProvince(16);
            Assert.True(play.Shows("归属：苇（LAN 的附庸）"));
            play.Host.Key("Escape");
            play.Click("极速");
            // 5 × 12 × 5 = 300 frames cover five years at 5 frames a month, which carries 296 past
            // the row's end year 299.
            play.Host.Frames(5 * 12 * 5);
            Assert.True(play.State.Time.Year >= 300);
            // Release sets OverlordTag to the empty string.
            Assert.Equal("", wei.OverlordTag);
            Assert.Equal("WEI", play.State.Map.GetProvinceById(12).OwnerId);   // 苇亭 back to 苇 in 300
        }
    }
}

// Jobs B1–B8 of the map screen, played through the player's frame loop from the program's start.
using System;
using System.IO;
using System.Linq;
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Months, Zoom and Cam read the game clock and private camera fields so the checks can be
    /// exact.
    /// </summary>
    public class MapTests
    {
        /// <summary>
        /// Whole months plus the fraction of the current one, so a rate can be measured over part
        /// of a month.
        /// </summary>
        static double Months(Play play) => play.State.Time.TotalMonths + play.State.Time.MonthProgress;
        static float Zoom(Play play) => Play.Get<float>(play.Game, "_zoom");
        static Vector2 Cam(Play play) => Play.Get<Vector2>(play.Game, "_camPos");

        [Fact]
        public void SpeedsRunTheClockAtTheirRatesSpacePausesAndMonthsRunEverySystem()
        {
            var play = new Play().StartSandbox();
            // The run is wrapped in Errors so any exception written to standard error is caught at
            // the end.
            string errors = Errors(() =>
            {
                string[] speeds = { "慢速", "中速", "快速", "极速" };
                for (int i = 0; i < speeds.Length; i++)
                {
                    play.Click(speeds[i]);
                    double before = Months(play);
                    play.Host.Frames(60);
                    // 60 frames are one second; speed i runs 2^(i−1) months a second, so i = 0
                    // gives 0.5 and i = 3 gives 4.
                    Assert.Equal(Math.Pow(2, i - 1), Months(play) - before, 3);   // 0.5, 1, 2, 4 months a second
                }
                play.Click("暂停");
                play.Click("暂停");                  // pausing twice keeps the speed to resume
                double paused = Months(play);
                play.Host.Frames(30);
                Assert.Equal(paused, Months(play));
                play.Host.Key("Space");
                // Space resumes the last speed, 极速 at index 4.
                Assert.Equal(4, Play.Get<int>(play.Game, "_speedIndex"));
                int year = play.State.Time.Year;
                // 3 years × 12 months ÷ 4 months a second × 60 frames = 540 frames.
                play.Host.Frames(3 * 12 * 15);      // three years at 4 months a second: yearly and three-yearly work too
                Assert.Equal(year + 3, play.State.Time.Year);
                play.Host.Key("Space");
                // Space again pauses, setting index 0.
                Assert.Equal(0, Play.Get<int>(play.Game, "_speedIndex"));
            });
            Assert.DoesNotContain("Exception", errors);
        }

        [Fact]
        public void CameraZoomsPansByKeysEdgeAndMiddleDragAndCentres()
        {
            var play = new Play().StartSandbox();
            play.Click("暂停");
            Vector2 start = Cam(play);
            float zoom = Zoom(play);
            play.Host.Scroll(960, 540, 3);
            // Each notch scales zoom by 0.84, so three notches give about 0.593 of it.
            Assert.Equal(zoom * Mathf.Pow(0.84f, 3), Zoom(play), 3);
            zoom = Zoom(play);
            play.Host.Scroll(960, 20, 3);                 // over the top bar the wheel does not zoom
            Assert.Equal(zoom, Zoom(play));
            // The pointer rests at the centre so edge panning does not add to the key pan.
            Rest(play, 960, 540);
            float x = Cam(play).x;
            play.Host.Key("D");
            Assert.True(Cam(play).x > x);
            x = Cam(play).x;
            Rest(play, 2, 540);
            play.Host.Frames(20);                         // the pointer at the left edge pans left
            Assert.True(Cam(play).x < x);
            Rest(play, 960, 540);
            x = Cam(play).x;
            play.Host.Drag(960, 540, 1160, 540, 2);       // the map follows the middle button
            // The camera moves against the drag by 2 × zoom / 1080 per pixel, here for 200 pixels.
            Assert.Equal(x - 200 * 2 * zoom / 1080, Cam(play).x, 2);
            play.Click("居中");                            // back where the game opened: on the capital
            // Centring restores the opening zoom of 60 and the camera.
            Assert.Equal(60f, Zoom(play));
            Assert.Equal(start.x, Cam(play).x, 3);
            Assert.Equal(start.y, Cam(play).y, 3);
        }

        [Fact]
        public void LeftClickSelectsAProvinceAndRightClickItsNation()
        {
            var play = new Play().StartSandbox();
            play.Click("暂停");
            play.ClickProvince(16);
            Assert.Equal(16, Play.Get<int>(play.Game, "_selProvId"));
            Assert.True(play.Shows("苇泽（Weize）") && play.Shows("归属：苇"));
            // Button 1 is the right click, which selects the province's nation.
            play.ClickProvince(6, 1);
            Assert.Equal("LAN", Play.Get<string>(play.Game, "_selNationId"));
            Assert.True(play.Shows("国家信息 · 外交") && play.Shows("tag LAN"));
            play.Host.Key("Escape");
            play.ClickProvince(24, 1);                    // the Ximing Sea: a right click on sea selects nothing
            Assert.Equal(6, Play.Get<int>(play.Game, "_selProvId"));
            Assert.False(play.Shows("国家信息"));
        }

        [Fact]
        public void SettingsCardTogglesAndOpensEachLinkAndMainMenuReturnsToTheStart()
        {
            var play = new Play().StartSandbox();
            // Settings are opened only after the sound is set up, so MusicOn can be toggled.
            play.Host.Frames(600);                        // the sound is set up 600 frames after the opening
            play.ClickExact("设置", kind: "Button");
            bool music = AudioManager.Instance.MusicOn;
            play.Click("音乐");
            Assert.Equal(!music, AudioManager.Instance.MusicOn);
            play.Click("国名显示 · 开");
            Assert.False(GameSettings.ShowNationNames);
            play.Click("他国情报 · 开");
            Assert.False(play.State.ShowForeignInfo);
            Assert.True(play.Shows("国名显示 · 关") && play.Shows("他国情报 · 关"));
            play.Click("史料数据表");
            Assert.True(play.Shows("史料数据表 · 查阅"));
            // Each link is reached by reopening settings and 详细; the link is passed as the failure
            // message.
            foreach (var (link, title) in new[] { ("史书", "世界史资料库"), ("百科", "历史百科"), ("帮助", "新手指南"), ("鸣谢", "鸣谢 · 旗帜素材") })
            {
                play.Host.Key("Escape");
                play.ClickExact("设置", kind: "Button");
                play.Click("详细");
                play.Click(link);
                Assert.True(play.Shows(title), link);
            }
            play.Host.Key("Escape");
            play.ClickExact("设置", kind: "Button");
            play.Click("主菜单");
            // 主菜单 leaves the game and shows the start screen.
            Assert.False(Play.Get<bool>(play.Game, "_inGame"));
            Assert.True(play.Shows("沙盒乱斗模式") && !play.Shows("主菜单"));
        }

        [Fact]
        public void CtrlFFindsPlacesAndJumpsByClickOrEnter()
        {
            // Play is started with the -sandbox argument for the place search.
            var play = new Play("-sandbox").StartSandbox();
            play.Click("暂停");
            Rest(play, 960, 540);
            play.Host.Key("ctrl+F");
            play.Host.Type("火星");
            Assert.True(play.Shows("没有匹配地点"));
            // Two backspaces clear the two characters typed.
            play.Host.Key("Backspace");
            play.Host.Key("Backspace");
            play.Host.Type("苇");
            Assert.True(play.Shows("找到 3 项"));
            play.Click("地点   苇亭");
            Assert.False(Play.Get<bool>(play.Game, "_showPlaceSearch"));
            Assert.Equal(12, Play.Get<int>(play.Game, "_selProvId"));
            Assert.True(play.Shows("已定位  苇亭（Weiting）  #12"));
            // Jumping to a place zooms to 48 and closes the search.
            Assert.Equal(48f, Zoom(play));
            play.Click("搜索");
            play.Host.Type("#13");
            play.Host.Key("Return");                      // Enter goes to the first hit
            Assert.Equal(13, Play.Get<int>(play.Game, "_selProvId"));
        }

        [Fact]
        public void EscClosesPanelsAndAnEraChangeBecomesTheNotice()
        {
            // Notices off on the start screen: the era change goes to the notice bar, not a popup.
            var play = Observer(1789, "开局提示", "历史事件");
            play.Click("国家资料");
            play.Host.Key("Escape");
            Assert.False(Play.Get<bool>(play.Game, "_showNationInfo"));
            play.Click("搜索");
            play.Host.Key("Escape");
            Assert.False(Play.Get<bool>(play.Game, "_showPlaceSearch"));
            play.Click("极速");
            // 320 frames at 4 months a second is about 21 months from 1789.
            play.Host.Frames(320);                        // past 1790 and past the opening notice's 5 seconds
            Assert.True(play.State.Time.Year > 1790);
            Assert.True(play.Shows("【进入新时代：近代】"));
        }

        [Fact]
        public void GameEndOffersMainMenuOrContinuingPastTheLedger()
        {
            // -endtest starts at the end of the ledger.
            var play = new Play("-endtest");
            play.Click("开始旁观");
            Assert.True(play.Shows("游戏结束 · 史实台账走完") && play.Shows("公元 1820 年"));
            play.Click("退回主菜单");
            Assert.True(play.Shows("开始旁观") && !play.Shows("游戏结束"));

            play = new Play("-endtest");
            play.Click("开始旁观");
            play.Click("继续游戏");
            Assert.False(play.Shows("游戏结束"));
            // Continuing resumes at speed index 2.
            Assert.Equal(2, Play.Get<int>(play.Game, "_speedIndex"));
            play.Host.Frames(260);                        // a year at 3 months a second
            Assert.True(play.Shows("★已超出史料台账（末 1820 年）"));
        }

        [Fact]
        public void StrategyLayerTintsTheMapAndShowsItsLegend()
        {
            var play = new Play().StartSandbox();
            play.Click("暂停");
            play.Click("图层 · 政治");
            // Closing the picker keeps the current layer.
            play.Click("关闭");                           // closing the picker keeps the layer
            Assert.True(play.Shows("图层 · 政治") && !play.Shows("战略图层"));
            play.Click("图层 · 政治");
            play.Click("文化");
            var renderer = Play.Get<MapRenderer>(play.Game, "_mapRenderer");
            // Non-political layers set TopicColor, and 政治 clears it.
            Assert.NotNull(renderer.TopicColor);
            Assert.True(play.Shows("省份文化 · 同文化使用相同标记色") && play.Shows("岱人") && play.Shows("图层 · 文化"));
            play.Click("图层 · 文化");
            play.Click("补给");
            // The supply legend shows, and a box line reads 100%.
            Assert.True(play.Shows("补给 · 绿≥60") && play.Host.Screen.Any(l => l.StartsWith("Box") && l.EndsWith("\t100%")));
            play.Click("图层 · 补给");
            play.Click("政治");
            Assert.Null(renderer.TopicColor);
            Assert.False(play.Shows("补给 · 绿≥60"));
        }

        // ---- helpers (ObserverTests uses them too)

        /// <summary>The pointer comes to rest at a point for a frame (before keys or at the edge).</summary>
        internal static void Rest(Play play, float x, float y)
        {
            // Moves the pointer and runs one frame so the game sees it there.
            play.Host.Move(x, y);
            play.Host.Frames(1);
        }

        /// <summary>From the start screen: the era, the year typed into 开局年份 and applied, the toggles, then 开始旁观.</summary>
        internal static Play Observer(int year, params string[] toggles)
        {
            var play = new Play();
            // 1789 is not above 1789 but is above 1453, so Observer(1789) picks 近代早期.
            play.Click(year > 1789 ? "工业时代" : year > 1453 ? "近代早期" : "古典时代");
            play.ClickExact(null, kind: "TextField");
            // Four backspaces clear a four-digit year before the new one is typed.
            for (int i = 0; i < 4; i++) play.Host.Key("Backspace");
            play.Host.Type(year.ToString());
            play.Click("应用");
            // Each toggle is clicked once, turning it over from its start-screen state.
            foreach (string toggle in toggles) play.Click(toggle);
            play.Click("开始旁观");
            return play;
        }

        /// <summary>What the game and the player write to standard error while the action runs.</summary>
        internal static string Errors(Action act)
        {
            // Standard error is restored in finally, so an assertion that throws inside act still
            // leaves it as it was.
            TextWriter was = Console.Error;
            var err = new StringWriter();
            Console.SetError(err);
            try { act(); }
            finally { Console.SetError(was); }
            return err.ToString();
        }
    }
}

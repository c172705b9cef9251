/*
 * Drives the game's start screen through the Play harness and its Host by clicking labelled
 * controls, typing, pressing keys, dragging and running frames. Each test then checks the
 * GameState, private fields of the game read with Play.Get, Unity's Screen settings, PlayerPrefs
 * or the files the game writes. The helpers at the bottom read the last repaint as tab-separated
 * lines to find a control's rect and a text field's contents. Tests that read written files call
 * Scratch first. Rerun simulates a second launch on the saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Player;
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so _home is the folder
    /// that was current when that test began.
    /// </summary>
    public class StartTests : IDisposable
    {
        // The game writes its trace and report files to fixed Windows paths, which land in the working folder
        // under that literal name: each test that reads them runs in a scratch folder of its own.
        readonly string _home = Environment.CurrentDirectory;
        /// <summary>
        /// Puts the working directory back so that a Scratch folder from one test does not become
        /// the base of the next.
        /// </summary>
        public void Dispose() => Environment.CurrentDirectory = _home;
        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder with this prefix under the
        /// temp path, so files left by earlier runs cannot satisfy the asserts.
        /// </summary>
        static void Scratch() => Environment.CurrentDirectory = Directory.CreateTempSubdirectory("riverrun").FullName;
        /// <summary>
        /// The autotest and frame-trace tests read this file. The uiaudit report has a different
        /// literal path, which is written inline.
        /// </summary>
        const string Trace = @"C:\Users\player\Desktop\river of history\_trace.txt";
        /// <summary>
        /// Ends in a separator. The tests append _tagwork, _shot and report names to it.
        /// </summary>
        const string Work = @"C:\Users\devuser\Desktop\deepseek\river of history\";

        [Fact]
        public void BootShowsTheStartScreenWithTheWorldsNations()
        {
            var play = new Play();
            Assert.True(play.Shows("历史长河"));
            Assert.True(play.Shows("史实旁观模式"));
            // The nation entry 岱 5 is checked only after the switch to sandbox mode.
            play.Click("沙盒乱斗模式");
            Assert.True(play.Shows("岱 5"));
        }

        [Fact]
        public void SandboxGameStartsAndTimeRuns()
        {
            var play = new Play().StartSandbox();
            Assert.Equal("DAI", play.State.Player.Id);
            long month = play.State.Time.TotalMonths;
            // A running speed is chosen so that 240 frames must move the month counter past its
            // start value.
            play.Click("中速");
            play.Host.Frames(240);
            Assert.True(play.State.Time.TotalMonths > month);
        }

        [Fact]
        public void YearChoiceMovesTheNationList()
        {
            var play = new Play("-sandbox");
            play.Click("青铜时代");
            play.Click("+1 年");                       // 前2999 has no owners table: the regimes of nation_spans.tsv
            Assert.Equal(-2999, play.State.Time.Year);
            Assert.Contains("DON", Nations(play));
            // Exactly ten playable nations are listed for -2999.
            Assert.Equal(10, Nations(play).Count);
            play.Click("铁器时代");
            TypeYear(play, "1199");                    // a positive year in a BC era reads as BC
            play.Host.Key("Return");
            Assert.Equal(-1199, play.State.Time.Year);
            Assert.Contains("TAN", Nations(play));
            Assert.DoesNotContain("DON", Nations(play));
            // 99x is not a number, so a prompt shows and 应用 leaves the year at -1199.
            TypeYear(play, "99x");
            Assert.True(play.Shows("请输入本时代年份"));
            play.Click("应用");
            Assert.Equal(-1199, play.State.Time.Year);
            play.Click("−1 年");                       // the era's first year is the floor
            Assert.Equal(-1199, play.State.Time.Year);
            // Drags from just inside the slider's left edge to 40 px past its right end, which
            // lands on -500.
            Rect slider = Control(play, "Slider");
            play.Host.Drag(slider.x + 2, slider.center.y, slider.xMax + 40, slider.center.y);
            play.Host.Frames(2);
            Assert.Equal(-500, play.State.Time.Year);
            Assert.Contains("JIA", Nations(play));
            Assert.DoesNotContain("SHA", Nations(play));
        }

        [Fact]
        public void ModeChoiceIsKeptInTheSettings()
        {
            var play = new Play();
            Assert.True(play.State.HistoricalMode);
            play.Click("沙盒乱斗模式");
            Assert.False(play.State.HistoricalMode);
            Assert.True(play.Shows("可选势力 6"));
            // After Rerun, play.State belongs to the quit run, so State() reads the relaunched
            // GameManager.
            Rerun(play);
            Assert.False(State().HistoricalMode);
            Rerun(play, "-history");                  // the switch outranks the saved mode
            Assert.True(State().HistoricalMode);
        }

        [Fact]
        public void StartScreenTogglesAreCaptured()
        {
            var play = new Play();
            play.Click("他国信息");
            play.Click("开局提示");
            play.Click("历史事件");
            Assert.True(play.Shows("他国信息 关") && play.Shows("开局提示 屏蔽") && play.Shows("历史事件 屏蔽"));
            Assert.False(play.State.ShowForeignInfo || play.State.ShowGlobalNotices || play.State.ShowHistoryEvents);
            // Each GetInt defaults to 1, so the sum is 0 only if all three keys were saved as 0.
            Assert.Equal(0, PlayerPrefs.GetInt("roh_showForeignInfo", 1) + PlayerPrefs.GetInt("roh_showGlobalNotices", 1) + PlayerPrefs.GetInt("roh_showHistoryEvents", 1));
            play.Click("沙盒乱斗模式");                // sandbox shows the history switch as a plain label
            Assert.Contains(play.Host.Screen, l => l.StartsWith("Label") && l.Contains("历史事件 · 沙盒不弹出"));
        }

        [Fact]
        public void NationSearchSortAndRandomPick()
        {
            var play = new Play("-sandbox");
            // Index 1 is the second TextField on the sandbox start screen, the search box.
            Rect search = Control(play, "TextField", 1);
            play.Host.Click(search.center.x, search.center.y);
            play.Host.Type("棠");
            Assert.True(play.Shows("棠 3"));
            Assert.False(play.Shows("岱 5"));
            // 棠z matches no nation.
            play.Host.Type("z");
            Assert.False(play.Shows("棠 3"));
            // Two Backspaces remove z and 棠, so the full list returns before sorting.
            play.Host.Key("Backspace"); play.Host.Key("Backspace");
            play.Click("按规模");
            // 按规模 reorders _playable, and 嘉 comes first.
            Assert.Equal("嘉", Play.Get<List<Nation>>(play.Game, "_playable")[0].NameZh);
            play.Click("随机");
            var pick = Play.Get<Nation>(play.Game, "_startSel");
            Assert.True(play.Shows("开始游戏 · " + pick.NameZh));
            // Repaint lines hold a newline as the two characters \ and n, so the description is
            // escaped the same way before matching.
            Assert.True(play.Shows(OpeningTechnology.Describe(pick, play.State.Map, Era.Medieval).Replace("\n", "\\n")));
        }

        [Fact]
        public void EnterPicksTheFirstNationThenStarts()
        {
            var play = new Play("-sandbox");
            // The first Return only selects the top of _playable and does not start the game.
            play.Host.Key("Return");
            Assert.False(Play.Get<bool>(play.Game, "_inGame"));
            var first = Play.Get<Nation>(play.Game, "_startSel");
            Assert.Same(Play.Get<List<Nation>>(play.Game, "_playable")[0], first);
            play.Host.Key("Return");
            Assert.True(Play.Get<bool>(play.Game, "_inGame"));
            Assert.Equal(first.Id, play.State.Player.Id);
        }

        [Fact]
        public void ObserverStartsAndWatches()
        {
            var play = new Play();
            play.Click("开始旁观 · 1444 年");
            Assert.True(Play.Get<bool>(play.Game, "_inGame"));
            Assert.True(play.State.IsObserver);
            // An observer game has no player nation.
            Assert.Null(play.State.Player);
            long month = play.State.Time.TotalMonths;
            play.Host.Frames(60);
            Assert.True(play.State.Time.TotalMonths > month);

            var last = new Play();                      // the timeline's last year opens paused, its end already seen
            last.Click("工业时代");
            TypeYear(last, "1820");
            last.Host.Key("Return");
            // Like the year test, one Return applies the typed year. The next Return starts the
            // run.
            last.Host.Key("Return");
            Assert.True(last.State.GameEndFired);
            Assert.Equal(0, Play.Get<int>(last.Game, "_speedIndex"));
        }

        [Fact]
        public void TutorialRulesAndDisplayHelp()
        {
            var play = new Play();
            play.Click("新手教程");
            Assert.True(play.Shows("史实旁观   1 / 4"));
            // Three 下一课 clicks step from lesson 1 to lesson 4, where 完成教程 closes the help.
            for (int i = 0; i < 3; i++) play.Click("下一课");
            play.Click("完成教程");
            Assert.False(Play.Get<bool>(play.Game, "_showHelp"));
            play.Click("沙盒乱斗模式");
            play.Click("新手教程");
            // Sandbox mode has its own tutorial of six lessons.
            Assert.True(play.Shows("沙盒乱斗   1 / 6"));
            play.Click("玩法参考");
            Assert.True(play.Shows("目标：在真实世界地图上"));
            play.Click("显示设置");
            Assert.True(play.Shows("桌面原生全屏") && play.Shows("窗口  1280 × 720") && play.Shows("窗口  2560 × 1440"));
        }

        [Fact]
        public void DisplayModeAndPresetsLastAcrossRuns()
        {
            var play = new Play();
            // A run is fullscreen at boot, so the first F11 drops to a 1280-wide window and the
            // second restores fullscreen.
            play.Host.Key("F11");
            Assert.False(Screen.fullScreen);
            Assert.Equal(1280, Screen.width);
            play.Host.Key("F11");
            Assert.True(Screen.fullScreen);
            play.Click("还原窗口 (F11)");
            Assert.False(Screen.fullScreen);
            play.Click("显示设置");
            play.Click("窗口  1600");
            Assert.Equal((1600, 900, false), (Screen.width, Screen.height, Screen.fullScreen));
            // Size and windowed mode survive the relaunch, so they are read from the saved
            // settings.
            Rerun(play);
            Assert.Equal((1600, 900, false), (Screen.width, Screen.height, Screen.fullScreen));
        }

        [Fact]
        public void ModeAndEraSwitches()
        {
            // -startera 2 opens at -221 in historical mode.
            var play = new Play("-startera", "2", "-history");
            Assert.Equal(-221, play.State.Time.Year);
            Assert.True(play.State.HistoricalMode);
            play = new Play("-history", "-sandbox", "-startera", "9");   // -sandbox wins; no era 9
            Assert.Equal(1444, play.State.Time.Year);
            Assert.False(play.State.HistoricalMode);
        }

        [Fact]
        public void AutotestStartsTheChosenNationAndStepsThroughPanels()
        {
            Scratch();
            // -playtag names the nation the autotest starts. The trace file shows SA-AFTER once it
            // has started.
            var play = new Play("-autotest", "-sandbox", "-playtag", "WEI");
            play.Host.Frames(35);
            Assert.Equal("WEI", play.State.Player.Id);
            Assert.Contains("SA-AFTER", File.ReadAllText(Trace));
            play.Host.Frames(480);
            Assert.Equal(5, Play.Get<int>(play.Game, "_autoTest"));   // province panel opened and closed

            // An unknown tag, and -slowstart, each leave the game on the start screen within the
            // frames run.
            play = new Play("-autotest", "-sandbox", "-playtag", "XXX");
            play.Host.Frames(35);
            Assert.False(Play.Get<bool>(play.Game, "_inGame"));
            play = new Play("-autotest", "-sandbox", "-slowstart");
            play.Host.Frames(100);
            Assert.False(Play.Get<bool>(play.Game, "_inGame"));
        }

        [Fact]
        public void ProvtestOpensTheProvincePanel()
        {
            var play = new Play("-sandbox", "-provtest");
            play.Host.Frames(40);
            Assert.True(Play.Get<bool>(play.Game, "_inGame"));
            Assert.True(Play.Get<bool>(play.Game, "_showProvInfo"));
            // Under -provtest, _autoTest stands at 50.
            Assert.Equal(50, Play.Get<int>(play.Game, "_autoTest"));
        }

        [Fact]
        public void EndtestJumpsToTheYearAndEndcontinueGoesOn()
        {
            var play = new Play("-history", "-endtest", "-endcontinue");
            play.Click("开始旁观");
            // -endtest with no year jumps to 1820 and shows the end screen. -endcontinue closes it
            // within 190 frames and play goes on.
            Assert.Equal(1820, play.State.Time.Year);
            Assert.True(play.Shows("游戏结束 · 史实台账走完"));
            play.Host.Frames(190);
            Assert.False(Play.Get<bool>(play.Game, "_showGameEnd"));
            Assert.True(play.Shows("已继续游戏"));

            // With a year after -endtest, the jump goes to that year and no end screen opens.
            play = new Play("-history", "-endtest", "1700");
            play.Click("开始旁观");
            Assert.Equal(1700, play.State.Time.Year);
            Assert.False(Play.Get<bool>(play.Game, "_showGameEnd"));
        }

        [Fact]
        public void VerifytagAndHrepanelWriteTheirDumps()
        {
            Scratch();
            // -verifytag 12 writes a text dump for province 12 and a screenshot under Work.
            new Play("-sandbox", "-verifytag", "12").Host.Frames(35);
            string dump = File.ReadAllText(Work + @"_tagwork\_verifytag.txt");
            Assert.Contains("prov=12 name=Weiting", dump);
            Assert.Contains("owner_tag=WEI", dump);
            Assert.True(File.Exists(Work + @"_shot\90_verifytag.png"));

            // -hrepanel TAN writes TAN's report and leaves the nation info panel open.
            var play = new Play("-sandbox", "-hrepanel", "TAN");
            play.Host.Frames(35);
            string hre = File.ReadAllText(Work + "_hre_panel.txt");
            Assert.Contains("tag=TAN", hre);
            Assert.Contains("hre_status=elector", hre);
            Assert.True(Play.Get<bool>(play.Game, "_showNationInfo"));
        }

        [Fact]
        public void UiseqShootsItsPagesAtTheLabelZoom()
        {
            Scratch();
            // -lblzoom 50 sets _zoom to 50. Under -seqg2 no start-screen shot is taken.
            var play = new Play("-sandbox", "-uiseq", "-seqg2", "-lblzoom", "50");
            play.Host.Frames(600);
            Assert.Equal(50f, Play.Get<float>(play.Game, "_zoom"));
            Assert.True(File.Exists(Work + @"_shot\01_ingame_map.png"));
            Assert.False(File.Exists(Work + @"_shot\00_start.png"));   // only group 1 shoots the start screen
            Assert.Contains("afterStep=3", File.ReadAllText(Work + @"_shot\_seqlog.txt"));
        }

        [Fact]
        public void UiauditReportsTheRowSelftestProbes()
        {
            Scratch();
            var play = new Play("-sandbox", "-uiaudit", "-rowselftest").StartSandbox();
            play.Click("外交");
            play.Host.Frames(25);
            // This report's folder differs from Work, so its path is spelled out.
            string audit = File.ReadAllText(@"C:\Users\player\Desktop\deepseek\river of history\_uiaudit.txt");
            Assert.Contains("CHILD_OUTSIDE_ROW  diplo.rows", audit);
            Assert.Contains("自检·行外控", audit);
        }

        [Fact]
        public void FrameTraceRunsThePlayerLoopProbes()
        {
            Scratch();
            // Five frames are run so that frame 3's probe lines are already in the trace.
            new Play("-riverFrameTrace").Host.Frames(5);
            string trace = File.ReadAllText(Trace);
            Assert.Contains("PL-INSTALLED ok", trace);
            Assert.Contains("FR f=3", trace);
            Assert.Contains("PL Update/ScriptRunBehaviourUpdate f=3", trace);
        }

        /// <summary>
        /// Ids of the current playable list, in display order.
        /// </summary>
        static List<string> Nations(Play play) => Play.Get<List<Nation>>(play.Game, "_playable").Select(n => n.Id).ToList();

        /// <summary>
        /// Reads the state of whichever GameManager.Instance is current, which after Rerun is the
        /// relaunched one.
        /// </summary>
        static GameState State() => Play.Get<GameState>(GameManager.Instance, "_state");

        // The rect of the nth control of a kind in the last repaint.
        static Rect Control(Play play, string kind, int nth = 0)
        {
            // Each repaint line starts with the control kind. The second tab field is the rect as
            // x y width height. ElementAt throws if fewer than nth+1 controls of that kind were
            // drawn.
            string[] r = play.Host.Screen.Where(l => l.StartsWith(kind + "\t")).ElementAt(nth).Split('\t')[1].Split(' ');
            // float.Parse without a culture uses the current culture's number format.
            return new Rect(float.Parse(r[0]), float.Parse(r[1]), float.Parse(r[2]), float.Parse(r[3]));
        }

        // Clears the opening-year field and types into it.
        static void TypeYear(Play play, string text)
        {
            Rect field = Control(play, "TextField");
            play.Host.Click(field.center.x, field.center.y);
            // The fourth tab field of the first TextField line is its current text. One Backspace
            // per character empties it, which matches Control's default nth of 0.
            string old = play.Host.Screen.First(l => l.StartsWith("TextField\t")).Split('\t')[3];
            foreach (char _ in old) play.Host.Key("Backspace");
            play.Host.Type(text);
        }

        // A second run of the program on the same settings folder: the settings are saved as at quit.
        static void Rerun(Play play, params string[] args)
        {
            // Quit runs first so the game stores its settings. Save then flushes PlayerPrefs
            // before the scene is reset.
            play.Host.Quit();
            PlayerPrefs.Save();
            SceneRuntime.Reset();
            var host = new Host();
            host.Start(args);
            // The new Host gets only the given args. Three frames bring up the start screen before
            // State() is read.
            host.Frames(3);
        }
    }
}

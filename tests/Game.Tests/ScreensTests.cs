// Jobs J: delegation, realm formation, fleets, city view, replay, local events, saves and the reading screens,
// played through the player from the program's start.
using System.IO;
using System.Text.RegularExpressions;
using RiverOfHistory;
using Xunit;

namespace Game.Tests
{
    public class ScreensTests
    {
        /// <summary>
        /// Opens the settings by a pixel at the top bar's right end, switches to its 详细 tab, then
        /// to the named page.
        /// </summary>
        static void Settings(Play play, string page)
        {
            play.At(1827, 22);   // 设置 (top bar, right end)
            play.Click("详细");
            play.Click(page);
        }

        /// <summary>Declares war on the owner of the selected province through the diplomacy panel (its first row).</summary>
        static void DeclareWarOnSelected(Play play, string title)
        {
            play.Click("外交 / 宣战");
            // This point is the first row of the diplomacy panel. The title assert checks that the
            // row is the intended target before the war is confirmed.
            play.At(1665, 132);
            Assert.True(play.Shows(title));
            play.Click("确认宣战");
            // Two frames after Escape let the panel close before the caller clicks the map again.
            play.Escape(2);
        }

        [Fact]
        public void DelegationRecruitsMonthlyWithinBudgetAndReserve()
        {
            var play = new Play().StartSandbox();
            var d = play.State.Delegation; var dai = play.State.Player;
            play.Click("委托");
            play.Click("征兵 · 已关闭");
            // Months closes the panels, runs one month at 极速 and pauses again, so the report below
            // is that month's.
            play.Months(1, 2);
            // The reserve of 100 is above the treasury of 50: nothing is spent.
            Assert.Equal("保留国库资金", d.report[1]);
            // The army is still 4 because the reserve blocked all spending.
            Assert.Equal(4, dai.Army);
            play.Click("委托");
            // Four clicks take the reserve from 100 to 0, 25 per click. One click raises the
            // budget to 70.
            for (int i = 0; i < 4; i++) play.At(865, 411);   // 国库保留金 −
            play.At(815, 411);                                // 每月总预算 +
            Assert.Equal(0, d.reserve); Assert.Equal(70, d.budget);
            play.Months(1, 2);
            // report[1] holds this month's line. 步兵 +5k takes the army from 4 to 9, and the amount
            // spent stays within the budget.
            Assert.Contains("步兵 +5k", d.report[1]);
            Assert.Equal(9, dai.Army);
            Assert.True(d.spent > 0 && d.spent <= d.budget);
            play.Click("委托");
            // The panel prints the same report line after 本月.
            Assert.True(play.Shows("本月  " + d.report[1]));
        }

        [Fact]
        public void FormingYunlanOnceItsProvincesAreHeld()
        {
            var play = new Play().StartSandbox();
            var s = play.State; var dai = s.Player;
            play.Click("政权决策");
            // The panel names each missing province, and its button reads 条件未满 until both
            // provinces are held.
            Assert.True(play.Shows("尚缺：澜京（Lanjing）、苇亭（Weiting）"));
            play.Click("条件未满");
            Assert.Equal("岱", dai.NameZh);
            // Lanjing and Weiting change hands as a battle or treaty hands them over.
            s.Map.TransferProvince(6, "DAI"); s.Map.TransferProvince(12, "DAI");
            // Two frames let the panel recheck the condition after the transfers.
            play.Host.Frames(2);
            Assert.True(play.Shows("条件已满足"));
            play.Click("成立政权");
            // Forming the realm renames the player's nation in place and records YUN as its formed
            // tag.
            Assert.Equal("云澜", dai.NameZh);
            Assert.Equal("YUN", dai.FormedTag);
            // The capital moves to 澜京, province 6.
            Assert.Equal(6, dai.CapitalProvinceId);
            // After the realm is formed, the decision reports that the name is already in use.
            Assert.True(play.Shows("已经使用该国号"));
        }

        [Fact]
        public void FormationRefusedAtWar()
        {
            var play = new Play().StartSandbox();
            var s = play.State;
            s.Map.TransferProvince(6, "DAI"); s.Map.TransferProvince(12, "DAI");
            // The war is declared directly on the diplomacy state, so the war alone blocks
            // formation here.
            s.Diplomacy.DeclareWar("DAI", "JIA");
            play.Click("政权决策");
            Assert.True(play.Shows("处于战争状态，须先议和"));
            play.Click("条件未满");
            Assert.Equal("", s.Player.FormedTag);
        }

        [Fact]
        public void FleetSettlesBlockadesEscortsAndReturns()
        {
            var play = new Play().StartSandbox("汀州国", "工业时代");
            play.Host.Key("Space"); play.Host.Frames(2);
            var s = play.State; var m = s.Maritime;
            // selects: true asserts that the province has an anchor and that the click made it the
            // selected province.
            play.ClickProvince(21, selects: true);
            play.Click("造船");
            play.ClickProvince(23, selects: true);
            play.Click("定居远征 · 24 金");
            // With one ship the expedition is refused under the two-ship rule.
            Assert.True(play.Shows("需在本国港口集结至少两艘完好舰船。"));
            play.ClickProvince(21, selects: true);
            play.Click("造船");
            NavalFleet fleet = m.Fleet("TIN");
            Assert.Equal(2, fleet.ships);
            play.ClickProvince(23, selects: true);
            play.Click("定居远征 · 24 金");
            // With two ships the order takes, and settlement holds the target province id.
            Assert.Equal(23, fleet.settlement);
            play.Click("极速");
            // Runs up to 1200 frames at top speed, until 孤屿 (23) passes to TIN.
            for (int i = 0; i < 1200 && s.Map.GetProvinceById(23).OwnerId != "TIN"; i++) play.Host.Frame();
            Assert.Equal("TIN", s.Map.GetProvinceById(23).OwnerId);
            play.Click("暂停");
            // With time paused, the fleet still finishes its way home. The loop allows up to 600
            // frames, until it has no destination, and the assert checks that it is stationed at
            // port 21.
            for (int i = 0; i < 600 && fleet.destination != 0; i++) play.Host.Frame();
            Assert.Equal(21, fleet.station);

            play.ClickProvince(14, selects: true);
            // The war with 棠 makes its coast, province 14, a blockade target.
            DeclareWarOnSelected(play, "向 棠 宣战");
            play.ClickProvince(14, selects: true);
            play.Click("封锁此岸");
            Assert.True(fleet.destination == 14 && fleet.destinationBlockade);
            // Ordering a return while the fleet is under way sets returning, and the fleet ends at
            // 21 instead of 14.
            play.Click("舰队返航");
            Assert.True(fleet.returning);
            for (int i = 0; i < 600 && fleet.destination != 0; i++) play.Host.Frame();
            Assert.Equal(21, fleet.station);
            // Sent again, the fleet reaches 14 this time and is stationed there with the blockade
            // flag set.
            play.Click("封锁此岸");
            for (int i = 0; i < 600 && fleet.destination != 0; i++) play.Host.Frame();
            Assert.True(fleet.station == 14 && fleet.stationBlockade);
            play.ClickProvince(21, selects: true);
            // Escorting the home port sends the fleet back, with the blockade flag cleared both en
            // route and on arrival.
            play.Click("护航此港");
            Assert.True(fleet.destination == 21 && !fleet.destinationBlockade);
            for (int i = 0; i < 600 && fleet.destination != 0; i++) play.Host.Frame();
            Assert.True(fleet.station == 21 && !fleet.stationBlockade);
        }

        [Fact]
        public void CityViewOpensAndReturnsToTheMap()
        {
            var play = new Play().StartSandbox();
            play.Click("城池");
            // While the city view is on, the map's own buttons such as 政权决策 are hidden.
            Assert.True(CityView.Instance.IsOn);
            Assert.True(play.Shows("城池 · 岱阳（Daiyang） · 城市"));
            Assert.False(play.Shows("政权决策"));
            play.Click("返回地图");
            Assert.False(CityView.Instance.IsOn);
            Assert.True(play.Shows("政权决策"));
            play.Click("城池");
            // Escape closes the city view just as 返回地图 does.
            play.Escape(2);
            Assert.False(CityView.Instance.IsOn);
        }

        [Fact]
        public void ReplaySeeksByButtonsKeysAndSliderWithoutRunningTheWorld()
        {
            var play = new Play().StartSandbox();
            long start = play.State.Time.TotalMonths;
            play.Click("极速");
            while (play.State.Time.TotalMonths < start + 25) play.Host.Frame();
            play.Click("回放");
            int Frame() => Play.Get<int>(play.Game, "_frameNumber");
            long month = play.State.Time.TotalMonths;
            int last = Frame();
            Assert.Equal(3, last);   // 1444, 1445, 1446 and the present
            play.Click("开局");
            Assert.Equal(0, Frame());
            Assert.True(play.Shows("本局回放    1444 年 1 月 1 日"));
            play.Click("上一帧");
            // 上一帧 on frame 0 stays at 0.
            Assert.Equal(0, Frame());
            play.Click("下一帧");
            Assert.True(play.Shows("本局回放    1445 年 1 月 1 日"));
            play.Host.Key("RightArrow"); play.Host.Frames(2);
            // The arrow keys step through frames just as the buttons do.
            Assert.Equal(2, Frame());
            play.Host.Key("LeftArrow"); play.Host.Frames(2);
            Assert.Equal(1, Frame());
            play.Click("当前");
            Assert.Equal(last, Frame());
            // Dragging the slider handle to x 191, its left end, seeks to frame 0.
            play.Host.Drag(1000, 990, 191, 990);   // the slider to its left end
            play.Host.Frames(2);
            Assert.Equal(0, Frame());
            play.Click("播放");
            play.Host.Frames(50);
            // 播放 advances playback by exactly one frame within 50 frames of play.
            Assert.Equal(1, Frame());
            // Space stops playback, so 50 more frames leave it on frame 1.
            play.Host.Key("Space"); play.Host.Frames(50);
            Assert.Equal(1, Frame());
            // The game month is unchanged after all the seeking, so the replay never ran the world
            // forward.
            Assert.Equal(month, play.State.Time.TotalMonths);
            play.Escape(2);
            // Escape drops the replay view and brings back the map's buttons.
            Assert.Null(Play.Get<CampaignReplay>(play.Game, "_replayView"));
            Assert.True(play.Shows("政权决策"));
        }

        [Fact]
        public void LocalEventsWaitAndTakeEitherChoice()
        {
            var play = new Play().StartSandbox();
            var ev = play.State.Events;
            play.Click("极速");
            // Runs at most 3000 frames for the first event; Pending is the event waiting for an
            // answer.
            for (int i = 0; i < 3000 && ev.Pending == null; i++) play.Host.Frame();
            play.Click("暂停");
            var first = ev.Pending;
            Assert.NotNull(first);
            play.Click("地方事件");
            // 稍后 leaves the same event pending, neither discarding nor replacing it.
            play.Click("稍后");
            Assert.Same(first, ev.Pending);
            play.Click("查看");
            // Choice(false) gives the text of the plain choice's button. Answering clears Pending
            // and adds the event to History.
            play.Click(ev.Choice(false));
            Assert.Null(ev.Pending);
            Assert.Single(ev.History);

            play.Click("极速");
            for (int i = 0; i < 7000 && ev.Pending == null; i++) play.Host.Frame();
            play.Click("暂停");
            Assert.NotNull(ev.Pending);
            play.Click("地方事件");
            // Choice(true) gives the harder choice, which here lowers the treasury.
            string hard = ev.Choice(true);
            double treasury = play.State.Player.Treasury;
            play.Click(hard);
            Assert.Null(ev.Pending);
            Assert.Equal(2, ev.History.Count);
            Assert.True(play.State.Player.Treasury < treasury);
        }

        [Fact]
        public void SavedGameLoadsBackEqualIntoARunningGame()
        {
            var play = new Play().StartSandbox("汀州国", "工业时代");
            play.Host.Key("Space"); play.Host.Frames(2);
            var s = play.State;
            play.ClickProvince(21, selects: true);
            play.Click("造船");
            play.ClickProvince(14, selects: true);
            DeclareWarOnSelected(play, "向 棠 宣战");
            // Turns on delegated building, so the delegation settings are part of the save.
            play.Click("委托"); play.Click("建设 · 已关闭");
            play.Months(1, 2);
            play.Click("存读档");
            play.At(1535, 137);   // 槽位 1 · 保存
            // The saved file's text is kept to compare with a second save made after loading.
            string saved = File.ReadAllText(SaveSystem.PathOf(1));
            long month = s.Time.TotalMonths;

            // Two more months make the running state differ from the save.
            play.Months(1, 2); play.Months(1, 2);
            Assert.NotEqual(month, s.Time.TotalMonths);
            play.Click("存读档");
            // s is the state captured before loading, so the month assert passes only if loading
            // restores into that same running state.
            play.At(1607, 137);   // 槽位 1 · 读取
            Assert.True(play.Shows("已读取存档（槽位 1）"));
            Assert.Equal(month, s.Time.TotalMonths);
            play.Click("存读档");
            play.At(1535, 201);   // 槽位 2 · 保存
            // savedAt is the clock time; quietSeconds runs down in real seconds between the two saves.
            string Plain(string json) => Regex.Replace(json, "\"(savedAt|quietSeconds)\":(\"[^\"]*\"|[-0-9.eE]+)", "");
            // Saving the loaded game again must give the same JSON, apart from those two fields.
            Assert.Equal(Plain(saved), Plain(File.ReadAllText(SaveSystem.PathOf(2))));
            // The war, the single ship and the delegation settings come back with the load.
            Assert.Single(s.Diplomacy.WarsOf("TIN"));
            Assert.Equal(1, s.Maritime.Fleet("TIN").ships);
            Assert.Equal(8, s.Delegation.enabled);
        }

        [Fact]
        public void SaveSlotsDeleteAndRefuseADamagedFile()
        {
            var play = new Play().StartSandbox();
            play.Host.Key("Space"); play.Host.Frames(2);
            play.Click("存读档");
            play.At(1535, 137);   // 槽位 1 · 保存
            Assert.True(File.Exists(SaveSystem.PathOf(1)));
            // Deleting a full slot removes its file. Deleting it again only reports that the slot
            // was already empty.
            play.At(1679, 137);   // 槽位 1 · 删除
            Assert.True(play.Shows("已删除槽位 1"));
            Assert.False(File.Exists(SaveSystem.PathOf(1)));
            play.At(1679, 137);
            Assert.True(play.Shows("槽位 1 本来就是空的"));

            // A file that is not a save is written into slot 3, and one frame lets the slot list
            // mark it 损坏.
            File.WriteAllText(SaveSystem.PathOf(3), "not a save {{{");
            play.Host.Frames(1);
            Assert.True(play.Shows("损坏"));
            long month = play.State.Time.TotalMonths;
            play.At(1607, 265);   // 槽位 3 · 读取
            Assert.True(play.Shows("读取失败："));
            // A failed load keeps the running game: the same month and the same player.
            Assert.Equal(month, play.State.Time.TotalMonths);
            Assert.Equal("DAI", play.State.Player.Id);
        }

        [Fact]
        public void DataTablesFilterByGroupAndSearch()
        {
            var play = new Play().StartSandbox();
            play.At(1827, 22);   // 设置
            play.Click("常规");
            play.Click("史料数据表");
            // Picks the 汴梁城 table, whose 全部 view holds 3 entries.
            play.Click("汴梁城");
            play.Click("全部");
            Assert.True(play.Shows("共 3 条"));
            // The group button carries its count. Choosing it narrows the list to that group and
            // names the group in the count line.
            play.Click("节庆（1）");
            Assert.True(play.Shows("共 1 条（分类：节庆）"));
            Assert.True(play.Shows("【节庆】上元观灯"));
            Assert.False(play.Shows("【市井】早市"));
            play.Click("唐代官制");
            play.At(1000, 100);   // the search field
            // Typing into the search field filters the current table by the typed text.
            play.Host.Type("门下"); play.Host.Frames(2);
            Assert.True(play.Shows("共 1 条（搜索：门下）"));
            Assert.True(play.Shows("【三省】门下省"));
            // Typed text is appended to the field, so the search becomes 门下无此 and finds nothing.
            play.Host.Type("无此"); play.Host.Frames(2);
            Assert.True(play.Shows("共 0 条（搜索：门下无此）"));
            play.Click("关闭");
            Assert.False(play.Shows("史料数据表 · 查阅"));
        }

        [Fact]
        public void HistoryReaderListsFiltersSearchesAndJumps()
        {
            var play = new Play().StartSandbox();
            Settings(play, "史书");
            Assert.True(play.Shows("史书 · 世界史资料库（2 篇"));
            // 只看本时代 keeps only this era's articles, starred, and hides 汀海志.
            play.Click("只看本时代");
            Assert.True(play.Shows("★ 澜岱纪略"));
            Assert.False(play.Shows("汀海志"));
            play.Click("显示全部篇目");
            play.Click("汀海志");
            Assert.True(play.Shows("《汀海志》（其他时代）"));
            play.Click("澜岱纪略");
            play.At(1200, 113);   // the search field
            // The search covers the articles, and each hit is listed as a result that can be
            // clicked.
            play.Host.Type("孤屿"); play.Host.Frames(2);
            Assert.True(play.Shows("检索结果 3 条"));
            // Clicking a search hit opens the article it lies in, here 《汀海志》.
            play.Click("驻留半年");
            Assert.True(play.Shows("《汀海志》"));
            play.At(1200, 113);
            play.Host.Type("无此词"); play.Host.Frames(2);
            // A term with no hits falls back to the input prompt.
            Assert.True(play.Shows("在上方输入关键词"));
            play.Click("返回");
            Assert.False(play.Shows("史书 · 世界史资料库"));
        }

        [Fact]
        public void EncyclopediaHelpRulesAndCredits()
        {
            var play = new Play().StartSandbox();
            Settings(play, "百科");
            Assert.True(play.Shows("历史百科"));
            play.Click("返回");
            Settings(play, "帮助");
            // The help page opens at lesson 1 of the 6 in 沙盒乱斗.
            Assert.True(play.Shows("沙盒乱斗   1 / 6"));
            play.At(690, 695);   // 上一课, disabled on the first lesson
            Assert.True(play.Shows("沙盒乱斗   1 / 6"));
            // 下一课 moves to lesson 2.
            play.Click("下一课");
            Assert.True(play.Shows("沙盒乱斗   2 / 6"));
            play.Click("玩法参考");
            Assert.True(play.Shows("侵略扩张(AE)"));
            play.Click("返回");
            Settings(play, "鸣谢");
            Assert.True(play.Shows("鸣谢 · 旗帜素材与许可"));
            // The credits list each history article with its file path.
            Assert.True(play.Shows("澜岱纪略（history/01_中世纪·澜岱纪略.md）"));
            play.Click("返回");
            // 返回 leaves the credits page.
            Assert.False(play.Shows("鸣谢 · 旗帜素材与许可"));
        }
    }
}

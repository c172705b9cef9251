/*
 * Draws three GUI views for the game manager: a district panel for one nation, the opening-year
 * calendar, and the great-powers modal. The district panel builds one row per owned province and
 * uses it for the summaries, bulk actions, a district index and a scrolling province list. The
 * calendar turns era buttons, typed text, a slider and one-year steps into SelectYear, which
 * rebuilds the starting world. The powers modal filters the rankings by mode and continent and
 * lets the player post or withdraw an envoy.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Returns before drawing anything when no owned province shares the selected province's
        /// seat. Organize runs before any Seat lookup, so the seats used below come from the
        /// organized state.
        /// </summary>
        void DrawDistricts(Province selected, Nation nation, Rect box)
        {
            var civil = _state.Civilians;
            var dev = _state.Development;
            civil.Organize(nation);
            int seat = civil.Seat(selected.Id);
            // Each owned province is looked up once per draw, with its seat, population snapshot,
            // economy under the nation's tech mask and city tier; the same rows feed the headline,
            // the index grid and the list.
            var rows = nation.OwnedProvinceIds.Select(_map.GetProvinceById)
                .Select(province => new
                {
                    Province = province,
                    Seat = civil.Seat(province.Id),
                    Cell = civil.Snapshot(province.Id),
                    Local = dev.Economy(province, nation.TechMask),
                    Tier = civil.CityTier(province)
                })
                .ToList();
            var districtRows = rows.Where(r => r.Seat == seat).ToList();
            // districtRows is a subset of rows, so past this check neither list is empty and the
            // Average calls below always have input.
            if (districtRows.Count == 0) return;
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            float x = box.x + 12f, y = box.y + 8f, width = box.width - 24f;
            // Title rows use the heading style; every row moves y down by its height plus 2.
            void Text(string text, bool title = false)
            {
                // Body rows are 24 high and titles 28, with y advancing 26 or 30 so every row
                // keeps a 2 pixel gap.
                EconomyLine(new Rect(x, y, width, title ? 28f : 24f), text, title ? _paperHeading : _paperBody);
                y += title ? 30f : 26f;
            }
            Text($"全国 {rows.Select(r => r.Seat).Distinct().Count()} 辖区 · {rows.Count} 地 · 人口指数均值 {rows.Average(r => r.Cell.population):0.0} · 城市及以上 {rows.Count(r => r.Tier >= 3)} · 缺粮 {rows.Count(r => r.Cell.grain < .5f)}", true);
            // The migration format shows an explicit sign: 1.5 prints "+1.50", -0.25 prints
            // "-0.25" and zero prints "0.00".
            Text($"{civil.DistrictName(seat)} · {districtRows.Count} 地 · 平均控制 {districtRows.Average(r => r.Local.Control):0}% · " +
                $"月上缴 {districtRows.Sum(r => _state.ProvinceIncome(r.Province, nation, r.Local)):0.00} 金 · 净迁入 {districtRows.Sum(r => r.Cell.migration):+0.00;-0.00;0.00}", true);
            Text($"{civil.DistrictSource} · 按游戏地块近似归组，未考定地区标为代管区");

            // Counts rows whose id equals the seat looked up from their own seat id; the budget on
            // the right is multiplied by this count, so zero matches shows 0.00.
            int districtCapitals = districtRows.Count(r => r.Province.Id == civil.Seat(r.Seat));
            // One button per governor name, 126 pixels apart; the button whose index equals the
            // seat's current office is highlighted, and a click appoints that governor for the
            // whole seat.
            for (int i = 0; i < CivilianSystem.GovernorNames.Length; i++)
            {
                if (UnityEngine.GUI.Button(new Rect(x + i * 126f, y, 120f, 29f), CivilianSystem.GovernorNames[i],
                    (int)civil.Office(seat) == i ? _selectedTab : _btn))
                    civil.Appoint(nation, seat, (Governor)i);
            }
            EconomyLine(new Rect(x + 385f, y, width - 385f, 28f), $"辖区月预算 {districtCapitals * civil.Budget(seat):0.00} 金 · 计入维护", _paperBody);
            y += 33f;

            // An empty body row is used only as a 26 pixel spacer.
            Text("");
            var autonomous = districtRows.Where(r => r.Local.Policy == IntegrationPolicy.None).ToList();
            // The prior enabled state is kept and combined with each condition, so a disabled
            // parent keeps these buttons disabled, and it is restored after each button.
            bool wasEnabled = UnityEngine.GUI.enabled;
            UnityEngine.GUI.enabled = wasEnabled && autonomous.Count > 0;
            if (UnityEngine.GUI.Button(new Rect(x, y, 195f, 29f), $"自治 24 月 · {autonomous.Count} 地", _btn))
            {
                // Only rows with no policy are in this list, so provinces that already have a
                // policy are never overwritten.
                foreach (var entry in autonomous)
                    dev.ApplyIntegration(entry.Province, nation, IntegrationPolicy.Autonomy);
                Feed($"本辖区 {autonomous.Count} 地已实行自治。");
            }
            UnityEngine.GUI.enabled = wasEnabled;
            EconomyLine(new Rect(x + 204f, y, width - 204f, 29f), "控制恢复 +3/月 · 税收 −30% · 人力上限 −20% · 跳过已有政策的地区", _paperBody);
            y += 34f;

            // _districtWork indexes _publicWorks, whose entry picks the building; the cycle button
            // wraps with modulo, so the index stays in range.
            var work = ProvinceDevelopment.Buildings[(int)_publicWorks[_districtWork]];
            // Only seat provinces of tier 3 or higher qualify. The cost is one unit price times
            // their count, so a price of 40 with 3 cities needs 120 in the treasury before the
            // button is enabled.
            var localCities = districtRows.Where(r => r.Tier >= 3 && r.Province.Id == r.Seat).ToList();
            int cost = work.Price(1) * localCities.Count;
            if (UnityEngine.GUI.Button(new Rect(x, y, 150f, 29f), work.Name + " ↻", _btn))
                _districtWork = (_districtWork + 1) % _publicWorks.Length;
            UnityEngine.GUI.enabled = wasEnabled && localCities.Count > 0 && nation.Treasury >= cost;
            if (UnityEngine.GUI.Button(new Rect(x + 157f, y, 240f, 29f), $"辖区新建 {localCities.Count} 座 · {cost} 金", _btn))
            {
                foreach (var entry in localCities) dev.Start(nation, entry.Province, work);
                Feed($"本辖区开工 {localCities.Count} 座{work.Name}，共 {cost} 金。");
            }
            UnityEngine.GUI.enabled = wasEnabled;
            EconomyLine(new Rect(x + 406f, y, width - 406f, 28f), nation.Treasury < cost ? "国库不足" : "仅在符合条件的空闲地区新建", _paperBody);
            y += 36f;
            // Each filter or sort button leaves the index view and resets the list scroll, so a
            // changed list never opens at a stale offset.
            if (UnityEngine.GUI.Button(new Rect(x, y, 138f, 29f), _districtOnly ? "本辖区 ↻" : "全国 ↻", _btn)) { _districtIndex = false; _districtOnly = !_districtOnly; _districtScroll = Vector2.zero; }
            if (UnityEngine.GUI.Button(new Rect(x + 144f, y, 162f, 29f), _districtTrouble ? "缺粮或低控 ↻" : "全部状态 ↻", _btn)) { _districtIndex = false; _districtTrouble = !_districtTrouble; _districtScroll = Vector2.zero; }
            string[] sortLabels = { "按辖区", "人口从高到低", "控制从低到高", "储粮从少到多" };
            if (UnityEngine.GUI.Button(new Rect(x + 312f, y, TechColumn, 29f), sortLabels[_districtSort] + " ↻", _btn)) { _districtIndex = false; _districtSort = (_districtSort + 1) % sortLabels.Length; _districtScroll = Vector2.zero; }
            if (UnityEngine.GUI.Button(new Rect(x + 506f, y, 155f, 29f), _districtIndex ? "返回列表" : "选择辖区", _districtIndex ? _selectedTab : _btn)) { _districtIndex = !_districtIndex; _districtIndexScroll = Vector2.zero; }
            y += 35f;
            // The list area takes the rest of the page height, less a 9 pixel margin.
            Rect districtList = new Rect(x, y, width, box.yMax - y - 9f);
            if (_districtIndex)
            {
                // The index groups every row by seat in seat order. With width 1022 the grid gets
                // (1000 / 250) = 4 columns of 250; ten districts need (10 + 3) / 4 = 3 lines of 43
                // pixels.
                var districts = rows.GroupBy(r => r.Seat).OrderBy(g => g.Key).ToArray();
                int columns = Mathf.Max(1, Mathf.FloorToInt((width - 22f) / 250f));
                float cellWidth = (width - 22f) / columns;
                int lines = (districts.Length + columns - 1) / columns;
                _districtIndexScroll = UnityEngine.GUI.BeginScrollView(districtList, _districtIndexScroll,
                    new Rect(0, 0, width - 22f, Mathf.Max(districtList.height - 1f, lines * 43)));
                for (int i = 0; i < districts.Length; i++)
                {
                    int districtSeat = districts[i].Key;
                    Rect cell = new Rect((i % columns) * cellWidth, (i / columns) * 43f, cellWidth - 6f, 37f);
                    string label = $"{civil.DistrictName(districtSeat)} · {districts[i].Count()} 地";
                    if (UnityEngine.GUI.Button(cell, FitToWidth(_btn, label, cell.width - 12f), districtSeat == seat ? _selectedTab : _btn))
                    {
                        // Choosing a district selects its seat province, switches to the
                        // district-only list with the trouble filter off, and closes the index.
                        _selProvId = districtSeat; _selNationId = nation.Id;
                        _districtOnly = true; _districtTrouble = false; _districtIndex = false; _districtScroll = Vector2.zero;
                    }
                }
                UnityEngine.GUI.EndScrollView();
                // Returning here skips the province list while the index is shown.
                return;
            }
            // The trouble filter keeps rows with control under 65, grain under 0.5 or negative
            // migration. Sort 1 negates population for descending order, sorts 2 and 3 ascend, and
            // any other value orders by seat; province id breaks ties.
            var shown = (_districtOnly ? districtRows : rows)
                .Where(r => !_districtTrouble || r.Local.Control < 65 || r.Cell.grain < .5f || r.Cell.migration < 0)
                .OrderBy(r => _districtSort == 1 ? -r.Cell.population : _districtSort == 2 ? r.Local.Control : _districtSort == 3 ? r.Cell.grain : r.Seat)
                .ThenBy(r => r.Province.Id).ToList();
            // The name column is 30% of the list width, capped at 300 pixels.
            const float row = 36f; float listWidth = width - 22f; float name = Mathf.Min(300f, listWidth * .3f);
            _districtScroll = UnityEngine.GUI.BeginScrollView(districtList, _districtScroll, new Rect(0, 0, listWidth, Mathf.Max(districtList.height - 1f, shown.Count * row)));
            if (shown.Count == 0) EconomyLine(new Rect(0, 0, listWidth, 30f), "没有符合条件的地区", _paperBody);
            // Only rows inside the viewport are drawn: with scroll 100 and height 360 the loop
            // starts at row 2 and stops once a row top reaches 460, drawing rows 2 to 12.
            for (int i = Mathf.Max(0, Mathf.FloorToInt(_districtScroll.y / row)); i < shown.Count && i * row < _districtScroll.y + districtList.height; i++)
            {
                // The district name is appended only in the nationwide list, where rows from
                // several districts mix.
                var r = shown[i]; string nameText = civil.LocalName(r.Province) + (_districtOnly ? "" : " · " + civil.DistrictName(r.Seat));
                float top = i * row;
                if (UnityEngine.GUI.Button(new Rect(0, top, name, 31f), FitToWidth(_btn, nameText, name - 12f), r.Province.Id == selected.Id ? _selectedTab : _btn)) _selProvId = r.Province.Id;
                // City names are indexed by tier minus one, so tier 1 maps to the first name.
                EconomyLine(new Rect(name + 8f, top, listWidth - name - 170f, 31f), $"{CivilianSystem.CityNames[r.Tier - 1]} · 人口 {r.Cell.population:0.0} · 粮 {r.Cell.grain:0.0} · 控制 {r.Local.Control}% · {ProvinceDevelopment.PolicyName(r.Local.Policy)}", _paperBody);
                // Opens the welfare page for that province and resets its scroll.
                if (UnityEngine.GUI.Button(new Rect(listWidth - 157f, top, 75f, 31f), "民生", _btn)) { _selProvId = r.Province.Id; _developmentPage = DevelopmentPage.Welfare; _civilianScroll = Vector2.zero; }
                if (UnityEngine.GUI.Button(new Rect(listWidth - 78f, top, 75f, 31f), "定位", _btn)) FocusConflictProvince(r.Province.Id);
            }
            UnityEngine.GUI.EndScrollView();
        }

        /// <summary>
        /// A chosen year of zero means none was picked, so the era's preset start year is used.
        /// </summary>
        int OpeningYear => _chosenYear == 0 ? _startYears[_startEraIndex] : _chosenYear;
        string StartLabel => StartCalendar.Label(OpeningYear) + " 年 · " + TechnologyTree.StageName(GameTime.EraForYear(OpeningYear));

        /// <summary>
        /// Rebuilds the starting world for the year: the search and selection are cleared,
        /// diplomacy is recreated, and historical mode is set before StartAtYear runs. Then the
        /// playable list is rebuilt, the name map and book-order caches are invalidated, and
        /// keyboard focus is released.
        /// </summary>
        void SelectYear(int year)
        {
            _chosenYear = year; _yearEdit = StartCalendar.Label(year); _yearSliding = false;
            _startSel = null; _search = ""; startScroll = Vector2.zero;
            _state.SetObserver();
            _state.Diplomacy = new DiplomacySystem(_state);
            _state.HistoricalMode = _historicalMode;
            _state.StartAtYear(year);
            RebuildPlayable();
            _nameMap = null; _bookOrderEra = int.MinValue;
            UnityEngine.GUI.FocusControl(null);
        }

        void DrawOpeningCalendar(float x, float y, float width)
        {
            var era = GameTime.EraForYear(OpeningYear);
            float preset = width / 6f;
            // Six era buttons; clicking the current era restarts at the same year, any other era
            // jumps to its typical year, and the return stops drawing after the world is rebuilt.
            for (int e = 0; e < 6; e++)
            {
                string range = StartCalendar.Label(StartCalendar.First[e]) + " — " + StartCalendar.Label(StartCalendar.Last[e]);
                if (!UnityEngine.GUI.Button(new Rect(x + e * preset, y, preset - 4f, 46f),
                    TechnologyTree.StageName((Era)e) + "\n" + range, (int)era == e ? _selectedTab : _btn)) continue;
                SelectYear((int)era == e ? OpeningYear : StartCalendar.Typical[e]);
                return;
            }
            y += 52f;
            // The edit text is filled lazily from the current year.
            if (_yearEdit == null) _yearEdit = StartCalendar.Label(OpeningYear);
            // The slider and the one-year steps work on calendar indices, clamped to the current
            // era's first and last entries, and are converted back with Year.
            int floor = StartCalendar.Index(StartCalendar.First[(int)era]);
            int ceiling = StartCalendar.Index(StartCalendar.Last[(int)era]);
            int current = StartCalendar.Index(OpeningYear);
            UnityEngine.GUI.Label(new Rect(x, y + 1f, 88f, 26f), "开局年份", _smallL);
            UnityEngine.GUI.SetNextControlName("openingYear");
            _yearEdit = UnityEngine.GUI.TextField(new Rect(x + 86f, y, 95f, 28f), _yearEdit, 10);
            // Typed text is parsed against the current era; Apply only acts when parsing succeeds.
            bool parsed = StartCalendar.Parse(_yearEdit, (int)era, out int typedYear);
            if (UnityEngine.GUI.Button(new Rect(x + 188f, y, 78f, 28f), "应用", _btn) && parsed) { SelectYear(typedYear); return; }
            if (UnityEngine.GUI.Button(new Rect(x + 274f, y, 70f, 28f), "−1 年", _btn)) { SelectYear(StartCalendar.Year(Mathf.Max(floor, current - 1))); return; }
            float plus = x + width;
            // While the typed text parses, the slider shows that year instead of the current one.
            float viewed = parsed ? StartCalendar.Index(typedYear) : current;
            int sliderYear = Mathf.RoundToInt(UnityEngine.GUI.HorizontalSlider(
                new Rect(x + 358f, y + 8f, width - 455f, 20f), viewed, floor, ceiling));
            // Dragging only updates the text and marks sliding; the world is rebuilt once when no
            // control is hot, that is after release, rather than on every step.
            if (sliderYear != (int)viewed) { _yearEdit = StartCalendar.Label(StartCalendar.Year(sliderYear)); _yearSliding = true; }
            if (_yearSliding && UnityEngine.GUIUtility.hotControl == 0) { SelectYear(StartCalendar.Year(sliderYear)); return; }
            if (UnityEngine.GUI.Button(new Rect(plus - 78f, y, 74f, 28f), "+1 年", _btn))
            { SelectYear(StartCalendar.Year(Mathf.Min(ceiling, current + 1))); return; }
            // The hint shows while the text is invalid, differs from the opening year or a drag is
            // pending; it sits 91 pixels above this row.
            if (!parsed || typedYear != OpeningYear || _yearSliding)
                UnityEngine.GUI.Label(new Rect(x + 290f, y - 91f, width - 640f, 25f),
                    parsed ? "按回车或应用更新选国列表" : "请输入本时代年份，公元前可用负数", _smallL);
        }

        void DrawPowers()
        {
            var player = _state.Player;
            // With no player the modal closes itself.
            if (player == null) { _showPowers = false; return; }
            var powers = _state.Powers; var rankings = powers.Rankings;
            // The modal is at most 1120 wide, or the screen width less 36, centred horizontally.
            float width = Mathf.Min(1120, Screen.width - 36), x = (Screen.width - width) / 2f;
            Rect modal = new Rect(x, 52, width, Mathf.Min(780, Screen.height - 70));
            _modalRect = modal; MarkHover(modal); EnsurePaperStyles();
            UnityEngine.GUI.Box(modal, "", _panel);
            UnityEngine.GUI.Label(new Rect(modal.x + 14f, modal.y + 8f, width - 235f, 30f), "列强与势力范围", _title);
            if (UnityEngine.GUI.Button(new Rect(modal.xMax - 207f, modal.y + 8f, 110f, 28f), "返回外交", _btn)) _showPowers = false;
            if (UnityEngine.GUI.Button(new Rect(modal.xMax - 90f, modal.y + 8f, 76f, 28f), "关闭", _btn)) CloseAllPanels();
            Rect box = new Rect(modal.x + 12f, modal.y + 44f, width - 24f, modal.height - 56f);
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            float cardX = box.x + 14f, cardWidth = box.width - 28f, y = box.y + 10f;
            int myRank = powers.Rank(player.Id);
            var myFocus = powers.Focus(player.Id);
            // A rank of zero means the player is not ranked.
            string status = myRank == 0 ? "未上榜" : $"第 {myRank} 名";
            EconomyLine(new Rect(cardX, y, cardWidth - 144f, 26f),
                $"{player.NameZh}　{status}　·　独立国家 {rankings.Count}　·　国库 {player.Treasury:0.0} 金　·　每月更新", _paperHeading);
            // The withdraw button appears only while an envoy is posted; Assign with a null target
            // withdraws and its message goes to the feed.
            if (myFocus != null && UnityEngine.GUI.Button(new Rect(cardX + cardWidth - 130f, y, 128f, 27f), "撤回使团", _btn))
                Feed(powers.Assign(player.Id, null));
            string postText = myFocus == null
                ? "尚未派驻"
                : $"驻{_state.Diplomacy.Name(myFocus.target)}　影响力 {myFocus.points}/100";
            EconomyLine(new Rect(cardX, y + 30f, cardWidth, 24f), postText + "　｜　前八名可派一支使团，每月 1 金换 5 点，撤回或欠费每月 −3。", _paperBody);
            EconomyLine(new Rect(cardX, y + 56f, cardWidth, 24f), "达到 50 点且领先至少 10 点进入影响圈，结盟门槛 −10。持续投入每月关系 +1，最高 100。", _paperBody);

            // Changing either toolbar resets the list scroll.
            int mode = UnityEngine.GUI.Toolbar(new Rect(cardX, y + 86f, 262f, 29f), _powerMode, PowerModes);
            if (mode != _powerMode) { _powerMode = mode; _powerScroll = Vector2.zero; }
            int area = UnityEngine.GUI.Toolbar(new Rect(cardX + 270f, y + 86f, cardWidth - 270f, 29f), _powerArea, SphereLabels);
            if (area != _powerArea) { _powerArea = area; _powerScroll = Vector2.zero; }
            Rect listBox = new Rect(cardX, y + 124f, cardWidth, box.yMax - y - 134f);
            const float row = 64f;
            float content = cardWidth - 20f;
            // The mode toolbar keeps all nations, the eight powers, or the nations the player may
            // post an envoy to now; the area toolbar keeps the continent of SphereTags, where an
            // empty tag is the whole world.
            bool InScope(Nation n) =>
                (_powerMode == 1 ? powers.IsPower(n.Id) : _powerMode != 2 || powers.Blocker(player.Id, n.Id) == null) &&
                (string.IsNullOrEmpty(SphereTags[_powerArea]) || powers.Region(n) == SphereTags[_powerArea]);
            // x and w are fractions of the content width; title cells use the heading style.
            void Cell(float x, float y, float w, string text, bool title = false) =>
                EconomyLine(new Rect(content * x, y, content * w, 26f), text, title ? _paperHeading : _paperBody);
            // The five score columns share the space between the name and influence columns.
            void NumRow(float y, params string[] values)
            {
                // Five columns start at 0.31 and are 0.092 wide, ending at 0.77 where the
                // influence column begins.
                for (int i = 0; i < values.Length; i++) Cell(.31f + i * .092f, y, .092f, values[i]);
            }
            // visible is used only for the content height and the empty message; the loop below
            // walks rankings and re-checks scope.
            var visible = rankings.Where(s => InScope(s.country)).ToList();
            _powerScroll = UnityEngine.GUI.BeginScrollView(listBox, _powerScroll,
                new Rect(0, 0, content, Mathf.Max(80, 34 + visible.Count * row)));
            Cell(0, 0, .31f, "全球排名　国家", true); NumRow(0, "总分", "经济", "军事", "科技", "外交");
            Cell(.77f, 0, .23f, "影响力", true);
            if (visible.Count == 0) Cell(0, 37, .99f, "此范围暂无符合条件的国家", false);
            float top = 31f;
            foreach (var score in rankings)
            {
                var row1 = score.country; if (!InScope(row1)) continue;
                // Rows outside the viewport are skipped, but top still advances for them, so
                // visible rows keep their positions.
                if (top + row >= _powerScroll.y && top < _powerScroll.y + listBox.height)
                {
                    int rank = powers.Rank(row1.Id);
                    Cell(0, top, .31f, rank + "　" + row1.NameZh + (player == row1 ? "（本国）" : ""), rank <= 8);
                    NumRow(top, score.Total.ToString(), score.economy.ToString(), score.military.ToString(), score.science.ToString(), score.diplomacy.ToString());
                    var action = new Rect(content * .77f, top + 2f, content * .22f, 29f);
                    // Rows ranked eight or better show the powers label and their own posting
                    // instead of an action.
                    if (rank <= 8)
                    {
                        // 八强不派驻，卡片上不留沉默的按钮：占席位者只显示自己的使团。
                        Cell(.77f, top, .23f, "列强", true);
                        var e = powers.Focus(row1.Id);
                        Cell(0f, top + 26f, .98f, e == null ? "尚未派驻" : $"驻{_state.Diplomacy.Name(e.target)}　影响力 {e.points}/100");
                    }
                    else
                    {
                        // Leading gives the top sponsor and sets the runner-up's points for the "x
                        // 比 y" text.
                        var leading = powers.Leading(row1.Id, out int rivalPoints);
                        string leader = leading == null ? "暂无竞争"
                            : _state.Diplomacy.Name(leading.sponsor) + (powers.Patron(row1.Id) != null ? "影响圈" : "争夺中") + $"　{leading.points} 比 {rivalPoints}";
                        Cell(0f, top + 26f, .77f, $"我方 {powers.Points(player.Id, row1.Id)}　·　{leader}");
                        string block = powers.Blocker(player.Id, row1.Id);
                        // Where the player's envoy already sits, the cell shows paused when the
                        // treasury is under 1 or the player is restructuring, and posting
                        // otherwise.
                        if (myFocus?.target == row1.Id)
                            Cell(.77f, top, .23f, player.Treasury < 1 || player.Restructuring ? "经费暂停" : "派驻中", true);
                        else if (block == null)
                        {
                            if (UnityEngine.GUI.Button(action, myFocus == null ? "派驻使团" : "改派至此", _btn))
                                Feed(powers.Assign(player.Id, row1.Id));
                        }
                        else Cell(.77f, top, .23f, powers.IsPower(player.Id) ? block : "需前八名");
                    }
                    // A one-pixel separator closes each 64 pixel row.
                    UnityEngine.GUI.Box(new Rect(0, top + 56f, content, 1), "");
                }
                top += row;
            }
            UnityEngine.GUI.EndScrollView();
        }
    }
}

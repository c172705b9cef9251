/*
 * Draws the advisor screen, the year-by-year ownership replay, the local event notice and its
 * decision dialog, the siege panel and the strategy-map province colours, all as immediate-mode
 * GUI redrawn every frame. Scroll offsets, the selected person, the filter and the query live in
 * fields, so they carry over from one frame to the next. The advisor screen reads its roster and
 * rules from the civilian system and only changes state through its search and appoint calls.
 * Replay builds a province-per-pixel grid once in BeginReplay, and SeekReplay then repaints the
 * texture from it for each frame; EndReplay frees both.
 */
using UnityEngine;

namespace RiverOfHistory {
    public partial class GameManager : MonoBehaviour {
        private void DrawPeople(Nation n, Rect box) {
            EnsurePaperStyles();
            // Rebuilds the stamp and body-text styles on first use, and again whenever the font
            // they were built with is no longer the current one.
            if (_personStamp == null || _personStamp.font != _cjkFont) {
                _personStamp = UiTheme.Text(UiTheme.SizeBody, UiTheme.Paper,
                    TextAnchor.MiddleCenter, true);
                _personStamp.font = _cjkFont;
                _personText = new GUIStyle(_paperBody) {
                    fontSize = UiTheme.SizeSection, wordWrap = true
                };
            }
            CivilianSystem civilians = _state.Civilians;
            bool active = GUI.enabled;
            // A null blocker means a search is allowed; otherwise the blocker text replaces the
            // button label and the button is disabled.
            string blocker = civilians.SearchBlocker(n);
            int cost = CivilianSystem.SearchCost(n);
            int interval = CivilianSystem.SearchInterval(n);
            int arrivals = CivilianSystem.ArrivalChance(n);
            GUI.enabled = active && blocker == null;
            if (GUI.Button(new Rect(box.x, box.y, 182, 32),
                blocker == null ? $"寻访人才 · {cost} 金" : blocker, blocker == null
                ? _selectedTab : _btn)) {
                // A successful search clears the filter and the query and selects the newcomer, so
                // the new person is sure to be listed and shown in the detail pane.
                TalentEntry seekFound = civilians.SeekTalent(n);
                if (seekFound != null) {
                    _peopleFilter = 0;
                    _peopleQuery = "";
                    _personId = seekFound.id;
                    _peopleList = _personNotes = Vector2.zero;
                    Feed($"寻访得才 · {seekFound.Profile.Name}，花费 {cost} 金");
                }
            }
            GUI.enabled = active;
            EconomyLine(new Rect(box.x + 196, box.y, box.width - 200, 32),
                $"国库 {n.Treasury:0.0} 金    每次 {cost} 金    间隔 {interval} 个月    每月来投 {arrivals}%    " +
                $"地方人才 {n.Talents?.LocalCount ?? 0}/{CivilianSystem.LocalLimit(n)}    顾问席位 {(string.IsNullOrEmpty(n.Advisor)?0:1)} / 1", _smallL);
            box.yMin += 42;
            float filterX = box.x;
            // The first filter button is 100 wide and the rest are 78; each is drawn 5 narrower,
            // which leaves a gap before the next one.
            for (int filterIndex = 0; filterIndex < PeopleFilters.Length; filterIndex++) {
                float width = filterIndex == 0 ? 100 : 78;
                Rect rect = new(filterX, box.y, width - 5, 30);
                if (GUI.Button(rect, PeopleFilters[filterIndex], _peopleFilter == filterIndex
                    ? _selectedTab : _btn)) {
                    // Switching filters also clears the query and both scroll offsets, so the new
                    // list starts at the top.
                    _peopleFilter = filterIndex;
                    _peopleList = _personNotes = Vector2.zero;
                    _peopleQuery = "";
                }
                filterX += width;
            }
            GUI.Label(new Rect(filterX + 7, box.y, 132, 30), "姓名或关联科技", _smallL);
            string queryField = GUI.TextField(
                new Rect(filterX + 138, box.y, Mathf.Max(75, box.xMax - filterX - 219), 30),
                _peopleQuery, 28);
            if (GUI.Button(new Rect(box.xMax - 75, box.y, 75, 30), "清空", _btn))
                queryField = "";
            // A new query resets both scrolls, because the old offsets may point past the end of
            // the shorter list.
            if (queryField != _peopleQuery) {
                _peopleQuery = queryField;
                _peopleList = _personNotes = Vector2.zero;
            }
            string query = queryField.Trim();
            // The visible list is rebuilt from the roster on every GUI pass. The roster is walked
            // from its last entry back, so the last roster entries are listed first.
            _people.Clear();
            int selectedPerson = -1;
            var roster = civilians.CourtRoster(n.Id);
            for (int i = roster.Length - 1; i >= 0; i--) {
                CivilianSystem.AdvisorProfile profile = roster[i];
                // Filter 1 keeps only people found by searching, and filter 2 keeps only those who
                // came of their own accord.
                bool own = n.Talents.Find(profile.Id).selfOffered;
                if (_peopleFilter == 1 && own) continue;
                if (_peopleFilter == 2 && !own) continue;
                // The query matches the person's name, or the name of their focus technology. The
                // tech name only counts when that technology is available to this nation.
                if (query.Length > 0 && !profile.Name.Contains(query) &&
                    (!profile.Focus.HasValue || !TechnologyTree.AvailableTo(n, profile.Focus.Value) ||
                     !TechnologyTree.Get(profile.Focus.Value).Name.Contains(query)))
                    continue;
                // Records where the remembered person landed in the filtered list, so the
                // selection survives filtering and reordering.
                if (profile.Id == _personId) selectedPerson = _people.Count;
                _people.Add((n.Id, profile));
            }
            // With nothing to list, a placeholder page is drawn and the method returns before any
            // indexing into the empty list.
            if (_people.Count == 0) {
                UiTheme.DrawPapyrusPage(new Rect(box.x, box.y + 42, box.width, box.height - 42),
                    UiTheme.Jade);
                // The title prefers the no-match message when a query is active, then the message
                // for filter 2, then filter 1, and otherwise a generic heading.
                string title = query.Length > 0 ? "未查到匹配的人物" : _peopleFilter == 2 ? "暂无人才来投" : _peopleFilter == 1 ? "暂无寻访所得" : "访贤录";
                GUI.Label(new Rect(box.x + 28, box.y + 72, box.width - 56, 38), title, _paperTitle);
                UiTheme.Fill(new Rect(box.x + 28, box.y + 119, box.width - 56, 1), UiTheme.PapyrusRule);
                GUI.Label(new Rect(box.x + 28, box.y + 154, box.width - 56, 76),
                    query.Length > 0 ? "试试人物姓名或相关科技，也可以清空搜索。" : $"点击上方「寻访人才」，可花费 {cost} 金寻得一人。每月另有 {arrivals}% 的机会迎来主动投效的人才。", _personText);
                GUI.Label(new Rect(box.x + 28, box.y + 223, box.width - 56, 70), "每次可任命一名顾问。任职期间掌握其关联科技，可额外提高研究速度。", _paperBody);
                return;
            }
            // If the remembered person is filtered out, the first row is selected and the notes
            // scroll is reset.
            if (selectedPerson < 0) {
                selectedPerson = 0;
                _personNotes = Vector2.zero;
            }

            // The list takes 32% of the width, clamped to between 232 and 390. For example, a
            // 1000-wide box gives 320 and a 600-wide box is raised to 232; the detail pane fills
            // the rest after a 12 gap.
            Rect list = new(box.x, box.y + 41, Mathf.Clamp(box.width * 0.32f, 232, 390), box.height - 41);
            Rect detail = Rect.MinMaxRect(list.xMax + 12, list.y, box.xMax, box.yMax);
            Rect listRows = list;
            listRows.yMin += 32;
            EconomyLine(new Rect(list.x + 5, list.y, list.width - 10, 28),
                $"人物录 · {_people.Count} 人    在任 · {CivilianSystem.AdvisorFor(n).Name ?? "空缺"}", _smallL);
            float rowWidth = listRows.width - 19;
            _peopleList = GUI.BeginScrollView(listRows, _peopleList,
                new Rect(0, 0, rowWidth, _people.Count * 60));
            for (int i = 0; i < _people.Count; i++) {
                var entry = _people[i];
                string owner = entry.owner;
                var profile = entry.profile;
                Rect row = new(0, i * 60, rowWidth, 56);
                bool advising = n.Advisor == profile.Id;
                bool eligible = owner == n.Id && civilians.Eligible(n, profile.Id);
                // An empty-label button covers the whole row to make it clickable. The new
                // selection is used by the detail pane later in this same pass.
                if (GUI.Button(row, "", _btn)) {
                    selectedPerson = i;
                    _personNotes = Vector2.zero;
                }
                if (i == selectedPerson)
                    UiTheme.Fill(row, new Color(0.67f, 0.49f, 0.2f, 0.24f));
                // The 4-wide stripe is brass for the selected row, jade for someone who can be
                // appointed, and the plain hairline colour otherwise.
                UiTheme.Fill(new Rect(0, row.y, 4, 56),
                    i == selectedPerson ? UiTheme.Brass : eligible ? UiTheme.Jade : UiTheme.HairlineStrong);
                EconomyLine(new Rect(12, row.y + 3, rowWidth - 17, 25),
                    (advising ? "在任 · " : eligible ? "可任 · " : "") + profile.Name, _smallL);
                EconomyLine(new Rect(12, row.y + 27, rowWidth - 17, 25),
                    $"{(n.Talents.Find(profile.Id).selfOffered ? "来投" : "寻访")}　{PersonYears(profile)}", _smallL);
            }
            GUI.EndScrollView();

            var selected = _people[selectedPerson];
            var advisor = selected.profile;
            // Stores the shown person's id, so the next frame can find the same person again in
            // the rebuilt list.
            _personId = advisor.Id;
            bool island = selected.owner == n.Id;
            bool current = n.Advisor == advisor.Id;
            // An appointment made in the current month locks the seat: it is seated and its start
            // month equals the current total month count.
            bool changedThisMonth = !string.IsNullOrEmpty(n.Advisor) &&
                                    n.AdvisorStart == _state.Time.TotalMonths;
            bool appointable = island && civilians.Eligible(n, advisor.Id) && !changedThisMonth;
            string status = current ? "在任" : island && civilians.Eligible(n, advisor.Id) ? "可任命" : "不可任命";
            UiTheme.DrawPapyrusPage(detail, UiTheme.Jade);
            float x = detail.x + 22, w = detail.width - 44;
            // The stamp is vermilion for the sitting advisor, green for someone who can be
            // appointed, and timber otherwise. The three nested fills draw a border, a plaster
            // inset and then the fill.
            Color stampFill = current ? UiTheme.Vermilion : island && civilians.Eligible(n, advisor.Id)
                ? new Color(0.14f, 0.36f, 0.29f) : UiTheme.Timber;
            UiTheme.Fill(new Rect(x, detail.y + 20, 82, 30), stampFill);
            UiTheme.Fill(new Rect(x + 2, detail.y + 22, 78, 26), UiTheme.Plaster);
            UiTheme.Fill(new Rect(x + 3, detail.y + 23, 76, 24), stampFill);
            GUI.Label(new Rect(x, detail.y + 20, 82, 30), status, _personStamp);
            EconomyLine(new Rect(x + 98, detail.y + 22, w - 98, 30), advisor.Name, _paperTitle);

            Rect notes = new(x, detail.y + 68, w, detail.height - 136);
            float innerWidth = w - 22;
            // The content height comes from _notesHeight, which was measured at the end of the
            // previous frame's layout. It is never allowed below the view's own height.
            _personNotes = GUI.BeginScrollView(notes, _personNotes,
                new Rect(0, 0, innerWidth, Mathf.Max(notes.height, _notesHeight)));
            // ProvincePaperLine returns the y just below the text it drew, and each section is
            // placed from that value.
            float nextTextY = ProvincePaperLine(0, 0, innerWidth,
                $"{(n.Talents.Find(advisor.Id).selfOffered ? "主动来投" : "寻访所得")}   ·   可任职 {PersonYears(advisor)}", _paperBody);
            string story = PersonStory(advisor);
            if (!string.IsNullOrEmpty(story)) {
                nextTextY = ProvincePaperLine(0, nextTextY + 12,
                    innerWidth, "人物小传", _paperHeading);
                nextTextY = ProvincePaperLine(0, nextTextY + 4,
                    innerWidth, story, _personText);
            }
            UiTheme.Fill(new Rect(0, nextTextY + 5, innerWidth, 1), UiTheme.PapyrusRule);
            nextTextY = ProvincePaperLine(0, nextTextY + 16, innerWidth, "任职效果", _paperHeading);
            nextTextY = ProvincePaperLine(0, nextTextY, innerWidth, advisor.Effect, _personText);
            // The focus technology is shown only when it is available to this nation, the same
            // rule the search applies.
            bool showFocus = advisor.Focus.HasValue && TechnologyTree.AvailableTo(n, advisor.Focus.Value);
            if (showFocus) {
                TechnologyTree.Node focus = TechnologyTree.Get(advisor.Focus.Value);
                UiTheme.Fill(new Rect(0, nextTextY + 6, innerWidth, 1), UiTheme.PapyrusRule);
                nextTextY = ProvincePaperLine(0, nextTextY + 22, innerWidth,
                    "相关科技 · " + focus.Name, _paperHeading);
                nextTextY = ProvincePaperLine(0, nextTextY, innerWidth,
                    TechnologyTree.EffectFor(n, focus), _personText);
                bool owned = TechnologyTree.Has(n, focus.Id);
                nextTextY = ProvincePaperLine(0, nextTextY, innerWidth,
                    (owned ? "本国已掌握" : "本国尚未掌握") + "。" + "在任且掌握此项时，研究速度额外 +3 个百分点。", _paperBody);
            }
            if (current) {
                // Counts the months left through the end year, this month included. With end index
                // 5, current index 3 and month 4, this gives 2*12+13-4 = 33; in month 12 of the
                // end year it gives 1.
                int remainingMonths = (StartCalendar.Index(advisor.End) -
                    StartCalendar.Index(_state.Time.Year)) * 12 + 13 - _state.Time.Month;
                // The full term covers every year from start to end inclusive. For example,
                // indices 3 to 5 give 36 months, so 33 remaining fills the bar to 1-33/36, about
                // 8%.
                int duration = 12 * (StartCalendar.Index(advisor.End) -
                    StartCalendar.Index(advisor.Start) + 1);
                nextTextY = ProvincePaperLine(0, nextTextY + 14, innerWidth,
                    $"顾问任期还剩 {remainingMonths} 个月（含本月）", _paperBody);
                UiTheme.Fill(new Rect(0, nextTextY, innerWidth, 5), UiTheme.PapyrusRule);
                UiTheme.Fill(new Rect(0, nextTextY, innerWidth * Mathf.Clamp01(1f - remainingMonths / (float)duration), 5),
                    UiTheme.Jade);
                nextTextY += 8;
            }
            nextTextY = ProvincePaperLine(0, nextTextY + 18, innerWidth,
                changedThisMonth ? "本月已任命顾问，次月可以改任。" : "本国可任命一名顾问，任期结束后自动离任。", _paperBody);
            // Saves the measured height for the next frame's scroll content rectangle.
            _notesHeight = nextTextY + 6;
            GUI.EndScrollView();
            UiTheme.Fill(new Rect(x, detail.yMax - 60, w, 1), UiTheme.PapyrusRule);
            if (showFocus && GUI.Button(new Rect(x, detail.yMax - 48, w * 0.52f, 33),
                "查看科技 · " + TechnologyTree.Get(advisor.Focus.Value).Name, _btn)) {
                // Opens only the technology panel, resets its view and then focuses the advisor's
                // technology, so the focus is applied to the freshly reset view.
                OpenOnly("tech");
                ResetTechnologyView();
                FocusTech(advisor.Focus.Value);
            }
            // Saves the caller's enabled state so it can be put back once the button is drawn.
            bool was = GUI.enabled;
            GUI.enabled = was && appointable;
            // The sitting advisor gets a dismiss label. Anyone else gets appoint when the seat is
            // empty, or replace when it is taken.
            string action = current ? "卸任"
                : status == "可任命"
                    ? (string.IsNullOrEmpty(n.Advisor) ? "任命顾问" : "改任顾问")
                    : status;
            if (GUI.Button(new Rect(x + w * 0.55f, detail.yMax - 48, w * 0.45f, 33),
                action, GUI.enabled ? _selectedTab : _btn)) {
                // Passing null dismisses the sitting advisor; any other id appoints that person.
                civilians.Appoint(n, current ? null : advisor.Id);
                _peopleList = Vector2.zero;
            }
            GUI.enabled = was;
        }

        // ---- Past / timeline replay ----

        /// <summary>Visual-only presentation replay; it reads recorded frames and never modifies the simulation state.</summary>
        private void BeginReplay() {
            // Closes every panel first, so the replay screen is the only thing drawn.
            CloseAllPanels();
            _replayView = _state.Replay.WithPresent(_state);
            // With no recorded frames there is nothing to show, so the view is dropped and the
            // player is told instead.
            if (_replayView.frames.Count == 0) {
                _replayView = null;
                Feed("本局尚无记录");
                return;
            }
            // Point filtering keeps province edges sharp when the small texture is stretched, and
            // clamping stops the edges from wrapping.
            _pastMap = new Texture2D(PastWidth, PastHeight, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            _pastPixels = new int[PastWidth * PastHeight];
            for (int y = 0; y < PastHeight; y++) {
                for (int x = 0; x < PastWidth; x++) {
                    // Samples the map grid at the centre of each replay pixel:
                    // (x*2+1)*GridW/(PastWidth*2) equals (x+0.5)*GridW/PastWidth in integer maths.
                    int province = _map.ProvinceIdAt((x * 2 + 1) * _map.GridW / (PastWidth * 2),
                        (y * 2 + 1) * _map.GridH / (PastHeight * 2));
                    // Sea and unknown provinces are stored as 0. A null province makes the
                    // comparison with false fail, so it also becomes 0.
                    _pastPixels[y * PastWidth + x] =
                        _map.GetProvinceById(province)?.IsSea == false ? province : 0;
                }
            }
            // Opens on the last frame, which is the present state.
            SeekReplay(_replayView.frames.Count - 1);
        }

        private void EndReplay() {
            _replayPlaying = false;
            _replayView = null;
            _pastOwners = _pastPixels = null;
            // The texture is a Unity object, so it is destroyed explicitly rather than left to the
            // garbage collector.
            if (_pastMap != null) Destroy(_pastMap);
            _pastMap = null;
            _hoverUI = true;
        }

        private void ToggleReplay() {
            // Pressing play on the last frame rewinds to the first. SeekReplay stops playback, so
            // the toggle that follows always starts playing again.
            if (_frameNumber == _replayView.frames.Count - 1) SeekReplay(0);
            _replayPlaying = !_replayPlaying;
            // The next automatic step is scheduled 0.7 seconds ahead in unscaled time, so it
            // ignores the game's time scale.
            _replayAt = Time.unscaledTime + 0.7f;
        }

        private void SeekReplay(int index) {
            _replayPlaying = false;
            _replayAt = Time.unscaledTime + 0.7f;
            // Clamping lets the previous and next buttons be pressed at either end without any
            // further checks.
            _frameNumber = Mathf.Clamp(index, 0, _replayView.frames.Count - 1);
            // The owners array is indexed by province id: tag 0 means unowned, and tag k uses
            // palette entry k-1.
            _pastOwners = _replayView.Owners(_frameNumber, _map.ById.Length);
            // Writes straight into the texture's raw pixel buffer, which Apply then uploads.
            var data = _pastMap.GetRawTextureData<Color32>();
            Color32 sea = new(37, 69, 88, 255), neutral = new(173, 162, 136, 255);
            for (int i = 0; i < _pastPixels.Length; i++) {
                int province = _pastPixels[i];
                int tag = _pastOwners[province];
                Color32 colour = province == 0 ? sea : tag == 0 ? neutral
                    : _replayView.palette[tag - 1].color;
                // Darkens a land pixel to 65% when the pixel to its left or the one above it in
                // the buffer has a different owner, which draws borders. The modulo check stops a
                // row's first pixel from comparing with the previous row, and i >= PastWidth
                // guards the first row.
                if (province != 0 &&
                    ((i % PastWidth > 0 && _pastOwners[_pastPixels[i - 1]] != tag) ||
                     (i >= PastWidth && _pastOwners[_pastPixels[i - PastWidth]] != tag))) {
                    colour.r = (byte)(colour.r * 0.65f);
                    colour.g = (byte)(colour.g * 0.65f);
                    colour.b = (byte)(colour.b * 0.65f);
                }
                colour.a = 255;
                data[i] = colour;
            }
            // Uploads without rebuilding mipmaps and keeps the texture readable, so later seeks
            // can write into it again.
            _pastMap.Apply(false, false);
        }

        private static string FrameDate(YearFrame f) {
            // Lets GameTime split the frame's total month count into a year and a month.
            GameTime time = new() { TotalMonths = f.month };
            return StartCalendar.Label(time.Year) + " 年 " + time.Month + " 月 " + f.day + " 日";
        }

        private void DrawReplay() {
            // Marks the pointer as over the interface for the whole replay screen.
            _hoverUI = true;
            var frames = _replayView.frames;
            int last = frames.Count - 1;
            YearFrame shown = frames[_frameNumber];
            Rect shell = new(12, 12, Screen.width - 24, Screen.height - 24);
            float width = shell.width - 36, left = shell.x + 18;
            float top = shell.y + 12;
            GUI.Box(shell, "", _panel);
            GUI.Label(new Rect(left, top, width - 144, 32), "本局回放    " + FrameDate(shown) +
                "    ·    " + (shown.country ?? "史实旁观"), _title);
            if (GUI.Button(new Rect(left + width - 122, top, 122, 30), "返回本局", _btn)) { EndReplay(); return; }
            // Fits the map to the available width, or to the height left after 230 for the
            // controls, keeping the texture's aspect. For example, with a 2:1 texture, width 1000
            // and a shell 800 tall, min(1000, 570*2) gives 1000 wide and 500 tall.
            float scale = Mathf.Min(width, (shell.height - 230) * PastWidth / (float)PastHeight);
            float mapHeight = scale * PastHeight / PastWidth;
            Rect map = new(left + (width - scale) / 2f, top + 44, scale, mapHeight);
            GUI.DrawTexture(map, _pastMap);
            float y = shell.yMax - 174;
            string readout = "鼠标悬停查看当时归属    ·    每年年初记录，末帧为当前局面";
            var pointer = Event.current.mousePosition;
            if (map.Contains(pointer)) {
                int px = Mathf.Clamp((int)((pointer.x - map.x) * PastWidth / scale), 0, PastWidth - 1);
                int py = Mathf.Clamp((int)((pointer.y - map.y) * PastHeight / mapHeight), 0, PastHeight - 1);
                // Texture row 0 is drawn at the bottom, while GUI y grows downward, so the row is
                // flipped before the province is looked up.
                int province = _pastPixels[(PastHeight - 1 - py) * PastWidth + px];
                if (province > 0)
                    readout = _map.ProvLabel(province) + "    ·    " +
                        (_pastOwners[province] == 0 ? "无主" : _replayView.palette[_pastOwners[province] - 1].name);
            }
            GUI.Label(new Rect(left, y, width, 24), readout, _smallL);
            // Frames recorded without a country only carry ownership, so a fixed label is shown
            // instead of the statistics.
            string summary = shown.country == null ? "史实归属记录"
                : $"省份 {shown.land}    人口指数合计 {shown.population:0}    国库 {shown.treasury:0.0} 金    月收入 {shown.income:0.0} 金    军队 {shown.army}k    已掌握科技 {shown.research}";
            GUI.Label(new Rect(left, y + 26, width, 24), FitToWidth(_smallL, summary, width - 6),
                _smallL);
            GUI.Label(new Rect(left, y + 52, width, 24),
                FitToWidth(_smallL, "在战 " + shown.wars + " 场    " + shown.conflicts, width - 6), _smallL);
            GUI.Label(new Rect(left, y + 81, 158, 25), FrameDate(frames[0]), _smallL);
            // With a single frame the slider is disabled; its maximum is kept at 1 or more, so the
            // range is never zero.
            GUI.enabled = last > 0;
            int seek = Mathf.RoundToInt(GUI.HorizontalSlider(
                new Rect(left + 161, y + 87, width - 330, 19), _frameNumber, 0,
                Mathf.Max(1, last)));
            if (seek != _frameNumber && last > 0) SeekReplay(seek);
            GUI.Label(new Rect(left + width - 157, y + 81, 157, 25), FrameDate(frames[last]), _smallL);
            float buttonLeft = shell.center.x - 265;
            if (GUI.Button(new Rect(buttonLeft, y + 119, 98, 32), "开局", _btn)) SeekReplay(0);
            if (GUI.Button(new Rect(buttonLeft + 108, y + 119, 98, 32), "上一帧", _btn))
                SeekReplay(_frameNumber - 1);
            if (GUI.Button(new Rect(buttonLeft + 216, y + 119, 98, 32),
                    _replayPlaying ? "暂停" : "播放", _btn)) ToggleReplay();
            if (GUI.Button(new Rect(buttonLeft + 324, y + 119, 98, 32), "下一帧", _btn))
                SeekReplay(_frameNumber + 1);
            if (GUI.Button(new Rect(buttonLeft + 432, y + 119, 98, 32), "当前", _btn)) SeekReplay(last);
            // Re-enables the GUI outright instead of restoring an earlier state.
            GUI.enabled = true;
        }

        private Rect SandboxEventNoticeRect() {
            // Returns a zero-width rectangle when there is no pending event, in historical mode,
            // or while any panel is open; callers test the width to decide whether to draw.
            if (_state?.Events.Pending == null || _state.HistoricalMode || OpenPanelCount() > 0) return default;
            var panel = ProvincePanelRect();
            // Sits right of the province panel with a 12 margin, at most 410 wide. When there is
            // no room the width falls to zero or below and the default rectangle is returned.
            float x = panel.xMax + 12, right = Screen.width - 12, width = Mathf.Min(410, right - x);
            return width <= 0 ? default : new(x, Screen.height - 88f, width, 36);
        }

        private void DrawSandboxEvent() {
            var pending = _state.Events.Pending;
            // Without a pending event, both the dialog flag and the decision flag are cleared, so
            // neither stays set after the event is gone.
            if (pending == null || _state.HistoricalMode) {
                _showSandboxEvent = false;
                _state.Events.DecisionOpen = false;
                return;
            }
            if (!_showSandboxEvent) {
                if (OpenPanelCount() > 0 || _currentEvent != null) return;
                var notice = SandboxEventNoticeRect();
                if (notice.width <= 0) return;
                // Records the shown event only on repaint events, so it reflects what actually
                // appeared on screen.
                if (Event.current.type == EventType.Repaint) _visibleEvent = pending;
                MarkHover(notice);
                if (GUI.Button(notice, "地方事件 · " + SandboxEvents.Title(pending.kind) + " · 查看", _btn)) {
                    CloseAllPanels();
                    _showSandboxEvent = true;
                    // Opening the dialog closes every panel and marks a decision as open in the
                    // event system.
                    _state.Events.DecisionOpen = true;
                    _eventScroll = Vector2.zero;
                }
                return;
            }
            _hoverUI = true;
            float width = Mathf.Min(700f, Screen.width - 32), height = Mathf.Min(410f, Screen.height - 40);
            var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            _modalRect = rect;
            // A full-screen box sits behind the dialog and covers the map while it is open.
            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), "", _panel);
            GUI.Box(rect, "", _panel);
            GUI.Label(new Rect(rect.x + 16, rect.y + 12, width - 110, 30),
                SandboxEvents.Title(pending.kind), _title);
            // Later closes the dialog without resolving the event, so the notice shows again.
            if (GUI.Button(new Rect(rect.xMax - 82, rect.y + 12, 66, 28), "稍后", _btn)) {
                _showSandboxEvent = false;
                _state.Events.DecisionOpen = false;
            }
            var scroll = new Rect(rect.x + 16, rect.y + 54, width - 32, height - 172);
            _eventScroll = GUI.BeginScrollView(scroll, _eventScroll, new Rect(0, 0, scroll.width - 22, 300));
            GUI.Label(new Rect(0, 0, scroll.width - 24, 182),
                _map.ProvLabel(pending.province) + " · 沙盒地方事件\n" +
                SandboxEvents.Description(pending.kind) +
                $"\n\n剩余 {Mathf.Max(0, (int)(pending.expires - _state.Time.TotalMonths))} 个月。提醒至少再显示 {_state.Events.ReadingRemaining} 秒才可自动处理。打开详情时保留选择。\n粮储与民困作用于当地，人力受全国上限限制。\n国库：{_state.Player.Treasury:0} 金",
                _wrap);
            if (_state.Events.History.Count > 0)
                GUI.Label(new Rect(0, 190, scroll.width - 24, 105), "最近处理\n" +
                    _state.Events.History[^1], _wrap);
            GUI.EndScrollView();
            // Button 0 is the ordinary choice and button 1 the hard one. Each is disabled, with
            // its blocker text added to the label, when the event system reports a blocker.
            for (int button = 0; button < 2; button++) {
                bool hard = button == 1;
                string blocker = _state.Events.Blocker(hard);
                GUI.enabled = blocker == null;
                string label = _state.Events.Choice(hard) + (blocker == null ? "" : " · " + blocker);
                if (GUI.Button(new Rect(rect.x + 16, rect.yMax - 106 + button * 46, width - 32, 40),
                    label, _btn)) {
                    Feed(_state.Events.Resolve(pending.id, hard, false));
                    _showSandboxEvent = false;
                }
                GUI.enabled = true;
                // Stops once a choice has resolved the event, so the second button is not drawn
                // for an event that no longer exists.
                if (_state.Events.Pending == null) break;
            }
        }

        private Rect SiegePanelRect() {
            // Returns the default rectangle when there is no siege, any panel is open, or an event
            // is showing.
            if (_state?.Armies.Siege == null || OpenPanelCount() != 0 || _currentEvent != null) return default;
            var panel = ProvincePanelRect();
            float x = panel.xMax + 12;
            // The width is at most 510 and leaves 150 at the right edge of the screen. On narrow
            // screens it can reach zero or below, and DrawSiegePanel then skips drawing.
            return new(x, Screen.height - 234.0f,
                Mathf.Min(510, Screen.width - 150 - x), 174);
        }

        private void DrawSiegePanel() {
            var rect = SiegePanelRect();
            if (rect.width <= 0) return;
            var armies = _state.Armies;
            var siege = armies.Siege;
            MarkHover(rect);
            GUI.Box(rect, "", _panel);
            EconomyLine(new Rect(rect.x + 12, rect.y + 8, rect.width - 24, 26),
                $"围城 · {_map.ProvLabel(siege.province)} · {siege.months} 个月", _title);
            EconomyLine(new Rect(rect.x + 12, rect.y + 38, rect.width - 24, 24),
                $"兵力 {armies.SiegeStrength}k · 补给 {armies.SiegeSupply}% · 工程营 {armies.SiegeEngineering}", _smallL);
            Rect bar = new(rect.x + 12, rect.y + 67, rect.width - 24, 19);
            // Tints the white texture to draw the preparation bar, then restores the previous GUI
            // colour.
            Color previous = GUI.color;
            GUI.color = new Color(0.18f, 0.22f, 0.2f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = new Color(0.4f, 0.55f, 0.43f);
            // Preparation is a percentage, so 100 fills the bar.
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * siege.preparation / 100f, bar.height),
                Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(bar, $"攻城准备 {siege.preparation}%", _small);
            EconomyLine(new Rect(rect.x + 12, rect.y + 91, rect.width - 24, 24),
                armies.SiegeSupply < 60 ? "补给不足60%，准备暂停；持续低于20%将耗损" :
                    $"准备削弱剩余工事 {Mathf.RoundToInt(siege.preparation * 0.6f)}% · 占领需战场取胜", _smallL);
            // Three equal buttons share the width after a 12 margin on each side and two gaps of
            // 4.
            float buttonWidth = (rect.width - 32) / 3;
            if (GUI.Button(new Rect(rect.x + 12, rect.y + 130, buttonWidth, 30), "定位围城", _btn)) {
                // Locate selects the besieged province and its defender, and moves the camera only
                // when the map has an anchor point for that province.
                _selProvId = siege.province; _selNationId = siege.defender;
                if (_map.TryProvinceAnchor(siege.province, out var p)) _camPos = p;
            }
            if (GUI.Button(new Rect(rect.x + 16 + buttonWidth, rect.y + 130, buttonWidth, 30), "强攻", _btn))
                Feed(armies.AssaultSiege(false));
            if (GUI.Button(new Rect(rect.x + 20 + 2 * buttonWidth, rect.y + 130, buttonWidth, 30), "撤围", _btn))
                Feed(armies.WithdrawSiege());
        }

        /// <summary>
        /// Indexes the names by the layer's enum value, so the order of StrategyNames must match
        /// the enum.
        /// </summary>
        private string StrategyLayerName => StrategyNames[(int)_strategyLayer];

        /// <summary>
        /// The same culture string always gets the same colour.
        /// </summary>
        private static Color CultureColor(string culture) {
            int hash = 0;
            // A rolling 31-multiplier hash of the characters; the low 10 bits become the hue in
            // steps of 1/1024. For example, "ab" gives 97*31+98 = 3105, and 3105 & 1023 = 33, a
            // hue of about 0.032.
            foreach (char c in culture) hash = hash * 31 + c;
            return Color.HSVToRGB(((hash & 0x3ff) / 1024f), 0.48f, 0.86f);
        }

        private Color32 ProvinceTopicColor(Province province) {
            Color32 neutral = new(132, 128, 115, 255);
            // The culture layer colours every province that has a culture, whoever owns it.
            if (_strategyLayer == StrategyLayer.Culture)
                return string.IsNullOrEmpty(province.Culture) ? neutral : CultureColor(province.Culture);
            var player = _state.Player;
            // All other layers colour only the player's own provinces and show everything else as
            // neutral.
            if (player == null || province.OwnerId != player.Id) return neutral;
            float value;
            if (_strategyLayer == StrategyLayer.Trade)
                value = Mathf.Clamp01((float)_state.Trade.LocalShare(player, province.Id));
            else if (_strategyLayer == StrategyLayer.Supply)
                value = _state.Armies.SupplyAt(province.Id) / 100f;
            else {
                // The development economy is computed only for the control and income layers.
                var local = _state.Development.Economy(province, player.TechMask);
                value = _strategyLayer == StrategyLayer.Control ? local.Control / 100f
                    : Mathf.Clamp01((float)_state.ProvinceIncome(province, player, local));
            }
            // Blends from red-brown at 0 to green at 1, so a value of 0.5 gives the midpoint.
            return Color.Lerp(new Color(0.76f, 0.45f, 0.32f), new Color(0.22f, 0.65f, 0.47f), value);
        }
    }
}

/*
 * Draws three immediate-mode screens for a partial MonoBehaviour: a scrolling credits list, a
 * two-column history reader that links text to map nations, and the start screen where a year,
 * mode and nation are chosen. Each Draw method runs on every GUI event, sets _hoverUI and usually
 * _modalRect, and reports its rectangles through Audit and MarkHover. Scroll positions, the chosen
 * document, search hits and the selected nation live in fields so they survive from frame to
 * frame. Mode buttons call SelectYear and then ApplyMode, and observation starts through
 * StartObserver, which resets the camera, speed and panel state.
 */
using System;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        // ---------- 鸣谢页 ----------
        private void DrawCreditsPanel()
        {
            // Setting _hoverUI on every call tells the rest of the manager that the pointer is
            // over UI while this modal is drawn.
            _hoverUI = true;
            // LoadCredits runs on every frame, and the list is read from _creditLines afterwards,
            // which may still be null.
            LoadCredits();
            // The box is 940 wide and centred, then clamped for small screens. On an 800-wide
            // screen the width becomes 776 and x goes from 400 - 470 = -70 up to 12.
            Rect box = new Rect(Screen.width / 2f - 470f, 56f, 940f, Screen.height - 132f);
            if (box.width > Screen.width - 24f) box.width = Screen.width - 24f;
            if (box.x < 12f) box.x = 12f;
            Audit("credits.box", box, "", _panel);
            GUI.Box(box, "", _panel);
            _modalRect = box;

            Rect title = new Rect(box.x + 20f, box.y + 12f, box.width - 200f, 30f);
            string titleText = "鸣谢 · 旗帜素材与许可";
            // The title only gets the width left of the back button, which takes the last 128 px
            // of the row.
            GUI.Label(title, FitToWidth(_title, titleText, title.width), _title);

            Rect close = new Rect(box.x + box.width - 128f, box.y + 12f, 108f, 30f);
            MarkHover(close);
            if (GUI.Button(close, "返回", _btn))
            {
                // Clearing the flag hides the panel from the next frame on; the rest of this frame
                // is still drawn.
                _showCredits = false;
            }

            Rect note = new Rect(box.x + 20f, box.y + 46f, box.width - 40f, 20f);
            string noteText = "以下旗帜图形来自维基共享资源；标注 CC BY / CC BY-SA 的作品依许可要求署名。";
            Audit("credits.note", note, noteText, _smallL);
            GUI.Label(note, FitToWidth(_smallL, noteText, note.width), _smallL);

            // A null list counts as zero lines, which gives an empty scroll area 12 px high.
            int n = _creditLines != null ? _creditLines.Count : 0;
            float lh = UiMetrics.LineHeight + 2f;
            Rect view = new Rect(box.x + 14f, box.y + 72f, box.width - ArmyMarkerHeight, box.height - 88f);
            // Content height grows with the line count: 100 lines give 100 * (LineHeight + 2) +
            // 12.
            Rect content = new Rect(0f, 0f, view.width - 22f, n * lh + 12f);
            _creditsScroll = GUI.BeginScrollView(view, _creditsScroll, content);
            for (int i = 0; i < n; i++)
            {
                GUI.Label(new Rect(0f, i * lh, content.width, lh),
                    FitToWidth(_smallL, _creditLines[i], content.width - 4f), _smallL);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Looks the key up in Eu4Zh first and then in TermsZh. If neither knows it, the key is
        /// returned unchanged, and a null or empty key gives a dash.
        /// </summary>
        private static string Zh(string key)
        {
            if (string.IsNullOrEmpty(key)) return "—";
            string v;
            if (Eu4Zh.TryGetValue(key, out v)) return v;
            v = TermsZh.Lookup(key);
            return v != null ? v : key;
        }

        /// <summary>
        /// Cuts to n characters and adds an ellipsis, so Trunc("abcdef", 3) gives "abc…". A string
        /// of n or fewer characters is returned as is, and null gives "".
        /// </summary>
        private static string Trunc(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }

        private void DrawBookPanel()
        {
            _dbgBookIn++;
            _hoverUI = true;
            // The library load and book order rebuild run on every frame. The name map is only
            // built while _nameMap is null, which StartObserver sets again.
            HistoryLibrary.Load();
            RebuildBookOrder();
            if (_nameMap == null) BuildNameMap();
            Rect r = new Rect(40f, 44f, Screen.width - 80, Screen.height - 88);
            _modalRect = r;
            Audit("book.box", r, "", _panel);
            GUI.Box(r, "", _panel);
            _dbgBookBox++;
            Era cur = _state.Time.CurrentEra;
            // The heading shows the document count, total line count and the era name, all taken
            // from the current game time.
            string heading = "史书 · 世界史资料库（" + HistoryLibrary.Docs.Count + " 篇 / " + HistoryLibrary.TotalLines + " 行）  当前时代：" + GameTime.EraName(cur);
            Rect titleR = new Rect(r.x + 14f, r.y + 8f, 880f, 26f);
            Audit("book.title", titleR, heading, _title);
            GUI.Label(titleR, heading, _title);
            if (GUI.Button(new Rect(r.x + r.width - ArmyMarkerWidth, r.y + 8f, 86f, 26f), "返回", _btn)) _showBook = false;
            string hint = "本时代分卷（★优先）：" + HistoryLibrary.EraRecommendation(cur);
            Rect subR = new Rect(r.x + 14f, r.y + 30f, r.width - ArmyDetailZoom, 20f);
            string subText = FitToWidth(_smallL, hint, subR.width);
            Audit("book.sub", subR, subText, _smallL);
            GUI.Label(subR, subText, _smallL);
            Rect filterBtn = new Rect(r.x + r.width - 240f, r.y + 8f, 130f, 26f);
            MarkHover(filterBtn);
            // Toggling the era filter also resets _bookOrderEra to int.MinValue, the same value
            // StartObserver writes.
            if (GUI.Button(filterBtn, _bookEraOnly ? "显示全部篇目" : "只看本时代", _btn))
            {
                _bookEraOnly = !_bookEraOnly;
                _bookOrderEra = int.MinValue;
            }
            // ---------- 左栏：篇目列表 ----------
            Rect listView = new Rect(r.x + 12f, r.y + 56f, 420f, r.height - 70f);
            GUI.Box(listView, "", _small);
            // Each entry takes a 26 px row, plus 8 px of padding at the bottom of the list.
            Rect listC = new Rect(0f, 0f, listView.width - 22f, _bookOrder.Count * 26f + 8f);
            _bookListScroll = GUI.BeginScrollView(listView, _bookListScroll, listC);
            for (int i = 0; i < _bookOrder.Count; i++)
            {
                int j = _bookOrder[i];
                HistoryDoc doc = HistoryLibrary.Docs[j];
                Rect rV = new Rect(2f, 4f + i * 26f, listC.width - 4f, 24f);
                Rect rC = new Rect(0f, i * 26f, listC.width, 26f);
                // _listItem is a shared style. Its colour is saved here and restored after the row
                // so one row's highlight does not spread to the next.
                Color old = _listItem.normal.textColor;
                // The open document is shown in brass; other documents tagged with the current era
                // are shown light cyan.
                if (j == _bookDoc) _listItem.normal.textColor = UiTheme.Brass;
                else if (doc.EraTag == (int)cur) _listItem.normal.textColor = new Color(0.75f, 0.95f, 1f);
                // A star marks the current era and a dot marks EraTag -1 (general); two spaces
                // keep other titles lined up. Titles are cut to 21 characters.
                string text = (doc.EraTag == (int)cur ? "★ " : (doc.EraTag == -1 ? "· " : "  ")) + Trunc(doc.Title, 21);
                Audit("book.item", rV, text, _listItem);
                if (RowButton("book.toc", rC, i.ToString(), rV, "篇目", text, _listItem))
                {
                    // Choosing a document also scrolls its body back to the top.
                    _bookDoc = j; _bookScroll = Vector2.zero;
                }
                _listItem.normal.textColor = old;
            }
            GUI.EndScrollView();

            // ---------- 右栏：检索 + 正文 ----------
            float rx = listView.xMax + 10f;
            float rw = r.xMax - 12f - rx;

            Rect searchR = new Rect(rx, r.y + 56f, rw, 26f);
            MarkHover(searchR);
            string ns = GUI.TextField(searchR, _bookSearch ?? "");
            // A search only runs when the text changed since the last frame, and it is capped at
            // 300 hits.
            if (ns != _bookSearch)
            {
                _bookSearch = ns;
                _bookHits = HistoryLibrary.Search(_bookSearch, 300);
            }
            GUI.Label(new Rect(rx, r.y + 86f, rw, 20f),
                _bookHits.Count > 0 ? "检索结果 " + _bookHits.Count + " 条（点击跳转）" : "在上方输入关键词，可检索全部资料", _small);

            // ---------- 有检索结果：只看结果 ----------
            if (_bookHits.Count > 0)
            {
                // While there are hits, the right column lists only those and returns early, so
                // the document body and mention chips are not drawn.
                Rect hitView = new Rect(rx, r.y + 108f, rw, r.height - 122f);
                MarkHover(hitView);
                Rect hitC = new Rect(0f, 0f, hitView.width - 22f, _bookHits.Count * ArmyMiniatureLimit + 10);
                _bookHitScroll = GUI.BeginScrollView(hitView, _bookHitScroll, hitC);
                for (int i = 0; i < _bookHits.Count; i++)
                {
                    HistoryHit h = _bookHits[i];
                    Rect rV = new Rect(2f, 4 + i * ArmyMiniatureLimit, hitView.width - 26f, 22f);
                    Rect rC = new Rect(0f, i * ArmyMiniatureLimit, hitView.width - 22f, 24f);
                    // A hit whose DocIndex is past the end of Docs shows an empty title.
                    string docT = h.DocIndex < HistoryLibrary.Docs.Count
                        ? HistoryLibrary.Docs[h.DocIndex].Title : "";
                    string text = "【" + Trunc(docT, 10) + "】" + Trunc(h.Text, 42);
                    if (RowButton("book.hits", rC, i.ToString(), rV, "检索项", text, _btn))
                    {
                        _bookDoc = h.DocIndex;
                        _bookHits.Clear();
                        _bookSearch = "";
                        _bookScroll = new Vector2(0f, Mathf.Max(0f, h.LineIndex * LineH - 60f));
                    }
                }
                GUI.EndScrollView();
                return;
            }
            // Returning here avoids indexing an empty Docs list in the clamp below.
            if (HistoryLibrary.Docs.Count == 0)
            {
                GUI.Label(new Rect(rx, r.y + 110f, rw, 40f), "未找到资料（请确认 Assets/StreamingAssets/history 下有 .md 文件）", _wrap);
                return;
            }
            // The clamp keeps a stale or out-of-range _bookDoc inside the current list.
            _bookDoc = Mathf.Clamp(_bookDoc, 0, HistoryLibrary.Docs.Count - 1);
            var openDoc = HistoryLibrary.Docs[_bookDoc];

            Rect body = new Rect(rx, r.y + 108f, rw, r.height - 122f);
            MarkHover(body);
            float contentH = openDoc.Lines.Length * LineH + 20f;

            // ==== 记录本页篇幅里的势力名（原样字面匹配）====
            //     只扫可见范围，滚动时顺带更新
            int firstVis = Mathf.Max(0, Mathf.FloorToInt(_bookScroll.y / LineH) - 1);
            // The scanned range starts one line above the scroll position and adds two lines after
            // the visible count. With scroll.y 400 and LineH 20, firstVis is 19.
            int linesFit = Mathf.CeilToInt((body.height - 30f) / LineH) + 2;
            int lastVis = Mathf.Min(openDoc.Lines.Length - 1, firstVis + linesFit);
            CollectMentions(_bookDoc, firstVis, lastVis);

            // EraTag equal to the current era counts as this era, -1 counts as general, and
            // anything else counts as another era.
            string how = openDoc.EraTag == (int)cur ? "（★本时代）" : openDoc.EraTag == -1 ? "（通用）" : "（其他时代）";
            GUI.Label(new Rect(rx, r.y + 86f, rw, 20f),
                "《" + Trunc(openDoc.Title, 30) + "》" + how + "   段落内提及的地图势力（点击定位）：", _small);

            float chipY = r.y + 108f;
            float cx = rx;
            if (_mentions.Count == 0)
            {
                GUI.Label(new Rect(rx + 2f, chipY, rw, 18f), "（本段未提及当前地图上的势力）", _small);
            }
            else
            {
                for (int m = 0; m < _mentions.Count; m++)
                {
                    // Mentions that no longer resolve to a nation on the map are skipped.
                    Nation mn = _map.GetNation(_mentions[m]);
                    if (mn == null) continue;
                    // Each chip is as wide as its text plus 22 px. When a chip would pass the
                    // right edge it wraps to a new row 26 px lower.
                    float cw = _btn.CalcSize(new GUIContent(mn.NameZh)).x + 22f;
                    // chipY starts at body.y, so the break stops drawing once a third row would
                    // begin. At most two rows of chips are shown.
                    if (cx + cw > rx + rw) { cx = rx; chipY += 26f; if (chipY > body.y + 26f) break; }
                    Rect cr = new Rect(cx, chipY, cw, 22f);
                    MarkHover(cr);
                    if (GUI.Button(cr, mn.NameZh, _btn)) CenterOnNation(_mentions[m]);
                    cx += cw + 4f;
                }
            }

            // 正文区从 chip 行下方开始
            float bodyY = chipY + 26f;
            // The document view starts below the last chip row, so its height shrinks when the
            // chips wrap.
            Rect docView = new Rect(rx, bodyY, rw, r.yMax - 12f - bodyY);
            MarkHover(docView);
            _bookScroll = GUI.BeginScrollView(docView, _bookScroll, new Rect(0f, 0f, rw - 22f, contentH));
            // Only the visible lines, with a small margin, are laid out, using the scroll value
            // just returned. The line range is measured against docView rather than body.
            int f = Mathf.Max(0, Mathf.FloorToInt(_bookScroll.y / LineH) - 1);
            int n = Mathf.CeilToInt(docView.height / LineH) + 2;
            int last = Mathf.Min(openDoc.Lines.Length - 1, f + n);
            for (int i = f; i <= last; i++)
            {
                Rect rV = new Rect(4f, i * LineH, rw - 26f, LineH);
                Rect rC = new Rect(0f, i * LineH, rw - 22f, LineH);
                Audit("book.line", rV, openDoc.Lines[i], _book);
                RowLabel("book.lines", rC, i.ToString(), rV, "正文行", openDoc.Lines[i], _book);
            }
            GUI.EndScrollView();
        }

        private void DrawStartScreen()
        {
            // Enter is handled before anything is drawn.
            if (Event.current != null && Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return || (int)Event.current.keyCode == 271))
            {
                // If the year field has focus, or its text differs from the current year label,
                // Enter parses and applies the year and then stops. Otherwise it starts observing,
                // starts with the selected nation, or selects the first playable nation.
                if (GUI.GetNameOfFocusedControl() == "openingYear" ||
                    (_yearEdit != null && _yearEdit != StartCalendar.Label(OpeningYear)))
                {
                    int yy;
                    // The era of the current OpeningYear is passed to the parser as its second
                    // argument.
                    if (StartCalendar.Parse(_yearEdit, (int)GameTime.EraForYear(OpeningYear), out yy))
                        SelectYear(yy);
                    // Using the event stops other controls from also reacting to this key press.
                    Event.current.Use();
                    return;
                }
                else if (_historicalMode)
                    StartObserver();
                else if (_startSel != null) StartGameWith(_startSel);
                else if (_playable.Count > 0)
                {
                    _startSel = _playable[0];
                    // The first press only selects a nation, so a second Enter is needed to start.
                    Feed("已选中 " + _startSel.NameZh + "，再按一次回车开始。");
                }
            }
            _hoverUI = true;
            // 面板最宽 1400；小屏两侧至少保留 30px 边距。
            float panelW = Mathf.Min(1400f, Screen.width - 60f);
            Rect panel = new Rect((Screen.width - panelW) * 0.5f, 22f, panelW, Screen.height - 44f);
            Audit("start.panel", panel, "", _panel);
            GUI.Box(panel, "", _panel);
            Rect header = new Rect(panel.x + 18f, panel.y + 10f, 520f, 30f);
            Audit("start.title", header, "历史长河 · 真实世界地图", _title);
            GUI.Label(header, "历史长河 · 真实世界地图", _title);
            string mapNote = "陆地省份 " + _map.LandProvinceIds.Count + "   当前年代 " + StartLabel +
                "   版图取自所选年份的省份归属表" + (_historicalMode ? "   旁观模式" : "   可选势力 " + _playable.Count);
            Rect mapNoteRect = new Rect(panel.x + 18f, panel.y + 40f, panel.width - 370f, 44f);
            Audit("start.info", mapNoteRect, mapNote, _wrap);
            GUI.Label(mapNoteRect, mapNote, _wrap);
            if (GUI.Button(new Rect(panel.x + 18f, panel.y + 92f, 124f, 32f), "新手教程", _btn))
            { _helpTab = 0; _showHelp = true; }
            if (GUI.Button(new Rect(panel.x + 150f, panel.y + 92f, 124f, 32f), "显示设置", _btn))
            { _helpTab = 1; _showHelp = true; }
            Rect realBtn = new Rect(panel.x + panel.width - 340f, panel.y + 10f, 152f, ArmyMarkerHeight); MarkHover(realBtn);
            // Both mode buttons share _btn. The active mode's label is tinted brass and the colour
            // is restored after each button.
            Color realBtnOld = _btn.normal.textColor;
            if (_historicalMode) _btn.normal.textColor = UiTheme.Brass;
            // GUI.Button comes first in the condition, so the button is always drawn; a click only
            // acts when it changes the mode.
            if (GUI.Button(realBtn, "史实旁观模式", _btn) && !_historicalMode)
            {
                _historicalMode = true;
                // The year is applied again before ApplyMode, so the mode switch refreshes names
                // and history for that year.
                SelectYear(OpeningYear);
                ApplyMode();
            }
            _btn.normal.textColor = realBtnOld;

            Rect sandBtn = new Rect(panel.x + panel.width - 182f, panel.y + 10f, 152f, ArmyMarkerHeight); MarkHover(sandBtn);
            if (!_historicalMode) _btn.normal.textColor = UiTheme.Brass;
            if (GUI.Button(sandBtn, "沙盒乱斗模式", _btn) && _historicalMode)
            {
                _historicalMode = false;
                SelectYear(OpeningYear);
                ApplyMode();
            }
            _btn.normal.textColor = realBtnOld;

            // 开关独立排列，避免把筛选状态挤进标题按钮文字。

            Rect foreign = new Rect(panel.x + panel.width - 340f, panel.y + 40f, 152f, 24f); MarkHover(foreign);
            // These toggles are drawn even when _state is null, but only change anything when it
            // exists. GameSettings.Capture stores each new value.
            if (GUI.Button(foreign, _state != null && _state.ShowForeignInfo ? "他国信息 开" : "他国信息 关", _btn) && _state != null)
            { _state.ShowForeignInfo = !_state.ShowForeignInfo; GameSettings.Capture(_state); }
            GUI.Label(new Rect(panel.x + panel.width - 182f, panel.y + 42f, 170f, 20f), _historicalMode ? "史实：AI 只做史料记载的事" : "沙盒：AI 随机行动", _small);

            Rect notice = new Rect(panel.x + panel.width - 340f, panel.y + 66f, 152f, 24f); MarkHover(notice);
            if (GUI.Button(notice, _state != null && _state.ShowGlobalNotices ? "开局提示 弹出" : "开局提示 屏蔽", _btn) && _state != null)
            { _state.ShowGlobalNotices = !_state.ShowGlobalNotices; GameSettings.Capture(_state); }
            GUI.Label(new Rect(panel.x + panel.width - 182f, panel.y + 68f, 170f, 20f), _historicalMode && _state != null && _state.ShowGlobalNotices ? "事件/提示会弹窗" : "游戏内通知走底部提示栏", _small);

            Rect ev = new Rect(panel.x + panel.width - 340f, panel.y + 92f, 152f, 24f); MarkHover(ev);
            // In sandbox mode the history event switch is replaced by a plain label and cannot be
            // changed.
            if (!_historicalMode) GUI.Label(ev, "历史事件 · 沙盒不弹出", _small);
            else if (GUI.Button(ev, _state != null && _state.ShowHistoryEvents ? "历史事件 显示" : "历史事件 屏蔽", _btn) && _state != null)
            { _state.ShowHistoryEvents = !_state.ShowHistoryEvents; GameSettings.Capture(_state); }
            GUI.Label(new Rect(panel.x + panel.width - 182f, panel.y + 94f, 170f, 20f), _historicalMode && _state != null && _state.ShowHistoryEvents ? "按年份弹出史实事件" : "只在【史书】中查阅", _small);

            float x = panel.x + 18f;
            // The calendar fills the band from y + 130 to y + 218, where the rest of the layout
            // begins.
            DrawOpeningCalendar(x, panel.y + 130f, panel.width - 36f);
            float y = panel.y + 218f;
            // Whenever the typed year fails to parse or differs from OpeningYear, drawing stops
            // here, so the nation list waits until the year is applied.
            if (_yearEdit != null && (!StartCalendar.Parse(_yearEdit, (int)GameTime.EraForYear(OpeningYear), out int pending) || pending != OpeningYear)) return;

            if (_historicalMode)
            {
                // The observer notes box is at least 130 px high, even when there is little space
                // left below.
                Rect notes = new Rect(x, y, panel.width - 36f, Mathf.Max(130f, panel.yMax - y - 14f));
                GUI.Box(notes, "", _panel);
                GUI.Label(new Rect(x + 24f, y + 18f, notes.width - 48f, 30f), "观察历史 · 无需选择国家", _title);
                GUI.Label(new Rect(x + 24f, y + 58f, notes.width - 48f, 80f), "从所选年代开始观看历史演变。所有国家均按史料参与历史进程。\n可以查看省份、国家和史书，暂停、加速或移动地图；不能征兵、科研、宣战或改变归属。", _wrap);
                Rect watch = new Rect(x + 24f, notes.yMax - 48f, notes.width - 48f, 34f); MarkHover(watch);
                if (GUI.Button(watch, "开始旁观 · " + StartLabel, _btn)) StartObserver();
                return;
            }

            GUI.Label(new Rect(x, y + 4f, 44f, 20f), "搜索：", _small);
            _search = GUI.TextField(new Rect(x + 48f, y, 230f, 26f), _search ?? "");
            Rect sortBtn = new Rect(x + 286f, y, 96f, 26f); MarkHover(sortBtn);
            // Changing the sort order rebuilds the playable list at once.
            if (GUI.Button(sortBtn, _sortByName ? "按名称" : "按规模", _btn)) { _sortByName = !_sortByName; RebuildPlayable(); }
            Rect randBtn = new Rect(x + 388f, y, 70f, 26f); MarkHover(randBtn);
            // A random pick only happens when there is at least one playable nation.
            if (GUI.Button(randBtn, "随机", _btn) && _playable.Count > 0) _startSel = _playable[UnityEngine.Random.Range(0, _playable.Count)];
            y += 34f;

            float listW = Mathf.Min(900f, panel.width * 0.58f);
            Rect view = new Rect(x, y, listW, panel.yMax - y - 14f);
            // Two columns need at least 530 px: a 1400 panel gives listW = min(900, 812) = 812 and
            // two columns.
            int cols = listW >= 530f ? 2 : 1;
            // Rows are rounded up: 5 matches in 2 columns give 3 rows, or 3 * 58 + 18 = 192 px.
            // Zero matches still reserve one row.
            Rect content = new Rect(0f, 0f, listW - 20f, ((Mathf.Max(1, FilteredCount()) + cols - 1) / cols) * 58f + 18f);
            startScroll = GUI.BeginScrollView(view, startScroll, content);
            int idx = 0;
            // Matching is a case-insensitive substring test on NameZh. idx counts only matches, so
            // filtered nations fill the grid without gaps.
            string ql = (_search ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < _playable.Count; i++)
            {
                Nation n = _playable[i];
                if (n == null) continue;
                if (ql.Length > 0 && n.NameZh.ToLowerInvariant().IndexOf(ql) < 0) continue;
                int col = idx % cols, row = idx / cols;
                float colW = (listW - 20f) / cols;
                float nameW = colW - 64f;
                Rect r = new Rect(col * colW + 56f, row * 58f, nameW, 46f);      // 按钮
                // The row id joins the grid position and the nation Id.
                string rowId = idx.ToString() + ":" + n.Id;
                Rect container = new Rect(col * colW, row * 58f, colW, 58f);
                RowFlag("start.nations", container, rowId,
                    new Rect(col * colW + 6f, row * 58f + 5f, 44f, 36f), "旗", n.Id, n);
                Color oldc = _listItem.normal.textColor;
                if (_startSel == n) _listItem.normal.textColor = UiTheme.Brass;
                // The label is the name followed by the count of owned provinces, fitted to the
                // button width minus 22 px.
                string label = FitToWidth(_listItem, n.NameZh + " " + n.OwnedProvinceIds.Count.ToString(), nameW - 22f);
                Audit("start.nation", r, label, _listItem);
                if (RowButton("start.nations", container, rowId, r, "国名按钮", label, _listItem))
                {
                    _startSel = n;
                }
                _listItem.normal.textColor = oldc;
                idx++;
            }
            GUI.EndScrollView();

            float infoX = x + listW + 12f;
            float infoW = panel.xMax - 18f - infoX;
            Rect info = new Rect(infoX, y, infoW, panel.yMax - y - 14f); MarkHover(info);
            GUI.Box(info, "", _small);
            if (_startSel != null)
            {
                DrawFlag(new Rect(info.x + 14f, info.y + 14f, 64f, 42f), _startSel.Id, _startSel);
                Rect titleRect = new Rect(info.x + 88f, info.y + 12f, infoW - ArmyMarkerWidth, 26f);
                string selectedName = FitToWidth(_title, _startSel.NameZh, titleRect.width - 8f);
                Audit("start.selName", titleRect, selectedName, _title);
                GUI.Label(titleRect, selectedName, _title);
                GUI.Label(new Rect(info.x + 88f, info.y + 38f, infoW - ArmyMarkerWidth, 20f), _startSel.NameEn, _small);
                GUI.Label(new Rect(info.x + 14f, info.y + 68f, infoW - ArmyMarkerHeight, 20f), "省份 " + _startSel.ProvinceCount + "   军力 " + _startSel.Army + "   已掌握科技 " + _startSel.TechMask.Count + " 项", _small);
                Province cap = _map.GetProvinceById(_startSel.CapitalProvinceId);
                // Without a resolvable capital, the first owned province is shown instead.
                if (cap == null && _startSel.OwnedProvinceIds.Count > 0) cap = _map.GetProvinceById(_startSel.OwnedProvinceIds[0]);
                GUI.Label(new Rect(info.x + 14f, info.y + 90f, infoW - ArmyMarkerHeight, 20f), "首都 " + (cap != null ? _map.ProvLabel(cap.Id) : "—"), _small);
                GUI.Label(new Rect(info.x + 14f, info.y +  112f, infoW - ArmyMarkerHeight, 20f), "政体 " + (string.IsNullOrEmpty(_startSel.Government) ? "—" : _startSel.Government) + (string.IsNullOrEmpty(_startSel.CultureGroup) ? "" : "   文化 " + _startSel.CultureGroup), _small);
                // The intro scroll returns to the top whenever a different nation is selected.
                if (_introNation != _startSel) { _introNation = _startSel; _introScroll = Vector2.zero; }
                string intro = OpeningTechnology.Describe(_startSel, _map, GameTime.EraForYear(OpeningYear)) + "\n\n" + BuildNationIntro(_startSel);
                float introW = infoW - 50f;
                // The full wrapped height is measured first so the intro scrolls inside the card.
                // The start button keeps its place at the bottom.
                float introH = _wrap.CalcHeight(new GUIContent(intro), introW);
                // 简介内部滚动，开始按钮固定在信息卡底部，小窗口下不会被推出可视区域。
                Rect introView = new Rect(info.x + 14f, info.y + 138f, infoW - ArmyMarkerHeight, Mathf.Max(1f, info.height - 194f));
                _introScroll = GUI.BeginScrollView(introView, _introScroll,
                    new Rect(0f, 0f, introW, introH));
                GUI.Label(new Rect(0f, 0f, introW, introH),
                    intro,
                    _wrap);
                GUI.EndScrollView();
                // 按钮放不下完整标签时只显示「开始游戏」
                float buttonW = infoW - ArmyMarkerHeight;
                string actionLabel = "开始游戏 · " + _startSel.NameZh;
                // When the name does not fit beside the start text, only the start text is used.
                if (_btn.CalcSize(new GUIContent(actionLabel)).x + 20f > buttonW)
                    actionLabel = "开始游戏";
                Rect go = new Rect(info.x + 14f, info.yMax - 48f, buttonW, 34f);
                Audit("start.startBtn", go, actionLabel, _btn);
                if (GUI.Button(go, actionLabel, _btn)) StartGameWith(_startSel);
            }
            else GUI.Label(new Rect(info.x + 14f, info.y + 14f, infoW - ArmyMarkerHeight, 120f), "先选时代，再拖动年份或输入年份并应用。公元前年份可输入负数。\n\n选好国家后，从该年的疆域开始。科技可跨时代研究，回放按年记录本局变化。", _wrap);
        }

        // ================================================================
        //  切换模式（史实 ⇄ 乱斗）
        // ================================================================
        private void ApplyMode()
        {
            // 切换模式时回到政治图层。
            if (_mapRenderer != null && _strategyLayer != StrategyLayer.None) SelectStrategyLayer(StrategyLayer.None);
            // Writes _historicalMode into the state, the map and GameSettings, sets AIAggression
            // to 1.0 for history or 1.8 for sandbox, and reapplies the historical vassals and
            // diplomacy. If _state is null it returns after the layer switch.
            Debug.Log("[MODE] 1 进入");
            if (_state == null) { Debug.Log("[MODE] 1b state 为空，返回"); return; }
            Debug.Log("[MODE] 2 写 HistoricalMode(" + _historicalMode + ")");
            _state.HistoricalMode = _historicalMode;
            _map.SandboxNationNames = !_historicalMode;
            // SandboxNationNames is set before the names are refreshed for the current year, so
            // the refresh already uses the new mode.
            _map.RefreshNationNamesForYear(_state.Time.Year);
            Debug.Log("[MODE] 3 写 AIAggression");
            _state.AIAggression = _historicalMode ? 1.0f : 1.8f;
            Debug.Log("[MODE] 4 写 GameSettings.HistoricalMode");
            GameSettings.HistoricalMode = _historicalMode;
            _state.ApplyHistoricalVassals(true);
            _state.Diplomacy.ApplyHistoricalDiplomacy(true);
            Debug.Log("[MODE] 5 调 Feed");
            // The history counts show 0 when no history table is loaded.
            Feed(_historicalMode
                ? "史实旁观模式：不控制任何国家；AI 只执行史料记载的外交/战争/扩张（本表共 " +
                  (_state.History != null ? _state.History.ActCount : 0) + " 条，覆盖 " +
                  (_state.History != null ? _state.History.ActYearCount : 0) + " 个年份）；史料未记载的年份，AI 不会自作主张。"
                : "沙盒乱斗模式：时间线已冻结在开局年，AI 将随机自由开战、吞并、成立新政权（不受史料约束）。");
            Debug.Log("[MODE] 6 完成");
        }

        /// <summary>
        /// Builds a text of a few lines: names and Id, then size and capital, then army, tech
        /// stage, treasury, government and culture, then overlord and vassals, then a closing hint
        /// about Diplomacy and regime decisions. The result is capped at 300 characters.
        /// </summary>
        private string BuildNationIntro(Nation n)
        {
            if (n == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append("「").Append(n.NameZh).Append("」（").Append(n.Id).Append("）");
            // The English name follows after an ideographic space, and only when it differs from
            // the Chinese name.
            if (!string.IsNullOrEmpty(n.NameEn) && n.NameEn != n.NameZh) sb.Append("\u3000").Append(n.NameEn);
            sb.Append("\n");
            Province cap = _map.GetProvinceById(n.CapitalProvinceId);
            if (cap == null && n.OwnedProvinceIds.Count > 0) cap = _map.GetProvinceById(n.OwnedProvinceIds[0]);
            sb.Append("开局占有 ").Append(n.ProvinceCount).Append(" 个省份");
            if (cap != null) sb.Append("，首都 ").Append(_map.ProvLabel(cap.Id));
            sb.Append("。\n");
            sb.Append("军力 ").Append(n.Army).Append("\u3000")
              .Append(TechnologyTree.StageName((Era)(n.TechLevel - 1))).Append("\u3000国库 ").Append(n.Treasury.ToString("0"));
            if (!string.IsNullOrEmpty(n.Government)) sb.Append("\u3000政体 ").Append(n.Government);
            if (!string.IsNullOrEmpty(n.CultureGroup)) sb.Append("\u3000文化 ").Append(Zh(n.CultureGroup));
            sb.Append("。\n");
            if (n.OverlordTag.Length > 0)
            {
                Nation lord = _map.GetNation(n.OverlordTag);
                // When the overlord tag does not resolve to a nation, the raw tag is shown.
                sb.Append("它是「").Append(lord != null ? lord.NameZh : n.OverlordTag).Append("」的附庸国。");
            }
            // The vassal count is 0 when there is no game state.
            int vassalCount = _state != null ? _state.VassalsOf(n.Id).Count : 0;
            if (vassalCount > 0) sb.Append("它拥有 ").Append(vassalCount).Append(" 个附庸国。");
            if (n.FormedTag.Length > 0)
                sb.Append("该政权已演变为「").Append(n.FormedTag).Append("」。");
            sb.Append("\n");
            sb.Append("可在【外交】缔结同盟、联姻、签约与宣战；在【政权决策】中满足条件即可成立新的政权。");
            string intro = sb.ToString();
            // A 350-character intro becomes its first 299 characters plus an ellipsis, 300 in all.
            if (intro.Length > 300) intro = intro.Substring(0, 299) + "…";
            return intro;
        }

        // 史实旁观模式
        private void StartObserver()
        {
            // The order matters here: the mode flags are set, the year starts, the mode is
            // applied, and then observer mode is set, before the first replay frame is recorded
            // and the panels close.
            if (_state == null) return;
            _historicalMode = true;
            _state.HistoricalMode = true;
            _state.StartAtYear(OpeningYear);
            ApplyMode();
            _state.SetObserver();
            _state.Replay.Record(_state);
            CloseAllPanels();
            _currentEvent = null;
            // Starting in the last year of the record marks the game end as already fired and
            // dismissed, and sets speed index 0 so the map opens paused.
            bool ended = _state.Time.Year == _state.HistoricalEndYear;
            _state.GameEndFired = ended;
            _state.GameEndDismissed = ended;
            _inGame = true;
            _selProvId = 0;
            _selNationId = "";
            // After a later pause, play resumes at speed index 2.
            _speedBeforePause = 2;
            _speedIndex = ended ? 0 : 2;
            // Clearing _nameMap makes the book build a new name map the next time it is drawn.
            _nameMap = null;
            _bookOrderEra = int.MinValue;
            _showNationNames = GameSettings.ShowNationNames;
            // The camera goes back to the origin with zoom 400.
            _camPos.x = 0; _camPos.y = 0; _zoom = 400f;
            Feed(ended
                ? _state.Time.DisplayYear + "是史料末年。地图已暂停，可点选省份查看归属。"
                : "进入史实旁观模式 · " + _state.Time.DisplayYear);
        }
    }
}

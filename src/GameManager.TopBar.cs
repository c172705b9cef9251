/*
 * Draws part of the map screen in Unity's immediate-mode GUI and holds the helpers behind it: the
 * top bar, the settings card, the floating notice, camera centring, history-book ordering, finding
 * names in chronicle text, and nation label placement. DrawTopBar passes a running right edge by
 * ref through TopBarButton and the speed buttons, then fits the name, date and summary rows into
 * the space that is left. CollectMentions matches chronicle lines against a list that BuildNameMap
 * builds on first use. Nation labels use RefreshLabelPositions for anchors, NationLabelFontSize
 * for size, GetNationLabelText for cached wrapped text, and TryNationLabel with LabelSpace to
 * avoid overlaps. GetNationLabelText and TryNationLabel both set the shared _mapName style's
 * fontSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        // Draws a 16 px icon at the left edge of a button; narrow buttons get none.
        void DrawButtonIcon(Rect button, string iconName)
        {
            // Below 52 px the method returns before any drawing, so GUI.color is left untouched.
            if (button.width < 52f) return;
            Texture2D icon = AssetProvider.Icon(iconName);
            if (icon == null) return;
            const float iconSize = 16f;
            GUI.color = new Color(1f, 1f, 1f, 0.85f);
            GUI.DrawTexture(new Rect(button.x + 4f, button.y + (button.height - iconSize) / 2f, iconSize, iconSize), icon, ScaleMode.ScaleToFit, true);
            // GUI.color is global IMGUI state, so it is reset here; otherwise every later control
            // would inherit the 0.85 alpha.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Builds the name-to-Id list from two sources: nation definitions first, then
        /// ChineseNations aliases. Only nations that own at least one province when the list is
        /// built are included. An alias whose key is already present is skipped, so a definition
        /// name takes priority over an alias with the same text.
        /// </summary>
        void BuildNameMap()
        {
            // Map Chinese name -> nation Id, longest name first, so 贺拔氏(贺拔) never half-matches.
            _nameMap = new List<KeyValuePair<string, string>>();
            foreach (var def in GameData.Nations)
            {
                if (_map.GetNation(def.Id) is Nation nat && nat.OwnedProvinceIds.Count > 0)
                    _nameMap.Add(new KeyValuePair<string, string>(def.NameZh, def.Id));
            }
            foreach (var pair in GameData.ChineseNations)
            {
                if (_map.GetNation(pair.Value) is Nation nat && nat.OwnedProvinceIds.Count != 0)
                {
                    bool dup = false;
                    for (int i = 0; i < _nameMap.Count; i++) if (_nameMap[i].Key == pair.Key) { dup = true; break; }
                    if (!dup) _nameMap.Add(new KeyValuePair<string, string>(pair.Key, pair.Value));
                }
            }
            // CollectMentions tests every key on its own with IndexOf. Longest-first order
            // therefore decides which Ids are added first within a line, and so which ones reach
            // the ten-entry cap.
            _nameMap.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
        }

        // Collects up to ten nations named in a chapter's line range; the result is cached
        // against the last (doc, from, to) key so names are looked up once, not once per repaint.
        void CollectMentions(int docIndex, int from, int to)
        {
            // The key is stored before the index is validated, so repeating a call with an
            // out-of-range document returns at once and leaves the list empty.
            if (_mentionsDoc == docIndex && _mentionsFrom == from && _mentionsTo == to) return;
            _mentionsDoc = docIndex; _mentionsFrom = from; _mentionsTo = to;
            _mentions.Clear();
            // The name map is built lazily here, on the first lookup.
            if (_nameMap == null) BuildNameMap();
            if (docIndex < 0 || docIndex >= HistoryLibrary.Docs.Count) return;
            var lines = HistoryLibrary.Docs[docIndex].Lines;
            if (from < 0) from = 0;
            if (to > lines.Length - 1) to = lines.Length - 1;
            // A nation named by two aliases, or on several lines, is listed only once.
            var seen = new HashSet<string>();
            for (int i = from; i <= to; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                for (int n = 0; n < _nameMap.Count; n++)
                {
                    if (line.IndexOf(_nameMap[n].Key, StringComparison.Ordinal) < 0) continue;
                    if (seen.Add(_nameMap[n].Value)) _mentions.Add(_nameMap[n].Value);
                    // Returning here ends the whole scan, not just the current line.
                    if (_mentions.Count >= 10) return;
                }
            }
        }

        void CenterOnNation(string tag)
        {
            var nat = _map.GetNation(tag);
            if (nat == null) return;
            var prov = _map.GetProvinceById(nat.CapitalProvinceId);
            // If the capital Id does not resolve to a province, the first owned province is used
            // instead.
            if (prov == null && nat.OwnedProvinceIds.Count > 0) prov = _map.GetProvinceById(nat.OwnedProvinceIds[0]);
            if (prov == null) return;
            // Converts the province's grid cell centre into camera space, with the origin at the
            // grid centre and y flipped. Example: GridW 200 and Cx 99 give x = 99.5 - 100 = -0.5.
            // GridH 100 and Cy 10 give y = 50 - 10.5 = 39.5.
            _camPos.x = prov.Cx + 0.5f - _map.GridW * 0.5f;
            _camPos.y = _map.GridH * 0.5f - (prov.Cy + 0.5f);
            // This only lowers _zoom when it is above 70. A smaller zoom is kept.
            _zoom = Mathf.Min(_zoom, 70f);
            _selProvId = prov.Id; _selNationId = tag;
            Feed("已定位到 " + nat.NameZh + " 的首都： " + _map.ProvLabel(prov.Id));
        }

        void RebuildBookOrder()
        {
            int e = (int)_state.Time.CurrentEra;
            // The list is rebuilt when the era changes or its length differs from the document
            // count. In era-only mode it usually holds fewer entries than there are documents, so
            // it is rebuilt on every call.
            if (_bookOrderEra == e && _bookOrder.Count == HistoryLibrary.Docs.Count) return;
            _bookOrderEra = e;
            _bookOrder.Clear();
            // "Current era" = books dated to our era (or undated modules).
            for (int i = 0; i < HistoryLibrary.Docs.Count; i++) if (HistoryLibrary.Docs[i].EraTag == e) _bookOrder.Add(i);
            for (int i = 0; i < HistoryLibrary.Docs.Count; i++) if (HistoryLibrary.Docs[i].EraTag == -1) _bookOrder.Add(i);
            if (!_bookEraOnly)
                for (int i = 0; i < HistoryLibrary.Docs.Count; i++)
                {
                    int t = HistoryLibrary.Docs[i].EraTag;
                    if (t != e && t != -1) _bookOrder.Add(i);
                }
        }

        void DismissHistoryEvent()
        {
            _currentEvent = null;
            // Uses unscaled time, so the 30-second delay still runs out while Time.timeScale is
            // zero.
            _historyResumeAt = Time.unscaledTime + 30f;
        }

        // Floating notice. Transient _feedback messages always paint; the persistent
        // _state.LastNotice slot is suppressed while a Feed() notice is showing and while a modal
        // panel covers the map.
        void DrawFeedback()
        {
            // A transient message needs both a running timer and non-empty text.
            bool transient = _feedbackT > 0f && !string.IsNullOrEmpty(_feedback);
            bool modal = MapInputModal;
            if (modal && !transient) return;
            // Hold an engine notice for a short dwell before a newer one may replace it.
            if (!transient)
            {
                // A newer engine notice replaces the visible one only after the 8-second dwell has
                // passed. Any notice that is overwritten in LastNotice during the dwell is never
                // shown.
                if (Time.unscaledTime >= _noticeChangeAt && _state.LastNotice != _visibleNotice)
                {
                    _visibleNotice = _state.LastNotice;
                    _noticeChangeAt = Time.unscaledTime + 8f;
                }
            }
            var msg = transient ? _feedback : _visibleNotice;
            // When there is no notice, the map-name diagnostic text is shown instead.
            if (string.IsNullOrEmpty(msg)) msg = _mapNameDiag;
            if (string.IsNullOrEmpty(msg)) return;
            // In game, center the bar in the clear span between the province panel and the strategy button.
            float left = 12f, right = Screen.width - 12f;
            if (!modal && _inGame)
            {
                left = ProvincePanelRect().xMax + 8f;
                var strategyButton = StrategyButtonRect();
                if (strategyButton.width > 0f) right = strategyButton.xMin - 8f;
            }
            // The bar is at most 600 px wide and is skipped if the free span leaves 20 px or less.
            float w = Mathf.Min(600f, right - left); if (w <= 20f) return;
            // The bar is centred on the screen and then clamped into the free span. Because w
            // never exceeds right - left, the clamp range is never inverted. Example: screen 1920,
            // left 400, right 1700 gives w 600, centred x 660, which is kept. If left were 800, x
            // would be clamped to 800.
            float bx = Mathf.Clamp((Screen.width - w) * 0.5f, left, right - w);
            // Under a modal panel the bar sits at the top of the screen; otherwise it sits 46 px
            // above the bottom.
            var r = new Rect(bx, modal ? 5f : Screen.height - 46f, w, 30f);
            GUI.Box(r, "", _small);
            var inner = new Rect(r.x + 10f, r.y, r.width - 20f, r.height);
            // Line breaks become spaces, so the message stays on the bar's single 30 px line.
            GUI.Label(inner, FitToWidth(_smallL, msg.Replace('\r', ' ').Replace('\n', ' '), inner.width), _smallL);
        }

        /// <summary>
        /// The height is the value DrawTopBar stored last, so a call made before DrawTopBar in a
        /// frame sees the previous frame's height.
        /// </summary>
        Rect MapTopBarRect() => new Rect(0f, 0f, Screen.width, _mapTopBarHeight);

        // Top bar: flag, name and date, right-anchored panel buttons and speed controls, an era summary
        // row with the player's key figures, and a vassal row when there are vassals.
        // Narrow screens put the panel buttons on a second row above the summary.
        void DrawTopBar()
        {
            var player = _state.Player;
            var vassals = player != null ? _state.VassalsOf(player.Id) : null;
            bool vassalLine = vassals != null && vassals.Count > 0;
            bool compactTop = Screen.width < 1670;
            float summaryTop = compactTop ? 82f : 44f;
            // Example heights: a wide screen with no vassals gives 44 + 29 = 73. A compact screen
            // with vassals gives 82 + 29 + 24 = 135.
            _mapTopBarHeight = summaryTop + 29f + (vassalLine ? 24f : 0f);
            var bar = MapTopBarRect();
            float barH = bar.height;
            GUI.Box(bar, "", _panel);
            UiTheme.BrassRule(new Rect(0f, barH - 3f, Screen.width, 3f));
            if (!_state.IsObserver) DrawFlag(new Rect(8, 7f, 34f, 24f), _state.PlayerNationId, player);
            string name = _state.IsObserver ? "历史旁观" : player != null ? player.NameZh : null;
            // This name-and-date string is passed only to Audit. The drawn label is built
            // separately below so that it can be fitted to the available width.
            string nameAndDate = name + "   " + _state.Time.DisplayDate;
            // Permanent controls are right anchored; in fullscreen they stop short of the restore button.
            _rowCtl.Clear();
            _rowCtlTag.Clear();
            float hitWall;
            if (Screen.fullScreen && FullscreenRestoreRect.width > 0f)
            {
                hitWall = FullscreenRestoreRect.xMin - 6f;
            }
            else
            {
                hitWall = Screen.width - 8f;
            }
            // In compact mode the panel buttons use the full width on the lower toolbar row. The
            // edge is then reset to hitWall for the permanent controls on the top row.
            float buttonRight = compactTop ? Screen.width - 8f : hitWall;
            // Each TopBarButton call reads this row position, so it must be set before the buttons
            // for that row are drawn.
            _toolbarY = compactTop ? 43f : 5f;
            TopBarButton(ref buttonRight, "设置", 54f, () => OpenOnly("settings"));
            TopBarButton(ref buttonRight, "存读档", 64f, () => ToggleOnly("saves"));
            if (_state.IsObserver)
                TopBarButton(ref buttonRight, _state.ShowHistoryEvents ? "事件·开" : "事件·关", 70f,
                    () => { _state.ShowHistoryEvents = !_state.ShowHistoryEvents; GameSettings.Capture(_state); });
            else TopBarButton(ref buttonRight, "事件设置", 72f, () => OpenCabinet(DevelopmentPage.Events));
            TopBarButton(ref buttonRight, "城池", 52f, ToggleCity);
            TopBarButton(ref buttonRight, "回放", 52f, BeginReplay);
            if (!_state.IsObserver)
            {
                TopBarButton(ref buttonRight, "委托", 52f, () => ToggleOnly("delegate"));
                TopBarButton(ref buttonRight, "人物", 52f, OpenPeople); TopBarButton(ref buttonRight, "科技", 52f, () => OpenOnly("tech"));
                TopBarButton(ref buttonRight, "政权决策", 72f, () => ToggleOnly("form"));
            }
            TopBarButton(ref buttonRight, _state.IsObserver ? "国家资料" : "外交", 54f, () => ToggleOnly(_state.IsObserver ? "nationInfo" : "diplo"));
            if (compactTop) buttonRight = hitWall;
            _toolbarY = 5f;
            TopBarButton(ref buttonRight, "居中", 50f, () => CenterOnPlayer());
            TopBarButton(ref buttonRight, "搜索", 52f, () => ToggleOnly("places"));
            if (!_state.HistoricalMode && player != null) TopBarButton(ref buttonRight, ConflictTopLabel(), 72f, () => OpenConflict(0, 1));
            buttonRight -= 4f; // small gap between hit-button block and speed controls
            // Buttons are placed from the highest speed index, at the right, down to pause, at the
            // left. Each is 44 px wide with a 3 px gap, and the edge moves left after each one.
            for (int i = _monthsPerSec.Length - 1; i >= 0; i--)
            {
                var sr = new Rect(buttonRight - 44f, 5f, 44f, 34f); MarkHover(sr); _rowCtl.Add(sr); _rowCtlTag.Add(""); DrawSpeedButton(sr, i); buttonRight = sr.x - 3f;
            }
            TopBarRowEnd();

            // Name and date fill the space left of the speed controls.
            float leftMax = Mathf.Max(0f, buttonRight - 50f);
            if (leftMax > 24f)
            {
                var hit = new Rect(50f, 5f, leftMax, 32f);
                string plainName = _state.IsObserver ? "历史旁观" : (player == null ? "" : player.NameZh);
                string plainDate = _state.Time.DisplayDate;
                float dateW = _title.CalcSize(new GUIContent("   " + plainDate)).x;
                // The date's width is reserved first and only the name is shortened, so the date
                // is always shown in full.
                string fittedName = FitToWidth(_title, plainName, Mathf.Max(0f, leftMax - dateW - 4f));
                Audit("topbar.player", hit, nameAndDate, _title);
                GUI.Label(hit, fittedName + "   " + plainDate, _title);
            }

            // Era summary row, national figures, vassals.
            string eraChi = _state.ChineseEraOf(_state.Time.Year);
            string history = _state.HistoricalMode
                ? "[史实旁观] " : "[沙盒] ";
            string summary = history
                + GameTime.EraName(_state.Time.CurrentEra)
                + (eraChi.Length > 0 ? "  ·  " + eraChi : "")
                + (_state.HistoricalMode
                    ? ("   史料事件 " + (_state.History?.FiredCount ?? 0) + " / "
                       + (_state.History?.ActCount ?? 0))
                    : ("   分数 " + (int)_state.PlayerScore
                       + "   势力范围 " + (_state.PlayerBlocShare * 100f).ToString("0.0") + "% / 100%"
                       + "   附庸 " + _state.VassalCount + " 国"));
            if (_state.BeyondLedgerYear)
                summary += "   ★已超出史料台账（末 " + _state.HistoricalEndYear + " 年）";
            // When there is a player, the summary takes the left 46% of the width and the figures
            // use the rest.
            float eraWidth = player != null ? Screen.width * 0.46f : Screen.width;
            var eraHit = new Rect(8f, summaryTop, eraWidth - 12f, 20f);
            string fittedSummary = FitToWidth(_smallL, summary, eraHit.width - 8f);
            Audit("topbar.era", eraHit, fittedSummary, _smallL); GUI.Label(eraHit, fittedSummary, _smallL);
            if (player != null)
            {
                // The format "+0.0;-0.0;0" always shows a sign. For example, 3.25 gives "+3.3", -1
                // gives "-1.0", and zero gives "0".
                string stats = "国库 " + player.Treasury.ToString("0") + "  月结余 "
                    + _state.OperatingNet(player, player.Income, player.Expenses, player.BuildingMaintenance, null).ToString("+0.0;-0.0;0")
                    + "  军力 " + player.Army + "  人力 " + player.Manpower + "/" + player.ManpowerMax
                    + "  稳定 " + player.Stability.ToString("0")
                    + "  科技 " + player.TechLevel
                    + "  省份 " + player.ProvinceCount;
                var statsHit = new Rect(eraWidth, summaryTop, Screen.width - eraWidth - 8f, 20f);
                string fittedStats = FitToWidth(_smallL, stats, statsHit.width - 8f);
                Audit("topbar.stat", statsHit, fittedStats, _smallL);
                // The figures become a button that opens the treasury page only in sandbox mode,
                // for a non-observer who owns land. In all other cases they are a plain label.
                if (!_state.HistoricalMode && !_state.IsObserver && player.OwnedProvinceIds.Count > 0)
                { if (GUI.Button(statsHit, fittedStats, _smallL)) OpenCabinet(GameManager.DevelopmentPage.Treasury); }
                else GUI.Label(statsHit, fittedStats, _smallL);
            }
            if (vassalLine)
            {
                // At most five vassals are listed. For example, seven vassals show five names
                // followed by an ellipsis.
                var vb = new StringBuilder("附庸 "); vb.Append(vassals.Count).Append(" 国："); int vn = Mathf.Min(vassals.Count, 5);
                for (int i = 0; i < vn; i++) vb.Append(vassals[i].NameZh).Append("(").Append(vassals[i].OwnedProvinceIds.Count).Append("省) ");
                if (vassals.Count > vn) vb.Append("…");
                var vr = new Rect(8f, summaryTop + 24f, Screen.width - 16f, 20f); MarkHover(vr);
                string vassalText = vb.ToString(); Audit("topbar.vassal", vr, vassalText, _smallL);
                GUI.Label(vr, FitToWidth(_smallL, vassalText, vr.width), _smallL);
            }
        }

        void DrawSpeedButton(Rect rect, int index)
        {
            // The pause button's tooltip is just its label. Other speeds add the rate with the
            // format "0.#", so 0.5 shows as "0.5" and 2 shows as "2".
            string tip = index == 0 ? _speedLabels[0]
                : string.Format("{0} · {1:0.#} 月/秒", _speedLabels[index], _monthsPerSec[index]);
            if (GUI.Button(rect, new GUIContent("", tip), index == _speedIndex ? _selectedTab : _btn))
            {
                // The previous speed is saved only when pausing from a running speed. Clicking
                // pause again does not overwrite it with zero.
                if (index == 0 && _speedIndex > 0) _speedBeforePause = _speedIndex;
                _speedIndex = index;
            }
            // Only the Repaint event draws the icon; the button above still handles clicks on
            // every event.
            if (Event.current.type != EventType.Repaint) return;
            var iconColor = index == _speedIndex
                ? new Color(0.18f, 0.13f, 0.07f)
                : new Color(0.94f, 0.89f, 0.76f);
            if (index == 0)
            {
                // The pause icon is two 5×14 bars placed on either side of the centre.
                UiTheme.Fill(new Rect(rect.center.x - 7f, rect.center.y - 7f, 5f, 14f), iconColor);
                UiTheme.Fill(new Rect(rect.center.x + 2f, rect.center.y - 7f, 5f, 14f), iconColor);
                return;
            }
            // The triangle texture is created once and reused for every speed button.
            if (_speedTriangle == null)
            {
                _speedTriangle = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Alpha is highest at the left edge and falls off with the distance from
                        // the centre row, 15.5, while shrinking toward x = 31. This gives a
                        // right-pointing triangle with a soft one-pixel edge; at x = 31 only rows
                        // 15 and 16 keep an alpha of 0.5.
                        float alpha = Mathf.Clamp01((32 - x) * 0.5f - Mathf.Abs(y - 15.5f) + 0.5f);
                        pixels[y * 32 + x] = new Color(1f, 1f, 1f, alpha);
                    }
                _speedTriangle.SetPixels32(pixels);
                // Apply with no mipmaps and makeNoLongerReadable set to true, which frees the
                // CPU-side copy of the pixels.
                _speedTriangle.Apply(false, true);
            }
            // The index sets the number of triangles. Example: index 3 gives width 7, a total of 3
            // × 8 - 1 = 23 px, and left = centre - 11.5.
            float width = index > 2 ? 7f : 11f, gap = 1f;
            float left = rect.center.x - (index * (width + gap) - gap) * 0.5f;
            Color previous = GUI.color; GUI.color = iconColor;
            for (int i = 0; i < index; i++) GUI.DrawTexture(new Rect(left + i * (width + gap), rect.center.y - 7f, width, 14f), _speedTriangle);
            GUI.color = previous;
        }

        // In-game settings: a centered card with a general and a detailed page.
        void DrawMapSettings()
        {
            // The card is 416 by 354 px and shrinks with small screens, leaving a 12 px margin on
            // each side and 15 px above and below.
            float w = Mathf.Min(416, Screen.width - 24), h = Mathf.Min(354, Screen.height - 30);
            var r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            _modalRect = r; MarkHover(r);
            GUI.Box(r, "", _panel);
            // Reserve space for the close button's full label so the title cannot overlap it.
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, w - 110f, 30), "设置", _title);
            if (GUI.Button(new Rect(r.xMax - 82f, r.y + 10f, 66f, 28f), "关闭", _btn)) CloseAllPanels();
            float x = r.x + 16f, y = r.y + 54f;
            // Action captures y and moves it down 40 px on each call, so the buttons stack in the
            // order Action is called.
            bool Action(string label) { var rct = new Rect(x, y, w - 32f, 33f); y += 40f; return GUI.Button(rct, label, _btn); }
            float subW = (w - 38f) / 2f;
            if (GUI.Button(new Rect(x, y, subW, 30f), "常规", _settingsDetails ? _btn : _selectedTab)) _settingsDetails = false;
            if (GUI.Button(new Rect(x + subW + 6f, y, subW, 30f), "详细", _settingsDetails ? _selectedTab : _btn)) _settingsDetails = true;
            y += 42f;

            if (_settingsDetails)
            {
                if (Action("史书")) OpenOnly("book");
                if (Action("百科")) OpenOnly("encyc");
                if (Action("帮助")) OpenOnly("help");
                if (Action("鸣谢")) OpenOnly("credits");
            }
            else
            {
                if (Action(_showNationNames ? "国名显示 · 开" : "国名显示 · 关"))
                    GameSettings.ShowNationNames = _showNationNames = !_showNationNames;
                if (Action(_state.ShowForeignInfo ? "他国情报 · 开" : "他国情报 · 关"))
                { _state.ShowForeignInfo = !_state.ShowForeignInfo; GameSettings.Capture(_state); }
                AudioManager am = AudioManager.Instance;
                // Action is evaluated first, so the music button is drawn even when there is no
                // AudioManager. In that case a click simply does nothing.
                if (Action(am != null && am.MusicOn ? "音乐 · 开" : "音乐 · 关")
                    && am != null) am.MusicOn = !am.MusicOn;
                if (Action("史料数据表")) OpenOnly("tables");
                if (Action("主菜单")) ReturnToMainMenu();
            }
        }

        // Label anchor per living nation: its only province, or else the owned land province
        // with the most neighbours held by the same nation.
        void RefreshLabelPositions()
        {
            // The timestamp records when the anchors were last computed.
            _labelPosTime = Time.time;
            _labelPos.Clear();
            foreach (var pair in _map.Nations)
            {
                var nat = pair.Value;
                if (nat == null || !nat.IsAlive || nat.OwnedProvinceIds.Count == 0) continue;
                // A nation with a single province is anchored at that province, or gets no anchor
                // if the province is sea.
                if (nat.OwnedProvinceIds.Count == 1)
                {
                    var only = _map.GetProvinceById(nat.OwnedProvinceIds[0]);
                    if (only != null && !only.IsSea)
                        _labelPos[nat.Id] = new Vector3(_map.WorldXOfGrid(only.Cx), _map.WorldYOfGrid(only.Cy), 0f);
                    continue;
                }
                int bestId = -1, bestCount = -1;
                foreach (int id in nat.OwnedProvinceIds)
                {
                    var p = _map.GetProvinceById(id);
                    if (p == null || p.IsSea) continue;
                    var nb = _map.NeighborsOf(id);
                    int same = 0;
                    for (int i = 0; i < nb.Count; i++)
                    {
                        var np = _map.GetProvinceById(nb[i]);
                        if (np != null && np.OwnerId == nat.Id) same++;
                    }
                    // The strict comparison means that on a tie the earlier province in
                    // OwnedProvinceIds wins. Example: A has 2 same-owner neighbours and B has 4,
                    // so the anchor is B.
                    if (same > bestCount) { bestCount = same; bestId = id; }
                }
                if (bestId <= 0) continue;
                var best = _map.GetProvinceById(bestId);
                if (best != null)
                    _labelPos[nat.Id] = new Vector3(_map.WorldXOfGrid(best.Cx), _map.WorldYOfGrid(best.Cy), 0f);
            }
        }

        bool NearestOwnedProvinceToCam(Nation n, int cap, out Vector3 world)
        {
            world = Vector3.zero;
            if (n == null || _map == null) return false;
            var own = n.OwnedProvinceIds;
            if (own == null || own.Count == 0) return false;
            // Large lists are sampled with a stride. Example: 250 provinces with cap 100 give a
            // step of 3, so 84 provinces are checked. A cap of zero or less checks every province.
            int step = cap > 0 && own.Count > cap ? Mathf.CeilToInt(own.Count / (float)cap) : 1;
            float best = float.MaxValue; bool any = false;
            for (int i = 0; i < own.Count; i += step)
            {
                var p = _map.GetProvinceById(own[i]);
                if (p == null || p.IsSea) continue;
                float wx = _map.WorldXOfGrid(p.Cx), wy = _map.WorldYOfGrid(p.Cy);
                float dx = wx - _camPos.x, dy = wy - _camPos.y;
                // Squared distance to _camPos is enough for comparison, so no square root is
                // taken. The result is false if every sampled province is sea or missing.
                float d = dx * dx + dy * dy;
                if (d < best) { best = d; world = new Vector3(wx, wy, 0f); any = true; }
            }
            return any;
        }

        public static int NationLabelFontSize(float area, float pixelsPerWorldUnit)
        {
            // w is the square root of the area, taken as at least 1, scaled to pixels. Example:
            // area 100 and 10 px per unit give w 100. Then 8 + 3 × ln 101 ≈ 21.8, which rounds to
            // 22. The result is clamped to the range 10 to 32.
            float w = Mathf.Sqrt(Mathf.Max(1f, area)) * Mathf.Max(0.01f, pixelsPerWorldUnit);
            return Mathf.Clamp(Mathf.RoundToInt(8f + 3f * Mathf.Log(1f + w)), 10, 32);
        }

        NationLabelText GetNationLabelText(string name, int initialSize, float maxWidth)
        {
            // The cache key is the name and the size only. maxWidth is not part of it, so later
            // calls for the same pair get the text wrapped for the first width requested.
            var key = (name, initialSize);
            if (_nationLabelText.TryGetValue(key, out var cached)) return cached;
            _mapName.fontSize = initialSize;
            var content = new GUIContent(name);
            var size = _mapName.CalcSize(content);
            if (size.x > maxWidth)
            {
                string wrapped = "";
                string current = "";
                // Greedy wrap, one character at a time: a line breaks before a character that
                // would push it past maxWidth. A line is never left empty, so a single character
                // wider than the limit stays on its line.
                foreach (char c in name)
                {
                    content.text = current + c;
                    if (current.Length > 0 && _mapName.CalcSize(content).x > maxWidth)
                    {
                        wrapped += current + "\n";
                        current = "";
                    }
                    current += c;
                }
                content.text = wrapped + current;
                size = _mapName.CalcSize(content);
            }
            // There is one slot for each font size from initialSize down to max(10, initialSize -
            // 4). For example, size 22 gives 5 slots and size 12 gives 3. Only the first slot is
            // measured here; the zero entries are filled later by TryNationLabel.
            var sizes = new Vector2[1 + initialSize - Mathf.Max(10, initialSize - 4)];
            sizes[0] = size;
            cached = new NationLabelText { Content = content, Sizes = sizes }; _nationLabelText.Add(key, cached); return cached;
        }

        static bool LabelSpace(Rect candidate, List<Rect> occupied, int screenWidth, int screenHeight)
        {
            // Candidates must stay 4 px inside the screen edges.
            if (candidate.x < 4f || candidate.y < 4f || candidate.xMax > screenWidth - 4
                || candidate.yMax > screenHeight - 4) return false;
            // Keep a small gap so neighbouring nation labels never touch.
            var paddedCandidate = new Rect(candidate.x - 2f, candidate.y - 1f, candidate.width + 4f, candidate.height + 2f);
            for (int i = 0; i < occupied.Count; i++) if (occupied[i].Overlaps(paddedCandidate)) return false;
            return true;
        }

        bool TryNationLabel(Nation nation, NationLabelText label, int initialSize, float x, float y,
            List<Rect> occupied, int screenWidth, int screenHeight, out Rect result)
        {
            result = default;
            // Tries each smaller font size in turn, up to four steps down. On success,
            // _mapName.fontSize is left at the size that fitted.
            for (int drop = 0; drop < label.Sizes.Length; drop++)
            {
                _mapName.fontSize = initialSize - drop;
                var size = label.Sizes[drop];
                // Vector2.zero marks a slot that has not been measured yet; it is measured once
                // and then cached in the shared label.
                if (size == Vector2.zero) label.Sizes[drop] = size = _mapName.CalcSize(label.Content);
                // The attempts are: the anchor itself, then 8 ring positions, then up to 16
                // sampled owned provinces.
                int attempts = 9 + Mathf.Min(16, nation.OwnedProvinceIds.Count);
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    float screenX = x, screenY = y;
                    if (attempt > 0 && attempt < 9)
                    {
                        // The ring positions are at 45-degree steps around the anchor. Each is
                        // offset by half the label's width plus 6 px horizontally and by its
                        // height plus 4 px vertically.
                        float angle = (attempt - 1) * Mathf.PI * 0.25f;
                        screenX += Mathf.Cos(angle) * (size.x * 0.5f + 6f);
                        screenY += Mathf.Sin(angle) * (size.y + 4f);
                    }
                    else if (attempt >= 9)
                    {
                        // Integer division spreads the samples evenly through the list. Example:
                        // 40 provinces, where attempt 9 picks index 0 and attempt 12 picks 3 × 40
                        // / 16 = 7.
                        int ownerIndex = (attempt - 9) * nation.OwnedProvinceIds.Count / Mathf.Min(16, nation.OwnedProvinceIds.Count);
                        var owned = _map.GetProvinceById(nation.OwnedProvinceIds[ownerIndex]);
                        if (owned == null || owned.IsSea || owned.OwnerId != nation.Id) continue;
                        var screenPoint = _cam.WorldToScreenPoint(new Vector3(_map.WorldXOfGrid(owned.Cx), _map.WorldYOfGrid(owned.Cy), 0f));
                        // Points behind the camera have z below zero and are skipped. The y value
                        // is flipped because GUI coordinates grow downward.
                        if (screenPoint.z < 0f) continue;
                        screenX = screenPoint.x; screenY = screenHeight - screenPoint.y;
                    }
                    var candidate = new Rect(screenX - size.x * 0.5f - 2f, screenY - size.y * 0.5f, size.x + 4f, size.y);
                    if (!LabelSpace(candidate, occupied, screenWidth, screenHeight)) continue;
                    // Labels are UI primitives while the map is geometry. Require the centered
                    // label point to remain on this current owner before accepting it.
                    var world = _cam.ScreenToWorldPoint(new Vector3(screenX, screenHeight - screenY, -_cam.transform.position.z));
                    var atLabel = _map.ProvinceAtWorld(world.x, world.y);
                    if (atLabel == null || atLabel.IsSea || atLabel.OwnerId != nation.Id) continue;
                    result = candidate; return true;
                }
            }
            return false;
        }
    }
}

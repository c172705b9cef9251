/*
 * Draws the whole game interface once per IMGUI event, choosing one screen in a fixed priority
 * order: the start screen, a replay, a full-screen battle, a city view, a sandbox decision, a
 * battle fought on the map, and finally the normal map with its top bar, overlays and panels.
 * Panel visibility lives in many boolean fields that the open, close and toggle helpers keep so at
 * most one panel is open at a time. Each frame the drawing code rebuilds _hoverUI and _modalRect,
 * and PointerOverMapUi uses these along with fixed panel rectangles to keep map clicks from
 * passing through the interface. A procedurally drawn hand cursor texture, game-end handling and
 * flag drawing complete the set.
 */
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this several times per frame, once per IMGUI event (layout, repaint, mouse,
        /// key). Every branch that takes over the screen returns early, so later layers are not
        /// drawn. Because IMGUI paints in call order, panels called later appear on top of earlier
        /// ones.
        /// </summary>
        private void OnGUI()
        {
            // Button index 2 is the middle mouse button. While in game, its press and release are
            // consumed here, before any control is drawn, so no IMGUI button reacts to them.
            Event e = Event.current;
            if (_inGame && e.button == 2)
            {
                if (e.type == EventType.MouseDown || e.type == EventType.MouseUp)
                    e.Use();
            }
            // Diagnostic trace, written only while the flag is set and during the early frames.
            // Write failures are swallowed so that tracing can never break drawing.
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "Z0 f=" + Time.frameCount + " (OnGUI 第一行)\n"); } catch { }
            }
            // GUIStyle and GUI.skin may only be touched inside OnGUI, so the styles are built
            // lazily on the first call. A null _panel marks that BuildStyles has not run yet.
            if (_panel == null) { BuildStyles(); InstallAuditHook(); }
            if (_state == null)
            {
                // With no game state loaded, only the load-failure message is shown and every
                // other layer is skipped.
                GUI.Label(new Rect(20, 20, 800, 40), "地图数据加载失败，请检查 Assets/StreamingAssets/map/", _title);
                return;
            }

            // 把 CJK 字体强制套到 GUI 默认 skin 与持有 font 的样式，否则中文会显示为方框
            // 阅读字体未载入时回退 CJK 字体
            if (_cjkFont != null)
            {
                // Headings, boxes, windows and map labels keep the CJK font, while body text uses
                // the reading font. This is reassigned every call because the skin and styles can
                // be replaced or rebuilt between frames.
                Font readF = _readingFont != null ? _readingFont : _cjkFont;
                GUI.skin.font = readF; GUI.skin.label.font = readF; GUI.skin.box.font = _cjkFont;
                GUI.skin.button.font = readF; GUI.skin.toggle.font = readF; GUI.skin.window.font = _cjkFont;
                GUI.skin.textField.font = readF; GUI.skin.textArea.font = readF; GUI.skin.scrollView.font = readF;
                if (_title != null) _title.font = _cjkFont; if (_small != null) _small.font = readF;
                if (_wrap != null) _wrap.font = readF;        // 阅读面
                if (_btn != null) _btn.font = readF;
                _selectedTab.font = readF;
                if (_panel != null) _panel.font = _cjkFont;
                if (_book != null) _book.font = readF;        // 阅读面
                if (_listItem != null) _listItem.font = readF;
                if (_smallL != null) _smallL.font = readF; if (_h2 != null) _h2.font = _cjkFont;
                if (_meta != null) _meta.font = readF;
                if (_provincePaperText != null) _provincePaperText.font = readF;
                if (_provincePaperHeading != null) _provincePaperHeading.font = _cjkFont;
                if (_mapName != null) _mapName.font = _cjkFont;     // 地图国名
                if (_mapNameShadow != null) _mapNameShadow.font = _cjkFont;
                if (_flagBtn != null) _flagBtn.font = _cjkFont;     // 王旗按钮
            }
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "O  f=" + Time.frameCount + " inGame=" + _inGame + " (已过字体赋值段)\n"); } catch { }
            }

            // 每帧重新判定鼠标是否落在 UI 上
            _hoverUI = false;
            // 上一帧面板占据的矩形留给地图指针判定，本帧重新登记
            Rect panelRectLastFrame = _modalRect;
            // Panels drawn later in this call set _modalRect to their own rectangle, so it must
            // start empty. The previous frame's value, saved just above, is what the map pointer
            // code receives further down, since this frame's panels have not been drawn yet at
            // that point.
            _modalRect = new Rect(0, 0, 0, 0);
            // Debug counters: total OnGUI calls, repaint events, and calls made while each panel
            // is open.
            _dbgOnGui++;
            if (Event.current != null && Event.current.type == EventType.Repaint) _dbgRepaint++;
            if (_showBook) _dbgBook++; if (_showTables) _dbgTables++; if (_showEncyc) _dbgEncyc++;
            if (_showHelp) _dbgHelp++; if (_showDiplo) _dbgDiplo++; if (_showProvInfo) _dbgProvInfo++;
            if (_showSaves) _dbgSaves++; if (_showForm) _dbgForm++; if (_showNationInfo) _dbgNationInfo++;
            if (_showCredits) _dbgCredits++;


            // 开始界面
            if (!_inGame) { if (_showHelp) DrawHelp(); else DrawStartScreen(); UiDiag(); return; }

            // 回放视图（接管游戏 UI）
            if (_replayView != null) { DrawReplay(); return; }

            // 会战期：战场占满一切，全局地图与 HUD 都让出来。
            if (BattleView.Instance != null && BattleView.Instance.IsOn)
            {
                // Full-screen battle: only a top command bar and the feedback line are drawn, and
                // the map and HUD are skipped.
                BattleView bv = BattleView.Instance;
                SandboxBattlefield cmdUi = bv.Command;
                // 指挥条高：有指挥时容下状态与目标两行
                float topH = cmdUi != null ? 112f : 40f;
                Rect tr = new Rect(0, 0, Screen.width, topH);
                MarkHover(tr);
                GUI.Box(tr, "", _panel);
                GUI.Label(new Rect(14, 3, Screen.width - 150, ArmyMarkerHeight), bv.Title, _title);
                if (cmdUi != null) GUI.Label(new Rect(14, 31, Screen.width - 150, 23), cmdUi.Status, _smallL);
                if (cmdUi != null) GUI.Label(new Rect(14, 54, Screen.width - 150, 22), cmdUi.Conditions, _smallL);
                // The button sits left of the fullscreen-restore button. For example, on a
                // 1920-wide screen with a 40-wide restore rect, x = 1920 - 120 - 40 = 1760, so the
                // 106-wide button ends at 1866.
                Rect backR = new Rect(Screen.width - 120 - FullscreenRestoreRect.width, 6, 106f, ArmyMarkerHeight);
                MarkHover(backR);
                // While an unfinished command exists, retreat takes two clicks. The first click
                // sets _confirmBattleRetreat and changes the label, and the second calls Retreat
                // and clears the flag. Once the battle is finished, or with no command, the same
                // button closes the view.
                if (GUI.Button(backR, (cmdUi != null && !cmdUi.Finished)
                        ? (_confirmBattleRetreat ? "确认撤退" : "撤退")
                        : "返回地图", _btn))
                {
                    if (cmdUi != null && !cmdUi.Finished)
                    {
                        if (_confirmBattleRetreat) { cmdUi.Retreat(); _confirmBattleRetreat = false; }
                        else _confirmBattleRetreat = true;
                    }
                    else bv.Close();
                    // Returning after a click skips DrawFeedback for this event only; it is drawn
                    // again on the next event.
                    return;
                }
                DrawFeedback();
                return;
            }

            // 城池视图（接管屏幕）
            if (CityView.Instance != null && CityView.Instance.IsOn)
            {
                // City view uses a plain 40-pixel top bar with a return button placed like the
                // battle one; ToggleCity leaves the view.
                Rect tr = new Rect(0, 0, Screen.width, 40);
                MarkHover(tr);
                GUI.Box(tr, "", _panel);
                GUI.Label(new Rect(14, 6, Screen.width - 200, ArmyMarkerHeight), "城池 · " + CityView.Instance.Title, _title);
                Rect backR = new Rect(Screen.width - 120 - FullscreenRestoreRect.width, 6, 106f, ArmyMarkerHeight);
                MarkHover(backR);
                if (GUI.Button(backR, "返回地图", _btn)) ToggleCity();
                DrawFeedback();
                return;
            }

            // 沙盒事件决策弹窗打开时独占本帧。
            if (_showSandboxEvent && !(BattleView.Instance?.Command != null && BattleView.Instance.OnMap))
            {
                // A sandbox decision drawn here hides the map and every panel for as long as it
                // stays open, unless a delegated battle is shown on the map.
                DrawSandboxEvent();
                return;
            }

            // 地图上的托管会战：画会战面板，决策弹窗叠在上面。
            if (BattleView.Instance?.Command != null && BattleView.Instance.OnMap)
            {
                // The delegated battle panel is drawn disabled whenever the sandbox flag is set.
                // The decision pop-up is drawn after it so that it sits on top.
                GUI.enabled = !_showSandboxEvent; DrawDelegatedBattle(); GUI.enabled = true;
                DrawSandboxEvent();
                return;
            }

            // Keyboard and pointer reading happens only on the plain map path, after every
            // early-return screen. The pointer reader gets last frame's panel rectangle so it can
            // ignore clicks that land on a panel.
            ReadArmyGroupKeys(e);

            // 战地视图左键（单击前线格插旗 / 拖动战地地图）。
            ReadMapArmyPointer(e, panelRectLastFrame);

            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "G  f=" + Time.frameCount + " (已过 BV/CV 判断)\n"); } catch { }
            }
            // 游戏界面（逐帧防御：防止 UIScale 被扰动成 0）
            if (_uiScale <= 0f) _uiScale = 1f;
            // Panels are laid out in raw screen pixels, so any scaling left on the GUI matrix is
            // cleared before drawing.
            GUI.matrix = Matrix4x4.identity;
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "A0 f=" + Time.frameCount + " inGame=" + _inGame + "\n"); } catch { }
            }
            // The top bar is disabled while a map-blocking view is active or any counted panel is
            // open; the caller's enabled state is then restored.
            bool savedEnabled0 = GUI.enabled;
            GUI.enabled = savedEnabled0 && !MapInputModal && OpenPanelCount() == 0;
            DrawTopBar();
            GUI.enabled = savedEnabled0;   // 顶栏关掉地图交互后恢复。
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "T1 f=" + Time.frameCount + " (DrawTopBar 后)\n"); } catch { }
            }

            // Nation names are drawn before the strategy layer and armies, so those cover them.
            if (_state != null && _showNationNames) DrawNationNames();

            // 策略图层
            DrawStrategyLayer();

            // 冲突标记：只在未开策略图层时画。
            if (_strategyLayer == StrategyLayer.None)
                DrawConflictMarkers();

            // 军队小旗（后画盖在底图上，让人一眼看出哪里驻军）
            DrawMapArmies();

            // 有面板打开时，地图上的军队与省份面板不接受输入。
            GUI.enabled = !(_showDelegation || _showPlaceSearch || _showMapSettings || _strategyPickerOpen || _showProvInfo || _showNationInfo || _showBook || _showSaves || _showTables || _showEncyc || _showHelp || _showDiplo || _showForm || _showTechnology || _showDevelopment || _showConflict || _currentEvent != null || _showCredits || _showGameEnd || _showTroopDetails);
            DrawCampaignArmies();
            DrawNavalPanel();
            DrawArmyManagement();
            DrawSiegePanel();
            DrawStrategyPicker();
            if (_frameTraceEnabled && _inGame && Time.frameCount < 400)
            {
                try { System.IO.File.AppendAllText("C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt", "P0 省面板前 f=" + Time.frameCount + "\n"); } catch { }
            }
            DrawProvincePanel();
            // Re-enable input so the panels drawn below can take clicks.
            GUI.enabled = true;

            // 终局画面打开时关掉其他面板；全局模态面板下铺一层遮罩。
            if (_showGameEnd) CloseOtherPanels();
            // The scrim is drawn before these four panels, so it dims the map and map panels but
            // sits beneath the panels themselves.
            if (_showTechnology || _showDevelopment || _showConflict || _showTroopDetails)
            {
                Color prev = GUI.color;
                GUI.color = UiTheme.Scrim;
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            if (_showMapSettings) DrawMapSettings();
            if (_showPlaceSearch) DrawPlaceSearch();
            if (_showDelegation) DrawDelegation();
            // 外交面板关闭时把子状态（盟约审阅 / 关系 / 势力一览）清回根。
            if (!_showDiplo) { _charterReview = null; _showPowers = false; _tiesOpen = false; }
            else if (_charterReview != null) DrawCharterPreview(_state.Player, _map.GetNation(_charterReview));
            else if (_tiesOpen && !_state.IsObserver) DrawTies();
            else if (_showPowers && !_state.IsObserver) DrawPowers();
            else DrawDiplomacyPanel();
            // Each remaining panel draws only while its flag is set. Event pop-ups, the
            // auto-battle report and the sandbox pop-up come after, so they cover the panels above
            // them.
            if (_showForm) DrawFormationPanel();
            if (_showTechnology) DrawTechnologyPanel();
            if (_showTroopDetails) DrawTroopDetails();
            if (_showDevelopment) DrawDevelopmentPanel();
            if (_showConflict) DrawConflictPanel();

            // 事件弹窗（模态）
            if (_currentEvent != null) DrawEventPopup();

            // 自动会战战报
            DrawAutoBattleReport();

            // 沙盒决策弹窗
            DrawSandboxEvent();

            if (_showEncyc) DrawEncyclopedia();
            if (_showHelp) DrawHelp();
            if (_showBook) DrawBookPanel();
            if (_showSaves) DrawSavePanel();
            if (_showNationInfo) DrawNationInfoPanel();
            if (_showProvInfo) DrawProvinceInfoPanel();
            if (_showCredits) DrawCreditsPanel();
            // DataTables draws itself and returns its rectangle, which becomes the modal rect. Its
            // close request is a one-shot flag, cleared here before the panel flag is dropped.
            if (_showTables) { _modalRect = DataTables.Draw(); if (DataTables.CloseRequested) { DataTables.CloseRequested = false; _showTables = false; } }
            DrawFeedback();
            // Drawn last so the game-end dialog is above everything. Because CloseOtherPanels runs
            // each frame while it is open, no other panel survives alongside it.
            if (_showGameEnd) DrawGameEndPanel();

            UiDiag();
        }

        // ------------------------------------------------------------------
        // 样式
        // ------------------------------------------------------------------
        // Bold dark-ink heading for papyrus pages (the cabinet page).
        GUIStyle _subtitle;

        private void BuildStyles()
        {
            // Only called while _panel is null, so these styles are built once. _darkBg is
            // additionally guarded so an existing frame texture is kept.
            if (_darkBg == null) _darkBg = UiTheme.Frame(UiTheme.Ink2, UiTheme.Hairline);

            _panel = UiTheme.Panel(UiTheme.Ink2, UiTheme.Hairline, 12, 6);
            _small = UiTheme.Flat(UiTheme.Ink1);
            _small.padding = new RectOffset(6, 6, 0, 0);
            _smallL = UiTheme.Text(UiTheme.SizeSmall, UiTheme.PaperDim, TextAnchor.MiddleLeft, false);
            _smallL.clipping = TextClipping.Clip;   // 单行长串（省份归属）别溢出到右边的按钮上
            _title = UiTheme.Text(UiTheme.SizeTitle, UiTheme.TitleGold, TextAnchor.MiddleLeft, true);
            _btn = UiTheme.Button(UiTheme.Brass, false);
            _selectedTab = UiTheme.Tab(true);

            // Wrapping body text, used for panel prose and the game-end body.
            _wrap = UiTheme.Text(UiTheme.SizeBody, UiTheme.Paper, TextAnchor.UpperLeft, false);
            _wrap.wordWrap = true;
            _wrap.padding = new RectOffset(4, 4, 2, 2);

            // 书页正文不自动换行。
            _book = UiTheme.Text(UiTheme.SizeBody, UiTheme.Paper, TextAnchor.UpperLeft, false);
            _book.wordWrap = false;
            _book.padding = UiTheme.NonePadding();

            _listItem = UiTheme.ListRow(UiTheme.Brass);
            _h2 = UiTheme.Text(UiTheme.SizeSection, UiTheme.Brass, TextAnchor.MiddleLeft, true);
            _meta = UiTheme.Text(UiTheme.SizeMicro, UiTheme.PaperMute, TextAnchor.MiddleLeft, false);
            _subtitle = UiTheme.Text(UiTheme.SizeSection, UiTheme.PapyrusInk, TextAnchor.MiddleLeft, true);

            // Dark ink on a light background for the province sheet. Both the body and the heading
            // wrap, so long names flow onto extra lines.
            _provincePaperText = UiTheme.Text(UiTheme.SizeBody, UiTheme.PapyrusInk, TextAnchor.UpperLeft, false);
            _provincePaperText.wordWrap = true;
            _provincePaperHeading = UiTheme.Text(UiTheme.SizeSection, UiTheme.PapyrusInk, TextAnchor.UpperLeft, true);
            _provincePaperHeading.wordWrap = true;
        }

        // ------------------------------------------------------------------
        /// <summary>把一个矩形标记为 UI 遮挡，供外层拦截鼠标。</summary>
        private void MarkHover(Rect r) { if (!r.Contains(Event.current.mousePosition)) return; _hoverUI = true; _cursorHand = true; }

        // 小手光标：程序化 32×32 像素图，白色填充加深色勾边。
        private static Texture2D BuildHandCursor()
        {
            // Pixels are stored row-major at index y * W + x. Unity's SetPixels32 fills from the
            // bottom row up, so larger y is higher on the cursor.
            const int W = 32;
            var t = new Texture2D(W, W, TextureFormat.RGBA32, false);
            var px = new Color32[W * W];
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 fill = new Color32(255, 255, 255, 255);
            Color32 line = new Color32(20, 20, 20, 255);
            // Start fully transparent so only the filled shapes and their outline are visible.
            for (int i = 0; i < px.Length; i++) px[i] = clear;

            // 食指
            for (int y = 6; y < 20; y++)
                for (int x = 8; x < ArmyMiniatureLimit; x++) px[y * W + x] = fill;
            // 食指圆头：(10..15, 20..30)
            for (int y = 20; y < 30; y++)
                for (int x = 10; x < 15; x++) px[y * W + x] = fill;
            // 并拢手掌：(15..19, 20..27)
            for (int y = 20; y < 27; y++)
                for (int x = 15; x < 19; x++) px[y * W + x] = fill;
            // 虎口 / 掌底填充：(19..23, 19..25)
            for (int y = 19; y < 25; y++)
                for (int x = 19; x < 23; x++) px[y * W + x] = fill;
            // 拇指：(3..9, 12..18)
            for (int y = 12; y < 18; y++)
                for (int x = 3; x < 9; x++) px[y * W + x] = fill;

            // 深色勾边：白前景漏出的邻接透明像素补深色
            for (int y = 1; y < W - 1; y++)
                for (int x = 1; x < W - 1; x++)
                    if (px[y * W + x].a == 0 &&
                        (px[(y - 1) * W + x].a != 0 || px[(y + 1) * W + x].a != 0 ||
                         px[y * W + x - 1].a != 0 || px[y * W + x + 1].a != 0))
                        px[y * W + x] = line;

            // Point filtering keeps the hard pixel edges when the cursor is scaled. Apply uploads
            // the pixel array to the texture.
            t.SetPixels32(px);
            t.filterMode = FilterMode.Point; t.Apply();
            return t;
        }

        /// <summary>
        /// True while a view is up that should block map input: a replay, the formation panel,
        /// diplomacy's powers or ties sub-view, any full-screen or modal panel, the sandbox
        /// decision, or a pending event. The plain diplomacy root, the province and nation info
        /// panels, saves and tables do not count here.
        /// </summary>
        private bool MapInputModal =>
            _replayView != null
            || _showForm
            || ((_showDiplo && (_showPowers || _tiesOpen))
                || _showDelegation || _showPlaceSearch || _showMapSettings || _showSandboxEvent
                || _showTechnology || _showDevelopment || _showConflict || _showTroopDetails
                || _showEncyc || _showBook || _showHelp || _showCredits || _showGameEnd
                || _currentEvent != null);

        /// <summary>
        /// 指针是否落在地图上的任一 UI 区域（指针为屏幕坐标，y 向上）。
        /// </summary>
        private bool PointerOverMapUi(Vector2 pointer, bool blockTopBarBackground = true)
        {
            // The pointer arrives with y pointing up and is flipped into IMGUI's y-down space. For
            // example, with a screen height of 1080, a pointer at y 1000 becomes y 80, near the
            // top bar.
            var mouse = new Vector2(pointer.x, Screen.height - pointer.y);

            if (FullscreenRestoreRect.Contains(mouse)) return true;

            var top = MapTopBarRect();
            if (top.Contains(mouse))
            {
                // When the top bar background is not blocking, only the control rectangles in
                // _rowCtl count as interface, so clicks between them reach the map.
                if (blockTopBarBackground) return true;
                foreach (var r in _rowCtl) if (r.Contains(mouse)) return true;
            }

            var provInfo = ProvincePanelRect();
            // _modalRect holds whichever panel rectangle was last recorded.
            if (provInfo.Contains(mouse) || _modalRect.Contains(mouse)) return true;
            var army = ArmyManagementRect();
            if (army.Contains(mouse)) return true;
            var battle = DelegatedBattleRect();
            if (battle.Contains(mouse)) return true;
            var report = AutoBattleReportRect();
            if (report.Contains(mouse)) return true;
            var sandboxNotice = SandboxEventNoticeRect();
            if (sandboxNotice.Contains(mouse)) return true;
            if (BattleView.Instance?.OnMap ?? false)
            {
                // The command strip of a battle shown on the map is 44 pixels tall at (12, 12).
                // Its width is capped at 800 and leaves 96 pixels of margin on narrow screens.
                var command = new Rect(12, 12, Mathf.Min(800, Screen.width - 96), 44f);
                if (command.Contains(mouse)) return true;
            }
            var stratBtn = StrategyButtonRect();
            if (stratBtn.Contains(mouse)) return true;
            var stratPicker = StrategyPickerRect();
            if (stratPicker.Contains(mouse)) return true;
            var stratLegend = StrategyLegendRect();
            if (stratLegend.Contains(mouse)) return true;
            var warning = CampaignWarningRect();
            if (warning.Contains(mouse)) return true;
            var navalPanel = NavalPanelRect();
            if (navalPanel.Contains(mouse)) return true;
            var siegePanel = SiegePanelRect();
            if (siegePanel.Contains(mouse)) return true;
            return false;
        }

        /// <summary>
        /// Clears every panel flag, the sandbox decision together with the event system's
        /// open-decision flag, pending declare-war and truce-break targets, and the tech button
        /// index (-1 means none).
        /// </summary>
        private void CloseAllPanels()
        {
            _showSandboxEvent = false;
            if (_state != null) _state.Events.DecisionOpen = false;
            _showDelegation = false;
            _showPlaceSearch = false;
            _showMapSettings = false;
            _strategyPickerOpen = false;
            _showProvInfo = false; _showNationInfo = false; _showSaves = false; _showTables = false;
            _showBook = false; _showEncyc = false; _showHelp = false; _showDiplo = false; _showForm = false;
            _showCredits = false;
            _showTechnology = false;
            _showTroopDetails = false;
            _showDevelopment = false;
            _showConflict = false;
            _declareTarget = null;
            _confirmTruceBreak = null;
            _techPanButton = -1;
            _showGameEnd = false;
        }

        /// <summary>
        /// Same as CloseAllPanels, except the game-end dialog and the sandbox decision stay open.
        /// </summary>
        private void CloseOtherPanels()
        {
            // 关掉除终局画面与沙盒决策外的所有面板。
            _showDelegation = false;
            _showPlaceSearch = false;
            _showMapSettings = false;
            _strategyPickerOpen = false;
            _showProvInfo = false; _showNationInfo = false; _showSaves = false; _showTables = false;
            _showBook = false; _showEncyc = false; _showHelp = false; _showDiplo = false; _showForm = false;
            _showCredits = false;
            _showTechnology = false;
            _showTroopDetails = false;
            _showDevelopment = false;
            _showConflict = false;
            _declareTarget = null;
            _confirmTruceBreak = null;
            _techPanButton = -1;
        }

        private void ReturnToMainMenu()
        {
            // Leaving the game makes the next OnGUI draw the start screen. The year selection is
            // reset, along with army selection and every panel.
            _inGame = false;
            SelectYear(OpeningYear);
            ResetMapArmySelection();
            CloseAllPanels();
            // 复位本局的终局旗标。
            if (_state != null)
            {
                // The end flags are reset so a new end condition can raise the dialog again, and
                // the old one is marked as dismissed.
                _state.GameEndFired = false;
                _state.GameEndDismissed = true;
            }
        }

        private void ContinueAfterGameEnd()
        {
            _showGameEnd = false;
            // Restores the speed saved before pausing. If none was saved (0 or below), index 2 is
            // used.
            _speedIndex = _speedBeforePause > 0 ? _speedBeforePause : 2;
            if (_state != null) _state.GameEndDismissed = true;
            // When the clock has run past the historical ledger, the message also states the
            // current year and the ledger's last year.
            Feed(_state != null && _state.BeyondLedgerYear
                ? "已继续游戏。当前 " + _state.Time.Year + " 年已超出史料台账（末 "
                    + _state.HistoricalEndYear + " 年），超出台账后不再有新的历史归属资料；"
                    + "仍为只读旁观模式。"
                : "已继续游戏。");
        }


        private void DrawGameEndPanel()
        {
            // The dialog is modal, so the pointer always counts as over the interface.
            _hoverUI = true;
            float w = 680, h = 380;
            // The 680×380 dialog is centred on screen. For example, on 1920×1080 it sits at (620,
            // 350).
            var r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            _modalRect = r;
            Audit("gameEnd.box", r, "", _panel);
            MarkHover(r);
            GUI.Box(r, "", _panel);
            // 文案按模式分叉：史实台账走完 / 沙盒目标达成。
            string mode;
            string body;
            // Text depends on the mode: no state gives a bare title, historical mode reports the
            // ledger's end year, and sandbox mode shows the victory text with the 100% land goal.
            if (_state == null)
            {
                mode = "游戏结束"; body = "";
            }
            else if (_state.HistoricalMode)
            {
                mode = "游戏结束 · 史实台账走完";
                body = "时间已推进到史料台账的最后一年：公元 " + _state.HistoricalEndYear + " 年。\n\n"
                     + "可以返回主菜单，或继续旁观。超出台账后不再有新的历史归属资料；"
                     + "旁观模式始终无法干预国家。";
            }
            else
            {
                mode = "游戏结束 · 沙盒目标达成";
                body = _state.VictoryText + "\n\n"
                     + "沙盒目标：本国 + 附庸国占有全球 100% 的陆地省份。\n"
                     + "你可选择退出本局，或继续游玩。";
            }

            GUI.Label(new Rect(r.x + 20, r.y + 16, r.width - 40, 32),
                "游戏结束", _title);
            GUI.Label(new Rect(r.x + 20, r.y + 54, r.width - 40, 30),
                FitToWidth(_title, mode, r.width - 44), _title);
            GUI.Label(new Rect(r.x + 20, r.y + 94, r.width - 40, 200),
                FitToWidth(_wrap, body, r.width - 48), _wrap);

            float bw = 260, gap = 40;
            // Two 260-wide buttons with a 40 gap span 560 pixels, so they start 60 pixels in from
            // the dialog's left edge and sit 60 pixels above its bottom.
            float bx = r.x + (r.width - (bw * 2 + gap)) * 0.5f;
            float by = r.yMax - 60;
            var menuR = new Rect(bx, by, bw, 36);
            var contR = new Rect(bx + bw + gap, by, bw, 36);
            Audit("gameEnd.btnMenu", menuR, "退回主菜单", _btn);
            Audit("gameEnd.btnCont", contR, "继续游戏", _btn);
            MarkHover(menuR); MarkHover(contR);
            // else-if lets only one button act per event.
            if (GUI.Button(menuR, "退回主菜单", _btn)) ReturnToMainMenu();
            else if (GUI.Button(contR, "继续游戏", _btn)) ContinueAfterGameEnd();
        }
        /// <summary>
        /// Counts the open panel flags. The strategy picker, the sandbox decision and event pop-ups
        /// are not counted.
        /// </summary>
        private int OpenPanelCount()
        {
            int n = 0;
            if (_showDelegation) n++;
            if (_showPlaceSearch) n++;
            if (_showMapSettings) n++;
            if (_showProvInfo) n++;
            if (_showNationInfo) n++;
            if (_showSaves) n++;
            if (_showTables) n++;
            if (_showBook) n++;
            if (_showEncyc) n++;
            if (_showHelp) n++;
            if (_showDiplo) n++;
            if (_showForm) n++;
            if (_showCredits) n++;
            if (_showTechnology) n++;
            if (_showTroopDetails) n++;
            if (_showDevelopment) n++;
            if (_showConflict) n++;
            if (_showGameEnd) n++;
            return n;
        }

        /// <summary>
        /// Keys match those of OpenOnly; an unknown key reports closed.
        /// </summary>
        private bool IsPanelOpen(string key)
        {
            switch (key)
            {
                case "delegate": return _showDelegation;
                case "places": return _showPlaceSearch;
                case "settings": return _showMapSettings;
                case "provInfo": return _showProvInfo;
                case "nationInfo": return _showNationInfo;
                case "saves": return _showSaves;
                case "tables": return _showTables;
                case "book": return _showBook;
                case "encyc": return _showEncyc;
                case "help": return _showHelp;
                case "diplo": return _showDiplo;
                case "form": return _showForm;
                case "tech": return _showTechnology;
                case "troops": return _showTroopDetails;
                case "development": return _showDevelopment;
                case "conflict": return _showConflict;
                case "credits": return _showCredits;
                case "gameEnd": return _showGameEnd;
            }
            return false;
        }

        private void OpenOnly(string key)
        {
            // Everything is closed first, so at most one panel is open afterwards. For an
            // observer, "delegate" leaves every panel closed.
            CloseAllPanels();
            switch (key)
            {
                case "delegate": _showDelegation = !_state.IsObserver; break;
                // The place search opens focused, with its query and date cleared.
                case "places": _showPlaceSearch = true; _placeFocus = true; _placeQuery = ""; _placeDate = null; break;
                case "settings": _showMapSettings = true; _settingsDetails = false; break;
                case "provInfo": _showProvInfo = true; break;
                case "nationInfo": _showNationInfo = true; break;
                case "saves": _showSaves = true; break;
                case "tables": _showTables = true; break;
                // Opening the book loads the history library and clears earlier search hits.
                case "book": _showBook = true; HistoryLibrary.Load(); _bookHits.Clear(); break;
                case "encyc": _showEncyc = true; break;
                case "help": _showHelp = true; break;
                case "diplo": _showDiplo = true; break;
                // The formation panel always reopens at level 0, scrolled to the top.
                case "form": _showForm = true; _formationLevel = 0; _formScroll = Vector2.zero; break;
                case "tech": _showTechnology = true; break;
                case "troops": _showTroopDetails = true; break;
                case "development": _showDevelopment = true; break;
                case "conflict": _showConflict = true; break;
                case "credits": _showCredits = true; LoadCredits(); break;
                case "gameEnd": _showGameEnd = true; break;
            }
        }

        private void ToggleOnly(string key)
        {
            // Toggling an open panel closes every panel, not just that one.
            if (IsPanelOpen(key)) CloseAllPanels();
            else OpenOnly(key);
        }

        private void ClickProvince(Province pv, bool rightButton)
        {
            // A null province clears both the selected province and the selected nation.
            if (pv == null) { _selProvId = 0; _selNationId = ""; return; }
            _selProvId = pv.Id; _selNationId = pv.OwnerId;
            // A left click first offers the province to the topic view. If that call returns true,
            // no info panel opens.
            if (!rightButton && OpenTopicProvince(pv)) return;
            // A right click opens the owner's nation info and plays a click sound; a left click
            // opens the province info.
            OpenOnly(rightButton ? "nationInfo" : "provInfo");
            if (rightButton && AudioManager.Instance != null) AudioManager.Instance.Click();
        }

        /// <summary>
        /// Shows a feedback message, starts its countdown at 5 and plays a click.
        /// </summary>
        private void Feed(string msg) { _feedback = msg; _feedbackT = 5f; if (AudioManager.Instance != null) AudioManager.Instance.Click(); }

        private void DrawFlag(Rect r, string tag, Nation n)
        {
            // A null nation or empty tag draws the blank flag.
            if (n == null || string.IsNullOrEmpty(tag)) {
                GUI.DrawTexture(r, FlagGenerator.Blank);
                return;
            }
            // 王旗随国家当前形态绘制；非史实模式下带政体与王室纹样。
            bool playing = _inGame && _state != null && !_state.HistoricalMode;
            // The banner uses the nation's own BannerTag and colour. Government and royal house
            // emblems are added only in a non-historical game in progress, and the house only when
            // RoyalHouse.Eligible accepts the nation.
            NationalBanner.Draw(r, n.BannerTag, n.Color,
                playing ? n.Government : null,
                playing && RoyalHouse.Eligible(n) ? n.Court?.house : null);
        }

    }
}

/*
 * Runs the in-game controller for this partial class. StartGameWith resets per-session UI state
 * and makes the chosen nation the player. The draw methods are IMGUI calls that read and change
 * the shared _state, _map and selection fields on every pass; they cover army groups, recruitment
 * templates, the battle report, the delegated battle, help, policies and the cabinet.
 * ToggleDisplayMode and UpdateDisplayMode both pass through ApplyDisplayChoice, which works out a
 * 16:9 window or desktop fullscreen and stores the choice in PlayerPrefs. The Rect helpers return
 * an empty rect to mean hidden, and their draw methods test the width before drawing.
 */
using System;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        private void StartGameWith(Nation nat)
        {
            // Two local helpers append a line to a fixed trace file with the frame count. Any
            // exception from the write is caught and dropped, so tracing cannot interrupt game
            // start. A also records real time since startup to three decimals.
            void T(string s) { try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "  [S] " + s + "  frame=" + Time.frameCount + "\n"); } catch { } }
            void A(string s) { try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "A" + s + " f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + "\n"); } catch { } }
            _lastAutoBattleReport = null;
            _expandedBattleReport = null;
            _visibleNotice = null;
            _noticeChangeAt = _historyResumeAt = 0f;
            // Report and notice state is cleared before this branch, so the observer path also
            // starts clean. Historical mode hands off to StartObserver before the null check, so
            // nat may be null there.
            if (_historicalMode) { StartObserver(); return; }
            if (nat == null) return;
            A("1 enter StartGameWith");
            T("1 进入 StartGameWith  nat=" + nat.Id + " 省数=" + nat.OwnedProvinceIds.Count);

            A("2 before SetPlayer");
            _state.HistoricalMode = false;
            _state.SetPlayer(nat.Id);
            ResetMapArmySelection();
            ResetTechnologyView();
            // The recruit kind goes back to infantry so an earlier session's choice does not carry
            // over to the new nation.
            _recruitKind = TroopKind.Infantry;
            A("3 after SetPlayer");
            T("2 SetPlayer 完成  玩家=" + (_state.Player != null ? _state.Player.Id : "null"));

            A("4 before ApplyMode");
            ApplyMode();
            A("5 after ApplyMode");
            T("3 ApplyMode 完成");

            // _inGame becomes true only after SetPlayer and ApplyMode have both run.
            _inGame = true;
            A("6 inGame=true");
            T("4 已置 inGame=true");

            _showDiplo = _showEncyc = _showHelp = _showBook = _showForm = false;
            // The game-end flags are reset so an end state from an earlier session is not shown
            // again.
            if (_state != null) { _state.GameEndFired = false; _state.GameEndDismissed = false; }
            A("7 panel flags cleared");

            _selProvId = 0; _selNationId = nat.Id;
            A("8 selProv/selNation set");
            // Both the running speed and the speed restored after unpausing start at index 1.
            _speedBeforePause = _speedIndex = 1;
            A("9 speedIndex/accum set");
            _nameMap = null;
            A("10 nameMap cleared");
            _bookOrderEra = int.MinValue;
            A("11 bookOrderEra cleared");

            A("12 before CenterOnPlayer");
            CenterOnPlayer();
            A("13 after CenterOnPlayer");

            A("14 before Feed");
            Feed("框选部队后右键行军。宣战后可右键进攻敌省。点本国省份可征兵。");
            A("15 after Feed (StartGameWith 正常结束)");
        }
        // ================================================================
        //                                主菜单
        // ================================================================

        int FilteredCount()
        {
            // Matches playable nations by NameZh, case-insensitively, after trimming the search
            // text. An empty or null search counts every entry, null ones included. Example: a
            // search of " Rome " becomes "rome" and counts every name that contains it.
            string f = (_search ?? "").Trim().ToLowerInvariant();
            if (f.Length == 0) return _playable.Count;
            int n = 0;
            for (int i = 0; i < _playable.Count; i++)
                if (_playable[i] != null && _playable[i].NameZh.ToLowerInvariant().IndexOf(f) >= 0) n++;
            return n;
        }



        /// <summary>
        /// Handles number keys during a KeyDown event. It returns early when a panel, event, picker
        /// or drag is active, or a text field has keyboard focus, so typing digits into a field
        /// never recalls a group.
        /// </summary>
        void ReadArmyGroupKeys(Event e)
        {
            if (e.type != EventType.KeyDown || _state == null || _state.IsObserver
                || !Application.isFocused || OpenPanelCount() != 0 || _currentEvent != null
                || _strategyPickerOpen || _mapDragging || _mapArmyDragging || GUIUtility.keyboardControl != 0)
                return;
            // Alpha1 to Alpha5 map to groups 0 to 4. Every other key falls outside that range and
            // is ignored: Alpha0 gives -1 and Alpha6 gives 5.
            int group = (int)e.keyCode - (int)KeyCode.Alpha1;
            if (group < 0 || group >= 5) return;
            // Ctrl saves the current selection; otherwise the group is recalled, and Shift adds to
            // the selection instead of replacing it. e.Use consumes the event so later handlers in
            // this pass skip it.
            if (e.control) SaveArmyGroup(group); else RecallArmyGroup(group, e.shift);
            e.Use();
        }
        void SaveArmyGroup(int group)
        {
            _state.Armies.AssignGroup(group, _selectedMapArmies);
            // Saving with nothing selected still calls AssignGroup, and the message reports it as
            // clearing the group.
            Feed(_selectedMapArmies.Count > 0 ? "已保存编组 " + (group + 1) : "已清空编组 " + (group + 1));
        }
        void RecallArmyGroup(int group, bool additive)
        {
            // An empty group is only reported, and the current selection is left as it is.
            if (_state.Armies.GroupStrength(group) == 0) { Feed("编组 " + (group + 1) + " 为空"); return; }
            _state.Armies.SelectGroup(group, _selectedMapArmies, additive);
            // The route preview is dropped because the selection changed. The selected province
            // follows the first army enumerated, and the nation selection returns to the player.
            _armyRoutePreview = null;
            foreach (ProvinceArmy army in _selectedMapArmies) { _selProvId = army.province; break; }
            _selNationId = _state.PlayerNationId;
        }
        /// <summary>
        /// Draws two rows starting at box.y + 66: five group buttons that mirror the hotkeys, then
        /// the template save, recruit and clear buttons. Clicks read the Event.current modifiers,
        /// so Ctrl-click and Shift-click act like the keyboard shortcuts.
        /// </summary>
        void DrawArmyOrganization(Rect box)
        {
            float x = box.x + 8, y = box.y + 66;
            GUI.Label(new Rect(x, y, 43, 26), "编组", _smallL);
            for (int group = 0; group < 5; group++)
            {
                // Strength is shown in thousands with a "k" suffix; zero shows the empty label.
                int strength = _state.Armies.GroupStrength(group);
                if (GUI.Button(new Rect(x + 45 + group * 75, y, 71, 26), new GUIContent((group + 1) + " · " + (strength > 0 ? strength + "k" : "空"), "点击或数字键召回；Ctrl 保存当前选择；Shift 追加选择"), _btn))
                {
                    if (Event.current.control) SaveArmyGroup(group); else RecallArmyGroup(group, Event.current.shift);
                }
            }
            GUI.Label(new Rect(x + 425, y, box.width - 441, 26), "Ctrl+1–5 保存 · 1–5 召回", _smallL);
            y += 32;

            bool hasSelection = _selectedMapArmies.Count > 0;
            if (GUI.Button(new Rect(x, y, ArmyMarkerWidth, 26), "保存编成", _btn)) Feed(_state.Armies.SaveTemplate(_selectedMapArmies));
            TroopRoster roster = _state.Armies.RecruitmentTemplate;
            Province recruitProvince = _map.GetProvinceById(_selProvId);
            // TemplateBlocker returns null when recruiting is possible and always outputs
            // templateCost, which the tooltip and the economy line both use. A non-null blocker
            // replaces the cost text.
            string templateBlocker = _state.Armies.TemplateBlocker(recruitProvince, out int templateCost);
            string recruitTip = roster.Total > 0
                ? roster.Describe() + "\n在" + _map.ProvLabel(_selProvId) + "招募；每种兵按 5k 批次；" + (templateBlocker ?? string.Format("合计 {0} 金 / {1} 人力", templateCost, roster.Total))
                : "框选部队后保存编成";
            bool wasEnabled = GUI.enabled;
            // The recruit button is disabled while a blocker exists. The earlier GUI.enabled is
            // restored right after, so a disabled outer scope stays disabled.
            GUI.enabled = wasEnabled && templateBlocker == null;
            if (GUI.Button(new Rect(x + 106, y, 148, 26), new GUIContent("按编成招募 " + roster.Total + "k", recruitTip), _btn)) Feed(_state.Armies.RecruitTemplate(recruitProvince));
            GUI.enabled = wasEnabled;
            EconomyLine(new Rect(x + 261, y, box.width - 340, 26), templateBlocker ?? string.Format("{0} · {1} 金 / {2} 人力", _map.ProvLabel(_selProvId), templateCost, roster.Total), _smallL);
            GUI.Label(new Rect(x, y + 29, box.width - 16, 41), roster.Total > 0 ? "招募编成 · " + roster.Describe() + " · " + templateCost + " 金 / " + roster.Total + "k 人力" : "保存所选混编部队后，可在选中的本国省份整队招募。", _wrap);
            // 用不存在的序列覆盖模板，等同于清空。
            if (GUI.Button(new Rect(box.xMax - 70, y, 62, 26), "清模板", _btn)) _state.Armies.RestoreTemplate(default);
        }
        /// <summary>
        /// A zero-sized rect means hidden. The collapsed summary shows only while unscaled time is
        /// before _lastAutoBattleReportUntil; once expanded, it stays until it is closed, whatever
        /// the deadline. An open panel, the sandbox event or an active battle command hides it.
        /// </summary>
        Rect AutoBattleReportRect()
        {
            // 传令官发来的报告不是一次性弹窗；默认折叠，仅显示最近战斗的摘要。
            if (string.IsNullOrEmpty(_lastAutoBattleReport) ||
                (_expandedBattleReport == null && !(Time.unscaledTime < _lastAutoBattleReportUntil)) ||
                OpenPanelCount() != 0 || _showSandboxEvent || BattleView.Instance?.Command != null) return new Rect();
            // The box is anchored 580 px from the right edge but never left of x = 12. It is 34 px
            // tall when collapsed and 230 px when expanded. Example: a 1920 px wide screen puts it
            // at x = 1340.
            return new Rect(Mathf.Max(12, Screen.width - 580), 130,
                Mathf.Min(420, Screen.width - ArmyMiniatureLimit), _expandedBattleReport == null ? 34 : 230);
        }
        void DrawAutoBattleReport()
        {
            Rect r = AutoBattleReportRect();
            if (r.width == 0) return;
            MarkHover(r);
            // Expanding copies the current report and resets the scroll, so a newer report
            // arriving later does not replace the text being read.
            if (_expandedBattleReport == null) { if (GUI.Button(r, "最近战报 · 点击查看", _btn)) { _expandedBattleReport = _lastAutoBattleReport; _autoBattleReportScroll = Vector2.zero; } return; }
            GUI.Box(r, "", _panel);
            GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - ArmyMarkerWidth, 26), "自动交战 · 最近战报", _title);
            // Closing discards the latest report only if it is the one on screen. A newer report
            // that arrived meanwhile survives as the collapsed summary.
            if (GUI.Button(new Rect(r.xMax - 72, r.y + 8, 60, 26), "关闭", _btn)) { if (_expandedBattleReport == _lastAutoBattleReport) _lastAutoBattleReport = null; _expandedBattleReport = null; return; }
            Rect scroll = new Rect(r.x + 12, r.y + 42, r.width - 24, r.height - 54);
            // The content is at least as tall as the viewport, and 22 px narrower to leave room
            // for the vertical scrollbar.
            float h = Mathf.Max(scroll.height, _wrap.CalcHeight(new GUIContent(_expandedBattleReport), scroll.width - 22));
            _autoBattleReportScroll = GUI.BeginScrollView(scroll, _autoBattleReportScroll, new Rect(0, 0, scroll.width - 22, h));
            GUI.Label(new Rect(0, 0, scroll.width - 22, h), _expandedBattleReport, _wrap);
            GUI.EndScrollView();
        }

        // 将官只抵达并展示战场；互动战斗仍由点击进入的交战视图结算。
        Rect DelegatedBattleRect()
        {
            // Visible only when a BattleView instance exists and is on the map. The panel grows
            // from 205 to 310 px tall once the command finishes, which gives room for the loss
            // report.
            if (!(BattleView.Instance?.OnMap ?? false)) return new Rect();
            return new Rect(12, 62, Mathf.Min(800, Screen.width - ArmyMiniatureLimit), BattleView.Instance.Command?.Finished ?? false ? 310 : 205);
        }
        /// <summary>
        /// Precondition: BattleView.Instance and its Command are both set, because both are read
        /// here without null checks. Map armies and the clock are drawn first so the panel paints
        /// over them.
        /// </summary>
        void DrawDelegatedBattle()
        {
            BattleView battle = BattleView.Instance;
            SandboxBattlefield command = battle.Command;
            DrawMapArmies();
            DrawDelegatedClock();
            Rect r = DelegatedBattleRect();
            MarkHover(r);
            GUI.Box(r, "", _panel);
            EconomyLine(new Rect(r.x + 12, r.y + 8, r.width - 24, 26), battle.Title, _title);
            GUI.Label(new Rect(r.x + 12, r.y + 37, r.width - 24, 24), string.Format("{0} · {1:0} 秒 · 世界时间独立推进 · 中键平移 / 滚轮缩放",
                command.Finished ? "战斗结束" : (command.Paused ? "战术暂停" : "AI 自动交战"), command.Elapsed), _smallL);
            GUI.Label(new Rect(r.x + 12, r.y + 64, r.width - 24, 25), command.StrengthReport, _smallL);
            // The text area is r.height - 145 tall, which leaves room for the header lines above
            // and the button row below.
            GUI.Label(new Rect(r.x + 12, r.y + 91, r.width - 24, r.height - 145), command.Finished ? command.Status + "\n" + command.LossReport : command.Conditions, _wrap);
            // Three equal buttons share the width with 12 px gaps. Example: a width of 800 gives
            // bw = (800 - 36) / 3 ≈ 254.7.
            float bw = (r.width - 36) / 3;
            Rect Slot(int i) => new Rect(r.x + 12 + i * (bw + 12), r.yMax - 39, bw, 26);
            // A finished battle shows only the settlement note and no controls.
            if (command.Finished) { GUI.Label(Slot(0), "战果已自动结算", _smallL); return; }
            if (GUI.Button(Slot(0), command.Paused ? "继续交战" : "暂停交战", _btn)) command.TogglePause();
            if (GUI.Button(Slot(1), string.Format("战斗速度 ×{0}", command.BattleSpeed), _btn)) command.CycleSpeed();
            // Retreat takes two clicks. The first sets _confirmBattleRetreat and relabels the
            // button; the second calls Retreat and clears the flag.
            if (GUI.Button(Slot(2), _confirmBattleRetreat ? "确认撤退" : "撤退", _btn)) { if (_confirmBattleRetreat) { command.Retreat(); _confirmBattleRetreat = false; } else _confirmBattleRetreat = true; }
        }

        /// <summary>
        /// The rect is empty when windowed, so zero width means no restore button.
        /// </summary>
        internal Rect FullscreenRestoreRect => Screen.fullScreen ? new Rect(Screen.width - 54, 4, 48, 26) : new Rect();

        /// <summary>把操作系统最后设置的窗口状态同步到游戏设置，并处理 F11。</summary>
        void UpdateDisplayMode()
        {
            // 窗口被系统标题栏最大化时先还原，记下其尺寸，再改用桌面原生全屏。
            if (!Screen.fullScreen && Application.isFocused)
            {
                IntPtr hwnd = GetActiveWindow();
                // Nothing happens when GetActiveWindow returns zero. The client size is Right -
                // Left by Bottom - Top.
                if (hwnd != IntPtr.Zero && IsZoomed(hwnd))
                {
                    ShowWindow(hwnd, SW_RESTORE);
                    if (GetClientRect(hwnd, out var rect)) RememberWindowSize(rect.Right - rect.Left, rect.Bottom - rect.Top);
                    // Choice 0 is desktop fullscreen. Passing useSavedSize stops
                    // ApplyDisplayChoice from overwriting the size just stored.
                    ApplyDisplayChoice(0, true, true);
                    // Returning here skips the F11 check for this frame.
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.F11)) ToggleDisplayMode();
        }

        static void RememberWindowSize(int width, int height)
        {
            // Non-positive sizes are ignored, so an empty client rect cannot be stored.
            if (width <= 0 || height <= 0) return;
            PlayerPrefs.SetInt(WindowWidthKey, width);
            PlayerPrefs.SetInt(WindowHeightKey, height);
        }

        internal void ToggleDisplayMode()
        {
            if (!Screen.fullScreen) RememberWindowSize(Screen.width, Screen.height);
            // Returning to a window uses the last window preset. It defaults to 1 and is clamped
            // to 1..WindowWidths.Length, so a bad stored value still picks a real preset.
            int toggledWindow = Mathf.Clamp(PlayerPrefs.GetInt(WindowChoiceKey, 1), 1, WindowWidths.Length);
            // With useSavedSize, going back to a window restores the remembered size instead of
            // the preset width.
            ApplyDisplayChoice(Screen.fullScreen ? toggledWindow : 0, true, true);
        }

        /// <summary>
        /// Choice 0 is desktop fullscreen at the display's native size. Choices 1..N use
        /// WindowWidths[choice - 1] as a 16:9 window fitted to the desktop. With remember, the size
        /// and the choice are written to PlayerPrefs and saved.
        /// </summary>
        void ApplyDisplayChoice(int choice, bool remember, bool useSavedSize = false)
        {
            choice = Mathf.Clamp(choice, 0, WindowWidths.Length);
            int maxWidth = Display.main.systemWidth, maxHeight = Display.main.systemHeight;
            // If the display reports no size, the mode is left unchanged and nothing is saved.
            if (maxWidth <= 0 || maxHeight <= 0) return;
            int width = maxWidth, height = maxHeight;
            if (choice > 0)
            {
                // The window keeps a 16 px horizontal and an 80 px vertical margin, and the height
                // limit is converted to a width at 16:9. Example on 1920 × 1080: maxBySpace =
                // min(1904, 16000 / 9 = 1777) = 1777. A 1920 preset then becomes 1776 wide and 999
                // tall.
                int maxBySpace = Mathf.Min(maxWidth - 16, (maxHeight - 80) * 16 / 9);
                width = Mathf.Max(16, Mathf.Min(WindowWidths[choice - 1], maxBySpace) / 16 * 16);
                height = width * 9 / 16;
                // A saved size overrides the preset but is clamped to the same margins. It is not
                // forced to 16:9.
                if (useSavedSize && PlayerPrefs.HasKey(WindowWidthKey) && PlayerPrefs.HasKey(WindowHeightKey))
                {
                    width = Mathf.Clamp(PlayerPrefs.GetInt(WindowWidthKey), 16, maxWidth - 16);
                    height = Mathf.Clamp(PlayerPrefs.GetInt(WindowHeightKey), 16, maxHeight - 80);
                }
                if (remember) RememberWindowSize(width, height);
            }
            else if (remember && !Screen.fullScreen && !useSavedSize)
            {
                RememberWindowSize(Screen.width, Screen.height);
            }
            Screen.SetResolution(width, height, choice == 0 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            if (!remember) return;
            PlayerPrefs.SetInt(DisplayChoiceKey, choice);
            // WindowChoiceKey only ever holds window presets, so F11 can return to the last window
            // after fullscreen.
            if (choice > 0) PlayerPrefs.SetInt(WindowChoiceKey, choice);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// A modal guide with three tabs. Tab 1 lists fullscreen and the window presets, tab 2
        /// hands off to DrawRules, and any other value shows the paged tutorial for observer or
        /// sandbox mode.
        /// </summary>
        void DrawHelp()
        {
            _hoverUI = true;
            float w = Mathf.Min(720, Screen.width - ArmyMiniatureLimit), h = Mathf.Min(372, Screen.height - ArmyMiniatureLimit);
            Rect r = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            _modalRect = r; Audit("help.box", r, "", _panel); GUI.Box(r, "", _panel);
            GUI.Label(new Rect(r.x + 18, r.y + 12, w - 110, 32), "新手指南", _title);
            if (GUI.Button(new Rect(r.xMax - 92, r.y + 12, 74, 30), "返回", _btn)) _showHelp = false;
            if (GUI.Button(new Rect(r.x + 18, r.y + 54, 118, 32), "新手教程", _btn)) _helpTab = 0;
            if (GUI.Button(new Rect(r.x + 142, r.y + 54, 118, 32), "显示设置", _btn)) _helpTab = 1;
            if (GUI.Button(new Rect(r.x + 266, r.y + 54, 118, 32), "玩法参考", _btn)) _helpTab = 2;
            if (_helpTab == 1)
            {
                GUI.Label(new Rect(r.x + 18, r.y + ArmyMarkerWidth, w - 36, 32), "当前画面   " + Screen.width + " × " + Screen.height + (Screen.fullScreen ? "   全屏" : "   窗口"), _title);
                GUI.Label(new Rect(r.x + 18, r.y + 144, w - 36, 52), "选择窗口尺寸或使用桌面原生全屏。窗口会适配桌面可用空间。F11 切换全屏与窗口。", _wrap);
                // The loop runs up to WindowWidths.Length inclusive because index 0 is fullscreen,
                // so i is the ApplyDisplayChoice value itself. The buttons are laid out two per
                // row.
                for (int i = 0; i <= WindowWidths.Length; i++)
                {
                    float gap = 8, bw = (w - 44) / 2;
                    if (GUI.Button(new Rect(r.x + 18 + (i % 2) * (bw + gap), r.y + 202 + (i / 2) * 42, bw, 34),
                        i == 0 ? "桌面原生全屏" : "窗口  " + WindowWidths[i - 1] + " × " + (WindowWidths[i - 1] * 9 / 16), _btn))
                        ApplyDisplayChoice(i, true, false);
                }
                return;
            }
            if (_helpTab == 2) { DrawRules(r); return; }
            // Outside a game, the mode comes from _historicalMode rather than from _state.
            bool observer = _inGame ? _state.IsObserver : _historicalMode;
            string[] lessons = observer ? ObserverLessons : SandboxLessons;
            // page is a working copy. The buttons below change it, and the end of the method
            // writes it back to that mode's own field, so each mode keeps its place. The lesson
            // and task arrays share this index.
            int page = observer ? _observerGuidePage : _guidePage;
            string text = (observer ? ObserverTasks : SandboxTasks)[page];
            GUI.Label(new Rect(r.x + 18, r.y + ArmyMarkerWidth, w - 36, 36), (observer ? "史实旁观" : "沙盒乱斗") + "   " + (page + 1) + " / " + lessons.Length + "   " + lessons[page], _title);
            Rect area = new Rect(r.x + 18, r.y + 148, w - 36, h - 216);
            float innerW = area.width - 24, innerH = _wrap.CalcHeight(new GUIContent(text), innerW) + 8;
            _guideScroll = GUI.BeginScrollView(area, _guideScroll, new Rect(0, 0, innerW, innerH));
            GUI.Label(new Rect(0, 0, innerW, innerH), text, _wrap);
            GUI.EndScrollView();
            float smallBtn = Mathf.Min(144, (w - 52) / 3);
            float by = r.yMax - 48;
            GUI.enabled = page > 0;
            if (GUI.Button(new Rect(r.x + 18, by, smallBtn, 34), "上一课", _btn)) page--;
            GUI.enabled = true;
            // Shortcut buttons appear only in game and never on the first page. Both the label and
            // the action depend on the mode and the page.
            if (_inGame && page > 0)
            {
                string action = observer ? (page == 2 ? "打开史书" : page == 1 ? "返回地图" : "打开存档") : (page == 3 ? "打开科技" : page == 2 ? "查看征兵" : page == 1 ? "定位首都" : "返回地图");
                if (GUI.Button(new Rect(r.center.x - smallBtn / 2, by, smallBtn, 34), action, _btn))
                {
                    _showHelp = false;
                    // In observer mode, page 2 opens the book and later pages open saves. In
                    // sandbox mode, pages 1 and 2 center on the player, page 2 also opens troop
                    // details, and page 3 opens technology. Other pages only close the guide.
                    if (observer && page >= 2) OpenOnly(page == 2 ? "book" : "saves");
                    if (!observer && (page == 1 || page == 2)) CenterOnPlayer();
                    if (!observer && page == 2) OpenTroopDetails(_recruitKind);
                    if (!observer && page == 3) OpenOnly("tech");
                }
            }
            if (GUI.Button(new Rect(r.xMax - 18 - smallBtn, by, smallBtn, 34), page == lessons.Length - 1 ? "完成教程" : "下一课", _btn))
            {
                // Finishing on the last page rewinds to page 0 and closes the guide.
                if (page == lessons.Length - 1) { page = 0; _showHelp = false; } else page++;
            }
            // The scroll resets only when the page actually changed during this pass.
            if (page != (observer ? _observerGuidePage : _guidePage)) _guideScroll = Vector2.zero;
            if (observer) _observerGuidePage = page; else _guidePage = page;
        }

        /// <summary>从国家快捷处打开开发面板，并聚焦到相应小页。</summary>
        void OpenCabinet(DevelopmentPage page)
        {
            Nation n = _state.Player;
            // Does nothing for a nation with no provinces. If the selected province is not the
            // player's, the first owned province is selected instead.
            if (n == null || n.OwnedProvinceIds.Count == 0) return;
            if (_map.GetProvinceById(_selProvId)?.OwnerId != n.Id) _selProvId = n.OwnedProvinceIds[0];
            OpenDevelopment(); _developmentPage = page;
        }

        /// <summary>开发页的全国政策页。</summary>
        void DrawNationalPolicies(Nation n, Rect box)
        {
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            Rect vp = new Rect(box.x + 10, box.y + 8, box.width - 20, box.height - 16);
            float w = vp.width - 20;
            // The content height assumes a 64 px header and 82 px per policy, matching the y += 82
            // step below.
            _policiesScroll = GUI.BeginScrollView(vp, _policiesScroll, new Rect(0, 0, w, 64 + NationalPolicyRule.All.Length * 82));
            EconomyLine(new Rect(5, 2, w - 10, 26), "国家政策 · " + NationalPolicyRule.Current(n).Name, _paperHeading);
            EconomyLine(new Rect(5, 30, w - 10, 24), string.Format("全国同时实行一项。新施行的专项政策至少执行 {0} 个月。", NationalPolicyRule.MinimumTerm(n)), _paperBody);
            float y = 60;
            foreach (NationalPolicyRule policy in NationalPolicyRule.All)
            {
                EconomyLine(new Rect(5, y, w - 10, 24), policy.Name + " · " + policy.MonthlyCost + " 金/月", _paperHeading);
                EconomyLine(new Rect(5, y + 27, w - 142, ArmyMarkerHeight), policy.Effect, _paperBody);
                bool unlocked = policy.Unlocked(n); string blocker = policy.Blocker(_state, n);
                Rect button = new Rect(w - 132, y + 24, 129, 29);
                // A locked policy's button stays enabled so it can open its required technology.
                // An unlocked policy's button is disabled while Blocker returns text, and that
                // text becomes its label.
                bool was = GUI.enabled; GUI.enabled = was && (blocker == null || !unlocked);
                if (GUI.Button(button, unlocked ? (blocker ?? "施行") : "查看所需科技", n.Policy == policy.Id ? _selectedTab : _btn))
                {
                    // Requires.Value is read for any locked policy, so every policy that can be
                    // locked needs a Requires value.
                    if (!unlocked) { OpenOnly("tech"); FocusTech(policy.Requires.Value); }
                    else Feed(policy.Adopt(_state, n));
                }
                GUI.enabled = was;
                if (policy.Requires.HasValue) EconomyLine(new Rect(5, y + 53, w - 10, 22), "所需科技 · " + TechnologyTree.Get(policy.Requires.Value).Name, _paperBody);
                y += 82;
            }
            GUI.EndScrollView();
        }

        /// <summary>国策 · 税收与事件拨款。</summary>
        void DrawCabinet(Nation n, Rect box)
        {
            // One method draws two pages. The events page returns early; otherwise it draws
            // taxation, the policy cost, the event reserve and the last fiscal month. The local L
            // moves y down after each label, so the layout follows the order of the calls.
            SandboxEvents ev = _state.Events;
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            float y = box.y + 12, x = box.x + 12, w = box.width - 24;
            // Headings advance y by 24 px and body text by 52 px; buttons advance y by hand.
            void L(string s, bool b = false) { GUI.Label(new Rect(x, y, w, b ? 26 : 46), s, b ? _subtitle : _wrap); y += b ? 24 : 52; }
            if (_developmentPage == DevelopmentPage.Events)
            {
                L("地方事件 · 发生频率", true);
                for (int i = 0; i < SandboxEvents.PaceNames.Length; i++)
                    if (GUI.Button(new Rect(x + i * w / 4, y, w/4 - 4, ArmyMarkerHeight), SandboxEvents.PaceNames[i], ev.Cadence == i ? _selectedTab : _btn)) ev.SetCadence(i);
                y += 36; L("标准间隔 9–18 月，稀少 24–36 月，频繁 4–8 月。关闭后现有事件继续处理。");
                L(string.Format("处理完一条后至少间隔 {0} 秒。提醒可见满 30 秒且逾期后才自动处置。", ev.QuietInterval));
                L("逾期处置", true);
                if (GUI.Button(new Rect(x, y, w, 30), ev.AutoInvest ? "优先拨款 · 点击改为省钱" : "优先省钱 · 点击改为拨款", _btn)) ev.AutoInvest = !ev.AutoInvest; y += 34;
                L(string.Format("自动拨款后须保留 {0} 金。余款不足或条件未满足时采用省钱选项。", ev.Reserve));
                L("近期处置", true);
                // At most the last four history entries are shown, newest first, and first is
                // clamped at 0 for short histories. Example: with 6 entries, indices 5, 4, 3 and 2
                // are listed.
                int first = Math.Max(0, ev.History.Count - 4);
                if (ev.History.Count == 0) L("尚无已处理事件");
                for (int i = ev.History.Count - 1; i >= first; i--) L(ev.History[i]);
                return;
            }
            L(string.Format("国家财政 · 国库 {0:0.00} 金", n.Treasury), true);
            L("当前税制 " + Nation.TaxName(n.Taxation) + " · 财政状态 " + n.FiscalStatus);
            for (int i = 0; i < 3; i++)
            {
                Nation.TaxLevel level = (Nation.TaxLevel)i; bool was = GUI.enabled;
                // A tax button is disabled for the current level, and every tax button is disabled
                // while TaxLockMonths is non-zero.
                GUI.enabled = was && level != n.Taxation && n.TaxLockMonths == 0;
                if (GUI.Button(new Rect(x + i * w / 3, y, w / 3 - 4, ArmyMarkerHeight), Nation.TaxName(level) + " · " + Nation.TaxMultiplier(level).ToString("0%"), level == n.Taxation ? _selectedTab : _btn))
                    Feed(_state.SetNationalTax(n, level));
                GUI.enabled = was;
            } y += 34;
            L(n.TaxLockMonths > 0 ? "还需执行 " + n.TaxLockMonths + " 月" : "可调整税制，选择后至少执行六个月");
            NationalPolicyRule policy = NationalPolicyRule.Current(n);
            L(string.Format("现行国策 · {0} · 每月支出 {1} 金", policy.Name, policy.MonthlyCost));
            L("事件自动拨款 · 国库保留额", true);
            for (int i = 0; i < 4; i++)
            {
                // The four reserve presets are 0, 25, 50 and 100 gold, chosen by index.
                int reserve = i == 3 ? 100 : i == 2 ? 50 : i == 1 ? 25 : 0;
                if (GUI.Button(new Rect(x + i * w/4, y, w/4 - 4, ArmyMarkerHeight), reserve + " 金", ev.Reserve == reserve ? _selectedTab : _btn)) ev.Reserve = reserve;
            }
            y += 36;
            FiscalRecord record = _state.Fiscal;
            L(string.Format("全国税收上缴 {0:0.0%} · 其余留作地方经费", _state.TreasuryShare(n)));
            L("最近完整月份", true);
            // The record is shown only once it is ready and only if it belongs to this nation.
            if (!record.ready || record.owner != n.Id) { L("完成一个有期初余额的月份后显示。"); return; }
            // The sectioned formats print an explicit plus or minus sign and a bare 0 for zero.
            L(string.Format("{0} 年 {1} 月 · 国库 {2:+0.00;-0.00;0} 金 · 人力 {3:+0;-0;0} · 全国市粮 {4:+0.00;-0.00;0}", record.year, record.month, record.cash, record.man, record.grain));
            L("国库变动最大的三项", true); L(string.IsNullOrEmpty(record.major) ? "本月无收支" : record.major);
            // Leaders and changes are parallel arrays. They are used only when both exist with
            // equal, non-zero lengths.
            if (record.grainLeaders != null && record.grainChanges?.Length == record.grainLeaders.Length && record.grainLeaders.Length > 0)
            {
                L("本国持续管辖省份 · 市粮变动前三", true);
                for (int item = 0; item < record.grainLeaders.Length; item++)
                {
                    int provinceId = record.grainLeaders[item];
                    // Provinces this nation no longer owns are skipped, so fewer rows than
                    // recorded may appear.
                    if (_map.GetProvinceById(provinceId)?.OwnerId != n.Id) continue;
                    if (GUI.Button(new Rect(x, y, w, 26), string.Format("{0}　{1:+0.00;-0.00} 粮 · 查看民生", _map.ProvLabel(provinceId), record.grainChanges[item]), _btn))
                    {
                        // The button focuses the province, then opens development on the welfare
                        // page.
                        FocusConflictProvince(provinceId);
                        OpenDevelopment(); _developmentPage = DevelopmentPage.Welfare;
                    }
                    y += 29;
                }
            }
        }
    }
}

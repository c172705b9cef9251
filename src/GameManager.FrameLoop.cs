/*
 * Runs the per-frame loop for the game and writes optional diagnostic traces. Replay mode takes
 * the whole frame and returns early. Otherwise Update walks a command-line self-test state
 * machine, starts audio after a delay, toggles pause, switches music and, once in game, either
 * hands the frame to the battle sandbox or advances the world, game end, history events, map
 * redraws and era notices before processing input. The first traced frame installs PlayerLoop
 * probes and a watchdog thread once. They share _wdFrame and _wdRt with Update to show which
 * engine phase and frame last ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// The order of steps matters: replay returns first, and later early returns skip
        /// everything below them, including HandleInput.
        /// </summary>
        void Update()
        {
            UpdateDisplayMode();

            // Each key branch returns, so at most one replay action runs per frame and the rest of
            // the game loop never runs while a replay is open.
            if (_replayView != null)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) { EndReplay(); return; }
                if (Input.GetKeyDown(KeyCode.LeftArrow)) { SeekReplay(_frameNumber - 1); return; }
                if (Input.GetKeyDown(KeyCode.RightArrow)) { SeekReplay(_frameNumber + 1); return; }
                if (Input.GetKeyDown(KeyCode.Space)) { ToggleReplay(); return; }
                // Auto-advance needs playback on, the scheduled unscaled time reached and the
                // window focused, so playback halts while the window is in the background.
                if (_replayPlaying && Time.unscaledTime >= _replayAt && Application.isFocused)
                {
                    SeekReplay(_frameNumber + 1);
                    // Playback stops at the last frame: with 10 frames, seeking to 9 gives 9 < 9
                    // false, so _replayPlaying turns off.
                    _replayPlaying = _frameNumber < _replayView.frames.Count - 1;
                }
                return;
            }

            // 探针：记录 Update 第一行
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                try { System.IO.File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "U0 f=" + Time.frameCount + " (Update 第一行)\n"); } catch { }
            }

            // The cursor is forced visible every frame, so anything that hides it is undone on the
            // next Update.
            if (!Cursor.visible) Cursor.visible = true;

            // ============ 自测序列（仅带 -autotest / -provtest 时启用）============
            //   启动 0.5 秒后选省份最多的国家开局，之后每 4 秒一步：
            //   选省份 → 打开省份面板 → 关闭省份面板 → 国名标签 → 史书 → 数据表 → 百科 → 完成
            if (_autoTest == 0)
            {
                // Set to -1 before scanning, so the command line is read only once even when no
                // flag is present.
                _autoTest = -1;
                var args = Environment.GetCommandLineArgs();
                // The first matching flag wins; -provtest also enables the province-panel variant.
                for (int i = 0; i < args.Length; i++)
                    if (args[i] == "-autotest") { _autoTest = 1; break; }
                    else if (args[i] == "-provtest") { _autoTest = 1; _provTest = true; break; }
                if (_autoTest == 1)
                {
                    // The start is scheduled 0.5 seconds after the flags are detected, measured in
                    // scaled game time.
                    _autoStartAt = Time.time + 0.5f;
                    Debug.Log("[AUTO] 0 自测开关已启用，3 秒后自动开始");
                }
            }
            else if (_autoTest == 1 && Time.time >= _autoStartAt)
            {
                // The state moves to 2 before the attempt, so the start is never retried, even if
                // it throws.
                _autoTest = 2;
                try
                {
                    Debug.Log("[AUTO] 1 开始选国  inGame=" + _inGame);
                    // 找一个省份最多的国家（让它的省份面板里有「占领权」「地貌」等段落）
                    Nation pick = null;
                    // -play X：只在 X 中选
                    int maxProv = -1;
                    // Picks the living nation with the most provinces. Strict > keeps the first
                    // one found on ties. A non-empty _playTag restricts the choice to that single
                    // id.
                    foreach (var kv in _map.Nations)
                    {
                        var nat = kv.Value;
                        if (nat == null || !nat.IsAlive || nat.OwnedProvinceIds.Count == 0) continue;
                        if (_playTag.Length > 0 && nat.Id != _playTag) continue;
                        if (nat.OwnedProvinceIds.Count > maxProv) { maxProv = nat.OwnedProvinceIds.Count; pick = nat; }
                    }
                    if (pick == null)
                    {
                        Debug.Log("[AUTO] 失败：找不到任何可用国家");
                    }
                    else
                    {
                        Debug.Log("[AUTO] 2 选中 " + pick.Id + "（省数 " + pick.OwnedProvinceIds.Count + "），调用 StartGameWith");
                        if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "SA-BEFORE f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + "\n"); } catch { } }
                        StartGameWith(pick);
                        // Provtest turns off automatic battle reports so they do not cover the
                        // province panel.
                        if (_provTest && _state != null) _state.AutoBattleReports = false;
                        if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "SA-AFTER f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + " inGame=" + _inGame + "\n"); } catch { } }
                        Debug.Log("[AUTO] 3 StartGameWith 返回  inGame=" + _inGame + " selProv=" + _selProvId + " 玩家=" + (_state.Player != null ? _state.Player.Id : "null"));
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.Log("[AUTO] 异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            else if (_autoTest >= 2 && Time.time >= _autoStartAt)
            {
                // Every timed step pushes the next deadline 4 seconds ahead, so steps 3 to 99
                // advance one per 4 seconds.
                _autoStartAt = Time.time + 4f; // 加长间隔，便于每步肉眼观察
                if (_autoTest == 2)
                {
                    _autoTest = 3;
                    // Selects the player's first owned province, or id 1 when there is no player
                    // or it owns nothing.
                    _selProvId = _state != null && _state.Player != null && _state.Player.OwnedProvinceIds.Count > 0 ? _state.Player.OwnedProvinceIds[0] : 1;
                    Debug.Log("[AUTO] 5 已选省份 " + _selProvId + "  frame=" + Time.frameCount);
                    // The three special modes each overwrite _autoTest. If several flags are set
                    // the last one applied wins (verify over provtest, hre panel over both). Codes
                    // 50 to 52 match no step branch below, so the sequence then idles.
                    if (_provTest)
                    {
                        _showProvInfo = true;
                        if (_state != null) _state.AutoBattleReports = false;
                        _autoTest = 50;
                    }
                    if (_verifyProvId > 0)
                    {
                        var vp = _map != null ? _map.GetProvinceById(_verifyProvId) : null;
                        // Without a province object the id is selected directly and the panel
                        // forced open, bypassing ClickProvince.
                        if (vp != null) ClickProvince(vp, false);
                        else { _selProvId = _verifyProvId; _showProvInfo = true; }
                        _showNationNames = true;
                        if (_state != null) { _state.AutoBattleReports = false; _state.ShowHistoryEvents = false; }
                        // Dump failures are swallowed so the screenshot is still taken.
                        try { WriteVerifyTagDump(); } catch { }
                        _uiShoot("90_verifytag");
                        _autoTest = 51;
                    }
                    if (_hrePanelTag.Length > 0)
                    {
                        Province hp = null;
                        var ha = _map != null ? _map.GetNation(_hrePanelTag) : null;
                        // Uses the nation's first owned province; a missing nation or an empty
                        // province list falls to the log branch.
                        if (ha != null && ha.OwnedProvinceIds.Count > 0) hp = _map.GetProvinceById(ha.OwnedProvinceIds[0]);
                        if (hp != null)
                        {
                            ClickProvince(hp, true);
                            _showNationNames = true;
                            if (_state != null) { _state.AutoBattleReports = false; _state.ShowHistoryEvents = false; }
                            try { WriteHrePanelDump(); } catch { }
                            _uiShoot("91_hrepanel");
                            _autoTest = 52;
                        }
                        else Debug.Log("[AUTO] -hrepanel 找不到国家或省份: " + _hrePanelTag);
                    }
                }
                else if (_autoTest == 3)
                {
                    // Steps 3 to 9 each change one panel flag and advance the code by one, opening
                    // and closing the views in turn.
                    _autoTest = 4;
                    _showProvInfo = true;
                    Debug.Log("[AUTO] 6 已打开省份面板  frame=" + Time.frameCount);
                }
                else if (_autoTest == 4)
                {
                    _autoTest = 5;
                    _showProvInfo = false;
                    Debug.Log("[AUTO] 7 已关闭省份面板（用户报告此处卡死）  frame=" + Time.frameCount);
                }
                else if (_autoTest == 5)
                {
                    _autoTest = 6;
                    _showNationNames = true;
                    Debug.Log("[AUTO] 8 已开启国名标签  frame=" + Time.frameCount);
                }
                else if (_autoTest == 6)
                {
                    _autoTest = 7;
                    _showBook = true;
                    Debug.Log("[AUTO] 9 已打开史书  frame=" + Time.frameCount);
                }
                else if (_autoTest == 7)
                {
                    _autoTest = 8;
                    _showBook = false;
                    _showTables = true;
                    Debug.Log("[AUTO] 10 已打开数据表  frame=" + Time.frameCount);
                }
                else if (_autoTest == 8)
                {
                    _autoTest = 9;
                    _showTables = false;
                    _showEncyc = true;
                    Debug.Log("[AUTO] 11 已打开百科  frame=" + Time.frameCount);
                }
                else if (_autoTest == 9)
                {
                    _autoTest = 99;
                    _showEncyc = false;
                    Debug.Log("[AUTO] 12 序列完成，全程无卡死  frame=" + Time.frameCount);
                }
            }

            // -uiseq：截图前的开面板动作；须放在 HandleInput() 之前，否则会被同帧 Esc/D/Space 抵消
            UiSeqTick();

            // 失焦时不重建地图纹理
            if (!Application.isFocused) _lastMapBuild = Time.time;

            // 延迟初始化音频：等场景渲染数百帧后再初始化
            if (_audioInitPending)
            {
                // The target frame is fixed once: first seen at frame 100 gives 700 (600 later),
                // and first seen at frame 400 gives 640 (240 later).
                if (_audioInitAtFrame < 0) _audioInitAtFrame = Time.frameCount + (Time.frameCount > 300 ? 240 : 600);
                if (Time.frameCount >= _audioInitAtFrame)
                {
                    // Pending is cleared before Init, so a failed init is logged once and never
                    // retried.
                    _audioInitPending = false;
                    try { AudioManager.Init(gameObject); File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "AUDIO-INIT-DEFERRED f=" + Time.frameCount + " 已延迟初始化音频\n"); }
                    catch (Exception ex) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "AUDIO-INIT-FAIL: " + ex.Message + "\n"); } catch { } }
                }
            }

            // 卡死探针（尾追文件 + PlayerLoop 相位探针 + 后台看门狗）
            if (_frameTraceEnabled && Time.frameCount < 1400)
            {
                // Per-frame status lines are limited to the first 1400 frames; memory is reported
                // in whole megabytes.
                try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "U f=" + Time.frameCount + " t=" + Time.time.ToString("F1") + " dt=" + Time.deltaTime.ToString("F3") + " rt=" + Time.realtimeSinceStartup.ToString("F1") + " gc0=" + System.GC.CollectionCount(0) + " gc2=" + System.GC.CollectionCount(2) + " mem=" + (System.GC.GetTotalMemory(false)/1048576) + "MB inGame=" + _inGame + " auto=" + _autoTest + "\n"); } catch { }
            }
            if (_frameTraceEnabled)
            {
                // These two fields are written here on the main thread and read by the watchdog
                // thread. A frame number that stops changing in its file marks a stall.
                _wdFrame = Time.frameCount;
                _wdRt = Time.realtimeSinceStartup;
                // The flag makes the probes and the watchdog install exactly once per component.
                if (!_loopProbeInstalled) { _loopProbeInstalled = true; InstallPlayerLoopProbe(); StartWatchdog(); }
            }

            if (_inGame && !_showPlaceSearch)
            {
                // Space does not toggle world pause while the technology catalog is open or a
                // battle command is active, because those views use the key.
                bool topToolOpen = (_showTechnology && _techCatalog);
                bool battleClockOwnsSpace = BattleView.Instance?.Command != null;
                if (!topToolOpen && !battleClockOwnsSpace && Input.GetKeyDown(KeyCode.Space))
                {
                    // Resuming restores the speed saved at pause, or 2 if none was saved. For
                    // example, at speed 3 Space pauses and saves 3, and a second Space resumes at
                    // 3.
                    if (_speedIndex == 0) _speedIndex = _speedBeforePause > 0 ? _speedBeforePause : 2;
                    else { _speedBeforePause = _speedIndex; _speedIndex = 0; }
                }
            }
            if (_frameTraceEnabled && Time.time - _inputBeatT > 2f)
            {
                _inputBeatT = Time.time;
                try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "HB f=" + Time.frameCount + " t=" + Time.time.ToString("F1") + " inGame=" + _inGame + " focused=" + Application.isFocused + "\n"); } catch { }
            }
            // Mouse clicks are traced even when the frame trace flag is off.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "MOUSE " + (Input.GetMouseButtonDown(0)?"L":"R") + " f=" + Time.frameCount + " inGame=" + _inGame + "\n"); } catch { }
            }

            // 切换 菜单/游戏 音乐
            if (AudioManager.Instance != null)
            {
                if (!_inGame) AudioManager.Instance.PlayMenuMusic();
                else AudioManager.Instance.PlayGameMusic();
            }

            // 未进游戏且不在自测开局阶段时到此为止
            if (!_inGame && _autoTest != 1) return;

            // Attention advances by unscaled time capped at 0.5 seconds per frame. The flag is
            // true only when the pending event is the same object marked visible. _visibleEvent is
            // then cleared, so it counts only if set again before the next Update.
            if (_inGame && _state != null && Application.isFocused)
                _state.Events.AdvanceAttention(Mathf.Min(Time.unscaledDeltaTime, .5f), _state.Events.Pending != null && ((object)_visibleEvent == (object)_state.Events.Pending));
            _visibleEvent = null;

            // 战斗沙盘：接管本帧。用战斗模块自己的时钟推进战斗和围城，然后跳过世界。
            if (BattleView.Instance != null && BattleView.Instance.Command != null)
            {
                var bv = BattleView.Instance;
                // A finished battle leaves its summary for 30 unscaled seconds and closes the
                // view. No return follows, so this frame continues into normal world processing.
                if (bv.Command.Finished)
                {
                    _lastAutoBattleReport = bv.Title + "\n" + bv.Command.Status + "\n" + bv.Command.LossReport;
                    _lastAutoBattleReportUntil = Time.unscaledTime + 30f;
                    bv.Close();
                }
                else
                {
                    // Esc first dismisses an open sandbox event. Space pauses the battle only when
                    // no event is showing, so one key press never does both.
                    if (_showSandboxEvent && Input.GetKeyDown(KeyCode.Escape)) { _showSandboxEvent = false; _state.Events.DecisionOpen = false; }
                    else if (!_showSandboxEvent && Input.GetKeyDown(KeyCode.Space)) bv.Command.TogglePause();
                    // While a battle is running the world is advanced by the battle command
                    // instead of the world clock. Input is still handled, the map is rebuilt at
                    // most once per second, and the return skips the rest of the frame.
                    AdvanceDelegatedWorld(bv.Command);
                HandleInput();
                    if (_state.MapDirty && Time.time - _lastMapBuild > 1f) { _lastMapBuild = Time.time; _mapRenderer.UpdateTexture(); _state.MapDirty = false; _mapChangedForLabels = true; }
                    return;
                }
            }
            // A pending assault opens the assault view and ends the frame when it succeeds.
            if (_inGame && _state.Armies.PendingAssault != null && OpenProvinceAssault()) return;
            // 推进世界时钟（每帧最多 3 个月）
            if (_speedIndex > 0 && _inGame && Application.isFocused)
                _state.AdvanceWorldClock(Mathf.Min(3f, Time.deltaTime * _monthsPerSec[_speedIndex]), false, 14);
            if (_endTest && _inGame && _state != null)
            {
                // int.MaxValue selects the scenario's historical end year; 0 and int.MinValue skip
                // the jump, and the flag is cleared either way.
                int targetYear = _endTestYear == int.MaxValue
                    ? _state.HistoricalEndYear
                    : _endTestYear;
                if (targetYear != 0 && targetYear != int.MinValue) { _state.Time.SetDate(targetYear, 1); _state.MapDirty = true; }
                _endTest = false;
            }

            // GameEndFired makes this run once. It closes panels, pauses while saving the current
            // speed and, in continue mode, schedules ContinueAfterGameEnd 3 seconds later.
            if (_state != null && !_state.GameEndFired && _state.EndReached)
            {
                _state.GameEndFired = true;
                CloseAllPanels();
                _showGameEnd = true;
                if (_speedIndex > 0) { _speedBeforePause = _speedIndex; _speedIndex = 0; }
                if (AudioManager.Instance != null) AudioManager.Instance.Chime();
                if (_endContinue) _endContinueAt = Time.time + 3f;
            }
            if (_endContinue && _showGameEnd && _endContinueAt > 0 && Time.time >= _endContinueAt)
            {
                // Resetting the deadline to 0 makes the continue fire only once.
                _endContinueAt = 0;
                ContinueAfterGameEnd();
            }

            // A history event pops only when none is shown, the resume time has passed and no
            // panel is open, so events never stack over each other or over panels.
            if (_currentEvent == null && _state.HasPendingEvents && Time.unscaledTime >= _historyResumeAt && OpenPanelCount() == 0)
            {
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "E1 PopEvent 前 f=" + Time.frameCount + "\n"); } catch { } }
                _currentEvent = _state.PopEvent();
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "E2 PopEvent 后 f=" + Time.frameCount + "\n"); } catch { } }
                if (AudioManager.Instance != null && _currentEvent != null)
                {
                    // Titles containing either of the two listed characters get the drum; all
                    // other events get the chime.
                    if (_currentEvent.Title.IndexOf("战") >= 0 || _currentEvent.Title.IndexOf("亡") >= 0)
                        AudioManager.Instance.Drum();
                    else
                        AudioManager.Instance.Chime();
                }
            }

            // 题材地图每月重画一次（文化层除外）
            if (_mapRenderer.TopicColor != null && _strategyLayer != StrategyLayer.Culture &&
                _topicMonth != _state.Time.TotalMonths)
            {
                // Caching the month makes the topic overlay redraw once per month change, not
                // every frame.
                _topicMonth = _state.Time.TotalMonths;
                _state.MapDirty = true;
            }
            // Texture rebuilds are throttled to one per second. Dirty flags set in between are
            // merged into the next rebuild, which also marks the labels for refresh.
            if (_state.MapDirty && Time.time - _lastMapBuild > 1f)
            {
                _lastMapBuild = Time.time;
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "T2 UpdateTexture 前 f=" + Time.frameCount + "\n"); } catch { } }
                _mapRenderer.UpdateTexture();
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "T3 UpdateTexture 后 f=" + Time.frameCount + "\n"); } catch { } }
                _state.MapDirty = false;
                _mapChangedForLabels = true;
            }

            if (_state.EraChangedFlag)
            {
                // The flag is cleared first, so each era change is handled once.
                _state.EraChangedFlag = false;
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "H1 HistoryLibrary.Load 前 f=" + Time.frameCount + "\n"); } catch { } }
                HistoryLibrary.Load();
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "H2 HistoryLibrary.Load 后 f=" + Time.frameCount + "\n"); } catch { } }
                string rec = HistoryLibrary.EraRecommendation(_state.NewEra);
                if (_state.HistoricalMode)
                    _state.PushNotice("进入新时代：" + GameTime.EraName(_state.NewEra), GameTime.EraName(_state.NewEra) + "（" + GameTime.EraSpan(_state.NewEra) + "）\n\n" + (string.IsNullOrEmpty(rec) ? "" : "推荐阅读史书分卷：" + rec + "\n\n") + "打开顶栏【史书】即可查阅 —— 目录会自动把本时代的分卷排在前面（标★）。");
                // Resetting these two caches makes the book order and the name map rebuild for the
                // new era.
                _bookOrderEra = int.MinValue;
                _nameMap = null;
            }

            if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "I1 HandleInput 前 f=" + Time.frameCount + "\n"); } catch { } }
            // Maritime updates run only outside historical mode. They use unscaled time and are
            // told whether the world clock is running.
            if (!_state.HistoricalMode) _state.Maritime.Advance(Time.unscaledDeltaTime, _speedIndex > 0);
            // This second assault check catches assaults raised while the world advanced this
            // frame, before input runs.
            if (OpenProvinceAssault()) return;

            // Losing focus cancels any army drag so a release missed in the background cannot
            // leave it stuck.
            if (!Application.isFocused) _mapArmyDragging = false;
            HandleInput();
            if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "I2 HandleInput 后 f=" + Time.frameCount + "\n"); } catch { } }

            // The feedback timer counts down in scaled time and may go slightly below zero.
            if (_feedbackT > 0) _feedbackT -= Time.deltaTime;
            if (_frameTraceEnabled && Time.frameCount < 1400) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "Uend f=" + Time.frameCount + " (Update 结束)\n"); } catch { } }
        }

        // 安装诊断探针：在 PlayerLoop 每个子系统前插入一个写追踪文件的探针，用于定位卡死发生在哪个相位
        void InstallPlayerLoopProbe()
        {
            try
            {
                // PlayerLoopSystem is a struct, so the tree is edited as a copy and written back
                // with SetPlayerLoop. The top-level systems get no probe of their own, only their
                // descendants.
                var root = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
                if (root.subSystemList == null) return;
                int probes = 0;
                for (int i = 0; i < root.subSystemList.Length; i++)
                {
                    CountWrapable(root.subSystemList[i]);
                    root.subSystemList[i] = ProbePhase(root.subSystemList[i], "", ref probes);
                }
                UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(root);
                try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "PL-INSTALLED ok wrapable=" + _loopProbeWrapable + " probes=" + probes + "\n"); } catch { }
            }
            catch (Exception ex) { try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "PL-INSTALL-FAIL " + ex.GetType().Name + ": " + ex.Message + "\n"); } catch { } }
        }

        /// <summary>
        /// Counts every node that has an update delegate, recursively. The total adds to
        /// _loopProbeWrapable and is never reset.
        /// </summary>
        void CountWrapable(UnityEngine.LowLevel.PlayerLoopSystem sys)
        {
            if (sys.updateDelegate != null) _loopProbeWrapable++;
            if (sys.subSystemList != null) for (int i = 0; i < sys.subSystemList.Length; i++) CountWrapable(sys.subSystemList[i]);
        }

        /// <summary>
        /// The type that names the probe nodes in the PlayerLoop tree; it holds nothing.
        /// </summary>
        struct LoopProbeMarker { }

        /// <summary>
        /// Builds an empty marker node whose only work is appending a trace line.
        /// </summary>
        UnityEngine.LowLevel.PlayerLoopSystem MakeLoopProbe(string tag)
        {
            var ps = new UnityEngine.LowLevel.PlayerLoopSystem();
            ps.type = typeof(LoopProbeMarker);
            ps.subSystemList = null;
            // 帧头相位（FR）在前 3000 帧都记录；其余探针只记录前 120 帧。
            bool isFrameHead = tag == "TimeUpdate/WaitForLastPresentationAndUpdateTime";
            // The frame-head probe logs for the first 3000 frames; every other probe only for the
            // first 120. Write errors are swallowed inside the delegate so they cannot break the
            // engine loop.
            ps.updateDelegate = () =>
            {
                try
                {
                    if (isFrameHead)
                    {
                        if (Time.frameCount < 3000) File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "FR f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + " focused=" + Application.isFocused + " ts=" + Time.timeScale + " full=" + Screen.fullScreen + " scr=" + Screen.width + "x" + Screen.height + " udt=" + Time.unscaledDeltaTime.ToString("F3") + " gc0=" + System.GC.CollectionCount(0) + "\n");
                    }
                    else if (Time.frameCount < 120)
                        File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "PL " + tag + " f=" + Time.frameCount + "\n");
                } catch { }
            };
            return ps;
        }

        /// <summary>
        /// Leaf nodes come back unchanged. A node with children A and B becomes [probe A, A', probe
        /// B, B'], keeping the original order. Tags are slash-joined type paths, such as TimeUpdate
        /// followed by its child, which is how the frame-head probe is recognised.
        /// </summary>
        UnityEngine.LowLevel.PlayerLoopSystem ProbePhase(UnityEngine.LowLevel.PlayerLoopSystem sys, string path, ref int probes)
        {
            string tag = path + (sys.type != null ? sys.type.Name : "?");
            if (sys.subSystemList == null || sys.subSystemList.Length == 0) return sys;
            var old = sys.subSystemList;
            // Capacity is doubled because each child gains one probe in front of it.
            var list = new System.Collections.Generic.List<UnityEngine.LowLevel.PlayerLoopSystem>(old.Length * 2);
            for (int i = 0; i < old.Length; i++)
            {
                string tt = old[i].type != null ? old[i].type.Name : "?";
                list.Add(MakeLoopProbe(tag + "/" + tt));
                probes++;
                // 递归探针子节点（只挂探针、不干预执行次序：每个真实子节点前各插一个紧邻的探针）
                list.Add(ProbePhase(old[i], tag + "/", ref probes));
            }
            sys.subSystemList = list.ToArray();
            return sys;
        }

        private volatile bool _wdStop;

        // 后台看门狗线程：每 500ms 往文件追尾"最后一次完成的帧号 + GC数"
        void StartWatchdog()
        {
            try
            {
                new System.Threading.Thread(() =>
                {
                    int n = 0;
                    while (!_wdStop)
                    {
                        System.Threading.Thread.Sleep(500);
                        if (_wdStop) break;
                        n++;
                        try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace_hb.txt", "WD n=" + n + " frames=" + _wdFrame + " rt=" + _wdRt.ToString("F2") + " gc0=" + System.GC.CollectionCount(0) + " gc2=" + System.GC.CollectionCount(2) + " mem=" + (System.GC.GetTotalMemory(false)/1048576) + "MB\n"); }
                        catch { }
                    }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        // 焦点/生命周期回调：窗口被挡住、切换、全屏变化时这两个回调会触发
        void OnApplicationFocus(bool f)
        {
            try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "FOCUS=" + f + " f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + "\n"); } catch { }
        }
        void OnApplicationPause(bool p)
        {
            try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "APPPAUSE=" + p + " f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + "\n"); } catch { }
        }
        void OnDisable()
        {
            try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "ONDISABLE f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + "\n"); } catch { }
        }
        /// <summary>
        /// Releases the two runtime objects this component holds and stops the watchdog, then logs
        /// the teardown.
        /// </summary>
        void OnDestroy()
        {
            if (_armyMiniatureMaterial != null) Destroy(_armyMiniatureMaterial);
            if (_marchStroke != null) Destroy(_marchStroke);
            _wdStop = true;
            try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "ONDESTROY f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + "\n"); } catch { }
        }
        void OnApplicationQuit()
        {
            try { File.AppendAllText(@"C:\Users\player\Desktop\river of history\_trace.txt", "ONQUIT f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F2") + "\n"); } catch { }
        }
    }

}

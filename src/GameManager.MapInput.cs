/*
 * Drives the map camera and map clicks each frame, runs an automatic tour of the panels with
 * screenshots, and records layout checks for toolbar and row controls. HandleInput works in a
 * fixed order: city view and place search may end it early, then drag, wheel zoom, keyboard and
 * edge panning move _camPos and _zoom, the result is clamped to the map and written to _cam, and
 * clicks select provinces. UiSeqTick is a timed step counter that opens pages through UiSeqSet and
 * photographs them with _uiShoot, whose coroutine also appends a state log and calls UiAuditDump.
 * The audit helpers store controls in parallel lists and keep one report block per tag in
 * _auditLine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    // 大总管：相机平移缩放、点击选择、按钮、以及哪些面板开着
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Returns at once; the capture happens later inside the coroutine, so the panel flags in
        /// the log line are read at end of frame, not at call time.
        /// </summary>
        void _uiShoot(string name) { StartCoroutine(_uiShotCo(name)); }
        System.Collections.IEnumerator _uiShotCo(string name)
        {
            string dir = @"C:\Users\devuser\Desktop\deepseek\river of history\_shot\";
            // A failure here is ignored; the writes below then fail on their own and are caught.
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            // 先用 Unity 自带的截图触发一次重绘
            try { UnityEngine.ScreenCapture.CaptureScreenshot(dir + "_force.png", 0); } catch { }
            // Waiting for end of frame lets ReadPixels read the frame after it has finished
            // rendering, including the IMGUI panels.
            yield return new UnityEngine.WaitForEndOfFrame();
            string dbg = null;
            Texture2D tex = null;
            try
            {
                // The texture is sized to the current screen, in RGB24 with no alpha and no
                // mipmaps, so the PNG is exactly one screen.
                tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                tex.Apply();
                File.WriteAllBytes(dir + name + ".png", tex.EncodeToPNG());
            }
            catch (System.Exception ex)
            {
                // The error text is kept and added to the log line, so a failed capture still
                // leaves a record of the state.
                dbg = ex.GetType().Name + " " + ex.Message;
            }
            finally
            {
                // Destroying the texture frees it, because a new one is made for every shot.
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            try
            {
                // One log line per shot lists every panel flag and debug counter, so each image
                // can be matched with what was open and drawn at that moment.
                System.IO.File.AppendAllText(dir + "_shotalog.txt",
                    name
                    + "  t=" + Time.time.ToString("F2")
                    + "  f=" + Time.frameCount.ToString()
                    + "  scr=" + Screen.width.ToString() + "x" + Screen.height.ToString()
                    + "  focused=" + Application.isFocused.ToString()
                    + "  inGame=" + _inGame.ToString()
                    + "  book=" + _showBook.ToString() + " tables=" + _showTables.ToString() + " encyc=" + _showEncyc.ToString()
                    + " diplo=" + _showDiplo.ToString() + " provInfo=" + _showProvInfo.ToString()
                    + " saves=" + _showSaves.ToString() + " help=" + _showHelp.ToString() + " form=" + _showForm.ToString()
                    + " credits=" + _showCredits.ToString() + " nationInfo=" + _showNationInfo.ToString()
                    + "  bv=" + (BattleView.Instance != null ? (BattleView.Instance.IsOn ? "ON" : "off") : "null")
                    + " cv=" + (CityView.Instance != null ? (CityView.Instance.IsOn ? "ON" : "off") : "null")
                    + "  dbg[onGui=" + _dbgOnGui.ToString() + " repaint=" + _dbgRepaint.ToString()
                    + " book=" + _dbgBook.ToString() + " tables=" + _dbgTables.ToString() + " encyc=" + _dbgEncyc.ToString()
                    + " help=" + _dbgHelp.ToString() + " diplo=" + _dbgDiplo.ToString() + " provInfo=" + _dbgProvInfo.ToString()
                    + " saves=" + _dbgSaves.ToString() + " form=" + _dbgForm.ToString()
                    + " nationInfo=" + _dbgNationInfo.ToString() + " credits=" + _dbgCredits.ToString()
                    + " bookIn=" + _dbgBookIn.ToString() + " bookBox=" + _dbgBookBox.ToString() + "]"
                    + (_dbgErr != null ? "  DBGERR=" + _dbgErr : "")
                    + (dbg != null ? "  ERROR=" + dbg : "") + "\n");
            }
            catch { }
            // This runs after every shot, even when the capture or the log write failed.
            UiAuditDump();
        }
        // 自动浏览优先选 _playTag 指定的幸存国；否则选疆域最大的幸存国。
        bool _uiSeqStartLargest()
        {
            // With no map there is nothing to choose, and the tour goes on without starting a
            // game.
            if (_map == null) return false;
            Nation best = null;
            int bestProv = -1;
            // A preferred tag is used directly only if that nation is alive and owns at least one
            // province.
            if (_playTag.Length > 0)
            {
                var pn = _map.GetNation(_playTag);
                if (pn != null && pn.IsAlive && pn.OwnedProvinceIds.Count > 0) { StartGameWith(pn); return true; }
            }
            foreach (var kv in _map.Nations)
            {
                var n = kv.Value;
                if (n == null || !n.IsAlive) continue;
                if (n.OwnedProvinceIds.Count == 0) continue;
                // When _playTag is set, only that same id passes, so a dead or landless preferred
                // nation makes the method return false instead of falling back to the largest
                // nation.
                if (_playTag.Length > 0 && n.Id != _playTag) continue;
                // The strict comparison keeps the first nation in enumeration order when two have
                // the same province count.
                if (n.OwnedProvinceIds.Count > bestProv) { bestProv = n.OwnedProvinceIds.Count; best = n; }
            }
            if (best == null) return false;
            StartGameWith(best);
            return true;
        }

        /// <summary>
        /// Step machine: steps 0 to 3 prepare the game, and from step 4 the steps come in pairs,
        /// even to open a page and odd to photograph it. For example, step 4 gives k=0 and opens
        /// names[0], step 5 shoots it, and step 6 closes names[0] and opens names[1]. With three
        /// names, step 10 gives k=3, which ends the round.
        /// </summary>
        void UiSeqTick()
        {
            if (!_uiSeq || _uiSeqStep < 0) return;
            if (Time.time < _uiSeqAt) return;
            // The next time is set before the work of this step, so every step, including one that
            // only starts a screenshot coroutine, gets the full 1.8 seconds.
            _uiSeqAt = Time.time + 1.8f;
            // 选本轮循环的页面表：第 2..7 组分别用 UiSeqB..UiSeqG，其余用 UiSeqA
            string[] names = _uiSeqGroup == 2 ? UiSeqB : _uiSeqGroup == 3 ? UiSeqC : _uiSeqGroup == 4 ? UiSeqD : _uiSeqGroup == 5 ? UiSeqE : _uiSeqGroup == 6 ? UiSeqF : _uiSeqGroup == 7 ? UiSeqG : UiSeqA;
            if (_uiSeqStep <= 3)
            {
                switch (_uiSeqStep)
                {
                    // Only group 1 takes the opening shot before any game has started.
                    case 0: if (_uiSeqGroup == 1) _uiShoot("00_start"); break;
                    case 1:
                        // 对局前置：开局自动选幸存国 + 关自动战报与历史事件 + 显示国名
                        _uiSeqStartLargest();
                        if (_state != null) { _state.AutoBattleReports = false; _state.ShowHistoryEvents = false; }
                        _showNationNames = true;
                        // 设定了截图缩放（_lblZoom>0）时重设相机
                        if (_lblZoom > 0) { _zoom = _lblZoom; _mapChangedForLabels = true; _labelPosTime = -99;}
                        break;
                    case 2:
                        // 选中玩家首省
                        if (_state != null && _state.Player != null && _state.Player.OwnedProvinceIds.Count > 0)
                        {
                            // This selects the first owned province, which need not be the
                            // capital.
                            _selProvId = _state.Player.OwnedProvinceIds[0];
                            _selNationId = _state.Player.Id;
                        }
                        // 战斗/城市视图若开着 → 关掉，显示正常地图
                        if (BattleView.Instance != null && BattleView.Instance.IsOn) BattleView.Instance.Close();
                        // ToggleCity is only called while the view is on, so here it always turns
                        // it off.
                        if (CityView.Instance != null && CityView.Instance.IsOn) ToggleCity();
                        break;
                    case 3:
                        _uiShoot("01_ingame_map"); break;
                }
            }
            else
            {
                // k is the page index shared by each open step and the shoot step after it.
                int k = (_uiSeqStep - 4) / 2;
                if (k >= names.Length)
                {
                    // 清空（不动地图），结束本轮
                    for (int m = 0; m < names.Length; m++) UiSeqSet(names[m], false);
                    // Setting -2 and returning skips the increment at the end, so the step stays
                    // negative and the guard at the top stops every later tick.
                    _uiSeqStep = -2;
                    UiSeqLog(_uiSeqStep);
                    return;
                }
                if ((_uiSeqStep - 4) % 2 == 0)
                {
                    // 偶数步：关上一页、开这一页
                    if (k > 0) UiSeqSet(names[k - 1], false);
                    UiSeqSet(names[k], true);
                }
                else
                    _uiShoot((20 + k).ToString("00") + "_" + names[k]);  // 奇数步拍照
            }
            UiSeqLog(_uiSeqStep);
            _uiSeqStep++;
        }
        /// <summary>
        /// Opening a page first closes all panels, so only one page shows at a time; closing clears
        /// only that page's flag. An unknown key still closes everything when on is true.
        /// </summary>
        void UiSeqSet(string key, bool on)
        {
            if (on) CloseAllPanels();
            switch (key)
            {
                // Opening the book loads the library and clears earlier search hits before it is
                // drawn.
                case "book": _showBook = on; if (on) { HistoryLibrary.Load(); _bookHits.Clear(); } break;
                case "tables": _showTables = on; break;
                case "encyc": _showEncyc = on; break;
                case "help": _showHelp = on; break;
                case "diplo": _showDiplo = on; break;
                case "provInfo": _showProvInfo = on; break;
                case "saves": _showSaves = on; break;
                case "form": _showForm = on; break;
                case "credits": _showCredits = on; if (on) LoadCredits(); break;
                case "nationInfo": _showNationInfo = on; break;
                case "clickProv":
                    if (on && _map != null)
                    {
                        var p = _map.GetProvinceById(_selProvId);
                        // If nothing is selected, or the selected id is not on the map, the first
                        // land province is used.
                        if (p == null && _map.LandProvinceIds.Count > 0) p = _map.GetProvinceById(_map.LandProvinceIds[0]);
                        ClickProvince(p, false);
                    }
                    break;
            }
        }
        /// <summary>
        /// Appends one line per step with the panel flags after that step; write errors are
        /// ignored.
        /// </summary>
        void UiSeqLog(int step)
        {
            try
            {
                string p = @"C:\Users\devuser\Desktop\deepseek\river of history\_shot\_seqlog.txt";
                System.IO.File.AppendAllText(p, "afterStep=" + step.ToString() + " t=" + Time.time.ToString("F1")
                    + " book=" + _showBook.ToString() + " tables=" + _showTables.ToString() + " encyc=" + _showEncyc.ToString()
                    + " help=" + _showHelp.ToString() + " diplo=" + _showDiplo.ToString() + " provInfo=" + _showProvInfo.ToString()
                    + " saves=" + _showSaves.ToString() + " form=" + _showForm.ToString() + " nationInfo=" + _showNationInfo.ToString() + "\n");
            }
            catch { }
        }

        /// <summary>
        /// The order matters: city view and the place search box each take all input and return
        /// before the camera code runs.
        /// </summary>
        void HandleInput()
        {
            // 城市视图打开时：ESC 关闭城市视图回地图
            if (CityView.Instance != null && CityView.Instance.IsOn)
            {
                // Returning here leaves the map camera untouched while the city view is open.
                if (Input.GetKeyDown(KeyCode.Escape)) ToggleCity();
                return;
            }
            // Ctrl+F：打开地名搜索（无模态面板、未拖动军队、不在战斗指挥时）
            if (!MapInputModal && !_mapArmyDragging && BattleView.Instance?.Command == null)
            {
                // Ctrl+F is ignored while a modal is open, an army is being dragged or a battle
                // command is active.
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.F))
                    OpenOnly("places");
            }
            // Any map drag is cancelled, so it does not go on after the search box closes.
            if (_showPlaceSearch)                 // 地名搜索框开着：只处理 ESC
            {
                _mapDragging = false;
                if (Input.GetKeyDown(KeyCode.Escape)) CloseAllPanels();
                return;
            }
            // When the game-end screen is showing, ESC continues the game instead of closing
            // panels.
            if (Input.GetKeyDown(KeyCode.Escape))         // ESC：关闭所有面板
            {
                ResetMapArmySelection();
                if (_showGameEnd)
                    ContinueAfterGameEnd();
                else
                    CloseAllPanels();
            }
            // 鼠标点击时记一行输入诊断
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                Debug.Log("[输入] button=" + (Input.GetMouseButtonDown(0) ? "L" : "R")
                    + " screen=" + Screen.width + "x" + Screen.height
                    + " mouse=" + Input.mousePosition.x.ToString("0") + "," + Input.mousePosition.y.ToString("0")
                    + " hoverUI=" + _hoverUI + " selProv=" + _selProvId
                    + " inGame=" + _inGame + " | panels saves=" + _showSaves + " book=" + _showBook
                    + " tables=" + _showTables + " encyc=" + _showEncyc + " diplo=" + _showDiplo
                    + " form=" + _showForm + " nationInfo=" + _showNationInfo + " provInfo=" + _showProvInfo
                    + " help=" + _showHelp + " event=" + (_currentEvent != null) + " f" + Time.frameCount);

            Vector2 mouse = Input.mousePosition;
            // The height is at least 1, so the pixel-to-world factors below never divide by zero.
            float h = Mathf.Max(1, Screen.height);
            int screenW = Screen.width;

            bool modalInput = MapInputModal;
            // While a modal is open, this is true everywhere, which blocks dragging, zooming and
            // clicking on the map.
            bool pointerOverModalUi = modalInput || PointerOverMapUi(mouse, true);
            bool appFocused = Application.isFocused;
            // The drag state from before this frame is kept, so the frame that ends a drag does
            // not also zoom, edge-pan or click.
            bool wasDragging = _mapDragging;
            // A drag ends when a modal opens, the window loses focus or the middle button is
            // released.
            if (modalInput || !appFocused || !Input.GetMouseButton(2))
                _mapDragging = false;
            if (appFocused && Input.GetMouseButtonDown(2) && !pointerOverModalUi
                && !_hoverUI)
            {
                // The drag starts only on the press frame, and only off UI, so holding the button
                // over a panel never pans the map.
                _mapDragging = true;
                _mapDragPointer = mouse;
            }
            if (_mapDragging)
            {
                // The orthographic size is half the view height, so h pixels span 2*_zoom world
                // units. For example, with _zoom=60 and h=1080, moving the mouse 108 px right
                // moves the camera 12 units left, so the map follows the cursor.
                _camPos -= (mouse - _mapDragPointer) * (2f * _zoom / h);
                _mapDragPointer = mouse;
            }

            // 鼠标滚轮缩放（以鼠标当前位置为中心缩放；没拖拽地图、也不悬在 IMGUI 控件上）
            float scroll = Input.mouseScrollDelta.y;
            if (appFocused && !_mapDragging && !wasDragging && !_mapArmyDragging && !pointerOverModalUi && !_hoverUI && scroll != 0f)
            {
                // Each wheel notch multiplies the zoom by 0.84 (in) or divides by it (out), within
                // 6 to 400. For example, zoom 100 with scroll +1 gives 84.
                float newZoom = Mathf.Clamp(_zoom * Mathf.Pow(0.84f, scroll), 6f, 400f);
                Vector2 wheel = mouse - new Vector2(Screen.width * 0.5f, h * 0.5f);
                // Shifting the camera by the change in the cursor's world offset keeps the point
                // under the cursor fixed. For example, with zoom 100 to 84, h=1000 and the cursor
                // 200 px right of centre, x grows by 200*2*16/1000 = 6.4.
                _camPos += wheel * (2f * (_zoom - newZoom) / h);
                _zoom = newZoom;
            }

            // 键盘（WASD/方向键）与屏幕边缘平移
            if (appFocused && !modalInput && !_mapArmyDragging)
            {
                // Speed scales with zoom, so panning feels the same at every zoom. Unscaled time
                // with a cap of 0.05 s keeps it working at any time scale and stops a slow frame
                // from jumping far.
                float panStep = _zoom * 0.6f * Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                bool left = Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
                bool right = Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
                bool up = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
                bool down = Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
                var key = new Vector2((right ? 1f : 0f) - (left ? 1f : 0f), (up ? 1f : 0f) - (down ? 1f : 0f));
                // Clamping keeps diagonal key panning as fast as straight panning.
                key = Vector2.ClampMagnitude(key, 1f);
                if (!_mapDragging && !wasDragging && !_hoverUI
                    && !Input.GetMouseButton(0) && !Input.GetMouseButton(1)
                    && mouse.x >= 0 && mouse.x < screenW && mouse.y >= 0 && mouse.y < h)
                {
                    // Edge panning is skipped on any axis where a key is already held, so keys and
                    // the edge never add up on one axis.
                    Vector2 edge = new Vector2(left || right ? 0f : EdgePanAxis(mouse.x, screenW),
                                               down || up ? 0f : EdgePanAxis(mouse.y, h));
                    if (edge != Vector2.zero && !PointerOverMapUi(mouse, false))
                        key += Vector2.ClampMagnitude(edge, 1f) * 1.8f;
                }
                // The edge adds up to 1.8 and the total is clamped to 1.8, so the top speed is 1.8
                // times keyboard speed.
                _camPos += Vector2.ClampMagnitude(key, 1.8f) * panStep;
            }

            // 把相机限在地图范围内
            float aspect = (float)Screen.width / h;
            float halfH = _zoom, halfW = _zoom * aspect;
            // If the view is wider than the map, the limit is 0 and the camera stays centred. For
            // example, WorldWidth 400, zoom 100 and aspect 16/9 give halfW 177.8 and maxX 22.2.
            float maxX = Mathf.Max(0f, _map.WorldWidth / 2f - halfW);
            float maxY = Mathf.Max(0f, _map.WorldHeight / 2f - halfH);
            _camPos.x = Mathf.Clamp(_camPos.x, -maxX, maxX);
            _camPos.y = Mathf.Clamp(_camPos.y, -maxY, maxY);

            // The camera is written every frame, so changes made to _camPos or _zoom elsewhere
            // also take effect here.
            _cam.orthographicSize = _zoom;
            _cam.transform.position = new Vector3(_camPos.x, _camPos.y, -10f);

            // 战斗指挥界面开着时不处理地图点击
            if (BattleView.Instance?.Command != null) return;

            // 点击地图：右键选省；观察者左键查看省份信息
            if (!appFocused || pointerOverModalUi || _hoverUI || _mapDragging || wasDragging
                || mouse.x < 0 || mouse.x >= screenW || mouse.y < 0 || mouse.y >= h)
                return;

            // Right-click does nothing here while any map army is selected.
            if (Input.GetMouseButtonDown(1))
            {
                if (_selectedMapArmies.Count > 0)
                    return;
                Province right = ProvinceAtPointer(mouse);
                // Sea provinces cannot be chosen with right-click.
                if (right != null && !right.IsSea) { _selProvId = right.Id; ClickProvince(right, true); }
            }
            // For an observer, a left click on empty map clears both the province and the nation
            // selection.
            if (_state.IsObserver && Input.GetMouseButtonDown(0))
            {
                Province p = ProvinceAtPointer(mouse);
                if (p != null) ClickProvince(p, false);                // 左键只显示省份信息
                else { _selProvId = 0; _selNationId = ""; }
            }
        }

        // 鼠标靠近屏幕边缘时的平移量（低端为负、高端为正）
        static float EdgePanAxis(float position, float span)
        {
            // The edge band is 1.2% of the span, between 10 and 24 px. With span 1920 the band is
            // 23.04: position 0 gives -1, position 11.5 gives -0.5, position 1919 gives +1, and
            // anything outside the band gives 0.
            float band = Mathf.Clamp(span * 0.012f, 10f, 24f);
            float low = Mathf.SmoothStep(0f, 1f, (band - position) / band);
            float high = Mathf.SmoothStep(0f, 1f, (position - (span - 1f - band)) / band);
            return high - low;
        }

        /// <summary>
        /// With no player, an observer centres on the selected province or falls back to the
        /// whole-world view at the largest zoom. A player centres on the capital, or on the first
        /// owned province if there is no capital, and selects it.
        /// </summary>
        void CenterOnPlayer()
        {
            var p = _state.Player;
            if (p == null)
            {
                if (_state.IsObserver)
                {
                    if (_selProvId > 0)
                    {
                        var sp = _map.GetProvinceById(_selProvId);
                        if (sp != null) { _camPos.x = _map.WorldXOfGrid(sp.Cx); _camPos.y = _map.WorldYOfGrid(sp.Cy); return; }
                    }
                    _camPos.x = 0f; _camPos.y = 0f; _zoom = 400f;
                }
                return;
            }
            int capId = p.CapitalProvinceId;
            Province cap = _map.GetProvinceById(capId);
            if (cap == null && p.OwnedProvinceIds.Count > 0) cap = _map.GetProvinceById(p.OwnedProvinceIds[0]);
            if (cap == null) return;

            // Adding 0.5 aims at the middle of the grid cell; the observer branch above uses the
            // cell corner.
            _camPos.x = _map.WorldXOfGrid(cap.Cx + 0.5f);
            _camPos.y = _map.WorldYOfGrid(cap.Cy + 0.5f);
            _zoom = 60f;
            _selProvId = cap.Id;
            _selNationId = p.Id;
        }

        // ---- 排版工具：按可用宽度截短文字（末尾加省略号） ----
        public static string FitToWidth(GUIStyle st, string s, float maxW)
        {
            // Null text becomes an empty string; empty text or a null style returns the text
            // unchanged.
            if (string.IsNullOrEmpty(s) || st == null) return s ?? "";
            if (st.CalcSize(new GUIContent(s)).x <= maxW) return s;
            // Binary search for the longest prefix that still fits with the ellipsis. A prefix of
            // length lo always fits; lo starts at 0 and is assumed to fit.
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // Rounding mid up makes every pass shrink the range, so the loop always ends. If
                // even "…" alone is too wide, the result is just "…".
                int mid = (lo + hi + 1) / 2;
                if (st.CalcSize(new GUIContent(s.Substring(0, mid) + "…")).x <= maxW) lo = mid;
                else hi = mid - 1;
            }
            return s.Substring(0, lo) + "…";
        }

        // 地图顶栏按钮样式：比 _btn 大 2 号字
        GUIStyle MapButton
        {
            get
            {
                // The style is cached and rebuilt only when it is missing or _btn's font has
                // changed.
                if (_mapButton == null || _mapButton.font != _btn.font)
                    _mapButton = new GUIStyle(_btn) { fontSize = _btn.fontSize + 2 };
                return _mapButton;
            }
        }

        // 顶栏按钮从右往左排：cursorRight 为当前右边界，画完后左移
        void TopBarButton(ref float cursorRight, string label, float minW, Action onClick)
        {
            float textW = MapButton.CalcSize(new GUIContent(label)).x;
            // The width is at least minW+12 or the text plus 14, rounded up to whole pixels.
            float w = Mathf.Ceil(Mathf.Max(minW + 12f, textW + 14f));
            var r = new Rect(cursorRight - w, _toolbarY, w, 34f);
            MarkHover(r);
            // Rects and labels are stored in drawing order, right to left, for TopBarRowEnd.
            _rowCtl.Add(r);
            _rowCtlTag.Add(label);
            if (GUI.Button(r, label, MapButton) && onClick != null) onClick();
            // The next button's right edge sits 6 px left of this one.
            cursorRight = r.x - 6f;
        }

        // -uiaudit 时检查顶栏按钮是否装得下、是否出屏、是否重叠
        void TopBarRowEnd()
        {
            // The report needs the rects recorded by TopBarButton in this pass.
            if (!_uiAudit || _rowCtl.Count == 0) return;
            var sb = new StringBuilder();
            sb.Append("--- 地图顶栏控件（按 x 排序，从右往左生成） ---\n");
            sb.Append("h=34  Screen.width=").Append(Screen.width)
              .Append("  MapButton.fontSize=").Append(MapButton != null ? MapButton.fontSize : 0)
              .Append("  MapButton.padding=").Append(MapButton != null ? MapButton.padding.left.ToString() + "/" + MapButton.padding.right.ToString() : "0")
              .Append("  minGap=").Append(6f.ToString("F0")).Append('\n');
            for (int i = 0; i < _rowCtl.Count; i++)
            {
                Rect r = _rowCtl[i];
                float textW = MapButton.CalcSize(new GUIContent(_rowCtlTag[i])).x;
                float pad = MapButton.padding.left + MapButton.padding.right;
                // Labels are padded or cut to exactly 4 characters to keep the columns aligned.
                sb.Append("  ").Append(_rowCtlTag[i].PadRight(4).Substring(0, 4))
                  .Append(" x=").Append(r.x.ToString("F0")).Append("..").Append(r.xMax.ToString("F0"))
                  .Append(" w=").Append(r.width.ToString("F0"))
                  .Append("  textW=").Append(textW.ToString("F0"))
                  .Append("  needW=").Append((textW + pad).ToString("F0"))
                  .Append(textW + pad <= r.width + 0.5f ? "  FIT" : "  >>> OVERFLOW")
                  .Append(r.xMax > Screen.width + 0.5f ? "  OFFSCREEN" : "")
                  .Append(r.x < -0.5f ? "  OFFLEFT" : "")
                  .Append('\n');
            }
            int overlaps = 0;
            for (int i = 0; i + 1 < _rowCtl.Count; i++)
            {
                Rect cur = _rowCtl[i];
                Rect next = _rowCtl[i + 1];
                // Because the list runs right to left, entry i+1 lies left of entry i, and a
                // negative gap is the size of the overlap.
                float gap = cur.x - next.xMax;
                if (cur.y == next.y && gap < -0.5f)
                {
                    overlaps++;
                    sb.Append("  >>> OVERLAP ").Append(_rowCtlTag[i + 1]).Append(" / ").Append(_rowCtlTag[i])
                      .Append("  重叠 ").Append((-gap).ToString("F1")).Append("px\n");
                }
            }
            sb.Append("  => 重叠对数=").Append(overlaps)
              .Append("  最左控件左边界=").Append(_rowCtl[_rowCtl.Count - 1].x.ToString("F0")).Append('\n');
            AuditRaw("topbar.row", sb.ToString());
        }

        void AuditRaw(string tag, string block)
        {
            if (!_uiAudit) return;
            // The newest block for a tag replaces the older one, so each tag is reported once.
            _auditLine[tag] = block;
        }

        // 让其他界面类也能把控件报给审计
        void InstallAuditHook()
        {
            AuditBtnStyle = _btn;
            AuditSmallStyle = _small;
            // The lambdas capture this instance, so controls reported from other classes go into
            // this manager's audit lists.
            AuditHook = (tag, r, text, st) => Audit(tag, r, text, st);
            RowCtlHook = (g, row, rowTag, ch, chTag) => RowCtl(g, row, rowTag, ch, chTag);
        }

        // 同一排控件两两检查水平相交
        void AuditRowOverlaps(string group, List<Rect> rs, List<string> tags)
        {
            // rs and tags are parallel lists, so tags[i] names rs[i].
            if (!_uiAudit || rs.Count == 0) return;
            var sb = new StringBuilder();
            sb.Append("--- ").Append(group).Append(" 同排控件相交检查 ---\n");
            int hits = 0;
            for (int i = 0; i < rs.Count; i++)
            {
                for (int j = i + 1; j < rs.Count; j++)
                {
                    Rect a = rs[i];
                    Rect b = rs[j];
                    // Pairs that do not share any vertical range are skipped; only rects in the
                    // same row are compared.
                    if (a.yMax <= b.y || b.yMax <= a.y) continue;
                    float overlap = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.x, b.x);
                    // Overlaps of 0.5 px or less are treated as touching, not crossing.
                    if (overlap <= 0.5f) continue;
                    sb.Append("  >>> ").Append(tags[i]).Append(" ").Append(a.ToString("F0"))
                      .Append(" 与 ").Append(tags[j]).Append(" ").Append(b.ToString("F0"))
                      .Append(" 水平相交 ").Append(overlap.ToString("F1")).Append("px\n");
                    hits++;
                }
            }
            sb.Append("  => 相交对数=").Append(hits).Append('\n');
            _auditLine["overlap." + group] = sb.ToString();
        }

        // 登记一行里的一个子控件（同一 group|row|child 只登记一次），返回其序号；未开审计时返回 -1
        int RowCtl(string group, Rect row, string rowTag, Rect child, string childTag)
        {
            if (!_uiAudit) return -1;
            string id = group + "|" + rowTag + "|" + childTag;
            int idx;
            // The first registration of an id wins, and later calls keep its original rects even
            // if the layout moves.
            if (_rcIndex.TryGetValue(id, out idx)) return idx;
            idx = _rcChild.Count;
            _rcIndex[id] = idx;
            _rcSeen.Add(id);
            _rcGroup.Add(group);
            _rcRow.Add(row);
            _rcRowTag.Add(rowTag);
            _rcChild.Add(child);
            _rcChildTag.Add(childTag);
            // Text and style start empty; RowText fills them in later.
            _rcText.Add("");
            _rcStyle.Add(null);
            return idx;
        }

        // 记下该控件出现过的最宽文字
        void RowText(int idx, string text, GUIStyle st)
        {
            if (idx < 0 || idx >= _rcText.Count || st == null) return;
            string t = text ?? "";
            GUIStyle old = _rcStyle[idx];
            // The stored text is replaced only when the new one is strictly wider, each measured
            // in its own style.
            if (old != null && old.CalcSize(new GUIContent(_rcText[idx])).x >= st.CalcSize(new GUIContent(t)).x) return;
            _rcText[idx] = t;
            _rcStyle[idx] = st;
        }

        bool RowButton(string group, Rect row, string rowTag, Rect r, string childTag, string label, GUIStyle st)
        {
            int idx = RowCtl(group, row, rowTag, r, childTag);
            RowText(idx, label, st);
            return GUI.Button(r, label, st);
        }

        void RowLabel(string group, Rect row, string rowTag, Rect r, string childTag, string text, GUIStyle st)
        {
            int idx = RowCtl(group, row, rowTag, r, childTag);
            RowText(idx, text, st);
            GUI.Label(r, text, st);
        }

        void RowBox(string group, Rect row, string rowTag, Rect r, string childTag, string text, GUIStyle st)
        {
            int idx = RowCtl(group, row, rowTag, r, childTag);
            RowText(idx, text, st);
            GUI.Box(r, text, st);
        }

        void RowFlag(string group, Rect row, string rowTag, Rect r, string childTag, string flagTag, Nation n)
        {
            // No text is recorded for a flag, so its entry keeps an empty text and a null style.
            RowCtl(group, row, rowTag, r, childTag);
            DrawFlag(r, flagTag, n);
        }
    }
}

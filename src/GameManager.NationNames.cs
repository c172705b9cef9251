/*
 * Draws non-overlapping nation names on the map, writes two local text dumps used for checking
 * country ownership and empire membership, and draws the province detail panel with its action
 * buttons. Name drawing caches per-nation land area, bounds and a size-sorted nation list,
 * rebuilds them at most every two seconds after a map change, then greedily places labels into a
 * shared list of occupied screen rects. The province panel draws a scrollable body whose height is
 * measured while drawing and fed back as the next frame's scroll content height. The selected
 * province, the player nation and the observer flag decide which rows and buttons appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Places labels greedily: each nation gets a screen point, a font size from its land area
        /// and a cached wrapped text, and is drawn only if TryNationLabel finds a rect that does
        /// not hit anything already in _placedMapNames.
        /// </summary>
        private void DrawNationNames()
        {
            // Work runs once per frame on Repaint; audit mode also lets the other IMGUI events
            // through so label rects can be recorded.
            if (_cam == null || _map == null || (Event.current.type != EventType.Repaint && !_uiAudit)) return;
            // The three styles are built lazily on first use; shadow and player styles are copies
            // of the base style, so they start with the same font and alignment and differ only in
            // colour.
            if (_mapName == null)
            {
                _mapName = UiTheme.MapLabel(UiTheme.Paper, true);
                _mapNameShadow = new GUIStyle(_mapName);
                _mapNameShadow.normal.textColor = new Color(UiTheme.Ink0.r, UiTheme.Ink0.g, UiTheme.Ink0.b, 0.95f);
                _mapNamePlayer = new GUIStyle(_mapName);
                _mapNamePlayer.normal.textColor = UiTheme.Brass;
            }
            try
            {
                if (_labelNations == null) _labelNations = new List<Nation>();
            // 落点批量刷新：地图变化且距上次超过 2 秒才重算。
            if (_mapChangedForLabels && Time.time - _labelPosTime > 2f)
            {
                _mapChangedForLabels = false;
                // Optional timing trace, written only when tracing is enabled and only during the
                // first 1400 frames; any write error is ignored.
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { System.IO.File.AppendAllText(@"C:\Users\devuser\Desktop\deepseek\river of history\_trace.txt","R0 f="+Time.frameCount+" 落点刷新前 t="+Time.time.ToString("F1")+"\n"); } catch {} }
                RefreshLabelPositions();
                _nationLabelAreas.Clear();
                _nationLabelBounds.Clear();
                // Land area is the sum of province cell counts, and the bounds are the box around
                // province centres, not around cell extents.
                foreach (var kv in _map.Nations)
                {
                    float area = 0f;
                    Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                    foreach (int pid in kv.Value.OwnedProvinceIds)
                    {
                        Province pr = _map.GetProvinceById(pid); if (pr == null || pr.IsSea) continue;
                        // A province with a cell count of zero or less still counts as one cell,
                        // so every land province adds some weight.
                        area += Mathf.Max(1, pr.Cells);
                        Vector2 c = new Vector2(_map.WorldXOfGrid(pr.Cx), _map.WorldYOfGrid(pr.Cy));
                        min = Vector2.Min(min, c); max = Vector2.Max(max, c);
                    }
                    _nationLabelAreas[kv.Key] = area;
                    // Bounds are stored only for nations with land; a nation owning only sea or
                    // missing provinces keeps area 0 and gets no bounds entry.
                    if (area > 0f) _nationLabelBounds[kv.Key] = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                }
                if (_frameTraceEnabled && Time.frameCount < 1400) { try { System.IO.File.AppendAllText(@"C:\Users\devuser\Desktop\deepseek\river of history\_trace.txt","R1 f="+Time.frameCount+" 落点刷新后 t="+Time.time.ToString("F1")+"\n"); } catch {} }
                // Only living nations that own at least one province are kept as label candidates.
                _labelNations.Clear();
                foreach (var kv in _map.Nations)
                {
                    Nation n = kv.Value;
                    if (n != null && n.IsAlive && n.OwnedProvinceIds.Count > 0) _labelNations.Add(n);
                }
                // Sorted by land area, largest first, so big nations claim screen space before
                // small ones; a nation with no area entry sorts as 0.
                _labelNations.Sort(delegate(Nation a, Nation b)
                { return (_nationLabelAreas.ContainsKey(b.Id) ? _nationLabelAreas[b.Id] : 0f).CompareTo(
                                            _nationLabelAreas.ContainsKey(a.Id) ? _nationLabelAreas[a.Id] : 0f); });
            }
            // This is the cached list itself, so the priority reordering below persists into later
            // frames until the next refresh re-sorts it.
            var nations = _labelNations;
            int sw = Screen.width, sh = Screen.height;
            // Wrapped label text depends on the screen width, so the cache is dropped when the
            // width changes; it is also cleared once it passes 4096 entries to bound its growth.
            if (_nationLabelTextScreenWidth != sw || _nationLabelText.Count > 4096)
            {
                _nationLabelText.Clear(); _nationLabelTextScreenWidth = sw;
            }
            // Wrap width is a quarter of the screen capped at 260 px, e.g. 1920 px gives 260 and
            // 800 px gives 192.
            float wrapWidth = Mathf.Min(260f, sw * 0.24f);
            // Screen pixels per world unit (screen height over the visible world height) times
            // world units per grid column gives pixels per grid cell, which drives the font size.
            float screenPerWorld = sh / Mathf.Max(1f, _cam.orthographicSize * 2f) * (_map.WorldWidth / Mathf.Max(1, _map.GridW));
            // World units per screen pixel: with orthographic size 54 on a 1080 px screen the
            // visible height is 108 units, so each pixel is 0.1 units.
            float worldPerPixel = 2f * _cam.orthographicSize / Mathf.Max(1, sh);
            // Half the view size in world units plus the same 80 px / 30 px margins used by the
            // on-screen test; at 1920x1080 with 0.1 units per pixel this is 104 by 57 units around
            // _camPos.
            float cullHalfW = (sw * 0.5f + 80f) * worldPerPixel, cullHalfH = (sh * 0.5f + 30f) * worldPerPixel;
            // Debug line every 60 frames listing the first three candidates' world and screen
            // points; failures are swallowed.
            if (_uiSeq && Time.frameCount % 60 == 0) { try {
                string sm=""; for (int ki=0;ki<3 && nations!=null && ki<nations.Count;ki++){ Vector3 sp; if(!_labelPos.TryGetValue(nations[ki].Id,out sp)) sm+=" ["+nations[ki].Id+":noPos]"; else { Vector3 q = _cam!=null? _cam.WorldToScreenPoint(sp) : Vector3.zero; sm+=" ["+nations[ki].Id+" world="+sp.ToString("F0")+" sp="+q.ToString("F0")+"]"; } }
                System.IO.File.AppendAllText(@"C:\Users\devuser\Desktop\deepseek\river of history\_lbl.txt","L f="+Time.frameCount+" t="+Time.time.ToString("F1")+" show="+_showNationNames+" list="+(nations==null?-1:(nations==null?-1:nations.Count))+" pos="+_labelPos.Count+" changed="+_mapChangedForLabels+" zoom="+_zoom.ToString("F1")+" cam="+(_cam!=null?_cam.transform.position.ToString("F0"):"null")+" ortho="+(_cam!=null?(_cam.orthographic? _cam.orthographicSize.ToString("F0"):"persp"):"-")+sm+"\n"); } catch {} }
            // The top bar and province panel are seeded as occupied so names never draw underneath
            // them.
            _placedMapNames.Clear();
            _placedMapNames.Add(MapTopBarRect());
            _placedMapNames.Add(ProvincePanelRect());
            // Moves the player nation to index 0 and then the selected nation to index 1, e.g. [A,
            // B, P, S] becomes [P, A, B, S] and then [P, S, A, B]; the second pass is skipped when
            // the selected nation is the player.
            for (int priority = 0; priority < 2; priority++)
            {
                string prioritizedId = priority == 0 ? _state.PlayerNationId : _selNationId;
                if (priority == 1 && prioritizedId == _state.PlayerNationId) continue;
                int idx = nations.FindIndex(delegate(Nation nation) { return nation.Id == prioritizedId; });
                if (idx < 0) continue;
                Nation prioritized = nations[idx]; nations.RemoveAt(idx);
                nations.Insert(Mathf.Min(priority, nations.Count), prioritized);
            }

            // Counts labels still to place; it only drops when a label is actually drawn.
            int remaining = nations.Count;
            Nation player = _state.Player;
            for (int i = 0; i < nations.Count && remaining > 0; i++)
            {
                Nation n = nations[i];
                bool isPlayer = player != null && n.Id == player.Id;
                Vector3 at;
                // Batch-computed label points are preferred; the fallback below averages land
                // province centres.
                if (!_labelPos.TryGetValue(n.Id, out at))
                {   // 兜底：无批量计算落点则按省平均求心
                    float cx = 0f, cy = 0f; int cnt = 0;
                    for (int k = 0; k < n.OwnedProvinceIds.Count; k++)
                    {
                        Province q = _map.GetProvinceById(n.OwnedProvinceIds[k]);
                        if (q == null || q.IsSea) continue; cx += _map.WorldXOfGrid(q.Cx); cy += _map.WorldYOfGrid(q.Cy); cnt++;
                    }
                    // A nation with no land provinces has nothing to label and is skipped.
                    if (cnt == 0) continue; at = new Vector3(cx / cnt, cy / cnt, 0f);
                }
                Vector3 sp = _cam.WorldToScreenPoint(at);
                // IMGUI measures y from the top of the screen, while WorldToScreenPoint measures
                // from the bottom, so y is flipped.
                float sx = sp.x, sy = sh - sp.y;
                // A point behind the camera or more than 80 px left or right or 30 px above or
                // below the screen counts as off-screen.
                if (sp.z < 0f || sx < -80f || sy < -30f || sx > sw + 80f || sy > sh + 30f)
                {
                    // The cached bounds are trusted only when no map change or dirty flag is
                    // pending; if the whole box lies outside the padded view, the nation is
                    // skipped without further search.
                    Rect ob; if (!_mapChangedForLabels && !_state.MapDirty && _nationLabelBounds.TryGetValue(n.Id, out ob) && (ob.xMax < _camPos.x - cullHalfW || ob.xMin > _camPos.x + cullHalfW || ob.yMax < _camPos.y - cullHalfH || ob.yMin > _camPos.y + cullHalfH)) continue;
                    // Otherwise the nation may still reach into view, so an owned province near
                    // the camera is tried as the anchor and must itself pass the same screen test.
                    Vector3 cand; if (!NearestOwnedProvinceToCam(n, 256, out cand)) continue; sp = _cam.WorldToScreenPoint(cand); sx = sp.x; sy = sh - sp.y; if (sp.z < 0f || sx < -80f || sy < -30f || sx > sw + 80f || sy > sh + 30f) continue;
                }
                string baseText = n.NameZh;
                // Without a cached area, the province count stands in as the area.
                float labelArea; if (!_nationLabelAreas.TryGetValue(n.Id, out labelArea)) labelArea = n.OwnedProvinceIds.Count;
                int size = NationLabelFontSize(labelArea, screenPerWorld);
                NationLabelText cached = GetNationLabelText(baseText, size, wrapWidth);
                Rect rect;
                if (!TryNationLabel(n, cached, size, sx, sy, _placedMapNames, sw, sh, out rect)) continue;
                GUIContent label = cached.Content;
                // The shadow and player styles copy the base style's current font size and font so
                // all five draws of a label match the rect that was measured.
                _mapNameShadow.fontSize = _mapName.fontSize; _mapNamePlayer.fontSize = _mapName.fontSize;
                _mapNamePlayer.font = _mapName.font;
                // The reserved rect is padded 2 px sideways and 1 px vertically so later labels
                // also avoid the one-pixel shadow copies.
                _placedMapNames.Add(new Rect(rect.x - 2f, rect.y - 1f, rect.width + 4f, rect.height + 2f));
                remaining--;
                // 阴影叠加 1 像素，让国名在深色海/红色省边框上都能读清
                AuditMapLabel(n.Id, rect, label.text);
                // Four shadow copies offset one pixel left, right, up and down form an outline
                // before the main text is drawn on top.
                GUI.Label(new Rect(rect.x - 1, rect.y, rect.width, rect.height), label, _mapNameShadow);
                GUI.Label(new Rect(rect.x + 1, rect.y, rect.width, rect.height), label, _mapNameShadow);
                GUI.Label(new Rect(rect.x, rect.y - 1, rect.width, rect.height), label, _mapNameShadow);
                GUI.Label(new Rect(rect.x, rect.y + 1, rect.width, rect.height), label, _mapNameShadow);
                // The player's own nation is drawn in the brass style, all others in the paper
                // style.
                GUI.Label(rect, label, isPlayer ? _mapNamePlayer : _mapName);
            }
            } catch (Exception ex) { if (Time.frameCount % 60 == 0) { try { System.IO.File.AppendAllText(@"C:\Users\devuser\Desktop\deepseek\river of history\_lbl.txt","LBLERR f="+Time.frameCount+" "+ex.GetType().Name+" : "+ex.Message+"\n"); } catch {} } }
        }
        /// <summary>
        /// Writes a plain text snapshot: current year (0 without game time), map data folder,
        /// details and up to 12 timeline entries of the province chosen for verification, a fixed
        /// set of nation tags, and land-province owner counts.
        /// </summary>
        private void WriteVerifyTagDump()
        {
            var sb = new System.Text.StringBuilder();
            int y = (_state != null && _state.Time != null) ? _state.Time.Year : 0;
            sb.Append("year=").Append(y).Append('\n');
            sb.Append("map=").Append(WorldMap.DataDir).Append('\n');
            // Province details are written only when the verification id resolves to a province;
            // otherwise the dump goes straight to the tag checks.
            Province pv = _map != null ? _map.GetProvinceById(_verifyProvId) : null;
            if (pv != null)
            {
                sb.Append("prov=").Append(pv.Id).Append(" name=").Append(pv.Name).Append(" continent=").Append(pv.Continent).Append('\n');
                sb.Append("owner_tag=").Append(pv.OwnerId).Append('\n');
                sb.Append("owner_zh=").Append(_map.ChineseNameOf(pv.OwnerId)).Append('\n');
                Nation owner = _map.GetNation(pv.OwnerId);
                sb.Append("owner_nationzh=").Append(owner != null ? owner.NameZh : "(null)").Append('\n');
                var tl = _map.TimelineOf(pv.Id, false);
                sb.Append("timeline_count=").Append(tl.Count).Append('\n');
                for (int i = 0; i < tl.Count && i < 12; i++)
                {
                    // Each timeline entry shows its key, the owner tag and the Chinese name, with
                    // a placeholder when the name lookup is empty.
                    string zh = _map.ChineseNameOf(tl[i].Value);
                    sb.Append("  tl ").Append(tl[i].Key).Append(" = ").Append(tl[i].Value)
                      .Append(" / ").Append(string.IsNullOrEmpty(zh) ? "(无中文)" : zh).Append('\n');
                }
            }
            string[] checkTags = { "HAND", "MAUR", "ASSY", "HANNO", "TAATUA", "ASSAM" };
            for (int i = 0; i < checkTags.Length; i++)
            {
                // Each tag is reported even when the nation is missing: alive is 0 and the
                // province count is 0.
                Nation n = _map != null ? _map.GetNation(checkTags[i]) : null;
                sb.Append("tag ").Append(checkTags[i])
                  .Append(" zh=").Append(_map != null ? _map.ChineseNameOf(checkTags[i]) : "?")
                  .Append(" alive=").Append(n != null && n.IsAlive ? "1" : "0")
                  .Append(" provinces=").Append(n != null ? n.OwnedProvinceIds.Count : 0)
                  .Append('\n');
            }
            // 归属分布摘要：逐省计数
            var ownerCount = new Dictionary<string, int>();
            if (_map != null)
            {
                // Counts are built only from land provinces with a non-empty owner, so
                // owners_total is the number of distinct owning tags on land.
                var land = _map.LandProvinceIds;
                for (int i = 0; i < land.Count; i++)
                {
                    Province q = _map.GetProvinceById(land[i]);
                    if (q == null || string.IsNullOrEmpty(q.OwnerId)) continue;
                    // TryGetValue leaves c at 0 for a new owner, so its first province stores 1.
                    int c; ownerCount.TryGetValue(q.OwnerId, out c);
                    ownerCount[q.OwnerId] = c + 1;
                }
            }
            sb.Append("owners_total=").Append(ownerCount.Count).Append('\n');
            string[] sample = { "HAND", "MAUR", "ASSY", "HANNO", "TAATUA", "ASSAM", "AUSTRL", "HABSB" };
            for (int i = 0; i < sample.Length; i++)
            {
                // Tags that own no land show a count of 0.
                int c; ownerCount.TryGetValue(sample[i], out c);
                sb.Append("count ").Append(sample[i]).Append(" = ").Append(c).Append('\n');
            }
            string vtDir = @"C:\Users\devuser\Desktop\deepseek\river of history\_tagwork";
            // A failure to create the folder is ignored; the write that follows is not guarded, so
            // an IO error there reaches the caller.
            try { Directory.CreateDirectory(vtDir); } catch { }
            File.WriteAllText(vtDir + @"\_verifytag.txt", sb.ToString());
        }

        // ============================================================
        // 帝国（HRE）
        // ============================================================

        /// <summary>本地验证：转储帝国面板状态到 _hre_panel.txt。</summary>
        private void WriteHrePanelDump()
        {
            var sb = new System.Text.StringBuilder();
            // The empire data is loaded before its rows are counted or queried, so the dump
            // reflects freshly loaded data.
            if (_state != null && _state.Hre != null) _state.Hre.Load();
            sb.Append("screen=").Append(Screen.width).Append('x').Append(Screen.height).Append('\n');
            // The dump describes the nation currently shown in the empire panel, not the player.
            string t = _hrePanelTag;
            int y = (_state != null && _state.Time != null) ? _state.Time.Year : 0;
            sb.Append("year=").Append(y).Append('\n');
            sb.Append("tag=").Append(t).Append('\n');
            Nation n = _map != null ? _map.GetNation(t) : null;
            sb.Append("name_zh=").Append(n != null ? n.NameZh : "(null)").Append('\n');
            sb.Append("provinces=").Append(n != null ? n.OwnedProvinceIds.Count : 0).Append('\n');
            sb.Append("overlord=").Append(n != null ? n.OverlordTag : "(null)").Append('\n');
            sb.Append("hre_rows=").Append(_state != null && _state.Hre != null ? _state.Hre.Rows.Count : 0).Append('\n');
            if (_state != null && _state.Hre != null)
            {
                // Every empire query uses the same tag and year, so status, membership, elector
                // flag, counts and panel text all describe one moment.
                sb.Append("hre_status=").Append(_state.Hre.StatusOf(t, y)).Append('\n');
                sb.Append("hre_is_member=").Append(_state.Hre.IsHreMember(t, y) ? "1" : "0").Append('\n');
                sb.Append("hre_is_elector=").Append(_state.Hre.IsElector(t, y) ? "1" : "0").Append('\n');
                sb.Append("hre_member_count=").Append(_state.Hre.MemberCount(y)).Append('\n');
                sb.Append("hre_elector_count=").Append(_state.Hre.ElectorCount(y)).Append('\n');
                sb.Append("hre_emperor=").Append(_state.Hre.EmperorForRun(y)).Append('\n');
                sb.Append("panel_line=").Append(_state.Hre.DescribeFor(t, y)).Append('\n');
                sb.Append("panel_emperor=").Append(_state.Hre.DescribeEmperor(y)).Append('\n');
                sb.Append("overview=").Append(_state.Hre.OverviewLine(y)).Append('\n');
            }
            sb.Append("panel_open=").Append(_showNationInfo ? "1" : "0").Append('\n');
            sb.Append("open_panels=").Append(OpenPanelCount()).Append('\n');
            string vhp = @"C:\Users\devuser\Desktop\deepseek\river of history\_hre_panel.txt";
            File.WriteAllText(vhp, sb.ToString());
        }

        // ============================================================
        // 省份面板
        // ============================================================
        private void DrawProvinceInfoPanel()
        {
            // The panel starts 8 px below the top bar; it leaves a 360 px left margin from 1120 px
            // wide and a 188 px right margin from 900 px wide, otherwise 12 px each, e.g. 1280 px
            // gives 1280 - 360 - 188 = 732 px.
            float y = MapTopBarRect().yMax + 8f;
            float left = Screen.width >= 1120 ? 360f : 12f;
            float right = Screen.width >= 900 ? 188f : 12f;
            // Height is capped at 480 px and otherwise fills down to 12 px above the screen
            // bottom.
            var panelRect = new Rect(left, y, Screen.width - left - right,
                Mathf.Min(480f, Screen.height - y - 12f));
            Audit("provInfo.box", panelRect, "", _panel);
            // The panel rect becomes the current modal area and is marked as hovered, so clicks
            // over it belong to the panel.
            _modalRect = panelRect; MarkHover(panelRect);
            GUI.Box(panelRect, "", _panel);
            GUI.DrawTexture(new Rect(panelRect.x + 13f, panelRect.y + 12f, 3f, 20f), UiTheme.Solid(UiTheme.Vermilion));
            GUI.Label(new Rect(panelRect.x + 24f, panelRect.y + 8f, panelRect.width - 140f, 26f), "省份信息", _title);
            // Closing returns at once, so nothing else is drawn for the panel this frame.
            if (GUI.Button(new Rect(panelRect.xMax - 104f, panelRect.y + 8f, 90f, 26f), "关闭", _btn)) { CloseAllPanels(); return; }
            Province pr = _map.GetProvinceById(_selProvId);
            Nation owner = pr == null ? null : _map.GetNation(pr.OwnerId);
            int paperProvinceId = pr != null ? pr.Id : 0;
            // A change of selected province, or none (id 0), resets the scroll position and the
            // estimated content height to 300.
            if (_provinceDetailsId != paperProvinceId)
            {
                _provinceDetailsId = paperProvinceId; _provinceDetailsScroll = Vector2.zero; _provinceDetailsHeight = 300f;
            }
            // The scroll area leaves 43 px for the title row and 50 px at the bottom for the
            // button row, which sits 44 px above the panel's bottom edge.
            Rect scrollArea = new Rect(panelRect.x + 12f, panelRect.y + 43f, panelRect.width - 24f, panelRect.height - 93f);
            // 18 px of width is kept back for the vertical scrollbar.
            GUI.DrawTexture(scrollArea, UiTheme.Papyrus()); float contentWidth = scrollArea.width - 18f;
            // Content height comes from the previous frame's measured body, never less than the
            // viewport, so the view fits the text one frame after it changes.
            _provinceDetailsScroll = GUI.BeginScrollView(scrollArea, _provinceDetailsScroll,
                new Rect(0f, 0f, contentWidth, Mathf.Max(scrollArea.height, _provinceDetailsHeight)));
            // The body reports how far down it drew, which becomes the next frame's content
            // height.
            _provinceDetailsHeight = DrawProvinceInfoBody(pr, owner, contentWidth);
            GUI.EndScrollView();

            // An empty selection or a sea province gets no action buttons.
            if (pr == null || pr.IsSea) return;
            float by = panelRect.yMax - 44f;
            float b = panelRect.x + 14f;
            Nation player = _state.Player;
            if (owner != null && owner == player)
            {
                // Four buttons for the player's own province share the width less margins, capped
                // at 130 px, with 6 px gaps; at 732 px wide (732 - 46) / 4 = 171.5, so 130 is
                // used.
                float w = Mathf.Min(130f, (panelRect.width - 46f) / 4f);
                float s = w + 6f;
                if (GUI.Button(new Rect(b, by, w, 32f), "征兵…", _btn)) OpenTroopDetails(_recruitKind);
                if (GUI.Button(new Rect(b + s, by, w, 32f), "科技", _btn)) OpenRecruitTechnology();
                if (GUI.Button(new Rect(b + s * 2f, by, w, 32f), "稳定 +10", _btn))
                    Feed(_state.ImproveStability());
                if (GUI.Button(new Rect(b + s * 3f, by, w, 32f), "建筑与经济", _btn))
                { OpenDevelopment(); return; }
            }
            else
            {
                // Other provinces get three columns of up to 154 px each.
                float w = Mathf.Min(154f, (panelRect.width - 40f) / 3f);
                float s = w + 6f;
                // Centres the camera on the province's grid centre.
                if (GUI.Button(new Rect(b, by, w, 32f), "定位此省", _btn))
                { _camPos.x = _map.WorldXOfGrid(pr.Cx); _camPos.y = _map.WorldYOfGrid(pr.Cy); }
                // The settlement button appears only for an unowned coastal province when a player
                // nation exists.
                if (player != null && string.IsNullOrEmpty(pr.OwnerId) && pr.IsCoastal)
                {
                    var maritime = _state.Maritime;
                    // A missing fleet makes the comparison false, so the button then offers a new
                    // settlement.
                    bool settling = maritime.Fleet(player.Id)?.settlement == pr.Id;
                    // The block reason is only asked when not already settling, so recalling is
                    // always allowed.
                    string block = settling ? null : maritime.SettlementBlockReason(player, pr);
                    // GUI.enabled is saved and restored so the greyed-out state affects only this
                    // button.
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = wasEnabled && block == null;
                    if (GUI.Button(new Rect(b + s, by, w, 32f),
                        settling ? "召回远征" : "定居远征", _btn))
                        Feed(settling ? maritime.Recall(player) : maritime.StartSettlement(player, pr));
                    GUI.enabled = wasEnabled;
                }
                if (owner != null && GUI.Button(new Rect(b + s, by, w, 32f), "查看该国资料", _btn))
                { _selNationId = owner.Id; OpenOnly("nationInfo"); }
                // Observers can open the nation page but not diplomacy.
                if (!_state.IsObserver && owner != null && GUI.Button(new Rect(b + s * 2f, by, w, 32f), "打开外交面板", _btn))
                { _selNationId = owner.Id; OpenOnly("diplo"); }
            }
        }
        /// <summary>
        /// Draws the province text into the scroll view from y = 12 and returns the bottom y plus 8
        /// px, which the caller uses as the scroll content height; each ProvincePaperLine call
        /// returns the y below the text it drew.
        /// </summary>
        private float DrawProvinceInfoBody(Province province, Nation owner, float width)
        {
            float inner = width - 28f, top = 12f;
            // With nothing selected only a prompt is drawn, and its height is returned.
            if (province == null) return ProvincePaperLine(14f, top, inner, "请在地图上左键点选一个省份。", _provincePaperText);
            top = ProvincePaperLine(14f, top, inner, _map.ProvLabel(province.Id) + "    编号 " + province.Id, _provincePaperHeading);
            GUI.DrawTexture(new Rect(14f, top, inner, 1f), UiTheme.Solid(UiTheme.PapyrusRule)); top += 8f;
            // Sea provinces show only type, continent and size, then stop.
            if (province.IsSea) return ProvincePaperLine(14f, top, inner, "类型：海洋 / 海域\n大洲：" + Zh(province.Continent) + "\n面积：" + province.Cells + " 格", _provincePaperText);
            DrawFlag(new Rect(14f, top, 40f, 28f), owner != null ? owner.Id : null, owner);
            // Historical ownership evidence is looked up only in observer mode for the current
            // year; otherwise it stays null and its label prefix is built from null.
            HistoricalOwnershipEvidence.Entry historicEvidence = _state.IsObserver ? HistoricalOwnershipEvidence.At(_map, province.Id, _state.Time.Year) : null;
            // Without an owner the line reads differently for observers (owner not recorded) and
            // for players (unowned or uncolonised).
            string evidencePrefix = HistoricalOwnershipEvidence.Label(historicEvidence); string nationLine = (owner != null ? owner.NameZh : null) ?? (_state.IsObserver ? "归属未载" : "无主 / 未殖民"); string textLine = evidencePrefix + nationLine;
            // A vassal's overlord tag is appended when the nation has one.
            if (owner != null && owner.OverlordTag.Length > 0) textLine += "（" + owner.OverlordTag + " 的附庸）";
            // The owner line starts at x = 62 to clear the 40 px flag and is 48 px narrower; top
            // moves down at least 34 px so the 28 px flag is cleared even for a short line.
            top = Mathf.Max(top + 34f, ProvincePaperLine(62f, top + 4f, inner - 48f, textLine, _provincePaperText));
            if (historicEvidence != null) top = ProvincePaperLine(14f, top, inner, "证据说明：" + historicEvidence.Note + "\n依据：" + historicEvidence.Source, _provincePaperText);
            if (_state.Player != null && province.IsCoastal && string.IsNullOrEmpty(province.OwnerId))
            {
                var maritime = _state.Maritime; var fleet = maritime.Fleet(_state.Player.Id); bool here = fleet?.settlement == province.Id;
                // Status is the block reason or a ready message when no expedition targets here;
                // an expedition with destination 0 is staying and shows months out of 6; otherwise
                // sailing progress is shown as a percent.
                string status = !here ? (maritime.SettlementBlockReason(_state.Player, province) ?? "舰队已就绪") : fleet.destination == 0 ? string.Format("驻留 {0}/{1} 个月", fleet.settlementMonths, 6) : string.Format("航行 {0:P0}", fleet.progress);
                // Sailing time is scaled by the remaining share when this province is the fleet's
                // target, e.g. progress 0.25 shows 75% of the full time.
                SeaLane lane = maritime.PreviewLane(_state.Player, province); if (lane != null) status += string.Format("\n{0} → {1} · {2} 海格 · 约 {3:0.0} 秒航行", _map.ProvLabel(fleet.station), _map.ProvLabel(province.Id), lane.WaterCells, MaritimeSystem.SailingSeconds(_state.Player, lane) * (fleet.settlement == province.Id ? 1f - fleet.progress : 1f));
                top = ProvincePaperLine(14f, top, inner, "定居远征 · 24 金、1k 人力，到岸驻留 6 个月。\n" + status, _provincePaperText);
            }
            bool isCapital = owner != null && owner.CapitalProvinceId == province.Id;
            top = ProvincePaperLine(14f, top, inner, "地形 " + Zh(province.Terrain)
                + "   大洲 " + Zh(province.Continent) + (province.IsCoastal ? "   沿海" : "   内陆") + (isCapital ? "   首都" : ""), _provincePaperText);
            // Development is the sum of the three bases, e.g. tax 3, production 2 and manpower 4
            // give 9.
            top = ProvincePaperLine(14f, top, inner,
                string.Format("税收 {0:0}   生产 {1:0}   人力 {2}   ", province.BaseTax, province.BaseProduction, province.BaseManpower)
                + string.Format("发展度 {0:0}", province.BaseTax + province.BaseProduction + province.BaseManpower), _provincePaperText);
            top = ProvincePaperLine(14f, top, inner, string.Format("面积 {0} 格   格网坐标 {1},{2}", province.Cells, province.Cx, province.Cy), _provincePaperText);
            top = ProvincePaperLine(14f, top, inner, "文化 " + Zh(province.Culture)
                    + (string.IsNullOrEmpty(province.CultureFamily) ? "" : "（" + Zh(province.CultureFamily) + "）")
                    + "   宗教 " + Zh(province.Religion)
                    + "   物产 " + Zh(province.TradeGood), _provincePaperText);
            // Economy, control, garrison and unrest rows are shown only to players and only for
            // owned provinces.
            if (!_state.IsObserver && owner != null)
            {
                var economy = _state.Development.Economy(province, owner.TechMask);
                // Local control of 60 or more keeps buildings running; below that some or all
                // stop.
                string local = economy.Control >= 60 ? "建筑正常启用" : "部分或全部建筑停运";
                top = ProvincePaperLine(14f, top, inner,
                    string.Format("地方控制 {0}/100 · 驻军 {1}k · ", economy.Control, _state.Armies.Garrison(province.Id))
                    + string.Format("建筑槽 {0} · {1}", _state.Development.UsedSlots(province), local), _provincePaperText);
                top = ProvincePaperLine(14f, top, inner, _state.Conflict.RiskText(province, owner), _provincePaperText);
                // Only the player may accept the rebels' terms, and only while rebels exist in
                // this province; the 28 px button plus a 6 px gap move top by 34.
                if (owner == _state.Player && _state.Conflict.HasRebels(province.Id))
                {
                    if (GUI.Button(new Rect(14f, top, 162f, 28f), "接受派系条件", _btn))
                        Feed(_state.Conflict.Concede(province.Id, owner.Id));
                    top += 34f;
                }
            }
            // 相邻省份
            var neighbors = _map.NeighborsOf(province.Id);
            var sb = new System.Text.StringBuilder(string.Format("相邻 {0} 省", neighbors.Count));
            if (neighbors.Count == 0) sb.Append(" · 孤岛");
            // At most six neighbours are listed; missing provinces are skipped, and more than six
            // adds a trailing ellipsis.
            for (int i = 0; i < Mathf.Min(neighbors.Count, 6); i++)
            {
                Province np = _map.GetProvinceById(neighbors[i]); if (np == null) continue;
                sb.Append(" · ").Append(_map.ProvLabel(np.Id));
                Nation neighborOwner = _map.GetNation(np.OwnerId);
                // A neighbour's owner is shown only when it differs from this province's owner and
                // this province has one.
                if (neighborOwner != null && owner != null && neighborOwner != owner) sb.Append("（").Append(neighborOwner.NameZh).Append("）");
            }
            if (neighbors.Count > 6) sb.Append(" …");
            top = ProvincePaperLine(14f, top, inner, sb.ToString(), _provincePaperText);
            if (_state.IsObserver)
            {
                top = ProvincePaperLine(14f, top + 6f, inner, "史实归属变迁", _provincePaperHeading);
                // The formatted history is rebuilt only when the map or province changes, not on
                // every repaint.
                if (_provinceHistoryMap != _map || _provinceHistoryId != province.Id)
                { _provinceHistoryText = FormatProvinceHistory(_map, province.Id); _provinceHistoryMap = _map; _provinceHistoryId = province.Id; }
                top = ProvincePaperLine(14f, top, inner, _provinceHistoryText, _provincePaperText);
            }
            return top + 8f;
        }
    }
}

/*
 * Draws the player's technology screen on each IMGUI pass: a header with research progress and
 * goal/specialty jumps, a row of branch buttons, a row of era filters with learned bars, then
 * either a searchable catalogue or a scrolling card graph with prerequisite links, and finally the
 * detail side panel. Panel state lives in fields shared across frames: _techSelected, _treeEra (-1
 * means all eras), _techCatalog, _techQuery, _techFocus and _techScroll. A layout method must fill
 * _techCards and TechGraphWidth/Height before panning limits are computed and anything is drawn. A
 * card rectangle with zero width means that technology is hidden in the current view.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        private void DrawTechnologyPanel()
        {
            Nation viewer = _state.Player;
            // Nothing is drawn, and no panel state changes, while there is no player nation.
            if (viewer == null) return;
            const float pad = 12f;
            // The panel is at most 1560 wide and keeps a 12-pixel margin on each side; on a
            // 1280-wide screen w is 1256 and the panel starts at x = 12.
            float w = Mathf.Min(1560f, Screen.width - 24f);
            Rect panel = new Rect((Screen.width - w) * .5f, 48f, w,
                Mathf.Min(850f, Screen.height - 62f));
            _modalRect = panel;
            MarkHover(panel);
            GUI.Box(panel, "", _panel);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 9f, panel.width - 14f - 106f, 29f),
                viewer.NameZh + " · 科技 · " +
                TechnologyTree.StageName((Era)(viewer.TechLevel - 1)), _title);
            if (GUI.Button(new Rect(panel.xMax - 15f - 78f, panel.y + 9f, 78f, 27f), "关闭", _btn))
                CloseAllPanels();
            // A selection the viewer can no longer use, for example one left over from another
            // nation, is dropped through ResetTechnologyView before the plan is built.
            if (_techSelected.HasValue && !TechnologyTree.AvailableTo(viewer, _techSelected.Value))
                ResetTechnologyView();

            PlayerDelegation c = _state.Delegation;
            TechnologyTree.Node goal = c.VisibleGoal(viewer);
            // The label prefix depends on bit 4 of the delegation's enabled flags: "暂停" when that
            // bit is clear, "目标" when it is set. Clicking leaves the catalogue and focuses the
            // goal.
            if (goal != null && GUI.Button(new Rect(panel.xMax - 339f,
                panel.y + 9f, 238f, 27f), ((c.enabled & 4) == 0 ? "暂停 · " : "目标 · ") +
                goal.Name, _btn))
            {
                _techCatalog = false;
                FocusTech(goal.Id);
            }

            TechnologyTree.Node active = TechnologyTree.Active(viewer);
            TroopKind? specialty = TroopCatalog.Specialty(viewer.Id);
            TechId? specialtyNeed = TroopCatalog.RequiredTech(specialty);
            // Plan below reads _techSelected.Value, so a selection is made here first: the goal,
            // else the active research, else ChooseTreeEra on the player's own era. The clamp
            // keeps TechLevel 0 at era 0.
            if (!_techSelected.HasValue)
            {
                if (goal != null || active != null) FocusTech((goal ?? active).Id);
                else ChooseTreeEra(viewer, Mathf.Clamp(viewer.TechLevel - 1, 0, 5));
            }
            // plan.Path is the bit set used later to highlight both links and cards on the route
            // to the selection.
            TechnologyTree.ResearchPlan plan =
                TechnologyTree.Plan(viewer, _techSelected.Value);
            TechnologyTree.Node next = plan.Next ??
                TechnologyTree.Next(viewer, specialtyNeed);
            string progress = active != null
                ? "研究中 · " + active.Name + " · " + viewer.ResearchMonths +
                    " / " + active.Months +
                    " 基础月 · 剩 " + TechnologyTree.ResearchEta(viewer, active) + " 月"
                : (next == null ? "已完成可用科技" : "下一项 · " + next.Name);
            // The label gives up 166 pixels to the specialty button when one shares this row.
            Rect progressRect = new Rect(panel.x + 14f, panel.y + 41f,
                panel.width - pad - 22f - (specialty.HasValue ? 166f : 0f), 22f);
            GUI.Label(progressRect, FitToWidth(_smallL, progress, progressRect.width), _smallL);
            // Bar width is up to 250 pixels times (months + remainder/100) / total months, so the
            // remainder counts as hundredths of a month; 6 months with remainder 50 toward a
            // 12-month technology fills 6.5/12, about 135 pixels.
            if (active != null)
                TechFill(new Rect(progressRect.x, progressRect.yMax,
                    Mathf.Min(250f, progressRect.width) *
                        (viewer.ResearchMonths + viewer.ResearchRemainder / 100f) /
                        active.Months, 3f), new Color(.33f, .75f, .9f));
            // Jumps to the technology that TroopCatalog.RequiredTech returns for this nation's
            // specialty troop.
            if (specialty.HasValue && GUI.Button(new Rect(panel.xMax - pad - 164f, panel.y + 40f, 160f, 27f),
                FitToWidth(_btn, "定位 · " + TroopCatalog.Get(specialty.Value).Name, 152f), _btn))
                FocusTech(specialtyNeed.Value);

            // The branch buttons split the panel width minus 158 pixels, which leaves room for the
            // catalogue toggle at the right end of the same row.
            float controlWidth = (w - 158f) / TechBranches.Length;
            for (int i = 0; i < TechBranches.Length; i++)
            {
                TechnologyTree.Branch branch = TechBranches[i];
                // In a single-era graph view each branch button names that era's entry node for
                // the branch, shortened to the first two characters of the branch name plus the
                // node name.
                TechnologyTree.Node visible = _treeEra >= 0 && !_techCatalog
                    ? TechnologyTree.Entry((Era)_treeEra, branch) : null;
                string label = TechBranchName(branch);
                if (visible != null) label = label.Substring(0, 2) + " · " + visible.Name;
                Rect r = new Rect(panel.x + 14f + i * controlWidth, panel.y + 70f,
                    controlWidth - 5f, 26f);
                if (!GUI.Button(r, FitToWidth(_btn, label, r.width - 12f),
                    _techSelected.HasValue && TechnologyTree.BranchOf(_techSelected.Value) == branch
                        ? _selectedTab : _btn)) continue;
                // Any branch click clears the catalogue search, so the catalogue falls back to
                // listing the selected branch.
                _techQuery = "";
                if (visible != null)
                {
                    FocusTech(visible.Id);
                    continue;
                }
                // With no entry node to jump to, the branch's first node in Nodes order that the
                // viewer lacks is chosen, else its first node overall. Only available nodes count,
                // and in an era view only that era's nodes.
                TechnologyTree.Node representative = null;
                foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                {
                    if (TechnologyTree.BranchOf(node.Id) != TechBranches[i] ||
                        !TechnologyTree.AvailableTo(viewer, node.Id) ||
                        !_techCatalog && _treeEra >= 0 && (int)node.Era != _treeEra) continue;
                    if (representative == null) representative = node;
                    if (!TechnologyTree.Has(viewer, node.Id)) { representative = node; break; }
                }
                if (representative != null) FocusTech(representative.Id);
                _catalogScroll = Vector2.zero;
            }

            // Seven buttons share the row, indexes 0–5 for eras and 6 for all eras, each capped at
            // ArmyDetailZoom wide.
            float eraButton = Mathf.Min(ArmyDetailZoom, (panel.width - 24f) / 7f);
            for (int i = 0; i <= 6; i++)
            {
                string label = i == 6 ? "全部时代" : TechnologyTree.StageName((Era)i);
                int learned = 0, available = 0;
                foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                {
                    // Because && binds before ||, index 6 counts every available node, while
                    // indexes 0–5 count only their own era.
                    if (i != 6 && (int)node.Era != i || !TechnologyTree.AvailableTo(viewer, node.Id)) continue;
                    available++;
                    if (TechnologyTree.Has(viewer, node.Id)) learned++;
                }
                // The bar is skipped when nothing is available, which also avoids dividing by
                // zero; 3 learned out of 12 fills a quarter of the track.
                if (available > 0)
                {
                    Rect bar = new Rect(panel.x + 13f + eraButton * i,
                        panel.y + 131f, eraButton - 6f, 3f);
                    TechFill(bar, UiTheme.Hairline);
                    bar.width *= (float)learned / available;
                    TechFill(bar, UiTheme.Jade);
                }
                if (i < 6 && i == viewer.TechLevel - 1) label = "◆ " + label;
                // Index 6 maps to _treeEra = -1, the all-era grid; no era button is highlighted
                // while the catalogue is open.
                if (GUI.Button(new Rect(panel.x + 12f + eraButton * i, panel.y + 102f,
                    eraButton - 4f, ArmyMarkerHeight), label,
                    !_techCatalog && _treeEra == (i == 6 ? -1 : i)
                        ? _selectedTab : _btn)) ChooseTreeEra(viewer, i == 6 ? -1 : i);
            }

            // At 960 pixels or more the detail panel sits to the right of the graph; otherwise it
            // goes below, and the graph takes 52% of the remaining height but never less than 115.
            bool wideLayout = w >= 960f;
            // The side panel is 31% of the width kept within 370–465; for w = 1256 it is about
            // 389.
            float sideWidth = Mathf.Clamp(w * .31f, 370f, 465f);
            // TechLaneWidth is left free at the left for lane labels, which are drawn outside the
            // scroll view so they stay fixed when scrolling horizontally.
            Rect graph = new Rect(panel.x + 12f + TechLaneWidth, panel.y + 136f,
                (wideLayout ? panel.width - sideWidth - 33f : panel.width - 24f) -
                    TechLaneWidth,
                wideLayout ? panel.height - 148f
                    : Mathf.Max(115f, (panel.height - 160f) * .52f));
            Rect info = wideLayout
                ? new Rect(graph.xMax + 9f, graph.y, sideWidth, graph.height)
                : new Rect(panel.x + 12f, graph.yMax + 8f, panel.width - 24f,
                    panel.yMax - graph.yMax - 20f);
            if (GUI.Button(new Rect(panel.xMax - 16f - 120f, panel.y + 70f, 120f, 26f),
                _techCatalog ? "查看前置路线" : "分类目录", _btn))
            {
                // Toggling sets _techFocus so the selected card is recentred on the next graph
                // draw.
                _techCatalog = !_techCatalog;
                _catalogScroll = Vector2.zero; _techFocus = true;
            }
            if (_techCatalog)
            {
                // The catalogue takes the lane-label column and the graph area together, and the
                // early return skips layout, leaving _techCards as the last graph view set them.
                DrawTechCatalog(viewer, Rect.MinMaxRect(panel.x + 12f, graph.y, graph.xMax, graph.yMax));
                DrawTechnologyDetail(viewer, specialty, info);
                return;
            }
            // Layout must run before limit because it sets TechGraphWidth and TechGraphHeight.
            if (_treeEra < 0) LayoutTechCards(viewer);
            else LayoutEraCards(viewer, graph.width);
            // The extra 18 pixels leave room for the scrollbars; a graph 800 wide showing a
            // 1200-wide canvas gives limit.x = 418.
            Vector2 limit = new Vector2(Mathf.Max(0f, TechGraphWidth - graph.width + 18f),
                Mathf.Max(0f, TechGraphHeight - graph.height + 18f));
            // A pending focus request centres the selected card once, clamped to the scroll range,
            // then clears itself.
            if (_techFocus)
            {
                Rect card = _techCards[(int)_techSelected.Value];
                _techScroll = new Vector2(
                    Mathf.Clamp(card.center.x - graph.width * .5f, 0f, limit.x),
                    Mathf.Clamp(card.center.y - graph.height * .5f, 0f, limit.y));
                _techFocus = false;
            }
            // Pan and wheel input is handled before BeginScrollView so it can consume mouse events
            // the scroll view would otherwise use.
            HandleTechPan(graph, limit);
            _techScroll = GUI.BeginScrollView(graph, _techScroll,
                new Rect(0f, 0f, TechGraphWidth, TechGraphHeight));
            if (_treeEra < 0) DrawTechGrid();
            else
            {
                GUI.Label(new Rect(10f, 2f, TechGraphWidth - 20f, 25f),
                    TechnologyTree.StageName((Era)_treeEra) + "   ·   " +
                    EraLearned(viewer) + "   ·   首列为五个起点，点击上方分支定位", _smallL);
                for (int i = 0; i < TechBranches.Length; i++)
                    TechFill(new Rect(0f, _techLaneY[i], TechGraphWidth, 1f),
                        new Color(.35f, .42f, .5f, .6f));
            }
            // Links off the planned path are drawn first and path links second, so highlighted
            // routes lie on top; cards are drawn last to cover the line ends.
            DrawTechLinks(viewer, plan.Path, false);
            DrawTechLinks(viewer, plan.Path, true);
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
            {
                // Cards that the current layout left at zero width are hidden in this view.
                if (_techCards[(int)node.Id].width <= 0f) continue;
                DrawTechnologyCard(viewer, specialtyNeed, node, plan.Path);
            }
            GUI.EndScrollView();
            // The label column is 15 pixels shorter than the graph so it stops at the horizontal
            // scrollbar.
            DrawTechLaneLabels(new Rect(panel.x + 12f, graph.y, TechLaneWidth - 3f,
                graph.height - 15f));
            DrawTechnologyDetail(viewer, specialty, info);
        }

        private void DrawTechCatalog(Nation nation, Rect area)
        {
            // With an empty search, only the selected technology's branch is listed.
            TechnologyTree.Branch wanted = TechnologyTree.BranchOf(_techSelected.Value);
            GUI.Label(new Rect(area.x + 6f, area.y + 3f, 158f, 26f), "名称、效果或史实", _smallL);
            // The search text is limited to 48 characters.
            string query = GUI.TextField(new Rect(area.x + 156f, area.y + 2f,
                area.width - 244f, 28f), _techQuery, 48);
            if (GUI.Button(new Rect(area.xMax - 82f, area.y + 2f, 76f, 28f), "清空", _btn)) query = "";
            // A changed query sends the list back to the top.
            if (_techQuery != query) { _catalogScroll = Vector2.zero; _techQuery = query; }
            string term = query.Trim();
            // A node matches only when it is available to the nation, then by plain substring on
            // its name, its effect text, its historical context (which may be null), its subject
            // name or its stage name.
            bool Matches(TechnologyTree.Node node)
            {
                if (!TechnologyTree.AvailableTo(nation, node.Id)) return false;
                if (term.Length == 0) return TechnologyTree.BranchOf(node.Id) == wanted;
                return node.Name.Contains(term) || TechnologyTree.EffectFor(nation, node).Contains(term) ||
                    (TechnologyTree.HistoricalContext(node.Id)?.Contains(term) ?? false) ||
                    TechnologyTree.SubjectName(TechnologyTree.SubjectOf(node.Id)).Contains(term) ||
                    TechnologyTree.StageName(node.Era).Contains(term);
            }
            // The top 37 pixels are kept for the search row.
            area.yMin += 37f;
            int groups = 0, rows = 0;
            // _catalogCounts, indexed by subject, is rebuilt on every draw so the group and row
            // totals are known before the scroll view is sized.
            Array.Clear(_catalogCounts, 0, _catalogCounts.Length);
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
            {
                if (!Matches(node)) continue;
                // The post-increment returns the old count, so a subject is counted as a new group
                // on its first match only.
                if (_catalogCounts[(int)TechnologyTree.SubjectOf(node.Id)]++ == 0) groups++;
                rows++;
            }
            if (rows == 0)
            {
                GUI.Label(area, "未找到匹配科技，试试「运费」或「学堂」", _small);
                return;
            }
            float listWidth = area.width - 20f;
            _catalogScroll = GUI.BeginScrollView(area, _catalogScroll,
                new Rect(0f, 0f, listWidth, groups * 31f + rows * 33f));
            float yy = 0f;
            foreach (TechnologyTree.Subject subject in TechSubjects)
            {
                if (_catalogCounts[(int)subject] == 0) continue;
                GUI.Label(new Rect(5f, yy, listWidth - 10f, 29f),
                    TechnologyTree.SubjectName(subject), _h2);
                yy += 31f;
                // Within a subject, rows are ordered by stage 0 to 5, then by Nodes order.
                for (int stage = 0; stage < 6; stage++)
                foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                {
                    if ((int)node.Era != stage || TechnologyTree.SubjectOf(node.Id) != subject || !Matches(node)) continue;
                    string text = node.Name + "　·　" + TechnologyTree.StageName(node.Era) + "　·　" +
                        TechStatus(nation, node, TechnologyTree.Status(nation, node));
                    if (GUI.Button(new Rect(5f, yy, listWidth - 10f, 29f),
                        FitToWidth(_btn, text, listWidth - 30f),
                        _techSelected == node.Id ? _selectedTab : _btn)) FocusTech(node.Id);
                    yy += 33f;
                }
            }
            GUI.EndScrollView();
        }

        private void HandleTechPan(Rect viewport, Vector2 limit)
        {
            Event input = Event.current;
            // The pan is dropped when the application loses focus, or on a repaint when the held
            // button is no longer down, which covers a release that never arrived as a MouseUp.
            if (!Application.isFocused || input.type == EventType.Repaint && _techPanButton >= 0 &&
                !Input.GetMouseButton(_techPanButton)) _techPanButton = -1;

            // The 16-pixel scrollbar strips are excluded so clicks on the scrollbars still reach
            // the scroll view.
            Rect visibleCanvas = new Rect(viewport.x, viewport.y,
                viewport.width - 16f, viewport.height - 16f);
            if (input.type == EventType.MouseDown && visibleCanvas.Contains(input.mousePosition) &&
                (input.button == 0 || input.button == 2))
            {
                // Converts to canvas coordinates; mouse (500, 300) over a viewport at (200, 200)
                // scrolled to (100, 50) lands on (400, 150).
                Vector2 canvasPoint = input.mousePosition - viewport.position + _techScroll;
                bool overCard = false;
                foreach (Rect card in _techCards)
                    if (card.Contains(canvasPoint)) { overCard = true; break; }
                // The middle button always pans; the left button pans only over empty canvas, so
                // card buttons still get left clicks.
                if (input.button == 2 || !overCard)
                {
                    _techPanButton = input.button;
                    input.Use();
                }
            }
            else if (input.type == EventType.MouseDrag && input.button == _techPanButton)
            {
                // Subtracting the drag delta moves the content along with the cursor.
                _techScroll -= input.delta;
                input.Use();
            }
            else if (input.type == EventType.MouseUp && input.button == _techPanButton)
            {
                _techPanButton = -1;
                input.Use();
            }
            else if (input.type == EventType.ScrollWheel && viewport.Contains(input.mousePosition))
            {
                // With Shift held, or when there is no vertical range, both wheel axes scroll
                // sideways; each wheel unit moves 34 pixels.
                _techScroll += input.shift || limit.y <= 1f
                    ? new Vector2(input.delta.y + input.delta.x, 0f) * 34f
                    : input.delta * 34f;
                input.Use();
            }
            // The scroll is clamped to the range 0 to limit on every event, including after the
            // focus jump and any drag.
            _techScroll = Vector2.Min(limit, Vector2.Max(Vector2.zero, _techScroll));
        }

        /// <summary>
        /// Builds the era view header text from the counts of learned and available technologies in
        /// _treeEra.
        /// </summary>
        private string EraLearned(Nation nation)
        {
            int learned = 0, available = 0;
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
            {
                if ((int)node.Era != _treeEra || !TechnologyTree.AvailableTo(nation, node.Id)) continue;
                available++;
                if (TechnologyTree.Has(nation, node.Id)) learned++;
            }
            return $"本国已掌握 {learned} / {available} 项";
        }

        private void ChooseTreeEra(Nation nation, int era)
        {
            // Choosing an era always leaves the catalogue, clears the search and requests a
            // recentre.
            _techCatalog = false; _techQuery = "";
            _treeEra = era;
            _techFocus = true;
            // For the all-era grid the current selection is kept and only recentred.
            if (era < 0) return;
            TechId? specialtyNeed = TroopCatalog.RequiredTech(TroopCatalog.Specialty(nation.Id));
            // The specialty's required technology is preferred when it belongs to this era, is not
            // yet owned and is available; that path keeps _techFocus set so the card is centred.
            if (specialtyNeed.HasValue && (int)TechnologyTree.Get(specialtyNeed.Value).Era == era &&
                !TechnologyTree.Has(nation, specialtyNeed.Value) &&
                TechnologyTree.AvailableTo(nation, specialtyNeed.Value))
            { FocusTech(specialtyNeed.Value); return; }
            TechnologyTree.Node visible = null;
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
            {
                if ((int)node.Era != era || !TechnologyTree.AvailableTo(nation, node.Id)) continue;
                // The pick moves from an owned node to the first unowned one, and stops at the
                // first Ready node, so it is the first Ready node, else the first unowned one,
                // else the first available one.
                if (visible == null || TechnologyTree.Has(nation, visible.Id) && !TechnologyTree.Has(nation, node.Id)) visible = node;
                if (TechnologyTree.Status(nation, node) == TechnologyTree.ResearchStatus.Ready)
                { visible = node; break; }
            }
            if (visible != null) FocusTech(visible.Id);
            // On this path the focus request is cancelled and the view starts at the top-left
            // instead of centring on the card.
            _techFocus = false;
            _techScroll = Vector2.zero;
        }


        private void LayoutEraCards(Nation nation, float available)
        {
            // Depth is local to one epoch's prerequisite forest.
            Array.Clear(_techCards, 0, _techCards.Length);
            int columns = 0;
            // Each same-era prerequisite must come before the node in ResearchOrder, since its
            // _eraDepth entry is read here; the array is not cleared, so entries from other eras
            // stay stale but are never read for this era.
            foreach (TechnologyTree.Node node in TechnologyTree.ResearchOrder)
            {
                if ((int)node.Era != _treeEra || !TechnologyTree.AvailableTo(nation, node.Id)) continue;
                int depth = 0;
                // Depth is one more than the deepest same-era prerequisite; prerequisites from
                // other eras are ignored, so such nodes start in column 0. If A has none, B needs
                // A and C needs A and B, the depths are 0, 1 and 2.
                foreach (TechId need in node.Requires)
                    if ((int)TechnologyTree.Get(need).Era == _treeEra)
                        depth = Mathf.Max(depth, 1 + _eraDepth[(int)need]);
                _eraDepth[(int)node.Id] = depth;
                columns = Mathf.Max(columns, depth);
            }
            const float cardWidth = 150f;
            // Columns share the width evenly, kept within 174–240; 900 available with depth 3
            // gives 874/4 = 218.5 per column.
            float column = Mathf.Clamp((available - 26f) / (columns + 1),
                cardWidth + 24f, 240f);
            TechGraphWidth = Mathf.Max(available - 20f, 8f + column * (columns + 1));
            const float laneTop = 32f, cardTop = 10f, cardStep = 56f;
            float y = laneTop;
            foreach (TechnologyTree.Branch branch in TechBranches)
            {
                // Each lane's top is recorded for the lane rules, the lane labels and TechLaneY.
                _techLaneY[(int)branch] = y;
                int rows = 1;
                // _depthRows counts cards already placed in each column of this branch, so nodes
                // of the same depth stack downward in Nodes order.
                Array.Clear(_depthRows, 0, _depthRows.Length);
                foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                {
                    if ((int)node.Era != _treeEra ||
                        TechnologyTree.BranchOf(node.Id) != branch ||
                        !TechnologyTree.AvailableTo(nation, node.Id)) continue;
                    int columnIndex = _eraDepth[(int)node.Id];
                    int row = _depthRows[columnIndex]++;
                    _techCards[(int)node.Id] = new Rect(12f + columnIndex * column,
                        y + cardTop + row * cardStep, column - ArmyMarkerHeight, cardStep - 10f);
                    rows = Mathf.Max(rows, row + 1);
                }
                // A lane is as tall as its tallest column at 56 pixels per card, plus 10 pixels of
                // spacing.
                y += rows * cardStep + 10f;
            }
            TechGraphHeight = y + 8f;
        }

        private void LayoutTechCards(Nation nation)
        {
            Array.Clear(_techCards, 0, _techCards.Length);
            // The all-era grid has six fixed columns of TechColumn width, one per era.
            TechGraphWidth = TechColumn * 6f + 10f;
            Array.Clear(_techSlots, 0, _techSlots.Length);
            // A first pass counts available cards per branch and era so that lane heights are
            // known before any card is placed.
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                if (TechnologyTree.AvailableTo(nation, node.Id)) ++_techSlots[
                    (int)TechnologyTree.BranchOf(node.Id), (int)node.Era];
            const float cardWidth = 150f, cardHeight = 46f;
            const float cardStep = cardHeight + 9f;
            float lane = 39f;
            foreach (TechnologyTree.Branch branch in TechBranches)
            {
                _techLaneY[(int)branch] = lane;
                int rows = 1;
                for (int era = 0; era < 6; era++)
                    rows = Mathf.Max(rows, _techSlots[(int)branch, era]);
                // A lane's height is 31 pixels for its heading plus 55 for each row of its fullest
                // era; a maximum of 3 cards gives 196.
                lane += 31f + cardStep * rows;
            }
            TechGraphHeight = lane + 10f;
            // The same counters are cleared and reused as the next free row in each branch and era
            // cell.
            Array.Clear(_techSlots, 0, _techSlots.Length);
            foreach (TechnologyTree.Node node in TechnologyTree.ResearchOrder)
            {
                if (!TechnologyTree.AvailableTo(nation, node.Id)) continue;
                TechnologyTree.Branch branch = TechnologyTree.BranchOf(node.Id);
                int row = _techSlots[(int)branch, (int)node.Era]++;
                // Cards are placed in ResearchOrder, so within one cell earlier research sits
                // higher up.
                _techCards[(int)node.Id] = new Rect((int)node.Era * TechColumn + 15f,
                    TechLaneY(branch) + 21f + cardStep * row, cardWidth, cardHeight);
            }
        }

        private float TechLaneY(TechnologyTree.Branch branch) =>
            _techLaneY[(int)branch];

        /// <summary>
        /// Branches not listed fall through to the military name.
        /// </summary>
        private static string TechBranchName(TechnologyTree.Branch branch) => branch switch
        {
            TechnologyTree.Branch.Civilian => "民生与治理",
            TechnologyTree.Branch.Economy => "经济与生产",
            TechnologyTree.Branch.Politics => "政治与制度",
            TechnologyTree.Branch.Logistics => "后勤与组织",
            _ => "军事与兵种"
        };

        private void DrawTechGrid()
        {
            Color rule = new Color(.31f, .37f, .40f, .66f);
            for (int era = 0; era < 6; era++)
            {
                float x = era * TechColumn;
                // Era columns alternate between two ink shades below the 38-pixel header band,
                // each with a rule at its left edge.
                TechFill(new Rect(era * TechColumn + 1f, 38f, 183f, TechGraphHeight - 39f),
                    era % 2 == 0 ? UiTheme.Ink1 : UiTheme.Ink2);
                TechFill(new Rect(x, 0f, 1f, TechGraphHeight), rule);
                GUI.Label(new Rect(x, 4f, TechColumn, 31f),
                    TechnologyTree.StageName((Era)era), _small);
            }
            for (int branch = 0; branch < TechBranches.Length; branch++)
                TechFill(new Rect(0f, TechLaneY((TechnologyTree.Branch)branch), TechGraphWidth, 1f), rule);
        }

        private void DrawTechLaneLabels(Rect area)
        {
            GUI.BeginGroup(area);
            TechFill(new Rect(0f, 0f, area.width, area.height), UiTheme.Ink1);
            for (int i = 0; i < TechBranches.Length; i++)
            {
                // Labels are shifted by the vertical scroll so they stay level with the lanes in
                // the graph.
                float y = TechLaneY((TechnologyTree.Branch)i) - _techScroll.y;
                TechFill(new Rect(0f, y, area.width, 1f),
                    new Color(.31f, .37f, .40f, .66f));
                string label = TechBranchName((TechnologyTree.Branch)i);
                GUI.Label(new Rect(5f, y + 19f, area.width - 8f, 31f),
                    FitToWidth(_smallL, label, area.width - 8f), _smallL);
            }
            GUI.EndGroup();
        }

        private void DrawTechLinks(Nation nation, TechBits path, bool highlighted)
        {
            foreach (TechnologyTree.Node node in TechnologyTree.Nodes)
                foreach (TechId need in node.Requires)
                {
                    // A link is drawn only when both the technology and its prerequisite have
                    // visible cards.
                    if (_techCards[(int)node.Id].width <= 0f || _techCards[(int)need].width <= 0f) continue;
                    // A link counts as on the path only when both ends are in the plan's bit set;
                    // the highlighted pass draws it green when the prerequisite is owned and amber
                    // otherwise.
                    bool inPath = (path & TechnologyTree.Bit(node.Id)) != 0 &&
                        (path & TechnologyTree.Bit(need)) != 0;
                    if (inPath != highlighted) continue;
                    bool done = TechnologyTree.Has(nation, need);
                    Color tint = !highlighted ? new Color(.38f, .53f, .62f, .42f)
                        : done ? new Color(.42f, .82f, .61f) : new Color(.98f, .74f, .31f);
                    float weight = highlighted ? 3f : 1.5f;
                    Rect from = _techCards[(int)need], to = _techCards[(int)node.Id];
                    // Same-era links exist as adjacent only in the all-era grid, where both cards
                    // share a column; they leave and re-enter from the right side through a
                    // corridor 8 pixels beyond the source card.
                    bool adjacent = _treeEra < 0 &&
                        node.Era == TechnologyTree.Get(need).Era;
                    float corridor = adjacent ? from.xMax + 8f : to.x - 10f;
                    float arrowEnd = adjacent ? to.xMax : to.x;
                    if (adjacent)
                    {
                        TechHorizontal(from.xMax, corridor, from.center.y, weight, tint);
                        TechVertical(corridor, from.center.y, to.center.y, weight, tint);
                    }
                    else
                    {
                        // Other links take four segments; the bend column and crossing row are
                        // nudged by the node and prerequisite ids modulo 3 so parallel links do
                        // not fully overlap.
                        float bend = from.xMax + 6f + ((int)node.Id % 3) * 3f;
                        float lane = to.yMin - 6f - ((int)need % 3) * 2f;
                        TechHorizontal(from.xMax, bend, from.center.y, weight, tint);
                        TechVertical(bend, from.center.y, lane, weight, tint);
                        TechHorizontal(bend, corridor, lane, weight, tint);
                        TechVertical(corridor, lane, to.center.y, weight, tint);
                    }
                    TechHorizontal(corridor, arrowEnd, to.center.y, weight, tint);
                    // The 4×8 arrowhead sits just left of the target for ordinary links and just
                    // right of it for adjacent ones.
                    TechFill(new Rect(arrowEnd + (adjacent ? 0 : -4f),
                        to.center.y - 4f, 4f, 8f), tint);
                }
        }

        /// <summary>
        /// Min and Abs let a segment be given in either direction, and the weight is centred on the
        /// line.
        /// </summary>
        private static void TechHorizontal(float x, float end, float y, float weight, Color color) =>
            TechFill(new Rect(Mathf.Min(x, end), y - weight * .5f, Mathf.Abs(x - end), weight), color);
        private static void TechVertical(float x, float y, float end, float weight, Color color) =>
            TechFill(new Rect(x - weight * .5f, Mathf.Min(y, end), weight, Mathf.Abs(y - end)), color);

        private static void TechFill(Rect rect, Color tint)
        {
            // GUI.color tints the white texture and is restored afterwards so later IMGUI drawing
            // is unaffected.
            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void DrawTechnologyCard(Nation nation, TechId? specialty,
            TechnologyTree.Node node, TechBits path)
        {
            Rect r = _techCards[(int)node.Id];
            TechnologyTree.ResearchStatus status = TechnologyTree.Status(nation, node);
            Color badge = ResearchBadge(status);
            bool inPath = (path & TechnologyTree.Bit(node.Id)) != 0;
            // The border is gold when the card is selected, a darker amber when it is on the path
            // but still lacks a prerequisite, and otherwise the status color.
            TechFill(r, _techSelected == node.Id ? UiTheme.TitleGold :
                inPath && status == TechnologyTree.ResearchStatus.Prerequisite ?
                new Color(.83f, .63f, .31f) : badge);
            TechFill(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f),
                r.Contains(Event.current.mousePosition) ? UiTheme.Ink3
                    : inPath ? new Color(.235f, .195f, .13f) : UiTheme.Ink2);
            TechFill(new Rect(r.x + 2f, r.y + 2f, 3f, r.height - 4f), badge);
            Rect nameLabel = new Rect(r.x + 6f, r.y + 1f, r.width - 12f, 24f);
            // A star marks the nation's specialty technology and CrossbowMechanism.
            string displayName = specialty == node.Id || node.Id == TechId.CrossbowMechanism
                ? "★ " + node.Name
                : node.Name;
            GUI.Label(nameLabel, FitToWidth(_smallL, displayName, nameLabel.width), _smallL);
            Color oldColor = GUI.contentColor;
            GUI.contentColor = badge;
            GUI.Label(new Rect(r.x + 6f, r.y + 22f, r.width - 12f, 22f),
                TechStatus(nation, node, status), _smallL);
            GUI.contentColor = oldColor;
            // An invisible button covers the whole card; the detail scroll resets only when the
            // selection actually changes.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none) && _techSelected != node.Id)
            {
                _techSelected = node.Id;
                _techDetailsScroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Prerequisite and any other state not listed get the neutral grey.
        /// </summary>
        private static Color ResearchBadge(TechnologyTree.ResearchStatus status) => status switch
        {
            TechnologyTree.ResearchStatus.Complete => new Color(.41f, .79f, .58f),
            TechnologyTree.ResearchStatus.Active => new Color(.37f, .77f, .94f),
            TechnologyTree.ResearchStatus.Ready => new Color(.95f, .74f, .35f),
            TechnologyTree.ResearchStatus.Funds => new Color(.97f, .59f, .38f),
            TechnologyTree.ResearchStatus.Tradition => new Color(.75f, .62f, .86f),
            _ => new Color(.64f, .69f, .74f)
        };

        /// <summary>
        /// Any state not listed falls back to the waiting-for-current-research text.
        /// </summary>
        private static string TechStatus(
            Nation nation, TechnologyTree.Node node, TechnologyTree.ResearchStatus status)
            => status switch
        {
            TechnologyTree.ResearchStatus.Complete => "✓ 已完成",
            TechnologyTree.ResearchStatus.Active => "▶ " + nation.ResearchMonths + "/" +
                node.Months + " 月",
            TechnologyTree.ResearchStatus.Ready => "○ 可研究",
            TechnologyTree.ResearchStatus.Prerequisite => "· 缺少前置",
            TechnologyTree.ResearchStatus.Funds => "¥ 国库不足",
            TechnologyTree.ResearchStatus.Tradition => "◇ 他国传统",
            _ => "Ⅱ 等待当前研究"
        };
    }
}

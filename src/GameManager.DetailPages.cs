/*
 * Draws three IMGUI panels on the partial GameManager: a technology detail page, a troop catalogue
 * with batch recruitment, and a wartime reserve page. Every method runs once per IMGUI event and
 * rebuilds its layout from the current game state. The game's own systems supply the data and
 * carry out the actions, and the results are shown through Feed. Scrollable sections measure their
 * content height only during Repaint and store it in a field, so the next frame can size the
 * scroll view. Panel switches go through OpenOnly and CloseAllPanels, and the shared selection
 * fields (_techSelected, _detailTroop, _recruitBatches, _selProvId) connect the panels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Lays out the selected technology in a papyrus page. A title row and a scrolling body
        /// come first, with a fixed footer holding the research and next-item buttons.
        /// _techSelected must have a value, because .Value is read at once. The plan from
        /// TechnologyTree.Plan drives the route, cost and projection sections, and
        /// DrawResearchEffect uses it too.
        /// </summary>
        private void DrawTechnologyDetail(Nation nation, TroopKind? specialty, Rect details)
        {
            var node = TechnologyTree.Get(_techSelected.Value);
            var status = TechnologyTree.Status(nation, node);
            var plan = TechnologyTree.Plan(nation, node.Id);
            EnsurePaperStyles();
            UiTheme.DrawPapyrusPage(details, UiTheme.Azure);
            float textWidth = details.width - 24;
            GUI.Label(new Rect(details.x + 12, details.y + 9, textWidth, 27),
                FitToWidth(_paperTitle, $"{node.Name} · {TechStatus(nation, node, status)}", textWidth),
                _paperTitle);
            // The footer sits 42 pixels above the page bottom. The scroll area keeps at least 20
            // pixels of height, and the inner width leaves 25 pixels for the scrollbar but never
            // drops below 70.
            float footerY = details.yMax - 42;
            var scrollView = new Rect(details.x + 8, details.y + 42, details.width - 16,
                                      Mathf.Max(20, footerY - details.y - 50));
            float viewWidth = Mathf.Max(70, scrollView.width - 25);
            var delegation = _state.Delegation;
            var unlocked = new List<(string name, string effect)>();
            // Building levels 1 and 2 share the building's own Required tech and have no effect
            // text. From level 3 up, each level carries its own requirement and effect, so a
            // single building can appear several times.
            foreach (var building in ProvinceDevelopment.Buildings)
            {
                if (building.Required == node.Id)
                    unlocked.Add((building.Name + " Lv.1–2", null));
                for (int level = 3; level <= building.MaxLevel; level++)
                    if (building.At(level).Required == node.Id)
                        unlocked.Add((building.Name + " Lv." + level, building.EffectAt(level)));
            }
            bool specialtyUnlock = specialty.HasValue && TroopCatalog.RequiredTech(specialty) == node.Id;
            // When the selection changes, the cached content height and scroll position still
            // belong to the old tech. They are reset to the view height and to the top so the new
            // page does not open scrolled or oversized.
            if (_measuredTech != node.Id)
            {
                _measuredTech = node.Id;
                _techContentHeight = scrollView.height;
                _techDetailsScroll = Vector2.zero;
            }
            // The content height comes from the previous Repaint. It is clamped to at least the
            // view height, so a short page never scrolls.
            _techDetailsScroll = GUI.BeginScrollView(scrollView, _techDetailsScroll,
                new Rect(0, 0, viewWidth, Mathf.Max(scrollView.height, _techContentHeight)));
            float y = 0;
            TechDetailLine(ref y, viewWidth, TechBranchName(TechnologyTree.BranchOf(node.Id)) +
                " · " + TechnologyTree.SubjectName(TechnologyTree.SubjectOf(node.Id)));
            TechDetailLine(ref y, viewWidth, TechnologyTree.EffectFor(nation, node) +
                " · " + node.Cost + " 金 / " + node.Months + " 月");
            string context = TechnologyTree.HistoricalContext(node.Id);
            if (context != null)
            {
                y = ProvincePaperLine(5, y + 3, viewWidth - 5, "史实背景", _paperHeading);
                y = ProvincePaperLine(5, y, viewWidth - 5, context, _paperBody) + 6;
            }
            int milestone = TechnologyTree.MilestoneLevel(node.Id);
            // A milestone of 1 means the node has no prerequisites. Higher milestones read as "any
            // one of the era's five starting items opens the era".
            if (milestone > 0)
            {
                TechDetailLine(ref y, viewWidth, TechnologyTree.StageName(node.Era) +
                    "起点 · " + (milestone == 1 ? "无前置" :
                    "本时代五项起点任选一项即可进入该时代"));
            }
            // Only milestones of 4 or more link to formation rules. The button appears only when
            // at least one rule's AdmTech equals the milestone, and it opens the formation panel
            // at that level.
            if (milestone >= 4)
            {
                int count = 0;
                foreach (var r in _state.Formations.AllRules)
                    if (r.AdmTech == milestone) count++;
                if (count > 0)
                {
                    if (GUI.Button(new Rect(5, y, viewWidth - 5, ArmyMarkerHeight),
                        "查看相关政权决议 · " + count + " 项", _btn))
                    {
                        OpenOnly("form");
                        _formationLevel = milestone;
                    }
                    y += 32;
                }
            }
            // The route section appears only when the route is allowed and at least one step is
            // still missing.
            if (!plan.Restricted && plan.Missing != 0)
            {
                // The tech counts as routed only when this node is the delegation goal and bit 4
                // of delegation.enabled is set. If the goal matches but the bit is clear, the label
                // offers to continue the route instead of cancelling it.
                bool routed = delegation.Goal == node && (delegation.enabled & 4) != 0;
                string routeLabel = routed ? "取消路线委托" :
                    delegation.Goal == node ? "继续委托此路线" :
                    delegation.Goal != null ? "改为委托此路线" : "委托研究至此";
                if (GUI.Button(new Rect(5, y, viewWidth - 5, ArmyMarkerHeight), routeLabel, _btn))
                {
                    // Passing null clears the route, while the node id sets it. The button
                    // therefore toggles between cancelling and delegating.
                    delegation.SetRoute(routed ? (TechId?)null : node.Id);
                    Feed(routed ? "已取消路线，当前项目继续研究" :
                        "下月按路线研究，完成目标后停止");
                }
                y += 32;
                int maxCost = 0;
                // The active project is excluded from the most expensive single step because its
                // cost is shown elsewhere as already paid. For example, missing steps costing 80
                // and 150, with 150 active, give maxCost 80.
                foreach (var step in TechnologyTree.Nodes)
                    if ((plan.Missing & TechnologyTree.Bit(step.Id)) != 0 &&
                        step != TechnologyTree.Active(nation))
                        maxCost = Mathf.Max(maxCost, step.Cost);
                TechDetailLine(ref y, viewWidth, $"路线合计 {plan.Cost} 金 · 预计 " +
                    (plan.Months + plan.Wait) + " 月，未计筹资等待");
                // The budget shortcut appears when this node is already the goal, or when any
                // remaining step costs more than the monthly budget. In the second case the label
                // reports the over-budget step cost.
                if (delegation.Goal == node || maxCost > delegation.budget)
                {
                    string adjust = maxCost > delegation.budget ? $"单项最高 {maxCost} 金 · 调整预算" :
                        $"月预算 {delegation.budget} · 保留 {delegation.reserve} 金";
                    if (GUI.Button(new Rect(5, y, viewWidth - 5, 27), adjust, _btn)) OpenOnly("delegate");
                    y += 31;
                }
            }
            TechDetailLine(ref y, viewWidth, "研究加速 +" + TechnologyTree.ResearchSpeedBonus(nation) +
                "% · 本项预计 " + TechnologyTree.ResearchEta(nation, node) + " 月");
            var advisor = CivilianSystem.AdvisorFor(nation);
            // The advisor bonus is measured against the nation's current tech mask. The line is
            // shown only when that bonus is positive.
            int advisorResearch = CivilianSystem.AdvisorResearch(nation, nation.TechMask);
            if (advisorResearch > 0)
                TechDetailLine(ref y, viewWidth,
                    $"含顾问 {advisor.Name} 加成 +{advisorResearch} 个百分点");
            bool advised = false;
            // The explanatory line is written once, before the first court candidate whose focus
            // is this tech. Every matching candidate then gets its own button. The label is "在任"
            // if the candidate is the current advisor, "可任命" if eligible, and "查看小传" otherwise.
            foreach (var candidate in _state.Civilians.CourtRoster(nation.Id))
                if (candidate.Focus == node.Id)
                {
                    if (!advised)
                        TechDetailLine(ref y, viewWidth, "关联顾问在任且掌握此项时，科研额外 +3 个百分点");
                    advised = true;
                    string advisorState = candidate.Id == nation.Advisor ? "在任" :
                        _state.Civilians.Eligible(nation, candidate.Id) ? "可任命" : "查看小传";
                    if (GUI.Button(new Rect(5, y, viewWidth - 5, 29),
                        FitToWidth(_btn, candidate.Name + " · " + advisorState, viewWidth - 20), _btn))
                        OpenPerson(candidate.Id);
                    y += 34;
                }
            foreach (var policy in NationalPolicyRule.All)
                if (policy.Requires == node.Id)
                    TechDetailLine(ref y, viewWidth, "解锁国策 · " + policy.Name);
            foreach (var item in unlocked)
            {
                TechDetailLine(ref y, viewWidth, "解锁 · " + item.name);
                if (item.effect != null) TechDetailLine(ref y, viewWidth, item.effect);
            }
            // The card is drawn only when the nation's specialty troop requires exactly this tech.
            // The empty button covers the whole card, so a click anywhere opens the troop details.
            if (specialtyUnlock)
            {
                var kind = specialty.Value;
                TroopCatalog.Profile unit = TroopCatalog.Get(kind);
                var card = new Rect(5, y, viewWidth - 5, 47);
                if (GUI.Button(card, "", _btn)) OpenTroopDetails(kind);
                var icon = TroopPresentation.Icon(kind);
                if (icon != null)
                    GUI.DrawTexture(new Rect(card.x + 7, card.y + 6, 34, 34), icon, ScaleMode.ScaleToFit);
                EconomyLine(new Rect(card.x + 48, card.y + 3, card.width - 56, ArmyMarkerIconWidth), unit.Name, _smallL);
                EconomyLine(new Rect(card.x + 48, card.y + 23, card.width - 56, 20),
                    "查看兵种 · 招募 " + unit.Cost + " 金", _smallL);
                y += 54;
            }
            DrawResearchEffect(nation, node, plan, ref y, viewWidth);
            // Each direct prerequisite becomes a button that shows its status and moves the
            // selection to it.
            TechDetailLine(ref y, viewWidth, node.Requires.Length == 0 ? "直接前置 · 无" : "直接前置（可点击）");
            foreach (var required in node.Requires)
            {
                var dependency = TechnologyTree.Get(required);
                if (GUI.Button(new Rect(5, y, viewWidth - 5, 27),
                    dependency.Name + "   " + TechStatus(nation, dependency,
                        TechnologyTree.Status(nation, dependency)), _btn))
                    FocusTech(required);
                y += 31;
            }
            y += 5;
            TechDetailLine(ref y, viewWidth, plan.Restricted ? "路线不可用 · 本国传统限制" :
                plan.Missing == 0 ? "路线已完成" : "待研究项目");
            if (!plan.Restricted && plan.Missing != 0)
            {
                if (plan.Wait > 0) TechDetailLine(ref y, viewWidth, "含当前其他项目剩余 " + plan.Wait + " 月");
                // The shortfall is shown only when the treasury cannot cover the whole route. For
                // example, a treasury of 120.5 against a route of 200 prints 尚差 79.5.
                if (nation.Treasury < plan.Cost)
                    TechDetailLine(ref y, viewWidth, "国库 " + nation.Treasury.ToString("0.#") +
                        " 金 · 尚差 " + (plan.Cost - nation.Treasury).ToString("0.#") + " 金");
                // Steps are listed in ResearchOrder and filtered by the plan's missing bits, so
                // the list follows the research sequence. The active step reads as paid and shows
                // only its remaining months.
                foreach (var step in TechnologyTree.ResearchOrder)
                {
                    if ((plan.Missing & TechnologyTree.Bit(step.Id)) == 0) continue;
                    if (GUI.Button(new Rect(5, y, viewWidth - 5, 27),
                        (TechnologyTree.Active(nation) == step ? step.Name + " · 已付，剩 " +
                        TechnologyTree.ResearchEta(nation, step) + " 月" :
                        step.Name + " · " + step.Cost + " 金 / " +
                        TechnologyTree.ResearchEta(nation, step) + " 月"), _btn))
                        FocusTech(step.Id);
                    y += 30;
                }
            }
            // The height is stored only on Repaint, when every line has advanced y. The scroll
            // view reads this value on the next frame.
            if (Event.current.type == EventType.Repaint)
            {
                _techContentHeight = y + 6;
            }
            GUI.EndScrollView();
            // The research control is at most 151 pixels wide, or 47% of the text width if that is
            // smaller. A Ready tech gets a start button, and any other status is printed as text.
            var research = new Rect(details.x + 12, footerY, Mathf.Min(151, textWidth * 0.47f), 32);
            if (status == TechnologyTree.ResearchStatus.Ready)
            {
                if (GUI.Button(research, "开始研究", _btn)) Feed(_state.Research(node.Id));
            }
            else
                EconomyLine(research, TechStatus(nation, node, status), _paperHeading);
            // The next target is the plan's next step. If the route is already complete, it is the
            // tree's general next item for the nation. The button is hidden when that target is
            // the tech already shown.
            var next = plan.Next ?? (plan.Missing == 0 ? TechnologyTree.Next(nation, TroopCatalog.RequiredTech(specialty)) : null);
            if (next != null && next != node && GUI.Button(
                new Rect(research.xMax + 7, research.y, textWidth - research.width - 7, research.height),
                "定位下一项", _btn))
                FocusTech(next.Id);
        }
        /// <summary>
        /// Draws one wrapped body line and advances the caller's y. The height is the wrapped text
        /// height rounded up plus 3, but never less than 23, and 3 pixels of spacing follow. For
        /// example, text measuring 40.2 gives a height of 44 and advances y by 47.
        /// </summary>
        void TechDetailLine(ref float y, float width, string text)
        {
            float height = Mathf.Max(23f, Mathf.Ceil(_paperBody.CalcHeight(
                new GUIContent(text), width - 5f)) + 3f);
            GUI.Label(new Rect(5, y, width - 5f, height), text, _paperBody);
            y += height + 3f;
        }
        /// <summary>
        /// Adds "current → projected" lines that compare the nation's present tech mask with
        /// plan.ProjectedMask. It covers sailing speed, transport link cost and duration, and the
        /// general economic projection.
        /// </summary>
        void DrawResearchEffect(Nation nation, TechnologyTree.Node node,
            TechnologyTree.ResearchPlan plan, ref float y, float width)
        {
            if (node.Id == TechId.Navigation || node.Id == TechId.SailingGuides ||
                node.Id == TechId.SeaClocks)
                TechDetailLine(ref y, width,
                    $"舰队航速加成　+{MaritimeSystem.SailingBonus(nation, nation.TechMask)}% → +{MaritimeSystem.SailingBonus(nation, plan.ProjectedMask)}%");
            // Only the two road, two bridge and two canal techs select a link kind. Any other node
            // gives None, and the transport quote is skipped. Names is indexed by the enum's
            // integer value.
            var kind = node.Id == TechId.GravelBeds || node.Id == TechId.RelayPosts
                ? LinkKind.Road
                : node.Id == TechId.SpanTemplates || node.Id == TechId.BridgeHoists
                ? LinkKind.Bridge
                : node.Id == TechId.LockSurvey || node.Id == TechId.SteamDredging
                ? LinkKind.Canal : LinkKind.None;
            string Quote(TechBits bits) => $"{TransportNetwork.Price(nation, bits, kind)} 金 / " +
                $"{TransportNetwork.Duration(bits, kind)} 月";
            if (kind != LinkKind.None)
                TechDetailLine(ref y, width, $"新建{TransportNetwork.Names[(int)kind]}　{Quote(nation.TechMask)} → {Quote(plan.ProjectedMask)}");
            if (node.Id == TechId.Riding)
            {
                TechDetailLine(ref y, width, "战场骑兵速度 · 100% → 105%");
                TechDetailLine(ref y, width, "世界地图行军按省份距离计算");
            }
            // A restricted route returns here, after the fixed notes, so no projection is shown
            // for a path that cannot be taken.
            if (plan.Restricted) return;
            if (node.Id == TechId.RelayFreight)
            {
                TechDetailLine(ref y, width, "陆运每 1 金基础运费节省 0.20 金，海运维持原价");
            }
            // For ids below 49, the economy block is skipped unless this node or a missing step
            // has a bit inside the fixed mask.
            if ((int)node.Id < 49 &&
                ((plan.Missing | TechnologyTree.Bit(node.Id)) & (TechBits)194425649379412L) == 0)
                return;
            bool complete = plan.Missing == 0;
            GameState.ResearchResources current = new GameState.ResearchResources();
            GameState.ResearchResources projected = new GameState.ResearchResources();
            // The resource projection is computed only on Repaint. On other events both structs
            // keep their default values, and the same set of lines is still drawn so y advances in
            // step.
            if (Event.current.type == EventType.Repaint)
                projected = _state.ProjectResearchResources(nation, plan.ProjectedMask,
                    out current);
            // When the route is complete, only current values are shown, because there is no
            // projected change to compare.
            TechDetailLine(ref y, width, complete ? "当前结算" : "当前 → 路线完成（按当前领土与军力）");
            TechDetailLine(ref y, width, "税收与贸易 " + current.Income.ToString("0.0") +
                (complete ? "" : " → " + projected.Income.ToString("0.0")));
            TechDetailLine(ref y, width, "军费 " + current.Expenses.ToString("0.00") +
                (complete ? "" : " → " + projected.Expenses.ToString("0.00")));
            TechDetailLine(ref y, width, "人力上限 " + current.ManpowerMax + (complete ? "" :
                " → " + projected.ManpowerMax));
            TechDetailLine(ref y, width, "人力月恢复 " + _state.MonthlyManpowerRecovery(
                nation, current, nation.TechMask) + (complete ? "" : " → " +
                _state.MonthlyManpowerRecovery(nation, projected, plan.ProjectedMask)));
            TechDetailLine(ref y, width, "建筑维护 " + current.Maintenance.ToString("0.00") +
                (complete ? "" : " → " + projected.Maintenance.ToString("0.00")));
            // The projected research speed feeds the projected research input through
            // ProvinceDevelopment.ResearchBonus together with the projected mask. The current
            // value uses the one-argument overload.
            int projectedSpeed = TechnologyTree.ResearchSpeedBonus(nation,
                ProvinceDevelopment.ResearchBonus(projected.ResearchInput), plan.ProjectedMask);
            TechDetailLine(ref y, width, "研究加速 +" + TechnologyTree.ResearchSpeedBonus(nation) +
                "%" + (complete ? "" : " → +" + projectedSpeed + "%"));
            TechDetailLine(ref y, width, "全国基础控制恢复 +" +
                TechnologyTree.CivilControlBonus(nation.TechMask) + (complete ? "" : " → +" +
                TechnologyTree.CivilControlBonus(plan.ProjectedMask)) + "/月");
            TechDetailLine(ref y, width, "科技叛乱缓解 −" +
                TechnologyTree.CivilUnrestRelief(nation.TechMask) + (complete ? "" : " → −" +
                TechnologyTree.CivilUnrestRelief(plan.ProjectedMask)) + "/月");
        }

        /// <summary>
        /// Builds the label for the chosen recruit kind. It says research is needed when the player
        /// cannot recruit that kind. Otherwise it shows the recruitment cost quoted for the
        /// selected province.
        /// </summary>
        string RecruitKindLabel()
        {
            var unit = TroopCatalog.Get(_recruitKind);
            if (!TroopCatalog.CanRecruit(_recruitKind, _state.Player))
                return unit.Name + " · 需科研";
            return unit.Name + " · " + _state.RecruitmentCost(_map.GetProvinceById(_selProvId),
                                                            _recruitKind) + " 金";
        }

        /// <summary>
        /// Switches to the troop panel and shows the given kind. The batch count resets to 1, and
        /// the expanded art and reserves view are cleared, so the page always opens in its default
        /// state at the top.
        /// </summary>
        void OpenTroopDetails(TroopKind kind)
        {
            OpenOnly("troops");
            _detailTroop = kind;
            _recruitBatches = 1;
            _troopArtExpanded = _showReserves = false;
            _troopArt = TroopArt.Portrait;
            _troopDetailsScroll = _troopListScroll = Vector2.zero;
        }
        /// <summary>
        /// Draws the reserve mobilisation page inside a fixed 420-pixel scroll area. It has status
        /// lines, a levy button for the selected province and a batch release button.
        /// </summary>
        void DrawReserves(Rect area, Nation n)
        {
            EnsurePaperStyles();
            UiTheme.DrawPapyrusPage(area, UiTheme.Brass);
            var a = _state.Armies;
            var p = _map.GetProvinceById(_selProvId);
            float lineWidth = area.width - 54;
            _reserveScroll = GUI.BeginScrollView(area, _reserveScroll, new Rect(0,0,area.width-20,420));
            // Rows start at y 16 and are 31 pixels apart; rows 5 and 6 hold the buttons.
            void Line(int row, string s, bool title)
            {
                EconomyLine(new Rect(16, 16 + row * 31, lineWidth, 30),
                    s, title ? _paperHeading : _paperBody);
            }
            int reserve = a.ReserveStrength;
            // The status shows the first state that applies: releasing, then resting, then at war,
            // then peace. Standing army is the total army minus reserves in service.
            Line(0, $"战争动员　·　{(a.Releasing ? "复员中" : a.RestMonths > 0 ? "休整中" : a.AtWar() ? "战时" : "和平")}　｜　常备军 {n.Army-reserve}k　预备役在役 {reserve}k", true);
            Line(1, $"本轮占用 {a.Called}k / {a.ReserveLimit(n)}k　·　常规人力 {n.Manpower}k　·　国库 {n.Treasury:0.00} 金", false);
            Line(2, $"全国税收与粮食产量　当前 {a.Labour(n,0):0.0%}　｜　再征召 5k 后 {a.Labour(n,5):0.0%}", false);
            Line(3, $"动员上限约为人力上限的1/6。预备役名册提高至1/4，短期服役制提高至1/3，按5k分批。", false);
            string blocked = a.LevyBlocker(p);
            // LevyBlocker returns null when a levy is allowed. That null both selects the default
            // text and enables the levy button below.
            Line(4, blocked ?? $"在{_state.Civilians.LocalName(p)}征召 5k 步兵，消耗 0.5 铁料，不扣常规人力。", true);
            // The incoming GUI.enabled value is saved and applied to every button, then restored.
            // A panel that is already disabled therefore stays disabled.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && blocked == null;
            // The levy button exists only for a province the nation owns.
            if (p != null && p.OwnerId == n.Id && GUI.Button(new Rect(16, TechColumn, 222, 34),
                $"征召 5k · {_state.RecruitmentCost(p, TroopKind.Infantry)} 金", _btn)) Feed(a.CallReserves(p));
            // Release needs at least one called reserve and no release already running.
            GUI.enabled = enabled && a.Called > 0 && !a.Releasing;
            if (GUI.Button(new Rect(250, TechColumn, 196, 34), "开始分批复员", _btn)) Feed(a.ReleaseReserves());
            GUI.enabled = enabled;
            Line(7, "地图兵力后的「备」代表预备役。可独立行军、分兵或与其他预备役合兵。", false);
            Line(8, "最后一场战争结束后自动复员，也可提前开始。复员期间不能再征召。", true);
            Line(9, "每月最多 5k 离队返乡。请让部队回到本国控制区驻扎，行军、围城或交战中的部队暂缓。", false);
            Line(10, "伤亡占用本轮名额。复员后劳动力恢复，预备役休整 6 个月，常规人力不变。", false);
            // The fastest release time rounds Called up to whole batches of 5k, matching the limit
            // of 5k per month. For example, Called 12 gives (12+4)/5 = 3 months.
            Line(11, $"本轮尚需释放 {a.Called}k　·　最快 {(a.Called+4)/5} 个月完成　·　休整剩余 {a.RestMonths} 个月", false);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws the centred troop catalogue modal. The player nation is required. The close button
        /// and the reserves view return early, so nothing else is drawn in those frames.
        /// </summary>
        void DrawTroopDetails()
        {
            Nation n = _state.Player; if (n == null) return;
            // The modal is at most 1160 pixels wide and at most 700 tall. It shrinks to fit the
            // screen below the top bar.
            float w = Mathf.Min(1160,
                                  Screen.width - ArmyMarkerHeight),
                  top = MapTopBarRect().yMax + 8;
            var r = new Rect((Screen.width - w) * .5f, top, w,
                             Mathf.Min(700, Screen.height - top - 18));
            _modalRect = r;
            MarkHover(r);
            GUI.Box(r, "", _panel);
            GUI.Label(new Rect(r.x + 16, r.y + 9, w - 380, 30), "兵种图鉴与招募", _title);
            if (!_showReserves && GUI.Button(new Rect(r.xMax - 224, r.y + 9, 122, ArmyMarkerHeight),
                _troopArtExpanded ? "返回兵种详情" : "放大立绘", _btn)) _troopArtExpanded = !_troopArtExpanded;
            if (GUI.Button(new Rect(r.xMax - 94, r.y + 9, 78, ArmyMarkerHeight), "关闭", _btn)) { CloseAllPanels(); return; }
            if (GUI.Button(new Rect(r.xMax - 354, r.y + 9, 122, ArmyMarkerHeight), _showReserves ? "返回征兵" : "战争动员", _btn)) _showReserves = !_showReserves;
            if (_showReserves) { DrawReserves(new Rect(r.x + 13, r.y + 48, w - 26, r.height - 62), n); return; }

            // The troop list takes 23% of the width, clamped to 160–244 pixels. The art takes 24%,
            // clamped to 130–265 pixels, unless it is expanded to fill the detail page.
            float listWidth = Mathf.Clamp(w * .23f, 160, 244), artWidth=Mathf.Clamp(w*.24f,130,265);
            var list = new Rect(r.x + 13, r.y + 48, listWidth, r.height - 62);
            var detail = new Rect(list.xMax + 10, list.y, r.xMax - list.xMax - 23, list.height - 118);
            DrawTroopList(list, n);
            UiTheme.DrawPapyrusPage(detail, UiTheme.Brass);
            var art = new Rect(detail.x + 15, detail.y + 17, _troopArtExpanded ? detail.width - 30 : artWidth, detail.height - 34);
            DrawTroopArt(art);
            EnsurePaperStyles();
            var unit = TroopCatalog.Get(_detailTroop);
            var prov = _map.GetProvinceById(_selProvId);
            var required = TroopCatalog.RequiredTech(_detailTroop);
            // RecruitmentQuote returns a blocking message, or null when recruitment is possible.
            // It also fills the per-batch cost and the largest batch count used by the stepper and
            // totals below.
            string blocked = _state.RecruitmentQuote(prov, _detailTroop, _recruitBatches, out int cost,
                                                     out int maxBatches);
            var info = new Rect(art.xMax + 15, detail.y + 15, detail.xMax - art.xMax - 27, detail.height - ArmyMarkerHeight);
            float infoWidth = Mathf.Max(30, info.width - 18);
            // When the art is expanded, it takes the whole detail width and the text section is
            // not drawn.
            if (!_troopArtExpanded)
            {
                _troopDetailsScroll = GUI.BeginScrollView(info, _troopDetailsScroll, new Rect(0, 0, infoWidth,
                                                                                      _troopDetailsHeight));
                float measuredHeight = ProvincePaperLine(0, 0, infoWidth, unit.Name, _paperTitle);
                measuredHeight = TroopText(measuredHeight, infoWidth, "战场用途", unit.Role);
                float interval = SandboxBattlefield.StrikeInterval(_detailTroop);
                // With CrossbowMechanism researched, the SongCrossbow's displayed attack interval
                // is scaled by 0.9. For example, 1.50 seconds becomes 1.35.
                if (_detailTroop == TroopKind.SongCrossbow &&
                    TechnologyTree.Has(n, TechId.CrossbowMechanism)) interval *= .9f;
                measuredHeight = TroopText(measuredHeight,
                    infoWidth,
                    "作战属性",
                    $"基础速度 {unit.Speed:0.00} · 有效距离 {unit.Reach:0.00}\n" +
                    $"基础威力 {unit.Power:0.00} · 护甲系数 {unit.Armor:0.00} · 攻击间隔 {interval:0.00} 秒");
                measuredHeight = TroopText(measuredHeight,
                    infoWidth,
                    "地形影响",
                    $"林地移动 ×{TacticalTerrain.ZoneSpeed(TacticalTerrain.Zone.Woods, unit.Mounted):0%} · " +
                    $"浅水渡口 ×{TacticalTerrain.ZoneSpeed(TacticalTerrain.Zone.Ford, unit.Mounted):0%}。 " +
                    (unit.Ranged ? "林带和山脊会影响射线。" :
                     unit.Mounted ? "开阔地适合冲锋，列枪会压制冲锋。" :
                     "可沿山口和渡口通过。"));
                // The province-specific cost is used only when the player owns the selected
                // province. Otherwise the catalogue base cost is shown.
                int buildCost = prov != null && prov.OwnerId == n.Id ?
                    _state.RecruitmentCost(prov, _detailTroop) : unit.Cost;
                measuredHeight = TroopText(measuredHeight,
                    infoWidth,
                    "招募与科技",
                    $"{buildCost} 金 · 5k 人力 · 补充 5k\n" +
                    (required.HasValue ? "前置 " + TechnologyTree.Get(required.Value).Name : "基础兵种") +
                    "\n" + (blocked ?? "当前省份可招募"));
                measuredHeight = TroopText(measuredHeight, infoWidth, "装备造型 · bingmo",
                    TroopPresentation.EquipmentNotes(_detailTroop));
                // As on the tech page, the text height is stored on Repaint and sizes the scroll
                // content on the next frame.
                if (Event.current.type == EventType.Repaint)
                {
                    _troopDetailsHeight = measuredHeight + 12;
                }
                GUI.EndScrollView();
            }
            float ry = detail.yMax + 6, x = detail.x;
            float amountWidth = Mathf.Min(65, detail.width / 9);
            bool enabled = GUI.enabled;
            // Holding Shift makes the minus and plus buttons move by 5 batches, clamped to the
            // range 1 to maxBatches. For example, 3 batches with a maximum of 6 goes to 6, not 8.
            int step = Event.current.shift ? 5 : 1;
            GUI.enabled = enabled && _recruitBatches > 1;
            if (GUI.Button(new Rect(x, ry, amountWidth, ArmyMarkerHeight), "−", _btn))
                _recruitBatches = Mathf.Max(1, _recruitBatches - step);
            GUI.Label(new Rect(x + amountWidth, ry, amountWidth + 10, ArmyMarkerHeight),
                      _recruitBatches + " 批", _smallL);
            // When maxBatches is 0, the plus and max buttons are both disabled, and the count
            // stays at 1.
            GUI.enabled = enabled && _recruitBatches < maxBatches;
            if (GUI.Button(new Rect(x + amountWidth * 2 + 10, ry, amountWidth, ArmyMarkerHeight), "+",
                           _btn)) _recruitBatches = Mathf.Min(maxBatches, _recruitBatches + step);
            GUI.enabled = enabled && maxBatches > 0;
            if (GUI.Button(new Rect(x + amountWidth * 3 + 14, ry, amountWidth, ArmyMarkerHeight),
                           "最大", _btn)) _recruitBatches = maxBatches;
            GUI.enabled = enabled;
            // The cost is widened to long before multiplying, so a large per-batch cost times many
            // batches cannot overflow an int. Each batch is 5k men.
            long total = (long)cost * _recruitBatches;
            int men = _recruitBatches * 5;
            float totalX = x + amountWidth * 4 + 24;
            EconomyLine(new Rect(totalX, ry, detail.xMax - totalX, ArmyMarkerHeight),
                      total + " 金 · " + men + "k 人力 · 可招 " + maxBatches + " 批", _smallL);
            string place = prov == null ? "" : _map.ProvLabel(prov.Id);
            // With no blocker, the summary shows the garrison before and after the levy, and the
            // treasury and manpower left after the total is paid.
            string summary = blocked ??
                             place + " · 驻军 " + _state.Armies.Garrison(prov.Id) + "k → " +
                             (_state.Armies.Garrison(prov.Id) + men) + "k · 征后余 " +
                             (n.Treasury - total).ToString("0.##") + " 金 / " +
                             (n.Manpower - men) + "k 人力 · Shift ±5批";
            EconomyLine(new Rect(x, ry + 30, detail.width, 25), summary, _smallL);
            float action = Mathf.Min(156, (detail.width - 26) / 3), actionY = ry + 60;
            // Makes the shown troop the default recruit kind and closes all panels.
            if (GUI.Button(new Rect(detail.x, actionY, action, 34), "设为征募兵种", _btn))
            { _recruitKind = _detailTroop; CloseAllPanels(); }
            if (required.HasValue && GUI.Button(
                new Rect(detail.x + action + 8, actionY, action, 34), "查看前置科技", _btn))
            { OpenOnly("tech"); FocusTech(required.Value); }
            // Recruiting needs no blocker. The kind is also saved as the default, and the batch
            // count resets to 1 after the attempt, whether or not it succeeded.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && blocked == null;
            if (GUI.Button(new Rect(detail.xMax - action, actionY, action, 34),
                           "招募 " + men + "k", _btn))
            {
                _recruitKind = _detailTroop;
                Feed(_state.Recruit(prov, _detailTroop, _recruitBatches));
                _recruitBatches = 1;
            }
            GUI.enabled = wasEnabled;
        }

    }
}

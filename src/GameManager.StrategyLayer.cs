/*
 * Runs the strategy-map overlays, the war declaration dialog and tech-panel focusing for the
 * player's nation. A bottom-right button toggles a picker panel, and choosing a layer in it stores
 * the layer, switches the renderer's province fill and marks the map for redraw. On each repaint,
 * DrawStrategyLayer draws the legend, trade and transport lines, and per-province labels for
 * provinces in camera view, placing each label only where it clears earlier labels and army
 * markers. The war dialog keeps its goal, target province and a cached candidate list in fields
 * that OpenWarDeclaration resets and each goal change clears.
 */
using System;
using System.Linq;
using UnityEngine;
namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        // 战略地图图层状态
        private enum StrategyLayer { None, Economy, Income, Supply, Occupations, Unrest, Control, Fortifications, Culture, Trade }

        /// <summary>
        /// Only Culture, Economy, Control, Trade and Supply tint provinces through
        /// ProvinceTopicColor. Every other layer sets TopicColor to null so the normal fill
        /// returns, and MapDirty forces the map to redraw either way.
        /// </summary>
        private void SelectStrategyLayer(StrategyLayer layer)
        {
            _strategyLayer = layer;
            bool topic = layer == StrategyLayer.Culture || layer == StrategyLayer.Economy || layer == StrategyLayer.Control || layer == StrategyLayer.Trade || layer == StrategyLayer.Supply;
            _mapRenderer.TopicColor = topic ? new Func<Province, Color32>(ProvinceTopicColor) : null;
            _state.MapDirty = true;
            _topicMonth = _state.Time.TotalMonths;
        }

        private void CycleStrategyLayer()
        {
            // The open flag is read before CloseAllPanels runs, so the toggle follows the state
            // the user clicked from, whatever that call resets.
            bool opening = !_strategyPickerOpen;
            CloseAllPanels();
            _strategyPickerOpen = opening;
        }

        private Rect StrategyButtonRect()
        {
            // A zero-width rect means hidden; every caller checks width before drawing.
            if (_state == null || _state.Player == null || _state.HistoricalMode || _state.IsObserver) return new Rect();
            // The button ends 12 px from the right edge (Screen.width - 144 + 132) and 16 px from
            // the bottom (Screen.height - 54 + 38).
            return new Rect(Screen.width - 144, Screen.height - 54, 132, 38);
        }

        private Rect StrategyPickerRect()
        {
            Rect button = StrategyButtonRect();
            if (!_strategyPickerOpen || button.width <= 0) return new Rect();
            // On a 300 px wide screen this gives 276; on wide screens it stays 395.
            float width = Mathf.Min(395, Screen.width - 24);
            // The panel is right-aligned with the button and its bottom edge sits 8 px above it
            // (button.y - 312 + 304).
            return new Rect(button.xMax - width, button.y - 312, width, 304);
        }

        private void DrawStrategyPicker()
        {
            Rect button = StrategyButtonRect();
            if (button.width <= 0) return;
            bool hadInput = GUI.enabled;
            // While the picker is open its controls stay clickable even if an outer panel disabled
            // input; the previous value is restored on both exit paths.
            GUI.enabled = hadInput || _strategyPickerOpen;
            MarkHover(button);
            if (GUI.Button(button, "图层 · " + StrategyLayerName, _strategyPickerOpen ? _selectedTab : MapButton)) CycleStrategyLayer();
            Rect panel = StrategyPickerRect();
            if (panel.width == 0) { GUI.enabled = hadInput; return; }
            MarkHover(panel);
            GUI.Box(panel, "", _panel);
            GUI.Label(new Rect(panel.x + 10, panel.y + 6, 210, 26), "战略图层", _title);
            if (GUI.Button(new Rect(panel.xMax - 64, panel.y + 6, 54, 26), "关闭", _btn)) _strategyPickerOpen = false;
            // Four equal columns across the panel, minus 10 px margins on each side and 4 px gaps.
            float cell = (panel.width - 24) / 4;
            for (int i = 0; i < StrategyNames.Length; i++)
            {
                // Cell i goes to column i % 4 and row i / 4 with a 37 px row pitch, so i = 5 lands
                // in column 1, row 1. Three rows reach panel.y + 147, just above the info text at
                // panel.y + 156.
                Rect r = new Rect(panel.x + 10 + i % 4 * cell, panel.y + 40 + i / 4 * 37, cell - 4, 33);
                // The highlight and the cast to StrategyLayer both assume StrategyNames lists the
                // names in enum order, starting with None.
                if (GUI.Button(r, StrategyNames[i], (int)_strategyLayer == i ? _selectedTab : MapButton))
                {
                    SelectStrategyLayer((StrategyLayer)i);
                    _strategyPickerOpen = false;
                }
            }
            string text = "选中本国省份后，可在此查看各项战略指标。";
            Province selected = _map.GetProvinceById(_selProvId);
            Nation owner = _state.Player;
            // Detailed figures appear only for a selected province the player owns; otherwise the
            // hint text stays.
            if (selected != null && owner != null && selected.OwnerId == owner.Id)
            {
                var economy = _state.Development.Economy(selected, owner.TechMask);
                var fortification = economy.Cover.InBattle(false);
                RebelCell rebellion = _state.Conflict.Cell(selected.Id);
                // The text repeats the same figures the Supply, Control, Income, Unrest and
                // Fortifications layers show on the map. A province with no rebel cell shows 0%
                // risk.
                text = _map.ProvLabel(selected.Id)
                    + string.Format("\n补给 {0}% · 控制 {1}%", _state.Armies.SupplyAt(selected.Id), economy.Control)
                    + string.Format(" · 月恢复 +{0}", _state.Development.MonthlyControl(selected, economy, _state.Armies.Garrison(selected.Id)))
                    + string.Format("\n税收 {0:0.00} · 建筑维护 {1:0.00}", _state.ProvinceIncome(selected, owner, economy), economy.Maintenance)
                    + string.Format("\n叛乱风险 {0:0}% · 驻军 {1}k", rebellion != null ? rebellion.risk : 0, _state.Armies.Garrison(selected.Id))
                    + string.Format("\n工事减伤 · 近战 {0}% / 远程 {1}%", fortification.Melee, fortification.Ranged)
                    + string.Format("\n登陆额外防护 {0}% · 仅防区内生效", economy.Cover.Landing);
            }
            GUI.Label(new Rect(panel.x + 10, panel.y + 156, panel.width - 20, 128), text, _wrap);
            GUI.enabled = hadInput;
        }

        private Rect StrategyLegendRect()
        {
            // The legend is hidden while the picker is open, matching DrawStrategyLayer, which
            // draws nothing in that case.
            if (_state == null || _state.IsObserver || _strategyLayer == StrategyLayer.None || _strategyPickerOpen) return new Rect();
            const float left = 10;
            Rect toggle = MapTopBarRect();
            // The legend sits 8 px below the map top bar and is at most 365 px wide.
            return new Rect(left, toggle.yMax + 8, Mathf.Min(Screen.width - 24, 365), 60);
        }
        private void DrawStrategyLayer()
        {
            Nation player = _state.Player;
            // Drawing happens only in Repaint events, because this method only paints boxes and
            // labels and rebuilds its overlap lists each time.
            if (_state.IsObserver || _strategyLayer == StrategyLayer.None || player == null || Event.current.type != EventType.Repaint || _cam == null || _strategyPickerOpen) return;
            // Economy and Income both fall through to the last, tax legend; None never gets here
            // because of the early return.
            string legend = _strategyLayer == StrategyLayer.Supply ? "补给 · 绿≥60 / 橙≥20 / 红<20"
                : _strategyLayer == StrategyLayer.Occupations ? "金色占领区 / 蓝色边境战区"
                : _strategyLayer == StrategyLayer.Unrest ? "叛乱风险% · 活动派系与兵力"
                : _strategyLayer == StrategyLayer.Control ? "绿≥80 · 橙≥60 · 红<60\n控制% · +数值为月恢复"
                : _strategyLayer == StrategyLayer.Fortifications ? "工事减伤 · 近战/远程%\n海+数值为登陆额外防护"
                : _strategyLayer == StrategyLayer.Culture ? "省份文化 · 同文化使用相同标记色"
                : _strategyLayer == StrategyLayer.Trade ? "商路 · 绿陆运 / 蓝海运 / 红封锁 / 橙恢复\n金道路 / 白桥梁 / 青运河 / 灰施工"
                : "各省上缴税金/月 · 棕低绿高\n点本国省份查看税收构成";
            Rect legendRect = StrategyLegendRect();
            GUI.Box(legendRect, "", _panel);
            GUI.Label(new Rect(legendRect.x + 7, legendRect.y + 3, legendRect.width - 14, legendRect.height - 6), legend, _wrap);

            if (_strategyLayer == StrategyLayer.Trade)
            {
                foreach (var route in _state.Trade.Routes(player))
                {
                    // Blockaded beats recovering, and only open routes are coloured by kind: green
                    // for land, blue when a sea line exists.
                    Color color = route.Blockaded ? new Color(0.9f, 0.25f, 0.2f) : route.Recovering ? new Color(1f, 0.65f, 0.28f)
                        : route.SeaLine == null ? new Color(0.4f, 0.86f, 0.45f) : new Color(0.3f, 0.77f, 1f);
                    // Sea routes draw their stored SeaLine points directly. Land routes chain
                    // province anchors and skip any segment whose two ends cannot both be
                    // resolved.
                    if (route.SeaLine != null)
                    {
                        for (int s = 1; s < route.SeaLine.Length; s++)
                            DrawRouteSegment(route.SeaLine[s - 1], route.SeaLine[s], color);
                    }
                    else
                    {
                        for (int pathIndex = 1; pathIndex < route.Provinces.Length; pathIndex++)
                            if (_map.TryProvinceAnchor(route.Provinces[pathIndex - 1], out var anchorA) && _map.TryProvinceAnchor(route.Provinces[pathIndex], out var anchorB))
                                DrawRouteSegment(anchorA, anchorB, color);
                    }
                }
            }
            if (_strategyLayer == StrategyLayer.Trade)
            {
                foreach (var link in _state.Transport.Links)
                {
                    // Only links whose two ends the player owns are drawn; a missing province
                    // yields null and is skipped as well.
                    if (_map.GetProvinceById(link.a)?.OwnerId != player.Id || _map.GetProvinceById(link.b)?.OwnerId != player.Id) continue;
                    if (!_map.TryProvinceAnchor(link.a, out var anchorA) || !_map.TryProvinceAnchor(link.b, out var anchorB)) continue;
                    LinkKind active = _state.Transport.Active(link.a, link.b);
                    // A link with construction left, or with no active kind, is grey. Otherwise
                    // canals are cyan, bridges white and any other kind gold, matching the
                    // legend's second line.
                    Color color = link.left > 0 || active == LinkKind.None ? Color.gray : active == LinkKind.Canal ? new Color(0.2f, 0.94f, 0.91f)
                        : active == LinkKind.Bridge ? Color.white : new Color(0.94f, 0.75f, 0.35f);
                    DrawRouteSegment(anchorA, anchorB, color);
                }
                // Flow labels are rebuilt each repaint from this month's ledger. A later receipt
                // for the same province overwrites the earlier text.
                _flowLabels.Clear();
                foreach (var receipt in _state.Trade.Ledger)
                {
                    // Because && binds tighter than ||, a receipt is skipped when it is from
                    // another month, delivered nothing, or has the player as neither buyer nor
                    // seller.
                    if (receipt.month != _state.Time.TotalMonths || receipt.delivered <= 0 || receipt.buyer != player.Id && receipt.seller != player.Id) continue;
                    string good = RegionalTrade.GoodNames[(int)receipt.good];
                    _flowLabels[receipt.source] = "发出 " + good;
                    _flowLabels[receipt.destination] = "收到 " + good;
                }
            }

            _visibleStrategyLabels.Clear();
            _strategyArmyRects.Clear();
            // Army markers of units with positive strength are collected first, so province labels
            // give way to them.
            foreach (var unit in _state.Armies.Units) if (unit.strength > 0) _strategyArmyRects.Add(ArmyMarker(unit));
            // Culling treats _zoom as the vertical half-extent of the view. At zoom 10 with a 16:9
            // aspect, the horizontal half-width is about 17.8 world units.
            float visibleHalf = _zoom * _cam.aspect;
            foreach (int provinceId in _map.LandProvinceIds)
            {
                if (!_map.TryProvinceAnchor(provinceId, out var anchor)) continue;
                if (Mathf.Abs(anchor.x - _camPos.x) > visibleHalf || Mathf.Abs(anchor.y - _camPos.y) > _zoom) continue;
                Province province = _map.GetProvinceById(provinceId);
                // Foreign provinces are labelled only on Occupations and Culture, or on Trade when
                // they took part in one of the player's deliveries this month.
                if (province.OwnerId != player.Id && _strategyLayer != StrategyLayer.Occupations && _strategyLayer != StrategyLayer.Culture
                    && !(_strategyLayer == StrategyLayer.Trade && _flowLabels.ContainsKey(provinceId))) continue;
                var screen = _cam.WorldToScreenPoint(anchor);
                string text; Color color;
                if (_strategyLayer == StrategyLayer.Culture)
                {
                    string culture = province.Culture;
                    if (string.IsNullOrEmpty(culture)) continue;
                    text = Zh(culture); color = CultureColor(culture);
                }
                else if (_strategyLayer == StrategyLayer.Trade && _flowLabels.TryGetValue(provinceId, out text)) color = Color.cyan;
                else if (_strategyLayer == StrategyLayer.Trade)
                {
                    double turnover = _state.Trade.LocalShare(player, provinceId);
                    if (turnover <= 0) continue;
                    text = string.Format("商路 {0:0.00}", turnover);
                    color = new Color(0.5f, 0.94f, 0.87f);
                }
                else if (_strategyLayer == StrategyLayer.Supply)
                {
                    int supply = _state.Armies.SupplyAt(provinceId);
                    text = supply + "%";
                    // Thresholds match the legend: 19 is red, 45 is orange, 60 and above is green.
                    color = supply < 20 ? new Color(1f, 0.43f, 0.38f) : supply < 60 ? new Color(1f, 0.76f, 0.4f) : new Color(0.6f, 0.95f, 0.66f);
                }
                else if (_strategyLayer == StrategyLayer.Occupations)
                {
                    var occupation = _state.Conflict.Occupation(provinceId);
                    // Occupation shows provinces the player holds or has lost. Any other province
                    // the player owns is marked only if it lies on a war front.
                    if (occupation != null && (occupation.occupier == player.Id || occupation.original == player.Id)) { text = "占领"; color = new Color(1f, 0.82f, 0.42f); }
                    else if (province.OwnerId == player.Id && _state.Conflict.WarFront(province, player.Id)) { text = "战区"; color = new Color(0.59f, 0.79f, 1f); }
                    else continue;
                }
                else if (_strategyLayer == StrategyLayer.Unrest)
                {
                    var cell = _state.Conflict.Cell(provinceId);
                    // Cells below 1% risk with no active rebels are left unlabelled.
                    if (cell == null || (cell.risk < 1 && cell.strength == 0)) continue;
                    // Active rebels show faction and strength in thousands; otherwise the risk
                    // percentage is shown.
                    text = cell.strength > 0 ? string.Format("{0} {1}k", WarConsequences.Name(cell.faction), cell.strength) : string.Format("{0:0}%", cell.risk);
                    // Red for active rebels or risk of at least 65%, orange otherwise.
                    color = cell.strength > 0 || cell.risk >= 65 ? new Color(1f, 0.43f, 0.38f) : new Color(1f, 0.76f, 0.4f);
                }
                else if (_strategyLayer == StrategyLayer.Control)
                {
                    var economy = _state.Development.Economy(province, player.TechMask);
                    int recovery = _state.Development.MonthlyControl(province, economy, _state.Armies.Garrison(provinceId));
                    // The monthly gain is shown only when positive, so a stalled province shows
                    // just its control.
                    text = recovery > 0 ? string.Format("{0}% +{1}/月", economy.Control, recovery) : string.Format("{0}%", economy.Control);
                    // Control of 85 is green, 70 orange and 55 red.
                    color = economy.Control >= 80 ? new Color(0.6f, 0.95f, 0.66f) : economy.Control >= 60 ? new Color(1f, 0.76f, 0.4f) : new Color(1f, 0.43f, 0.38f);
                }
                else if (_strategyLayer == StrategyLayer.Fortifications)
                {
                    var cover = _state.Development.Economy(province, player.TechMask).Cover;
                    // Provinces with no active works and no landing bonus get no label.
                    if (!cover.Active && cover.Landing == 0) continue;
                    var inBattle = cover.InBattle(false);
                    text = string.Format("{0}/{1}%", inBattle.Melee, inBattle.Ranged) + (cover.Landing > 0 ? string.Format(" 海+{0}", cover.Landing) : "");
                    color = new Color(0.59f, 0.79f, 1f);
                }
                else
                {
                    // This branch serves both Economy and Income and shows the province's tax
                    // income for the player.
                    var economy = _state.Development.Economy(province, player.TechMask);
                    double revenue = _state.ProvinceIncome(province, player, economy);
                    text = string.Format("{0:0.00} 金", revenue);
                    color = new Color(0.95f, 0.88f, 0.63f);
                }
                var onScreen = MapGuiPoint(screen);
                // Wider boxes for layers whose text is longer; the text is later fitted to the
                // width minus 12 px.
                float width = _strategyLayer == StrategyLayer.Fortifications ? 152f : _strategyLayer == StrategyLayer.Control ? 128f : _strategyLayer == StrategyLayer.Economy ? 102f : 86f;
                // The label is centred under the anchor, 17 px below it.
                Rect label = new Rect(onScreen.x - width * 0.5f, onScreen.y + 17, width, ArmyMarkerIconWidth);
                // Labels are dropped near the top edge (y < 88), over the legend, or under other
                // map UI.
                if (onScreen.y < 88 || label.Overlaps(legendRect) || PointerOverMapUi(MapGuiPoint(onScreen), true)) continue;
                bool occupied = false;
                // A 3 px margin keeps labels from touching. Earlier provinces in LandProvinceIds
                // win any overlap, and army markers always win.
                Rect padded = new Rect(label.x - 3, label.y - 3, label.width + 6, label.height + 6);
                foreach (var used in _visibleStrategyLabels) if (padded.Overlaps(used)) { occupied = true; break; }
                foreach (var used in _strategyArmyRects) if (padded.Overlaps(used)) { occupied = true; break; }
                if (occupied) continue;
                _visibleStrategyLabels.Add(label);
                Color old = GUI.color; GUI.color = color;
                GUI.Box(label, FitToWidth(_btn, text, width - 12), _btn);
                GUI.color = old;
                // At most 150 labels are drawn per frame; the rest of the provinces are not
                // visited.
                if (_visibleStrategyLabels.Count >= 150) return;
            }
        }

        private void OpenWarDeclaration(string target, bool breaksTruce)
        {
            OpenOnly("conflict");
            _declareTarget = target; _declarationBreaksTruce = breaksTruce; _declarationGoal = WarGoal.Province;
            // The selected province is preselected only if the target owns it; otherwise 0 means
            // no choice yet.
            _declarationProvince = _map.GetProvinceById(_selProvId)?.OwnerId == target ? _selProvId : 0;
            // Clearing the cache makes DrawWarDeclaration rebuild the candidate list for the new
            // target.
            _declarationScroll = Vector2.zero; _declarationCandidates = null;
        }

        private static string WarGoalName(WarGoal goal)
        {
            switch (goal)
            {
                case WarGoal.TradeCharter: return "争取通商";
                case WarGoal.Withdrawal: return "撤军停战";
                case WarGoal.Reparations: return "索取赔款";
                case WarGoal.Reconquest: return "收复失地";
                case WarGoal.Province: return "争夺省份";
                default: return "一般战争";
            }
        }

        private void DrawWarDeclaration(Nation player)
        {
            Nation target = _map.GetNation(_declareTarget);
            // The dialog closes itself if the target nation is gone or no longer alive.
            if (target == null || !target.IsAlive) { CloseAllPanels(); return; }
            float width = Mathf.Min(740, Screen.width - 28);
            // Centred horizontally, 72 px from the top, with a height of at most 560 or the screen
            // height minus 88.
            Rect panel = new Rect((Screen.width - width) * 0.5f, 72, width, Mathf.Min(560, Screen.height - 88));
            _modalRect = panel;
            MarkHover(panel);
            GUI.Box(panel, "", _panel);
            GUI.Label(new Rect(panel.x + 15, panel.y + 8, width - 120, ArmyMarkerHeight), "向 " + target.NameZh + " 宣战", _title);
            if (GUI.Button(new Rect(panel.xMax - 94, panel.y + 8, 80, ArmyMarkerHeight), "关闭", _btn)) CloseAllPanels();
            WarGoal[] goals = { WarGoal.Province, WarGoal.Reconquest, WarGoal.Reparations, WarGoal.Withdrawal, WarGoal.TradeCharter };
            // At width 740, (740 - 30) / 5 = 142, which is capped to 138.
            float buttonWidth = Mathf.Min(138, (width - 30) / goals.Length);
            for (int i = 0; i < goals.Length; i++)
            {
                Rect button = new Rect(panel.x + 15 + i * buttonWidth, panel.y + 44, buttonWidth - 5, 27);
                if (GUI.Button(button, (_declarationGoal == goals[i] ? "● " : "") + WarGoalName(goals[i]), _btn))
                { _declarationGoal = goals[i]; _declarationProvince = 0; _declarationScroll = Vector2.zero; _declarationCandidates = null; }
            }
            // Only these two goals need a target province, and only they show the list and gate
            // the confirm button on a selection.
            bool provinceGoal = _declarationGoal == WarGoal.Province || _declarationGoal == WarGoal.Reconquest;
            string goalText = _declarationGoal == WarGoal.Withdrawal ? string.Format("和约归还双方全部占领区，并停战至少 {0} 年。", 5)
                : _declarationGoal == WarGoal.TradeCharter ? string.Format("要求双方通商 {0} 个月，出口关税最高 5%。索取特许需 {1} 战分。", 36, 12)
                : _declarationGoal == WarGoal.Reparations ? string.Format("守方向攻方支付至少 {0} 金。每索取 8 金消耗 1 战分。", 10)
                : "持续控制目标从第 2 个月起每月 +2 战分，上限 20。目标省在和谈中只需 6 战分。";
            if (_declarationBreaksTruce) goalText += "\n撕约代价 · 稳定 −25 · 侵略扩张 +30 · 双边关系 −40。";
            string guarantors = _state.Diplomacy.GuarantorNames(target.Id);
            if (guarantors.Length > 0) goalText += "\n独立保障国：" + guarantors;
            GUI.Label(new Rect(panel.x + 15, panel.y + 80, width - 30, 68), goalText, _wrap);
            if (provinceGoal)
            {
                // Built once per target and goal. Reconquest keeps only provinces the player held
                // before, and provinces bordering the player come first, then lower ids.
                int[] candidates = _declarationCandidates ?? (_declarationCandidates = target.OwnedProvinceIds
                    .Where(id => _declarationGoal != WarGoal.Reconquest || _state.Diplomacy.WasHeldBy(id, player.Id))
                    .OrderByDescending(id => _map.Adjacent(id).Any(next => _map.GetProvinceById(next)?.OwnerId == player.Id))
                    .ThenBy(id => id).ToArray());
                // This keeps the selection valid: it falls back to the first candidate, or 0 when
                // the list is empty.
                if (!candidates.Contains(_declarationProvince))
                    _declarationProvince = candidates.FirstOrDefault();
                Rect targetArea = new Rect(panel.x + 15, panel.y + 151, width - 30, panel.height - 207);
                if (candidates.Length == 0) GUI.Label(targetArea, "对方当前领土中没有找到本国旧领地记录。", _wrap);
                else
                {
                    // Rows are 31 px apart, so 10 candidates need 310 px of content. The content
                    // is never shorter than the visible area minus 1.
                    _declarationScroll = GUI.BeginScrollView(targetArea, _declarationScroll, new Rect(0, 0, targetArea.width - 22, Mathf.Max(targetArea.height - 1, 31 * candidates.Length)));
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        if (GUI.Button(new Rect(0, i * 31, targetArea.width - 25, ArmyMarkerHeight), (candidates[i] == _declarationProvince ? "● " : "") + _map.ProvLabel(candidates[i]), _btn))
                            _declarationProvince = candidates[i];
                    }
                    GUI.EndScrollView();
                }
            }
            // Confirm stays disabled for a province goal with no selection, and never re-enables
            // input that an outer panel disabled.
            bool hadInput = GUI.enabled; GUI.enabled = hadInput && (!provinceGoal || _declarationProvince != 0);
            if (GUI.Button(new Rect(panel.x + 15, panel.yMax - 43, 155, 30), "确认宣战", _btn))
            {
                // The returned message goes to the feed. If a war between the two exists
                // afterward, its conflict view opens.
                string result = _state.Diplomacy.DeclareWar(player.Id, target.Id, _declarationBreaksTruce, _declarationGoal, _declarationProvince);
                Feed(result);
                War created = _state.Diplomacy.WarBetween(player.Id, target.Id);
                if (created != null) OpenConflict(created.Id);
            }
            GUI.enabled = hadInput;
        }

        private void OpenRecruitTechnology()
        {
            OpenOnly("tech");
            // Troops with no required tech leave the tech panel open without a focus.
            TechId? required = TroopCatalog.RequiredTech(_recruitKind);
            if (required.HasValue) FocusTech(required.Value);
        }

        private void FocusTech(TechId tech)
        {
            // Requests are ignored with no player or when the tech is not available to the player.
            if (_state == null || _state.Player == null || !TechnologyTree.AvailableTo(_state.Player, tech)) return;
            // Detail scroll resets only when the focus moves to a different tech.
            if (_techSelected != tech) _techDetailsScroll = Vector2.zero;
            _techSelected = tech;
            // The era view follows the focused tech only when _treeEra is non-negative; a negative
            // value is kept.
            if (_treeEra >= 0) _treeEra = (int)TechnologyTree.Get(tech).Era;
            _techFocus = true;
        }

        private void ResetTechnologyView()
        {
            // The era starts at the player's tech level minus one, clamped to 0–5. No player gives
            // level 1 and era 0, and level 8 gives era 5.
            _techSelected = null; _treeEra = Mathf.Clamp((_state?.Player?.TechLevel ?? 1) - 1, 0, 5);
            _techCatalog = false; _catalogScroll = Vector2.zero; _techQuery = "";
            _techScroll = _techDetailsScroll = Vector2.zero; _techPanButton = -1; _techFocus = false;
        }
    }
}

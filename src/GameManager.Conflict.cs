/*
 * Draws the IMGUI panels for wars and peace talks, local unrest, signed treaties, delegated
 * monthly governance with its clock, and the royal house and court advisors. Every panel is
 * rebuilt on each GUI pass from `_state` and `_map`. Choices persist between passes only in
 * fields: the selected tab, war, scroll offsets and the peace draft (`_peaceClaims`,
 * `_peaceCounterparty`, `_peaceCharter`, `_peacePay`, `_peaceConfirmation`). Each modal stores its
 * rectangle in `_modalRect` and passes it to `MarkHover`. The conflict panel assembles a
 * `PeaceTerms` object inside its scroll view, then hands it to a footer drawn after the scroll
 * view ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Runs on every IMGUI pass, so the war list, occupations, rebels and treaties are queried
        /// and filtered fresh each call. Only the selection and draft fields carry over between
        /// passes.
        /// </summary>
        private void DrawConflictPanel()
        {
            var player = _state.Player;
            // With no player nation, or in historical mode, the panel cannot be used, so it closes
            // itself instead of drawing.
            if (player == null || _state.HistoricalMode)
            {
                CloseAllPanels();
                return;
            }
            // A pending declaration target replaces the whole conflict view until that flow clears
            // `_declareTarget`.
            if (_declareTarget != null)
            {
                DrawWarDeclaration(player);
                return;
            }
            var system = _state.Conflict;
            // Width is capped at 1020 with a 14-pixel margin each side, and the panel is centred.
            // A 1280-wide screen gives pw 1020, x 130; an 800-wide screen gives pw 772, x 14.
            float pw = Mathf.Min(1020, Screen.width - 28), x = (Screen.width - pw) * 0.5f;
            var rect = new Rect(x, 72f, pw, Mathf.Min(760, Screen.height - 86));
            _modalRect = rect;
            MarkHover(rect);
            GUI.Box(rect, "", _panel);
            GUI.Label(new Rect(rect.x + 15, rect.y + 8, pw - 120, 28), "战争、地方秩序与和平条约", _title);
            if (GUI.Button(new Rect(rect.xMax - 94, rect.y + 8, 80, 28), "关闭", _btn)) CloseAllPanels();
            string[] tabs = { "战争与和谈", "地方警报", "已签条约" };
            for (int i = 0; i < tabs.Length; i++)
                if (GUI.Button(new Rect(rect.x + 15 + i * 125, rect.y + 43, 120, 28), (_conflictTab == i ? "● " : "") + tabs[i], _btn))
                {
                    // Switching tabs resets the scroll offset, because the tabs have very
                    // different content heights.
                    _conflictTab = i;
                    _conflictScroll = Vector2.zero;
                }
            // `fatigue` may be null. Every field read from it falls back to 0 through `?.` and
            // `??`, so the header still prints.
            var fatigue = system.Fatigue(player.Id);
            GUI.Label(new Rect(rect.x + 15, rect.y + 79, pw - 30, 24),
                $"国库 {player.Treasury:0.0} 金 · 战争疲劳 {fatigue?.value ?? 0:0.0}/100 · 税收 ×{system.TaxFactor(player.Id):0%} · 人力恢复 ×{system.RecoveryFactor(player.Id):0%}", _smallL);
            GUI.Label(new Rect(rect.x + 15, rect.y + 102, pw - 30, 22),
                $"上月来源 · 持续 +{fatigue?.duration ?? 0:0.00} · 伤亡 +{fatigue?.losses ?? 0:0.00} · 失地 +{fatigue?.land ?? 0:0.00} · 财政 +{fatigue?.fiscal ?? 0:0.00} · 恢复 −{fatigue?.recovery ?? 0:0.00}", _smallL);
            List<War> wars = _state.Diplomacy.WarsOf(player.Id);
            // A stale or unset `_conflictWar` falls back to the first war. With no wars at all,
            // `war` is null and the peace controls are hidden.
            War war = wars.Find(w => w.Id == _conflictWar) ?? wars.FirstOrDefault();
            // Keeps only occupations where occupier and original owner are on opposite sides of
            // this war, sorted by province id so the rows keep a stable order.
            var occupations = war == null ? Array.Empty<WarOccupation>() : system.Occupations
                .Where(o => (war.Attackers.Contains(o.occupier) && war.Defenders.Contains(o.original)) || (war.Defenders.Contains(o.occupier) && war.Attackers.Contains(o.original)))
                .OrderBy(o => o.province).ToArray();
            // The rebel and treaty arrays are built only for their own tab; otherwise they are
            // empty. Treaties are listed in the reverse of their stored order.
            var rebels = _conflictTab == 1
                ? system.Rebels.Where(r => r.owner == player.Id).OrderByDescending(r => r.strength).ThenByDescending(r => r.risk).ToArray()
                : Array.Empty<RebelCell>();
            var treaties = _conflictTab == 2
                ? system.Treaties.Where(t => t.proposer == player.Id || t.recipient == player.Id).Reverse().ToArray()
                : Array.Empty<PeaceTerms>();
            bool showPeaceControls = _conflictTab == 0 && war != null;
            PeaceTerms incoming = null;
            // When peace controls show, the viewport gives up 182 pixels. That leaves room for the
            // footer drawn at rect.yMax − 184 with height 174.
            var viewport = new Rect(rect.x + 15, rect.y + 133, pw - 30, rect.height - 145 - (showPeaceControls ? 182 : 0));
            // A row-based estimate of the scroll height. Tab 0 with 2 wars and 3 occupations gives
            // 590 + 31 × 5 = 745. A war with one attacker and one defender adds 130 + 56 × 2 =
            // 242, for 987. If the estimate is too small, the bottom rows cannot be scrolled into
            // view.
            float contentHeight = _conflictTab == 0
                ? 590 + 31 * (wars.Count + occupations.Length)
                : _conflictTab == 1 ? 90 + 76 * rebels.Length : 55 + 135 * treaties.Length;
            if (showPeaceControls) contentHeight += 130 + 56 * (war.Attackers.Count + war.Defenders.Count);
            if (_conflictTab == 2)
                contentHeight += treaties.Sum(t => 60 + (t.awards?.Length ?? 0) * 56);
            float width = viewport.width - 22;
            // The content rect is never shorter than the viewport minus one pixel, so a short list
            // does not collapse the scroll area.
            _conflictScroll = GUI.BeginScrollView(viewport, _conflictScroll, new Rect(0, 0, width, Mathf.Max(viewport.height - 1, contentHeight)));
            float y = 0f;
            // Local helper that draws one label and moves the shared `y` cursor. All rows inside
            // the scroll view depend on this running total.
            void Line(string text, float h = 24)
            {
                GUI.Label(new Rect(4, y, width - 8, h), text, _smallL);
                y += h;
            }
            // A general peace among more than two nations is shared out by the conference; its
            // rows show what each participant would get if the terms were signed now.
            void DrawPeaceTerms(PeaceTerms terms)
            {
                var shares = system.Conference(terms);
                if (shares == null) return;
                Line("和平会议 · 签约分配预览");
                foreach (var share in shares) Line(system.AwardText(share));
            }
            if (_conflictTab == 1)
            {
                // Only the first offer addressed to the player gets a shortcut. It jumps to that
                // war on tab 0 and clears any half-made draft.
                var notice = system.Offers.FirstOrDefault(o => o.recipient == player.Id);
                if (notice != null)
                {
                    if (GUI.Button(new Rect(3, y, 200, 28), "收到和约 · 查看提案", _btn))
                    {
                        _conflictWar = notice.war;
                        _conflictTab = 0;
                        ResetPeaceDraft();
                    }
                    y += 31;
                }
                // The button appears when the treasury is below 10, a payment was missed, or
                // restructuring is active. The label ranks restructuring above missed payments,
                // and missed payments above a low treasury.
                if (player.Treasury < 10 || player.MissedPayments > 0 || player.Restructuring)
                {
                    string trouble = player.Restructuring ? "破产整顿" : player.MissedPayments > 0 ? "破产预警" : "国库紧张";
                    if (GUI.Button(new Rect(3, y, 200, 28), trouble + " · 查看账本", _btn))
                    {
                        var capital = _map.GetProvinceById(player.CapitalProvinceId);
                        // The ledger opens only while the player still owns its capital; otherwise
                        // the click does nothing.
                        if (capital != null && capital.OwnerId == player.Id)
                        {
                            FocusConflictProvince(capital.Id);
                            OpenDevelopment();
                        }
                    }
                    y += 31;
                }
                Line(rebels.Length == 0 ? "当前没有达到预警阈值的本国省份。" : "风险达到 65 开始预警，达到 100 时派系可能集结。");
                foreach (var r in rebels)
                {
                    var province = _map.GetProvinceById(r.province);
                    // Provinces missing from the map are skipped without using any rows.
                    if (province == null) continue;
                    if (GUI.Button(new Rect(3, y, Mathf.Min(240, width - 10), 28), _map.ProvLabel(r.province) + " · 定位", _btn)) FocusConflictProvince(r.province);
                    y += 29;
                    Line(system.RiskText(province, player), 45);
                }
            }
            else if (_conflictTab == 2)
            {
                if (treaties.Length == 0) Line("暂无本国参与的已签条约。");
                foreach (var t in treaties)
                {
                    Line((t.separate ? "单独和约" : "总和约") + $" · {_state.Diplomacy.Name(t.proposer)} ↔ {_state.Diplomacy.Name(t.recipient)} · 签署 {ConflictDate(t.signed)} · 停战至 {ConflictDate(t.expires)}");
                    if (!string.IsNullOrEmpty(t.campaignResult)) Line(t.campaignResult);
                    // The charter's end date is the signing month plus 36, formatted through
                    // `ConflictDate`.
                    if (t.tradeCharter) Line($"双方通商 · 出口关税上限 5% · 约定至 {ConflictDate(t.signed + 36)}");
                    Line(system.PaymentText(t) + $" · 割让 {TreatyProvinces(t.cede)} · 撤出 {TreatyProvinces(t.returnLand)}", 42);
                    if (t.awards?.Length > 0)
                    {
                        Line("和平会议 · 签约分配");
                        foreach (var award in t.awards) Line(system.AwardText(award));
                    }
                }
            }
            else
            {
                if (war == null) Line("当前没有进行中的战争。");
                foreach (var row in wars)
                {
                    string text = $"#{row.Id} · {_state.Diplomacy.Name(row.Attacker)} 对 {_state.Diplomacy.Name(row.Defender)}";
                    if (GUI.Button(new Rect(3, y, width - 6, 28), (row == war ? "● " : "") + text, _btn)) { _conflictWar = row.Id; ResetPeaceDraft(); }
                    y += 31;
                }
                if (war != null)
                {
                    // Multiplying by `sign` shows scores from the player's side; a score of 20
                    // with sign −1 prints −20. The format "+0;-0;0" forces a leading plus on
                    // positive values.
                    int sign = war.SideOf(player.Id);
                    Line($"攻方 · {string.Join("、", war.Attackers.Select(_state.Diplomacy.Name))}\n守方 · {string.Join("、", war.Defenders.Select(_state.Diplomacy.Name))}", 48);
                    Line($"我方战分 {war.Score * sign:+0;-0;0} · 战斗 {war.BattleScore * sign:+0;-0;0} · 占领 {war.OccupationScore * sign:+0;-0;0} · 攻/守损失 {war.AttackerLosses}k / {war.DefenderLosses}k");
                    Line($"累计实付战时加支（含盟友） · 攻方 {war.AttackerSpending:0.00} 金 / 守方 {war.DefenderSpending:0.00} 金");
                    if (war.Goal != WarGoal.None) Line("攻方目标 · " + WarGoalName(war.Goal) + " · " + system.GoalProgress(war));
                    // If the standing offer for this war is addressed to the player, it is shown
                    // read-only. Any other case falls through to building the player's own draft.
                    incoming = system.Offer(war.Id);
                    if (incoming != null && incoming.recipient == player.Id)
                    {
                        Line($"对方提案 · {_state.Diplomacy.Name(incoming.proposer)} → {_state.Diplomacy.Name(incoming.recipient)}");
                        Line($"割让省份 · {TreatyProvinces(incoming.cede)}");
                        // Provinces to be returned are the treaty's occupations minus those being
                        // ceded, sorted by id.
                        int[] returns = system.TreatyOccupations(war, incoming).Where(o => incoming.cede == null || !incoming.cede.Contains(o.province)).Select(o => o.province).OrderBy(id => id).ToArray();
                        Line($"归还省份 · {TreatyProvinces(returns)}");
                        DrawPeaceTerms(incoming);
                    }
                    else
                    {
                        // A positive `SideOf` places the player with the attackers, so the
                        // opposing leader is the defender.
                        string opponentLeader = war.SideOf(player.Id) > 0 ? war.Defender : war.Attacker;
                        // Only a war leader may negotiate with the other opposing members. Anyone
                        // else can only address the opposing leader, which always makes the treaty
                        // separate.
                        bool playerInWar = war.Attacker == player.Id || war.Defender == player.Id;
                        var options = new List<string> { opponentLeader };
                        if (playerInWar) options.AddRange((war.SideOf(player.Id) > 0 ? war.Defenders : war.Attackers).Where(id => id != opponentLeader));
                        // Resets a counterparty left over from another war or side to the opposing
                        // leader.
                        if (!options.Contains(_peaceCounterparty)) _peaceCounterparty = opponentLeader;
                        // The cycle wraps with a modulo: with 3 options, index 2 moves to 0.
                        // Claims, charter and confirmation are cleared because they belonged to
                        // the previous counterparty.
                        if (options.Count > 1 && GUI.Button(new Rect(3, y, Mathf.Min(300, width - 8), 28), "谈判对象 · " + _state.Diplomacy.Name(_peaceCounterparty) + " ↻", _btn))
                        { _peaceCounterparty = options[(options.IndexOf(_peaceCounterparty) + 1) % options.Count]; _peaceClaims.Clear(); _peaceCharter = false; _peaceConfirmation = null; }
                        if (options.Count > 1) y += 31;
                        // The draft is rebuilt each pass from the stored fields. It counts as
                        // separate unless the player leads a side and is talking to the opposing
                        // leader.
                        var terms = new PeaceTerms
                        {
                            war = war.Id,
                            proposer = player.Id,
                            recipient = _peaceCounterparty,
                            separate = !playerInWar || _peaceCounterparty != opponentLeader,
                            gold = _peaceGold,
                            years = _peaceYears,
                            payGold = _peacePay
                        };
                        // The trade charter toggle appears only for a trade-charter war goal in a
                        // general peace. Otherwise `tradeCharter` stays at its default.
                        if (war.Goal == WarGoal.TradeCharter && !terms.separate)
                        {
                            _peaceCharter = GUI.Toggle(new Rect(3, y, width - 6, 28), _peaceCharter,
                                " 签订双边通商特许 · 36 个月 · 出口关税上限 5%");
                            terms.tradeCharter = _peaceCharter;
                            y += 30;
                        }
                        // Reusing `incoming` hands the player's own draft to the footer drawn
                        // after the scroll view.
                        incoming = terms;
                        Line($"对方疲劳 {system.FatigueValue(terms.recipient):0.0}/100 · " + (terms.separate ? "单独和约只处理退出国相关占领。" : "总和约涵盖本场战争的所有参战国。"));
                        // Intersecting with the current claimable set drops claims that became
                        // invalid, for example after switching counterparty or losing an
                        // occupation.
                        var claimable = new HashSet<int>(system.Claims(war, player.Id, terms).Select(o => o.province));
                        _peaceClaims.IntersectWith(claimable);
                        foreach (var occupation in occupations)
                        {
                            float buttonWidth = Mathf.Min(250, width * 0.4f);
                            if (GUI.Button(new Rect(3, y, buttonWidth, 27), _map.ProvLabel(occupation.province) + " · 定位", _btn)) FocusConflictProvince(occupation.province);
                            GUI.Label(new Rect(buttonWidth + 8, y, width - buttonWidth - 108, 27), _state.Diplomacy.Name(occupation.original) + " → " + _state.Diplomacy.Name(occupation.occupier), _smallL);
                            // The claim button appears only for claimable provinces. Any toggle
                            // turns off gold payment and clears a pending confirmation, so the
                            // changed terms must be confirmed again.
                            if (claimable.Contains(occupation.province) && GUI.Button(new Rect(width - 94, y, 91, 27), _peaceClaims.Contains(occupation.province) ? "取消割让" : "要求割让", _btn))
                            {
                                _peacePay = false;
                                _peaceConfirmation = null;
                                // `Add` returns false when the province is already claimed, so the
                                // same click removes it instead.
                                if (!_peaceClaims.Add(occupation.province)) _peaceClaims.Remove(occupation.province);
                            }
                            y += 31;
                        }
                        // Ceded ids are sorted, so the display and the terms do not depend on
                        // `HashSet` order.
                        terms.cede = _peaceClaims.OrderBy(id => id).ToArray();
                        Line("所选割让：" + TreatyProvinces(terms.cede));
                        DrawPeaceTerms(terms);
                        Line("其余相关占领区在签约时归还原属国。驻军随归属规则撤回，战时占领仅在条约中确认保留。");
                    }
                }
            }
            GUI.EndScrollView();
            // The footer sits outside the scroll view at a fixed position, so it stays visible. It
            // is drawn only when a war is selected on tab 0.
            if (incoming != null) DrawPeaceFooter(new Rect(rect.x + 15, rect.yMax - 184, pw - 30, 174), incoming);
        }

        /// <summary>
        /// Null or empty id lists print the "none" label.
        /// </summary>
        private string TreatyProvinces(int[] ids) => ids == null || ids.Length == 0 ? "无" : string.Join("、", ids.Select(_map.ProvLabel));

        /// <summary>
        /// Turns an absolute month count into year and month text; `MonthIndex` counts from zero,
        /// hence the + 1.
        /// </summary>
        private string ConflictDate(long month)
        {
            var timeline = new GameTime { TotalMonths = month };
            return $"{timeline.Year} 年 {timeline.MonthIndex + 1} 月";
        }

        private void StartDelegatedClock()
        {
            // Only unpauses from index 0 to index 1. A faster speed already chosen is left alone.
            if (_speedIndex == 0) _speedIndex = 1;
        }

        private void AdvanceDelegatedWorld(SandboxBattlefield command)
        {
            // Time does not advance while the window is unfocused, the command is finished, the
            // game has ended, or speed is paused.
            if (!Application.isFocused || command.Finished || _state.EndReached || _speedIndex <= 0) return;
            // Months advanced equal real seconds times months per second, capped at 3 per frame so
            // a long frame cannot skip far. A 0.5 s frame at 4 months per second advances 2.
            _state.AdvanceWorldClock(Mathf.Min(3f, Time.unscaledDeltaTime * _monthsPerSec[_speedIndex]), true, 14);
            // Maritime movement uses real seconds capped at 0.1, independent of the game-speed
            // setting.
            _state.Maritime.Advance(Mathf.Min(Time.unscaledDeltaTime, 0.1f), true);
        }

        private void DrawDelegatedClock()
        {
            var rect = new Rect(12, 12, Mathf.Min(800, Screen.width - 24), 44);
            MarkHover(rect);
            GUI.Box(rect, "", _panel);
            var nation = _state.Player;
            EconomyLine(new Rect(rect.x + 10, rect.y + 9, rect.width - 300, 26),
                $"{_state.Time.DisplayDate} · 国库 {nation.Treasury:0} · 人力 {nation.Manpower}", _smallL);
            // One button per speed entry, 43 pixels apart, starting 226 pixels left of the bar's
            // right edge.
            for (int i = 0; i < _monthsPerSec.Length; i++)
                DrawSpeedButton(new Rect(rect.xMax - 226 + i * 43, rect.y + 7, 40, 30), i);
        }

        private void DrawDelegation()
        {
            var delegation = _state.Delegation;
            var nation = _state.Player;
            if (nation == null) return;
            float width = Mathf.Min(720, Screen.width - 20);
            float height = Mathf.Min(508, Screen.height - 20);
            var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            _modalRect = rect;
            MarkHover(rect);
            GUI.Box(rect, "", _panel);
            float left = rect.x + 18, y = rect.y + 12;
            GUI.Label(new Rect(left, y, width - 222, 30), "政务委托", _title);
            // Zero clears all four bits of the `enabled` mask, turning every delegate off.
            if (GUI.Button(new Rect(rect.xMax - 196, y, 100, 30), "全部关闭", _btn)) delegation.enabled = 0;
            if (GUI.Button(new Rect(rect.xMax - 86, y, 68, 30), "关闭", _btn)) { CloseAllPanels(); return; }
            GUI.Label(new Rect(left, y + 41, width - 36, 24), $"国库 {nation.Treasury:0.##} 金     本月委托支出 {delegation.spent:0.##} 金     现役 {nation.Army}k", _smallL);

            float col = (width - 36f) / 3f;
            // Applies at most one step per click, then clamps. A budget of 10000 plus 10 stays
            // 10000; a target of 5 minus 5 is clamped back to 5.
            int Adjust(int index, string title, int value, int step, int min, int max)
            {
                float x = left + index * col;
                GUI.Label(new Rect(x, y + 70, col - 8, 24), title, _smallL);
                if (GUI.Button(new Rect(x, y + 98, 38, 30), "−", _btn)) value -= step;
                GUI.Label(new Rect(x + 40, y + 98, col - 92, 30), value.ToString(), _small);
                if (GUI.Button(new Rect(x + col - 50, y + 98, 38, 30), "+", _btn)) value += step;
                return Mathf.Clamp(value, min, max);
            }
            delegation.budget = Adjust(0, "每月总预算（金）", delegation.budget, 10, 0, 10000);
            delegation.reserve = Adjust(1, "国库保留金", delegation.reserve, 25, 0, 100000);
            delegation.target = Adjust(2, "目标兵力（千人）", delegation.target, 5, 5, 5000);

            for (int i = 0; i < 4; i++)
            {
                float row = y + 152 + i * 68;
                // Bit i of `enabled` flags delegate i; XOR flips only that bit.
                bool on = (delegation.enabled & (1 << i)) != 0;
                if (GUI.Button(new Rect(left, row, 125, 44), DelegateNames[i] + (on ? " · 已开启" : " · 已关闭"), on ? _selectedTab : _btn))
                    delegation.enabled ^= 1 << i;
                // Row 2 swaps its rule text for a link to its research goal whenever `VisibleGoal`
                // returns one, even while that delegate is off.
                if (i == 2 && delegation.VisibleGoal(nation) != null)
                {
                    if (GUI.Button(new Rect(left + 143, row - 5, width - 187, 25), "查看路线 · " + delegation.Goal.Name + (on ? "" : "（暂停）"), _btn))
                    {
                        OpenOnly("tech"); _techCatalog = false; FocusTech(delegation.Goal.Id);
                    }
                }
                else
                    GUI.Label(new Rect(left + 143, row - 4, width - 183, 25), DelegateRules[i], _smallL);
                // A null report entry means nothing was done this month; the text then depends on
                // whether the delegate is on.
                GUI.Label(new Rect(left + 143, row + 22, width - 183, 25), "本月  " + (delegation.report[i] ?? (on ? "等待下月执行" : "未委托")), _smallL);
            }
            GUI.Label(new Rect(left, y + 426, width - 36, 25), "按月执行，优先补粮。和平时依次安排科研、建设、征兵，战时征兵提前。", _smallL);
            GUI.Label(new Rect(left, y + 453, width - 36, 25), "保留金仅限制委托支出。关闭委托后，已开工的项目继续进行。", _smallL);
        }

        /// <summary>
        /// Opens the development panel on the buildings page with every scroll, filter and toggle
        /// reset, so no earlier view state carries over.
        /// </summary>
        private void OpenDevelopment()
        {
            OpenOnly("development");
            _developmentPage = DevelopmentPage.Buildings;
            _districtScroll = Vector2.zero; _districtIndex = _districtOnly = _districtTrouble = false;
            _tradeScroll = Vector2.zero; _receiptScroll = Vector2.zero;
            _showTransport = _showTradeLedger = _localReceipts = _shortReceipts = false;
            _transportScroll = Vector2.zero;
            _buildingFilter = 0; _socialScroll = Vector2.zero; _civilianScroll = Vector2.zero; _buildingScroll = Vector2.zero; _buildingLedgerScroll = Vector2.zero;
        }

        private void DrawDynasty(Nation n, Rect box)
        {
            // Splits a month count into years and months: 200 gives 16 years 8 months.
            string Age(int months) => $"{months / 12} 岁 {months % 12} 个月";
            EnsurePaperStyles();
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            var house = RoyalHouse.Ensure(_state, n);
            // A null royal house means this government has no succession. A single message is
            // drawn and no scroll view is opened.
            if (house == null) { EconomyLine(new Rect(box.x + 16, box.y + 16, box.width - 32, 30), "本国政体不采用王位继承。", _paperHeading); return; }
            var advisors = _state.Civilians.CourtRoster(n.Id);
            float w = box.width - 54;
            // 423 pixels cover the fixed rows; advisors add a 92-pixel block plus 35 each. Three
            // advisors give 423 + 92 + 105 = 620.
            float contentLength = 423 + (advisors.Length == 0 ? 0 : 92 + advisors.Length * 35);
            _courtScroll = GUI.BeginScrollView(box, _courtScroll, new Rect(0, 0, box.width - 20, contentLength));
            // Rows start at y 16 and are 31 pixels apart. Rows 7 and 8 are never used, because the
            // succession buttons sit at y 233.
            void Line(int row, string s, bool title = false)
            {
                EconomyLine(new Rect(16, 16 + row * 31, w, 30),
                    s, title ? _paperHeading : _paperBody);
            }
            Line(0, $"{house.house}　·　第 {house.reign} 任君主　·　正统度 {n.Legitimacy:0.0}　稳定度 {n.Stability:0.0}", true);
            Line(1, $"君主　{house.ruler}　{Age(house.age)}　｜　在位 {house.tenure / 12} 年 {house.tenure % 12} 个月");
            // 192 months is 16 years, the age at which the regency ends in this text.
            Line(2, house.Regency ? $"摄政中　距亲政还有 {192 - house.age} 个月，正统度每月 −0.05" :
                house.dispute > 0 ? "君主亲政　争议期间暂停恢复正统度" : "君主亲政　正统度每月 +0.08");
            Line(3, house.dispute > 0 ? $"王位争议　剩余 {house.dispute} 个月，稳定度每月额外 −0.50" : "王位稳固");
            Line(4, "继承顺序", true);
            var partner = house.Partner(_state, n);
            Line(5, house.HasHeir ? $"直系继承人　{house.heir}　{Age(house.heirAge)}　继位时正统度 +3" :
                partner != null ? $"无直系继承人　当前首选 {partner.NameZh} 联姻家族，继位后两国关系 +15" :
                "无直系继承人　当前由本国旁支继承");
            Line(6, "直系优先，未满 16 岁由摄政代政。无直系时，按下列规则继承。");
            float segment = Mathf.Min(255f, w / 2 - 6f);
            if (GUI.Button(new Rect(16, 233, segment, 32), "联姻家族优先", !house.domesticOnly ? _selectedTab : _btn)) house.domesticOnly = false;
            if (GUI.Button(new Rect(26 + segment, 233, segment, 32), "仅限本国旁支", house.domesticOnly ? _selectedTab : _btn)) house.domesticOnly = true;
            Line(9, "联姻继承　双方未交战，关系至少 10，关系最高者优先。无合格家族时由旁支继位。");
            Line(10, "联姻继位　正统度 −5，争议 12 个月　｜　旁支继位　正统度 −10，争议 24 个月");
            Line(11, house.chronicle ?? "本局尚无王室大事", true);
            Line(12, "沙盒王室家系由游戏生成。联姻继承只改变执政家族，两国仍各自独立。");
            if (advisors.Length > 0)
            {
                var civil = _state.Civilians;
                bool active = !string.IsNullOrEmpty(n.Advisor);
                // An advisor appointed this very month locks every advisor button until the next
                // month.
                bool locked = active && n.AdvisorStart == _state.Time.TotalMonths;
                Line(13, active ? $"历史人物 · 已任职 {_state.Time.TotalMonths - n.AdvisorStart} 个月　｜　{(locked ? "次月可改任" : "可改任或卸任")}" : "历史人物 · 可任命一名顾问，到期自动离任", true);
                // Advisor rows start at 450, just below row 13, which ends at 16 + 13 × 31 + 30 =
                // 449.
                float yy = 450;
                foreach (var advisor in advisors)
                {
                    bool current = n.Advisor == advisor.Id;
                    bool available = civil.Eligible(n, advisor.Id);
                    string text = $"{advisor.Name}　{PersonYears(advisor)}　{advisor.Effect}";
                    EconomyLine(new Rect(16, yy, w - 98, 30), text, current ? _paperHeading : _paperBody);
                    // `GUI.enabled` is saved and restored around each button, so disabling one
                    // button does not grey out later controls.
                    bool enabled = GUI.enabled;
                    GUI.enabled = enabled && available && !locked;
                    string buttonText = !available ? "不可任命" : current ? (locked ? "在任" : "卸任") :
                        active ? "改任" : "任命";
                    if (GUI.Button(new Rect(w - 76, yy, 92, 30), buttonText, current ? _selectedTab : _btn))
                        civil.Appoint(n, current ? null : advisor.Id);
                    GUI.enabled = enabled;
                    yy += 35;
                }
                EconomyLine(new Rect(16, yy + 3, w, 28), "任期和加成为游戏设定。任命立即生效，改任后原加成结束。", _paperBody);
            }
            GUI.EndScrollView();
        }
    }
}

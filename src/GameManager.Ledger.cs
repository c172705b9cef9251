/*
 * Draws three immediate-mode panels from the game state in `_state`: a scrolling province and
 * national ledger, a tabbed catalog of buildings, and a paged diagram of one nation's diplomatic
 * ties. Each method runs on every GUI event. It lays out rects from the top down with a running y
 * or top offset. Each clicked button passes the result of a development or state call to `Feed`.
 * Scroll positions, the catalog filter and the ties root, focus, page and cached list live in
 * fields, so they persist between frames. `SetTiesRoot` resets the ties fields together. Handlers
 * that reset or close the ties view return at once, so the rest of that frame is not drawn from
 * stale state.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Builds the ledger in a scroll view. It first adds up an estimated content height, then
        /// draws province lines, council and integration actions, the national budget, and finally
        /// any construction in progress, all through the local `line` helper that moves `y`
        /// forward.
        /// </summary>
        void DrawBuildingLedger(Province p, Nation nation, ProvinceDevelopment.LocalEconomy local,
            S_Construction job, Rect box)
        {
            ProvinceDevelopment development = _state.Development;
            EnsurePaperStyles();
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            bool held = _state.Conflict.IsHeld(p.Id);
            var cover = local.Cover.InBattle(false);
            int policyRemaining = development.PolicyMonths(p);
            // The content height is a fixed base plus a fixed amount for each optional section
            // that will be drawn. Each condition here must match the one guarding that section
            // below, or the scroll area clips rows or leaves blank space. The supply section draws
            // a header (30) and two lines (21 each), which gives its 72. Each single optional line
            // adds `ArmyMiniatureLimit`.
            float contentHeight = 1161f
                + (development.SupplyOrigin(p.Id) > 0 ? 72f : 0f)
                + (development.HasCouncil(p) ? 78f : 0f)
                + (!held && local.Control < 100 ? 48f : 0f)
                + (local.Guard > 0 ? ArmyMiniatureLimit : 0f)
                + (cover.Active ? ArmyMiniatureLimit : 0f)
                + (local.Cover.Landing > 0 ? ArmyMiniatureLimit : 0f)
                + (local.Supply > 0 ? ArmyMiniatureLimit : 0f)
                + ((policyRemaining == 0 && !held) ? 30f : 0f)
                + (job != null ? 84f : 0f);
            // Takes 17 px off the width for the vertical scrollbar only when the estimate is
            // taller than the visible box.
            float contentWidth = contentHeight > box.height ? box.width - 17f : box.width;
            _buildingLedgerScroll = GUI.BeginScrollView(
                box, _buildingLedgerScroll, new Rect(0f, 0f, contentWidth, contentHeight));
            // Inside the scroll view, coordinates are relative to the content rect. `box` is
            // rebuilt at the origin, so `box.x` and the literal 12f offsets used by later buttons
            // line up.
            box = new Rect(0f, 0f, contentWidth, contentHeight);
            float y = box.y + 9f;
            // Draws one label at `y` and moves `y` on. Headers are 26 tall and move 30; normal
            // rows are 18 tall and move 21. Rows that start with one fixed prefix get the wrapping
            // style and header spacing. `_smallL` is set up by `EnsurePaperStyles`, with `_small`
            // as the fallback if it is null.
            void line(string t, bool header = false)
            {
                GUIStyle st = header ? _smallL
                    : (t.StartsWith("该城无法") ? _wrap : _smallL);
                if (st == null) st = _small;
                var rect = new Rect(box.x + 12f, y,
                    box.width - 24f, header || t.StartsWith("该城无法") ? 26f : 18f);
                GUI.Label(rect, t, st);
                y += header || t.StartsWith("该城无法") ? 30f : 21f;
            }
            line("省份账本 · 槽 " + development.UsedSlots(p) + "/"
                + development.Slots(p, nation) + (p.IsCoastal ? " · 沿海" : " · 内陆"), true);
            line("基础税收 " + p.TaxValue.ToString("0.00") + " × 地形 "
                + TerrainMod.Tax(p).ToString("0.00"));
            line("建筑与城市税基 +" + local.BuildingTax.ToString("0.00")
                + " · 科技 ×" + _state.TaxTechnologyFactor(nation.TechMask, nation.TechLevel).ToString("0.00"));
            // The crop bonus counts only outside historical mode, with CropRotation researched and
            // an irrigable province. It is 8% of base production, so a `BaseProduction` of 10
            // shows +0.80, and 0.00 otherwise.
            line("农作改良税基 +" + ((!_state.HistoricalMode
                && TechnologyTree.Has(nation, TechId.CropRotation)
                && ProvinceDevelopment.CanIrrigate(p))
                ? p.BaseProduction * 0.08f : 0f).ToString("0.00"));
            line("人口与困苦 · 税收 ×" + _state.Civilians.TaxFactor(p.Id).ToString("0.00")
                + " / 人力 ×" + _state.Civilians.ManpowerFactor(p.Id).ToString("0.00"));
            line("地方控制 " + local.Control + " / 100 · 税收系数 "
                + local.TaxFactor.ToString("0%"));
            line("战争疲劳税收 ×" + _state.Conflict.TaxFactor(nation.Id).ToString("0.00")
                + " · 全国上缴 " + _state.TreasuryShare(nation).ToString("0.0%"));
            line("上缴国库 " + _state.ProvinceIncome(p, nation, local).ToString("0.00")
                + " · 贸易 +" + _state.Trade.LocalShare(nation, p.Id).ToString("0.00")
                + " · 维护 −" + local.Maintenance.ToString("0.00"));
            line("建筑科研投入 +" + local.Science + " · 人力上限基数 +"
                + local.Manpower + " · 恢复 +" + local.Recovery);
            // Garrison size in thousands. It feeds both the monthly control figure and the +2
            // garrison source below, which is listed only when support is at least 5.
            int support = _state.Armies.Garrison(p.Id);
            line(held ? "叛军控制据点 · 建筑停运，施工暂停"
                : "控制恢复 +" + development.MonthlyControl(p, local, support)
                + "/月 · 驻军 " + support + "k");
            // Lists the recovery sources, adding each part only when it applies or is nonzero. It
            // is shown only while control is below 100 and the province is not held, the same
            // condition the height estimate uses.
            if (!held && local.Control < 100) line("恢复来源 · 基础 +2"
                + (development.HasCouncil(p)
                ? " · 议事会 +" + development.CouncilBonus(p) : "")
                + (support >= 5 ? " · 驻军 +2" : "")
                + (local.ControlRecovery > 0 ? " · 建筑 +" + local.ControlRecovery : "")
                + (TechnologyTree.CivilControlBonus(nation.TechMask) > 0
                ? " · 科技 +" + TechnologyTree.CivilControlBonus(nation.TechMask) : "")
                + (local.Policy != IntegrationPolicy.None
                ? " · 整合 +" + ProvinceDevelopment.PolicyControlBonus(local.Policy) : ""));
            if (!held && local.Control < 100) line("人力贡献 "
                + local.ManpowerFactor.ToString("0%") + " · 普通建筑 60 控制启用");
            line("地方文化 · " + Zh(p.Culture) + " · "
                + (development.HasCouncil(p) ? "已有议事会" : "尚无议事会"));
            int origin = development.SupplyOrigin(p.Id);
            if (origin > 0)
            {
                bool cut = _state.Maritime.SupplyInterrupted(nation, p.Id);
                line("海外补给 · " + _map.ProvLabel(origin)
                    + (cut ? " → 中断" : " → 畅通"), true);
                line(cut ? "驻军依靠本地军粮仓或邻省补给"
                    : "驻军补给源 70 · 可用港口 100");
                // When supply is cut and the province has no active granary, the row says work
                // advances more slowly. Otherwise it says work advances monthly.
                line(cut && development.ActiveLevel(p, nation, BuildingId.Granary) == 0
                    ? "工程每两月推进一月" : "工程按月推进");
            }
            if (development.HasCouncil(p))
            {
                // The petition type decides both the description row and the button label. The
                // same petition value is passed to `AcceptPetition`, so the button acts on what
                // was displayed.
                var petition = development.CouncilPetition(p, nation);
                line("议事会诉求", true);
                string action = null;
                if (petition == ProvinceDevelopment.Petition.Grain)
                {
                    line("储粮 +2（受容量限制） · 困苦 −12");
                    action = "拨粮赈济 · " + _state.Civilians.ReliefCost(p, nation) + " 金";
                }
                else if (petition == ProvinceDevelopment.Petition.Escort)
                {
                    line("商港受封锁 · 调现有舰队前往护航");
                    action = "派遣护航";
                }
                else if (petition == ProvinceDevelopment.Petition.Autonomy)
                {
                    line("24 个月 · 控制恢复 +3/月");
                    action = "准予自治 · 地方税收 −30%";
                }
                else line("暂无诉求");
                // A button is drawn only for petitions that have an action. The no-petition case
                // shows just the text row.
                if (action != null)
                {
                    var actionRect = new Rect(12f, y, contentWidth - 24f, 26f);
                    if (GUI.Button(actionRect, action, _btn))
                        Feed(development.AcceptPetition(p, nation, petition));
                    y += 30f;
                }
            }
            // Founding a council is offered only while the province is not held and has none. The
            // price comes from `CouncilCost` for the nation, and the bonus from `CouncilBonus` for
            // the province.
            if (!held && !development.HasCouncil(p))
            {
                var councilRect = new Rect(12f, y, contentWidth - 24f, 26f);
                if (GUI.Button(councilRect, "设议事会 · " + ProvinceDevelopment.CouncilCost(nation)
                    + " 金 · 控制恢复 +" + development.CouncilBonus(p) + "/月", _btn))
                    Feed(development.FoundCouncil(p, nation));
                y += 30f;
            }
            // Each of the next four optional lines matches one `ArmyMiniatureLimit` term in the
            // height estimate.
            if (local.Guard > 0)
                line("守备额度 +" + local.Guard + "k · 受本国兵力限制");
            if (cover.Active)
                line("防区减伤 · 近战 " + cover.Melee + "% · 远程 " + cover.Ranged + "%");
            if (local.Cover.Landing > 0) line("抗登陆额外减伤 " + local.Cover.Landing
                + "% · 每类最多 " + local.Cover.Limit + "%");
            if (local.Supply > 0) line("军粮仓补给源 " + local.Supply + "/100 · 优先采用更强来源");
            line(policyRemaining > 0
                ? "战后整合 · " + ProvinceDevelopment.PolicyName(local.Policy)
                + " · 剩 " + policyRemaining + " 月"
                : "地方整合 · 减税减轻风险，自治加快恢复");
            // The two integration buttons split the width evenly with a 6 px gap. For a box 400
            // wide, each is (400 − 30) / 2 = 185, and the second starts at 18 + 185 = 203.
            if (policyRemaining == 0 && !held)
            {
                float buttonW = (box.width - 30f) * .5f;
                if (GUI.Button(new Rect(box.x + 12f, y, buttonW, 27f), "减税 12 月", _btn))
                    Feed(development.ApplyIntegration(p, nation, IntegrationPolicy.TaxRelief));
                if (GUI.Button(new Rect(box.x + 18f + buttonW, y, buttonW, 27f), "地方自治 24 月", _btn))
                    Feed(development.ApplyIntegration(p, nation, IntegrationPolicy.Autonomy));
                y += 30f;
            }
            y += 7f;
            line("国家账本 · 国库 " + nation.Treasury.ToString("0.00") + " 金", true);
            line("财政状态 · " + nation.FiscalStatus);
            if (nation.Restructuring)
            {
                line("整顿期间暂停对外赠礼、援助和新造船。可继续建设、接受援助。");
                line("恢复条件：整顿满 6 月，且最近 2 月经常收入足以支付经常开支。");
            }
            else if (nation.MissedPayments > 0)
                line("连续 3 月付不清经常开支会破产，稳定度 −10。足额支付一次即可解除预警。");
            // `baseTax` removes the current tax level's multiplier from non-trade income, so each
            // level's monthly tax can be recomputed. For example, income 130, trade 30 and a
            // multiplier of 1.25 give a base of 80, and a level with multiplier 1.0 then shows
            // 80.00.
            var budget = _state.ProjectResearchResources(nation, nation.TechMask);
            double baseTax = (budget.Income - budget.TradeRevenue) / Nation.TaxMultiplier(nation.Taxation);
            line("全国税制 · " + Nation.TaxName(nation.Taxation)
                + (nation.TaxLockMonths > 0
                    ? " · " + nation.TaxLockMonths + " 个月后可改"
                    : " · 可调整（至少执行 6 个月）"), true);
            // Loops over tax levels 0 to 2 as enum values.
            for (int t = 0; t < 3; t++)
            {
                var level = (Nation.TaxLevel)t;
                double monthly = baseTax * Nation.TaxMultiplier(level);
                line(Nation.TaxName(level) + " · 月税 " + monthly.ToString("0.00")
                    + " 金 · 各省困苦 " + Nation.TaxDistress(level).ToString("+0;-0;0") + "/月");
            }
            float tw = (contentWidth - 36f) / 3f;
            // Saves `GUI.enabled` so the tax buttons can be greyed out while `TaxLockMonths` is
            // above zero, or when the level is already in force. The saved value is put back after
            // the loop so later controls are not disabled.
            bool enabled = GUI.enabled;
            for (int t = 0; t < 3; t++)
            {
                var level = (Nation.TaxLevel)t;
                GUI.enabled = enabled && nation.TaxLockMonths == 0
                    && nation.Taxation != level;
                var taxRect = new Rect(12f + t * (tw + 6f), y, tw, 27f);
                if (GUI.Button(taxRect, Nation.TaxName(level), _btn))
                    Feed(_state.SetNationalTax(nation, level));
            }
            GUI.enabled = enabled;
            y += 32f;
            line("税收 " + (budget.Income - budget.TradeRevenue).ToString("0.00")
                + " · 军费 −" + budget.Expenses.ToString("0.00"));
            // Called only for its `damage` out value. The returned revenue is not used here.
            _state.Trade.Revenue(nation, out double damage);
            line("贸易 +" + budget.TradeRevenue.ToString("0.00")
                + " · 封锁与恢复损失 −" + damage.ToString("0.00"));
            line("货贸 · 购储 −" + nation.GoodsSpent.ToString("0.00")
                + " · 出售 +" + nation.GoodsSold.ToString("0.00")
                + " · 出口税 +" + nation.ExportDuty.ToString("0.00"));
            double wartime = _state.Conflict.Surcharge(nation);
            // Tax lost to war weariness is non-trade income times (1 / factor − 1). Income 90 at a
            // factor of 0.9 gives 90 × 0.111… = 10.00.
            double taxLoss = (budget.Income - budget.TradeRevenue)
                * (1f / _state.Conflict.TaxFactor(nation.Id) - 1f);
            line("战时开支 −" + wartime.ToString("0.00")
                + " · 疲劳税收损失 −" + taxLoss.ToString("0.00"));
            line("建筑维护 −" + budget.Maintenance.ToString("0.00")
                + " · 按当前条件预计月净入 " + _state.OperatingNet(nation,
                budget.Income, budget.Expenses, budget.Maintenance).ToString("+0.00;-0.00;0.00"));
            line("本月施工 −" + nation.ConstructionSpent.ToString("0.00")
                + " · 退款 +" + nation.ConstructionRefunds.ToString("0.00"));
            line("本月地方事务 −" + nation.ReliefSpent.ToString("0.00") + " 金");
            line("民生困苦 · 全国人力恢复 ×" + _state.Civilians.RecoveryFactor(nation).ToString("0.00"));
            if (nation.InfluenceSpent > 0)
                line("列强使团支出 −" + nation.InfluenceSpent.ToString("0.00"));
            line("本月礼金　收入 +" + nation.GiftsReceived.ToString("0.00")
                + "　支出 −" + nation.GiftsPaid.ToString("0.00"));
            line("本月援助　收入 +" + nation.AidReceived.ToString("0.00")
                + "　支出 −" + nation.AidPaid.ToString("0.00"));
            int aidBalance = _state.Diplomacy.ExpectedAidBalance(nation.Id);
            line("下月援助承诺净额 " + aidBalance.ToString("+0;-0;0")
                + " 金（按足额履约）");
            if (nation.HasOperatingStatement)
            {
                line("本月经常收支实际入账 "
                    + nation.OperatingCash.ToString("+0.00;-0.00;0.00") + " 金");
                // The 0.005 threshold hides shortfalls and other changes that round to 0.00.
                if (nation.BudgetShortfall > .005)
                    line("本月未支付缺口 " + nation.BudgetShortfall.ToString("0.00")
                        + " 金（国库耗尽）");
            }
            line("本月科研 −" + nation.ResearchSpent.ToString("0.00")
                + " · 征兵 −" + nation.RecruitmentSpent.ToString("0.00")
                + " · 造船 −" + nation.ShipbuildingSpent.ToString("0.00"));
            if (nation.HasOperatingStatement && Math.Abs(nation.OtherCash) >= .005)
                line("其他国库变动 " + nation.OtherCash.ToString("+0.00;-0.00;0.00") + " 金");
            line("月初国库 " + nation.OpeningTreasury.ToString("0.00") + " 金");
            line("本月国库变化 " + (nation.Treasury - nation.OpeningTreasury)
                .ToString("+0.00;-0.00;0.00"));
            if (_state.Armies.Called > 0)
                line("动员期间 · 税收与产粮 ×" + _state.Armies.Labour(nation, 0).ToString("0.000"));
            line("全国科研 +" + TechnologyTree.ResearchSpeedBonus(nation)
                + "% · 人力 " + nation.Manpower + "/" + budget.ManpowerMax);
            line("人力月恢复 +" + _state.MonthlyManpowerRecovery(nation,
                budget, nation.TechMask) + " · 民生科技加成 "
                + (TechnologyTree.ManpowerRecoveryFactor(nation.TechMask) - 1f)
                .ToString("+0%;-0%;0%"));
            // The in-progress section comes last. Its cancel button does not move `y`, because
            // nothing is drawn after it.
            if (job != null)
            {
                y += 7f;
                line("施工中 · " + ProvinceDevelopment.Buildings[job.building].Name
                    + " Lv." + job.level, true);
                var building = ProvinceDevelopment.Buildings[job.building];
                // `&&` binds tighter than `||`. The work pauses when the province is held, or when
                // the level is above 2 and control is under that level's minimum. Levels 1 and 2
                // are never paused for low control.
                bool paused = held || job.level > 2
                    && local.Control < building.MinimumControl(job.level);
                line("已付 " + job.cost + " 金 · 剩 " + job.remaining + " 月 · "
                    + (paused ? "施工暂停" : BuildingDate(
                        development.ConstructionMonths(p, nation, job.remaining))));
                if (GUI.Button(new Rect(box.x + 12f, y, box.width - 24f, 29f),
                    "取消工程 · 退 " + ProvinceDevelopment.Refund(job) + " 金", _btn))
                    Feed(development.Cancel(nation, p));
            }
            // Closes the scroll view opened above. `BeginScrollView` and `EndScrollView` must stay
            // paired on every path through the method.
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws category tabs, then a scroll list of building cards, each 104 tall and spaced 109
        /// apart. Filter 0 shows every building; filter t shows category t − 1.
        /// </summary>
        void DrawBuildingCatalog(Province p, Nation nation,
            ProvinceDevelopment.LocalEconomy local, S_Construction job, Rect box)
        {
            ProvinceDevelopment development = _state.Development;
            float tabW = box.width / BuildingTabs.Length;
            for (int t = 0; t < BuildingTabs.Length; t++)
            {
                var rect = new Rect(box.x + t * tabW, box.y, tabW - 4f, 27f);
                if (GUI.Button(rect, BuildingTabs[t],
                    _buildingFilter == t ? _selectedTab : _btn))
                {
                    _buildingFilter = t;
                    // Resets the list scroll when the tab changes, so a short category does not
                    // open scrolled past its end.
                    _buildingScroll = Vector2.zero;
                }
                // The brass underline is filled only during Repaint, since layout events draw
                // nothing.
                if (_buildingFilter == t && Event.current.type == EventType.Repaint)
                {
                    UiTheme.Fill(new Rect(rect.x + 3f, rect.yMax - 3f, rect.width - 6f, 2f),
                        UiTheme.Brass);
                }
            }
            // Counts the buildings the filter lets through so the content height is exactly
            // `visible` × 109. The drawing loop below must use the same filter test.
            int visible = 0;
            foreach (var item in ProvinceDevelopment.Buildings)
                if (_buildingFilter == 0 || _buildingFilter == (int)item.Category + 1) visible++;
            var panel = new Rect(box.x, box.y + 34f, box.width,
                box.height - 34f);
            // Always reserves 18 px for the vertical scrollbar, whether or not it appears.
            float contentW = panel.width - 18f;
            _buildingScroll = GUI.BeginScrollView(panel, _buildingScroll,
                new Rect(0f, 0f, contentW, visible * 109f), false, false, GUI.skin.horizontalScrollbar,
                GUI.skin.verticalScrollbar);
            float top = 0f;
            foreach (var item in ProvinceDevelopment.Buildings)
            {
                if (_buildingFilter != 0 && _buildingFilter != (int)item.Category + 1) continue;
                GUI.Box(new Rect(0f, top, contentW, 104f), "", _small);
                int level = development.Level(p, item.Id);
                bool building = job != null && job.building == (int)item.Id;
                int active = development.ActiveLevel(p, nation, item.Id);
                // State text: unbuilt, running at full level, running at a reduced active level,
                // or stopped when the active level is 0.
                string state = level == 0 ? "未建" : "Lv." + level + "/" + item.MaxLevel
                    + (active == level ? " 运作中"
                    : (active > 0 ? " 按 Lv." + active + " 运作" : " 停用"));
                if (building) state += " · 施工 " + job.remaining + "/" + job.duration + " 月";
                // The action column is 27% of the width, capped at 125. The text column gets the
                // rest minus 24 px of margins.
                float actionW = Mathf.Min(125f, contentW * .27f);
                float textW = contentW - actionW - 24f;
                EconomyLine(new Rect(9f, top + 3f, textW, 21f),
                    item.Name + " · " + state, _smallL);
                EconomyLine(new Rect(9f, top + 24f, textW, 20f),
                    active > 0 ? "当前 · " + item.EffectAt(active) : item.Effect, _smallL);
                // A null reason means the next level can be started now. Both the net income
                // figure and the build button depend on it.
                string issue = development.BlockReason(nation, p, item);
                if (level < item.MaxLevel)
                {
                    int next = level + 1;
                    ProvinceDevelopment.Tier tier = item.At(next);
                    TechId? missing = ProvinceDevelopment.MissingTechnology(item, next, nation.TechMask);
                    var planned = development.Economy(p, nation.TechMask, item.Id);
                    // Compares the province's income after the next level with its income now,
                    // then subtracts the extra maintenance. For example, income moving from 5.00
                    // to 6.20 with maintenance from 0.50 to 0.80 shows +0.90.
                    double net = _state.ProvinceIncome(p, nation, planned) - _state.ProvinceIncome(p, nation, local)
                        - (planned.Maintenance - local.Maintenance);
                    EconomyLine(new Rect(9f, top + 45f, textW, 21f), "Lv." + next + " · " + item.EffectAt(next), _smallL);
                    EconomyLine(new Rect(9f, top + 65f, textW, 21f),
                        tier.Price + " 金 / " + tier.Months + " 月 · 维护 +" + (tier.Upkeep - item.At(level).Upkeep).ToString("0.00")
                        + (issue == null ? " · 净入 " + net.ToString("+0.00;-0.00;0.00") : ""), _smallL);
                    EconomyLine(new Rect(9f, top + 84f, textW, 17f),
                        TechnologyTree.Get(tier.Required).Name + " · 控制 ≥"
                        + item.MinimumControl(next) + " · "
                        + (level == 0 ? "占 1 槽" : "沿用原槽"), _smallL);
                    var actionRect = new Rect(contentW - actionW - 8f, top + 7f, actionW, 25f);
                    // Three outcomes: start or upgrade when nothing blocks it; a link to the
                    // technology screen when a technology is missing and nothing is under
                    // construction; otherwise the block reason, or a construction notice, as
                    // wrapped text.
                    if (issue == null)
                    {
                        if (GUI.Button(actionRect, level == 0 ? "修建" : "升级", _btn))
                            Feed(development.Start(nation, p, item));
                        EconomyLine(new Rect(actionRect.x, top + 40f, actionRect.width, 21f),
                            BuildingDate(development.ConstructionMonths(p, nation,
                            item.Duration(next))), _small);
                    }
                    else if (missing is TechId tech && !building)
                    {
                        if (GUI.Button(actionRect, "查看科技", _btn))
                        {
                            // Opens only the technology panel, then scrolls it to the missing
                            // technology.
                            OpenOnly("tech");
                            FocusTech(tech);
                        }
                        EconomyLine(new Rect(actionRect.x, top + 40f, actionRect.width, 21f), "需解锁", _small);
                    }
                    else GUI.Label(new Rect(actionRect.x, top + 11f, actionRect.width, 59f),
                        building ? "施工中" : issue, _wrap);
                }
                else EconomyLine(new Rect(contentW - actionW - 8f, top + 21f, actionW, 24f),
                    "满级", _small);
                top += 109f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Adds `months` to the current total month count and formats the resulting in-game year
        /// and month.
        /// </summary>
        string BuildingDate(int months)
        {
            var at = new GameTime { TotalMonths = _state.Time.TotalMonths + months };
            return at.Year + " 年 " + at.Month + " 月";
        }

        /// <summary>
        /// Shortens `text` with `FitToWidth` so it stays within the rect's width.
        /// </summary>
        void EconomyLine(Rect rect, string text, GUIStyle style)
        {
            GUI.Label(rect, FitToWidth(style, text, rect.width), style);
        }

        /// <summary>
        /// Clearing `_ties` makes the next `DrawTies` reload the list at once instead of waiting
        /// out the one-second refresh. Focus and page reset because they belonged to the old root.
        /// </summary>
        void SetTiesRoot(string tag)
        {
            _tiesRoot = tag;
            _tiesFocus = null;
            _tiesPage = 0;
            _ties = null;
        }

        /// <summary>
        /// Draws a line as a stretched white texture. It rotates `GUI.matrix` around `a` by the
        /// angle of `b − a` and draws a horizontal strip `thickness` tall, centred on `a.y`, as
        /// long as the distance between the points. From (0,0) to (0,10) that is a 90° turn and a
        /// strip 10 long. The matrix and colour are restored afterwards, and nothing is drawn
        /// outside Repaint.
        /// </summary>
        static void TieLine(Vector2 a, Vector2 b, Color color, float thickness)
        {
            if (Event.current.type != EventType.Repaint) return;
            Matrix4x4 matrix = GUI.matrix;
            Color old = GUI.color;
            Vector2 d = b - a;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            GUI.color = color;
            GUI.DrawTexture(new Rect(a.x, a.y - thickness / 2f, d.magnitude, thickness), Texture2D.whiteTexture);
            GUI.color = old;
            GUI.matrix = matrix;
        }

        /// <summary>
        /// Shows the current root nation in the centre and up to six tie nodes around it, one page
        /// at a time, with a detail area and actions for the focused tie.
        /// </summary>
        void DrawTies()
        {
            Nation player = _state.Player;
            // With no player nation, the panel closes itself.
            if (player == null) { _tiesOpen = false; return; }
            // When the root nation no longer exists or is not alive, the view falls back to the
            // player.
            if (_map.GetNation(_tiesRoot)?.IsAlive != true) SetTiesRoot(player.Id);
            // Reloads the ties when the cache is empty and otherwise once per second. It uses
            // unscaled time, so refreshes continue while game time is paused or slowed.
            if (_ties == null || Time.unscaledTime >= _tiesRefresh)
            {
                _ties = DiplomaticTie.ListFor(_state, _tiesRoot);
                _tiesRefresh = Time.unscaledTime + 1f;
            }
            // Page count is the ceiling of count / 6, with at least 1, so 13 ties give 3 pages and
            // 0 ties give 1. The page is clamped afterwards in case the list shrank on refresh.
            int pages = Mathf.Max(1, (_ties.Count + 5) / 6);
            _tiesPage = Mathf.Clamp(_tiesPage, 0, pages - 1);
            float width = Mathf.Min(Screen.width - 24, 914);
            float height = Mathf.Min(Screen.height - 24, 530);
            var modal = new Rect((Screen.width - width) / 2f,
                (Screen.height - height) / 2f, width, height);
            // Records the modal rect and marks it as hovered so other input code can treat the
            // area as covered.
            _modalRect = modal;
            MarkHover(modal);
            GUI.Box(modal, "", _panel);
            float x = modal.x + 16f, y = modal.y + 12f, right = modal.xMax - 16f;
            GUI.Label(new Rect(x, y, 240f, 30f), "外交关系图", _title);
            // Each of these buttons returns at once after changing the root or closing the panel,
            // so nothing below draws that frame.
            if (GUI.Button(new Rect(right - 274f, y, 88f, 30f), "回到本国", _btn))
            {
                SetTiesRoot(player.Id);
                return;
            }
            if (GUI.Button(new Rect(right - 178f, y, 90f, 30f), "返回外交", _btn))
            {
                _tiesOpen = false;
                return;
            }
            if (GUI.Button(new Rect(right - 80f, y, 80f, 30f), "关闭", _btn))
            {
                _tiesOpen = false;
                CloseAllPanels();
                return;
            }
            var root = new Rect(modal.center.x - 102f, y + 162f, 204f, 70f);
            int start = _tiesPage * 6;
            int count = Mathf.Min(6, _ties.Count - start);
            var diplomacy = _state.Diplomacy;
            // Keeps the focus on the visible page. When the focused tag is not among this page's
            // entries, the page's first entry takes the focus.
            if (count > 0 && _ties.FindIndex(start, count, item => item.Tag == _tiesFocus) < 0)
                _tiesFocus = _ties[start].Tag;
            float nodeWidth = Mathf.Min(240f, width * .29f);
            // Six fixed slots in two columns by three rows around the root. Index 5 and above all
            // use the bottom-right slot.
            Rect NodeRect(int item)
            {
                float cx = modal.center.x, cy = root.center.y, k = nodeWidth / 2f + 3f;
                return item switch
                {
                    0 => new Rect(cx - k - nodeWidth, cy - 95f, nodeWidth, 44f),
                    1 => new Rect(cx + k, cy - 95f, nodeWidth, 44f),
                    2 => new Rect(cx - k - nodeWidth, cy - 22f, nodeWidth, 44f),
                    3 => new Rect(cx + k, cy - 22f, nodeWidth, 44f),
                    4 => new Rect(cx - k - nodeWidth, cy + 51f, nodeWidth, 44f),
                    _ => new Rect(cx + k, cy + 51f, nodeWidth, 44f),
                };
            }
            // Connector lines are drawn before the root and node boxes, so the boxes paint over
            // them. The focused tie's line is twice as thick.
            for (int item = 0; item < count; item++)
            {
                DiplomaticTie relation = _ties[start + item];
                TieLine(root.center, NodeRect(item).center, TieColors[relation.Priority],
                    relation.Tag == _tiesFocus ? 4f : 2f);
            }
            GUI.Box(root, "", _panel);
            DrawFlag(new Rect(root.center.x - 17f, root.y + 6f, 34f, 23f),
                _tiesRoot, _map.GetNation(_tiesRoot));
            var rootLabel = new GUIStyle(_smallL) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(root.x, root.y + 32f, root.width, 30f), diplomacy.Name(_tiesRoot), rootLabel);
            for (int item = 0; item < count; item++)
            {
                DiplomaticTie relation = _ties[start + item];
                var rect = NodeRect(item);
                if (GUI.Button(rect, diplomacy.Name(relation.Tag) + "\n" + relation.Title,
                    relation.Tag == _tiesFocus ? _selectedTab : _btn))
                    _tiesFocus = relation.Tag;
                TieLine(new Vector2(rect.x + 3f, rect.y + 3f),
                    new Vector2(rect.x + 3f, rect.yMax - 3f), TieColors[relation.Priority], 4f);
            }
            GUI.Label(new Rect(root.x - 24f, root.yMax + 12f, 252f, 26f),
                "第 " + (_tiesPage + 1) + " / " + pages + " 页 · " + _ties.Count + " 国", rootLabel);
            if (pages > 1)
            {
                // Previous and next wrap around, so going back from page 1 lands on the last page.
                if (GUI.Button(new Rect(root.x, root.yMax + 43f, 95f, 29f), "上一页", _btn))
                    _tiesPage = (_tiesPage + pages - 1) % pages;
                if (GUI.Button(new Rect(root.xMax - 95f, root.yMax + 43f, 95f, 29f), "下一页", _btn))
                    _tiesPage = (_tiesPage + 1) % pages;
            }
            UiTheme.BrassRule(new Rect(x, y + 352f, width - 32f, 2f));
            // With no ties there is nothing to focus, so the method returns before looking up the
            // focused entry.
            if (count == 0)
            {
                GUI.Label(new Rect(x, y + 370f, 440f, 26f), "暂无往来国家", _smallL);
                return;
            }
            // `_tiesFocus` is always on this page here. Either the check above set it, or a node
            // click set it to a listed tag.
            DiplomaticTie focus = _ties.Find(item => item.Tag == _tiesFocus);
            GUI.Label(new Rect(x, y + 362f, width - 32f, ArmyMarkerHeight),
                diplomacy.Name(_tiesRoot) + "  与  " + diplomacy.Name(focus.Tag)
                + "     关系 " + diplomacy.GetRelation(_tiesRoot, focus.Tag).ToString("+0;-0;0"), _smallL);
            GUI.Label(new Rect(x, y + 394f, width - 32f, 52f), focus.Details,
                new GUIStyle(_smallL) { wordWrap = true, alignment = TextAnchor.UpperLeft });
            float actionY = modal.yMax - 50f;
            if (GUI.Button(new Rect(x, actionY, 144f, 34f), "以该国为中心", _btn))
            {
                SetTiesRoot(focus.Tag);
                return;
            }
            if (GUI.Button(new Rect(x + 154f, actionY, 118f, 34f), "地图定位", _btn))
            {
                _tiesOpen = false;
                JumpPlace(new MapPlaceSearch.Hit { NationId = focus.Tag });
                return;
            }
            // The negotiation button is hidden when the focus is the player's own nation. Choosing
            // it selects that nation for the diplomacy panel, resets that panel's scroll and
            // closes the ties view.
            if (focus.Tag != player.Id && GUI.Button(new Rect(right - 162f, actionY, 162f, 34f),
                "与该国交涉", _btn))
            {
                _selNationId = focus.Tag;
                diploScroll = Vector2.zero;
                _tiesOpen = false;
            }
        }
    }
}

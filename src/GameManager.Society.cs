/*
 * Draws the IMGUI panels for one province or nation: petitions, social classes, population and
 * food, reforms, the yearly report, the trade-charter preview, and conflict markers and helpers.
 * Each method reads state from _state (Civilians, Conflict, Annual, Maritime) and lays out labels
 * and buttons with running y offsets. Buttons call the state methods that make the change and pass
 * their result to Feed. Disabled buttons are drawn by saving GUI.enabled, narrowing it, then
 * restoring it, so an outer disabled state is never overridden. DrawSocialClasses calls
 * DrawPetition first, which shrinks the shared box so the class list starts below it, and the
 * annual report reuses FocusConflictProvince to jump to provinces.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Draws the petition block at the top of box and then moves box.yMin past it. Its height
        /// varies: 25 for the header, plus 24 and 31 when a request is open, plus 44 when there is
        /// a receipt.
        /// </summary>
        private void DrawPetition(Province p, Nation n, ref Rect box)
        {
            // Snapshot holds the stored civilian state for the province, and Petition gives this
            // nation's current request there (None when there is nothing to answer).
            var world = _state.Civilians; var c = world.Snapshot(p.Id); var r = world.Petition(p, n);
            float x = box.x + 10, w = box.width - 20, y = box.y;
            // A nonzero petitionKind means an accepted petition is still running, and the header
            // shows the months left as start + 3 − now; for example start 40 and now 41 gives 2.
            // Otherwise the header names the request by indexing RequestNames with its enum value.
            string head = c.petitionKind != 0
                ? $"履约中 · 余 {c.petitionStart + 3 - _state.Time.TotalMonths} 月"
                : CivilianSystem.RequestNames[(int)r];
            EconomyLine(new Rect(x, y, w, 24), "地方请愿 · " + head, _paperHeading); y += 25;
            if (r != CivilianSystem.Request.None)
            {
                bool grain = r == CivilianSystem.Request.Grain;
                string check = grain
                    ? "连续三月，每月最多交付 1 粮，每单位支持 +3"
                    : r == CivilianSystem.Request.Tax
                        ? "三个月本省税基 −20%，每月商人支持 +3"
                        : "三个月暂停本省招募，每月军户支持 +3";
                EconomyLine(new Rect(x, y, w, 23), check, _paperBody); y += 24;
                // Grain requests get three columns (open reserves, buy abroad, decline) and other
                // requests get two, so a column is w/3 or w/2 wide; decline is always placed in
                // the last column at x + w − third.
                float third = w / (grain ? 3 : 2);
                // The fourth argument of Answer is a source province id, where 0 means local
                // reserves; the last argument true means the petition is refused.
                if (GUI.Button(new Rect(x, y, third - 4, 27), grain ? $"开仓 · 储备 {c.reserve:0.#}" : "批准请愿", _btn))
                    Feed(world.Answer(p, n, r, 0, false));
                if (grain)
                {
                    // GrainPartner returns 0 when no foreign source exists, and the purchase
                    // button is then disabled and labelled accordingly.
                    int partner = world.GrainPartner(p, n); bool wasOn = GUI.enabled;
                    GUI.enabled = wasOn && partner != 0;
                    if (GUI.Button(new Rect(x + third, y, third - 4, 27), partner == 0 ? "无国外粮源" : "采购 · " + _map.ProvLabel(partner), _btn)) Feed(world.Answer(p, n, r, partner, false));
                    GUI.enabled = wasOn;
                }
                if (GUI.Button(new Rect(x + w - third, y, third - 4, 27), "婉拒", _btn)) Feed(world.Answer(p, n, r, 0, true));
                y += 31;
            }
            if (!string.IsNullOrEmpty(c.petitionReceipt))
            { GUI.Label(new Rect(x, y, w, 43), c.petitionReceipt, _paperBody); y += 44; }
            // Setting yMin rather than y also shrinks the height, so the bottom edge of the
            // caller's box stays where it was.
            box.yMin = y + 4;
        }

        /// <summary>
        /// Scroll content is a fixed 450 px tall, and coordinates inside it are relative to the
        /// content origin. _draftLaw keeps the selected law between frames.
        /// </summary>
        private void DrawReforms(Nation n, Rect box)
        {
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            var inner = new Rect(box.x + 8, box.y + 8, box.width - 16, box.height - 16);
            float width = inner.width - 18;
            void Line(float y, string msg) => EconomyLine(new Rect(7, y, width - 14, 25), msg, _paperBody);
            _reformScroll = GUI.BeginScrollView(inner, _reformScroll, new Rect(0, 0, width, 450));
            _draftLaw = GUI.Toolbar(new Rect(4, 0, width - 8, 28), _draftLaw, CivicReforms.Names);
            int law = _draftLaw;
            // After a law has passed, the compromise toggle is disabled and shows the stored bit
            // for that law in CompromiseMask; before that it shows the draft flag _concession.
            bool passed = CivicReforms.Passed(n, law), wasOn = GUI.enabled; GUI.enabled = wasOn && !passed;
            bool applied = passed ? (n.CompromiseMask & (1 << law)) != 0 : _concession;
            if (GUI.Button(new Rect(4, 36, width - 8, 29), applied ? "已加入地方让步 · 施行费 +6 金" : "原案 · 点击加入地方让步（+6 金）", applied ? _selectedTab : _btn))
                _concession = applied = !applied;
            GUI.enabled = wasOn;
            // Law 0 changes the national export-tax ceiling and any other law changes granary
            // capacity; the compromise alters the figures (8 to 12 percent, 2 to 1 unit).
            Line(70, law == 0 ? $"全国出口税率上限降至 {(applied ? 12 : 8)}% · 较低税率继续适用" : $"每省粮仓容量增加 {(applied ? 1 : 2)} 单位");
            Line(98, "全国忠诚每月向本阶级在各省的加权支持度靠近 1 点，已立法条款修正目标。");
            Line(128, passed ? "已立法 · 以下列出各阶级当前态度" : "表决值 = 全国忠诚 + 条款倾向。达到 50 为赞成，六席中四席可通过。");
            // Each class index is cast straight to SocialClass, so the enum order has to match
            // ClassNames. A vote value of 50 or more counts as in favour.
            for (int i = 0; i < CivilianSystem.ClassNames.Length; i++)
            {
                var social = (SocialClass)i; float loyalty = n.Loyalty.Support(social), value = CivicReforms.Vote(n, law, social, applied);
                Line(163 + i * 28, $"{CivilianSystem.ClassNames[i]}　忠诚 {loyalty:0.0}　表决 {value:0.0}　{(value >= 50 ? "赞成" : "反对")}");
            }
            // Blocker returns null when the vote may go ahead; that null both prints the ready
            // text and enables the pass button below.
            string blocker = CivicReforms.Blocker(_state, n, law, applied);
            Line(338, $"{CivicReforms.Votes(n, law, applied)}/6 赞成 · 施行费 {CivicReforms.Cost(law, applied)} 金 · {blocker ?? "可表决"}");
            var required = CivicReforms.Requires[law];
            // Opens only the tech panel and focuses the technology that this law requires.
            if (GUI.Button(new Rect(4, 380, width * .53f - 6, 32), TechnologyTree.Get(required).Name + " · 科技", _btn)) { OpenOnly("tech"); FocusTech(required); }
            GUI.enabled = wasOn && blocker == null;
            if (GUI.Button(new Rect(width * .53f, 380, width * .47f - 4, 32), "表决并施行", _btn)) Feed(CivicReforms.Pass(_state, n, law, applied));
            // Enabled state is restored before EndScrollView closes the scroll view opened above.
            GUI.enabled = wasOn; GUI.EndScrollView();
        }

        /// <summary>
        /// Renders the yearly report only when it belongs to this nation and has content; otherwise
        /// it prints one placeholder line and returns.
        /// </summary>
        private void DrawAnnual(Nation n, Rect box)
        {
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            var r = _state.Annual; float x = box.x + 12, w = box.width - 24, y = box.y + 12;
            // Each line advances y by 34 whatever ArmyMarkerHeight is.
            void Line(string msg) { EconomyLine(new Rect(x, y, w, ArmyMarkerHeight), msg, _paperBody); y += 34; }
            if (r.owner != n.Id || !r.hasReport) { Line("年度国情报告 · 次年一月可查看本年记录"); return; }
            Line($"{n.NameZh} · {r.year} 年国情报告 · {r.fromMonth} 至 12 月");
            // The three-section formats print a sign for positive and negative values and a bare 0
            // for zero; for example cash 3.456 prints +3.46 and −2 prints −2.00.
            Line($"国库 {r.cash:+0.00;-0.00;0} 金　人力 {r.man:+0;-0;0}");
            Line($"领土 {r.land:+0;-0;0} 省　稳定度 {r.stability:+0.0;-0.0;0}");
            Line("年度要事");
            foreach (var item in r.highlights)
            {
                if (GUI.Button(new Rect(x, y, w, 30), item.text, _btn))
                {
                    // Clicks are routed by what the highlight carries. A tech index of 0 or more
                    // opens that tech. Otherwise a nonzero province centres the map on it, and a
                    // trade item in one of this nation's provinces also opens the development
                    // routes page with the trade ledger and local receipts shown. Any other item
                    // selects the treasury page.
                    if (item.tech >= 0) { OpenOnly("tech"); FocusTech((TechId)item.tech); }
                    else if (item.province != 0) { FocusConflictProvince(item.province); if (item.trade && _map.GetProvinceById(item.province)?.OwnerId == n.Id) { OpenDevelopment(); _developmentPage = DevelopmentPage.Routes; _showTradeLedger = _localReceipts = true; } }
                    else _developmentPage = DevelopmentPage.Treasury;
                }
                y += 36;
            }
        }

        private void DrawCharterPreview(Nation home, Nation partner)
        {
            // A missing nation clears _charterReview, which closes the preview.
            if (home == null || partner == null) { _charterReview = null; return; }
            // The modal is centred and at most 680×322, shrunk to keep 12 px side margins and 35
            // px above and below on small screens. _modalRect and MarkHover register its area.
            float width = Mathf.Min(680, Screen.width - 24), height = Mathf.Min(322, Screen.height - 70);
            var r = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            _modalRect = r; MarkHover(r); GUI.Box(r, "", _panel); float x = r.x + 14, y = r.y + 12;
            void Line(string msg) { GUI.Label(new Rect(x, y, width - 28, 28), FitToWidth(_smallL, msg, width - 28), _smallL); y += 30; }
            GUI.Label(new Rect(x, y, width - 28, 30), "通商特许 · " + partner.NameZh, _title); y += 38;
            Line("须有商贸条约，关系达到 60 或已结盟 · 双边出口税上限 5% · 最长 36 个月");
            Line("按每 100 金货值估算 · 运费按实际路线另计");
            for (int i = 0; i < RegionalTrade.GoodNames.Length; i++)
            {
                var good = (RegionalTrade.Good)i;
                // Rate without the flag gives the current export tax and Rate with true gives the
                // charter rate, so each row shows both directions as now → under charter.
                int homeNow = RegionalTrade.Rate(home, good, false), partnerNow = RegionalTrade.Rate(partner, good, false);
                Line($"{RegionalTrade.GoodNames[i]}　我国出口税 {homeNow} → {RegionalTrade.Rate(home, good, true)} 金　对方出口税 {partnerNow} → {RegionalTrade.Rate(partner, good, true)} 金");
            }
            Line("买方少付的税等于出口国少收的关税。每交付 1 单位，两端商人支持各 +1。");
            if (GUI.Button(new Rect(x, r.yMax - 43, 108, 31), "返回", _btn)) _charterReview = null;
            // Signing sends a Charter proposal through Maritime.Propose, feeds the result and
            // closes the preview whatever the outcome.
            if (GUI.Button(new Rect(r.xMax - 142, r.yMax - 43, 128, 31), "签署特许", _btn)) { Feed(_state.Maritime.Propose(home, partner, MaritimeTreatyKind.Charter)); _charterReview = null; }
        }

        private void DrawCivilianPanel(Province p, Nation nation, Rect box)
        {
            EnsurePaperStyles();
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            var world = _state.Civilians;
            var c = world.Snapshot(p.Id);
            var inputs = world.Preview(p, nation);
            // The scroll view leaves 80 px at the bottom for the relief line and buttons, which
            // are drawn after EndScrollView so they stay fixed.
            var scroll = new Rect(box.x + 4, box.y + 4, box.width - 8, box.height - 80);
            // Content height is 830 plus 27 per faith-community row.
            float communityRows = 830 + 27 * (c.communities?.Length ?? 0);
            float width = scroll.width - 20;
            _civilianScroll = GUI.BeginScrollView(scroll, _civilianScroll,
                new Rect(0, 0, width, communityRows));
            float y = 5;
            // Title rows are 31 tall but advance y by 30, and body rows advance 27.
            void Line(string text, bool title = false)
            {
                GUI.Label(new Rect(0, y, width, title ? 31 : 27),
                    FitToWidth(title ? _paperHeading : _paperBody, text, width),
                    title ? _paperHeading : _paperBody);
                y += title ? 30 : 27;
            }
            Line("人口与生活 · 开局人口指数 = 100", true);
            Line($"当前人口 {c.population:0.0} · 上月变化 {c.populationChange:+0.00;-0.00;0.00}");
            // Natural change is derived as total change minus migration; for example a change of
            // +0.50 with +0.20 migration gives +0.30.
            Line($"自然变化 {c.populationChange - c.migration:+0.00;-0.00;0.00} · 净迁入 {c.migration:+0.00;-0.00;0.00}");
            Line("围困、缺粮或困苦 ≥45 时，人口迁往国内有余粮的邻省");
            // CityTier is 1-based, so it indexes CityNames with tier − 1. The city tax-base bonus
            // is (tier − 1) × 0.025, so tier 1 adds 0 and tier 3 adds 0.050.
            Line($"{CivilianSystem.CityNames[world.CityTier(p) - 1]} · 城市发展 {world.UrbanScore(p):0.0} · 城镇 6 / 城市 11 / 大都会 18", true);
            Line("发展度 + 每座完工建筑 2 + 人口增幅 ×0.2 − 困苦 ×0.06");
            Line($"城市月税基 +{(world.CityTier(p) - 1) * .025f:0.000} · {CivilianSystem.GovernorNames[(int)world.Office(p.Id)]}");
            Line($"民生困苦 {c.distress:0}/100 · 叛乱月增量 +{world.Unrest(p.Id):0.00}");
            Line($"税收系数 ×{world.TaxFactor(p.Id):0.00} · 人力上限系数 ×{world.ManpowerFactor(p.Id):0.00}");
            // The home faith share is 100 minus every community share; for example communities of
            // 10 and 5.5 leave 84.5.
            float homeShare = 100f;
            if (c.communities != null) foreach (var community in c.communities) homeShare -= community.share;
            Line(string.IsNullOrWhiteSpace(p.Religion)
                ? "地方信仰 · 缺少资料"
                : $"地方信仰 · {Zh(p.Religion)} {homeShare:0.##}%　｜　安置压力 +{c.integration:0.00}（已计入叛乱）", true);
            if (c.communities != null)
                foreach (var community in c.communities)
                {
                    var origin = _state.Map.GetProvinceById(community.origin);
                    // Falls back to Name when NameZh is empty; if the origin province is not
                    // found, from is null and prints as empty.
                    string from = string.IsNullOrEmpty(origin?.NameZh) ? origin?.Name : origin.NameZh;
                    long age = _state.Time.TotalMonths - community.month;
                    Line($"{Zh(community.religion)} {community.share:0.##}% · 最近{(community.migration ? "迁入" : "通商")}来自{from} · {(age == 0 ? "本月" : age + "个月前")}");
                }
            // Integration relief per month is 0.05 + 0.02 × Services; for example Services 3 gives
            // 0.11.
            Line($"异地信仰随迁入和到货传播，合计上限 45% · 安置压力每月缓解 {0.05f + 0.02f * inputs.Services:0.00}");
            Line("粮食账本 · 1 单位供开局人口食用 1 月", true);
            Line($"储粮 {c.grain:0.00} / 容量 {inputs.Capacity:0.0}");
            Line($"当前月产粮预测 {inputs.Production:0.00} · 月消耗 {inputs.Consumption:0.00}");
            // Adviser lines appear only while that adviser is serving this nation, and occupation
            // of the province suspends the bonus text.
            if (world.Serving(nation, "song_wanganshi"))
                Line(_state.Conflict.IsHeld(p.Id) ? "王安石 · 占领期间水利加成暂停"
                    : ProvinceDevelopment.CanIrrigate(p) ? "王安石 · 产粮预测已计入水利增产 10%"
                    : "王安石 · 本省地形不适合灌溉");
            if (world.Serving(nation, "tang_duyou"))
                Line(_state.Conflict.IsHeld(p.Id) ? "杜佑 · 占领期间治理加成暂停"
                    : _state.Development.ActiveLevel(p, nation, BuildingId.Office) > 0 ? "杜佑 · 行政署协同，公共服务 +2" : "杜佑 · 公共服务 +1，启用行政署可再 +1");
            if (CivilianSystem.QanatYield(p, nation.TechMask) > 0)
                Line("坎儿井灌溉 · 月产粮基数 +0.22");
            if (CivilianSystem.RationFactor(p, nation.TechMask) < 1)
                Line("水力磨坊 · 本省口粮消耗 −10%");
            Line(c.lastMonth == 0 ? "国内调拨将在下次月度结算后显示"
                : $"上月调拨 {c.transfer:+0.00;-0.00;0.00} · 生产 {c.production:0.00} / 消耗 {c.consumption:0.00}");
            if (inputs.Disrupted) Line("围困或叛军控制 · 产粮受损，调拨中断");
            else Line($"国内粮食调拨通达率 {inputs.Access:0%} · 余粮按缺口分配");
            Line("公共服务与恢复", true);
            Line($"公共服务 {inputs.Services:0} · 行政署、学堂、总督、顾问与科技");
            Line("储粮低于0.5加重困苦，断粮导致人口减少");
            Line($"储粮充足时，公共服务加快困苦缓解与人口恢复");
            Line("农作改良、灌溉渠增产；军粮仓与粮食储备科技扩容");
            // Remaining relief months are reliefUntil − now − 1, floored at 0; for example until
            // 50 and now 47 gives 2. At 0 the header shows the relief interval instead.
            long left = Math.Max(0, c.reliefUntil - _state.Time.TotalMonths - 1);
            Line(left > 0 ? $"赈济缓解还剩 {left} 月 · 每月额外困苦 −{CivilianSystem.ReliefStrength(nation.TechMask)}"
                : $"地方赈济 · 间隔 {CivilianSystem.ReliefInterval(nation.TechMask)} 个月", true);
            Line("立即储粮 +2、困苦 −12；之后持续缓解3月，冷却6月");
            Line("赈济制度：费用 −20%，持续缓解延长至6月");
            GUI.EndScrollView();

            // A null ReliefBlocker means relief is allowed, so the fixed line shows the cost and
            // treasury and the relief button is enabled.
            string blocker = world.ReliefBlocker(p, nation);
            // The relief button takes at most 260 px or 58% of the inner width, and the tech
            // button fills the rest.
            float half = Mathf.Min(260, (box.width - 30) * .58f);
            EconomyLine(new Rect(box.x + 12, box.yMax - 72, box.width - 24, 25),
                blocker ?? $"本次支出 {world.ReliefCost(p, nation)} 金 · 国库 {nation.Treasury:0.0}", _paperBody);
            bool was = GUI.enabled; GUI.enabled = was && blocker == null;
            if (GUI.Button(new Rect(box.x + 12, box.yMax - 38, half, 29), "地方赈济", _btn)) Feed(world.Relieve(p, nation));
            GUI.enabled = was;
            if (GUI.Button(new Rect(box.x + 18 + half, box.yMax - 38, box.width - half - 30, 29), "民生科技", _btn)) { OpenOnly("tech"); FocusTech(TechId.ReliefAdministration); }
        }

        private void DrawSocialClasses(Province p, Nation nation, Rect box)
        {
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            // After this inset, DrawPetition draws at the top and advances box.yMin, so the scroll
            // view gets only the space left below the petition.
            box = new Rect(box.x + 4f, box.y + 6f, box.width - 8f, box.height - 12f);
            var world = _state.Civilians;
            var c = world.Snapshot(p.Id);
            var society = world.Describe(p, nation);
            // The blocker is computed once and governs every class's convene button.
            string blocker = world.AssemblyBlocker(p, nation);
            DrawPetition(p, nation, ref box);
            float width = box.width - 22;
            _socialScroll = GUI.BeginScrollView(box, _socialScroll,
                new Rect(0, 0, width, 118 + CivilianSystem.ClassNames.Length * 72));
            EconomyLine(new Rect(10, 0, width - 20, 24), "本省社会阶级 · 人口占比与支持度", _paperHeading);
            EconomyLine(new Rect(10, 26, width - 20, 24), "支持度每月向目标移动最多 2 点。低于 40 时，按该阶级占比增加困苦。", _paperBody);
            EconomyLine(new Rect(10, 52, width - 20, 24), "工商支持影响税收，军户支持影响人力上限。", _paperBody);
            EconomyLine(new Rect(10, 78, width - 20, 24), blocker ?? $"本省每 {CivilianSystem.AssemblyInterval(nation)} 个月可召集一个阶级议事，花费 8 金，支持度 +10。", _paperBody);
            for (int i = 0; i < CivilianSystem.ClassNames.Length; i++)
            {
                var social = (SocialClass)i;
                float y = 111 + i * 72;
                EconomyLine(new Rect(10, y, width - 110, 26), $"{CivilianSystem.ClassNames[i]}　{society.Share(social):0.0%}　支持 {c.opinion.Support(social):0.#} · 全国忠诚 {nation.Loyalty.Support(social):0.#}", _paperHeading);
                EconomyLine(new Rect(10, y + 28, width - 20, 24), $"诉求 · {CivilianSystem.ClassInterests[i]}　当前目标 {society.Target(social):0.#}", _paperBody);
                float value = c.opinion.Support(social);
                var bar = new Rect(12, y + 55, width - 26, 4); UiTheme.Fill(bar, UiTheme.PapyrusRule);
                // A full-width rule is drawn first, then a fill of support/100 clamped to 0–1:
                // terracotta below 40, jade otherwise. For example, support 30 fills 30% in
                // terracotta.
                bar.width *= Mathf.Clamp01(value / 100f); UiTheme.Fill(bar, value < 40f ? UiTheme.Terracotta : UiTheme.Jade);
                bool wasOn = GUI.enabled; GUI.enabled = wasOn && blocker == null;
                if (GUI.Button(new Rect(width - 90, y, 83, 28), "召开议事", _btn)) Feed(world.Convene(p, nation, social));
                GUI.enabled = wasOn;
            }
            GUI.EndScrollView();
        }

        private void OpenConflict(int war = 0, int tab = 0)
        {
            // Opening the conflict panel always discards any peace draft, so a previous war's
            // terms never carry over.
            OpenOnly("conflict"); _conflictWar = war; _conflictTab = tab; ResetPeaceDraft();
        }

        private void ResetPeaceDraft()
        {
            // Restores the draft defaults: no claims, charter or payment flags, zero gold, 5
            // years, no counterparty, scroll at top.
            _peaceClaims.Clear(); _peaceCharter = _peacePay = false;
            _peaceConfirmation = null; _peaceGold = 0; _peaceYears = 5; _peaceCounterparty = null;
            _conflictScroll = Vector2.zero;
        }

        private string ConflictTopLabel()
        {
            var n = _state.Player;
            // Counts one signal per own rebel cell that has strength or risk of 65 or more, then
            // one each for an offer addressed to the player, fatigue of 30 or more, and money
            // trouble. For example, two active cells and a pending offer give the label with 3.
            int signals = _state.Conflict.Rebels.Count(c => c.owner == n.Id && (c.strength > 0 || c.risk >= 65f));
            if (_state.Conflict.Offers.Any(t => t.recipient == n.Id)) signals++;
            if (_state.Conflict.FatigueValue(n.Id) >= 30f) signals++;
            if (n.Treasury < 10 || n.MissedPayments > 0 || n.Restructuring) signals++;
            return signals == 0 ? "战事" : $"战事 · {signals}";
        }

        private void FocusConflictProvince(int id)
        {
            var p = _map.GetProvinceById(id); if (p == null) return;
            // Centres the camera on the province anchor when one exists, else on the world
            // position of its grid centre, then selects it without the extra behaviour the false
            // flag turns off.
            _camPos = _map.TryProvinceAnchor(id, out var a) ? a : new Vector2(_map.WorldXOfGrid(p.Cx), _map.WorldYOfGrid(p.Cy));
            ClickProvince(p, false);
        }

        private void DrawConflictMarkers()
        {
            void Marker(int id, string caption, Color color, float yOffset)
            {
                // Provinces without an anchor get no marker.
                if (!_map.TryProvinceAnchor(id, out var anchor)) return;
                var s = _cam.WorldToScreenPoint(new Vector3(anchor.x, anchor.y, 0));
                // The screen point has y up while IMGUI has y down, so it is flipped; markers
                // closer than 32 px to the sides, above the top bar's bottom or within 20 px of
                // the screen bottom are skipped.
                float y = Screen.height - s.y + yOffset; if (s.x < 32 || s.x > Screen.width - 32 || y < MapTopBarRect().yMax || y > Screen.height - 20) return;
                var r = new Rect(s.x - 30, y, 60, 18); var oldColor = GUI.color; GUI.color = color; GUI.Box(r, caption, _btn); GUI.color = oldColor;
            }
            // No markers are drawn in historical mode, without a player or without a camera.
            var n = _state.Player; if (_state.HistoricalMode || n == null || _cam == null) return;
            foreach (var o in _state.Conflict.Occupations)
                if (o.occupier == n.Id || o.original == n.Id) Marker(o.province, "占领", new Color(1f, .83f, .39f), 19);
            foreach (var c in _state.Conflict.Rebels)
                if (c.owner == n.Id && c.strength > 0) Marker(c.province, $"叛 {c.strength}k", new Color(1f, .52f, .57f), 39);
            var p = _map.GetProvinceById(_selProvId);
            // The front marker is drawn only for the currently selected province.
            if (p != null && _state.Conflict.WarFront(p, n.Id)) Marker(p.Id, "战区", new Color(.8f, .84f, 1f), -36);
        }
    }
}

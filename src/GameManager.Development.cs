/*
 * Draws the province governance window each IMGUI frame and routes it to one page per tab, all
 * sharing the panel and paper styles. DrawDevelopmentPanel checks the selected province and its
 * owner, draws the header and tabs, then either gives the whole body to one page or splits it into
 * a building ledger on the left and the chosen page on the right. On the routes page,
 * DrawCommerceRoutes uses the _showTradeLedger and _showTransport flags to swap its area for
 * DrawTradeLedger or DrawTransport. These flags, _developmentPage, _marketGood, the receipt
 * filters and each scroll vector are fields kept between frames, so a view stays as it was until a
 * button changes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager
    {

        private void DrawDevelopmentPanel()
        {
            Province p = _map.GetProvinceById(_selProvId);
            Nation player = _state.Player;
            // Closing here stops every later line from reading a missing player or province.
            if (player == null || p == null) { CloseAllPanels(); return; }
            if (p.OwnerId != player.Id)
            {
                // For a province the player does not own, the window stays open only while the
                // trade ledger is showing on the routes page; any other page closes it.
                if (_developmentPage != DevelopmentPage.Routes || !_showTradeLedger) { CloseAllPanels(); return; }
                // The ledger gets a near-full-screen box with a 20 px side margin. Setting
                // _modalRect and MarkHover ties this area to the modal and hover handling.
                Rect ledgerBox = new Rect(20, 52, Screen.width - 40, Screen.height - 70); _modalRect = ledgerBox; MarkHover(ledgerBox);
                GUI.Box(ledgerBox, "", _panel);
                EnsurePaperStyles();
                UiTheme.DrawPapyrusPage(ledgerBox, UiTheme.Jade);
                if (GUI.Button(new Rect(ledgerBox.xMax - 96, ledgerBox.y + 8, 80, 27), "关闭", _btn)) CloseAllPanels();
                DrawTradeLedger(p, player, ledgerBox);
                return;
            }

            ProvinceDevelopment dev = _state.Development;
            ProvinceDevelopment.LocalEconomy view = dev.Economy(p, player.TechMask, null);
            S_Construction con = dev.Construction(p);
            float width = Mathf.Min(1270, Screen.width - 28);
            Rect box = new Rect((Screen.width - width) * .5f, 48, width, Mathf.Min(930, Screen.height - 63));
            _modalRect = box;
            MarkHover(box);
            GUI.Box(box, "", _panel);
            // Each tab is 6.2% of the box width, kept between 46 and 74 px; at width 1270 that is
            // 78.7, so 74. Tabs are placed leftward from 98 px before the right edge, which leaves
            // room for the close button at xMax − 89.
            float tabW = Mathf.Clamp(box.width * .062f, 46, 74), tabX = box.xMax - 98 - DevelopmentTabs.Length * tabW;
            // The title stops 12 px before the first tab, so long province names don't run under
            // the buttons.
            EconomyLine(new Rect(box.x + 16, box.y + 10, tabX - box.x - 28, 32), _state.Civilians.LocalName(p) + " · 地方治理", _title);
            // A tab's index is cast straight to DevelopmentPage, so the order of DevelopmentTabs
            // must match the enum values.
            for (int i = 0; i < DevelopmentTabs.Length; i++)
                if (GUI.Button(new Rect(tabX + i * tabW, box.y + 10, tabW - 4, 30), DevelopmentTabs[i], _developmentPage == (DevelopmentPage)i ? _selectedTab : _btn))
                    _developmentPage = (DevelopmentPage)i;
            if (GUI.Button(new Rect(box.xMax - 89, box.y + 10, 73, 30), "关闭", _btn)) CloseAllPanels();

            // The people, dynasty and districts pages take the full body and return early, so the
            // building ledger is not drawn for them.
            if (_developmentPage == DevelopmentPage.People) { DrawPeople(player, new Rect(box.x + 13, box.y + 53, box.width - 26, box.height - 66)); return; }
            if (_developmentPage == DevelopmentPage.Dynasty) { DrawDynasty(player, new Rect(box.x + 13, box.y + 53, box.width - 26, box.height - 66)); return; }
            if (_developmentPage == DevelopmentPage.Districts) { DrawDistricts(p, player, new Rect(box.x + 13, box.y + 53, box.width - 26, box.height - 66)); return; }
            // The left column is 32% of the box width, kept between 250 and 387 px; at 1270 that
            // is 406.4, so 387.
            float regionWidth = Mathf.Clamp(box.width * .32f, 250, 387);
            Rect left = new Rect(box.x + 13, box.y + 53, regionWidth, box.height - 66);
            Rect right = new Rect(left.xMax + 11, left.y, box.xMax - left.xMax - 24, left.height);
            DrawBuildingLedger(p, player, view, con, left);
            // Treasury and Events both open the cabinet view. Any page value not listed falls
            // through to the building catalog.
            if (_developmentPage == DevelopmentPage.Annual) DrawAnnual(player, right);
            else if (_developmentPage == DevelopmentPage.Reforms) DrawReforms(player, right);
            else if (_developmentPage == DevelopmentPage.Policies) DrawNationalPolicies(player, right);
            else if (_developmentPage == DevelopmentPage.Treasury || _developmentPage == DevelopmentPage.Events)
                DrawCabinet(player, right);
            else if (_developmentPage == DevelopmentPage.Routes) DrawCommerceRoutes(p, player, right);
            else if (_developmentPage == DevelopmentPage.Classes) DrawSocialClasses(p, player, right);
            else if (_developmentPage == DevelopmentPage.Welfare) DrawCivilianPanel(p, player, right);
            else DrawBuildingCatalog(p, player, view, con, right);
        }

        /// <summary>
        /// Lists each adjacent land province with the same owner, showing its current link, any
        /// work under way, and buttons for the next upgrade.
        /// </summary>
        private void DrawTransport(Province p, Rect box)
        {
            TransportNetwork tn = _state.Transport;
            EconomyLine(new Rect(box.x + 12, box.y + 7, box.width - 244, 28), _state.Civilians.LocalName(p) + " · 交通建设", _paperHeading);
            Rect view = new Rect(box.x + 10, box.y + 42, box.width - 20, box.height - 52); float w = view.width - 20;
            int land = 0;
            // Same-owner land neighbours are counted first so the scroll content can be sized
            // before drawing: 160 px plus 100 per row.
            foreach (int a in _map.Adjacent(p.Id)) { Province q = _map.GetProvinceById(a); if (q?.OwnerId == p.OwnerId && !q.IsSea) land++; }
            _transportScroll = GUI.BeginScrollView(view, _transportScroll, new Rect(0, 0, w, 160 + land * 100));
            void Line(float y, string s, bool title) { EconomyLine(new Rect(2, y, w - 4, 26), s, title ? _paperHeading : _paperBody); }
            Line(0, "道路缩短陆路行军时间 20%，两端每月控制恢复 +1，同省只计一次。", false);
            Line(26, "道路可升级为桥梁或货运运河。桥梁消除渡河延误，运河仅用于货运。", false);
            Line(52, "每段每单位运费　原路 0.08　道路 0.06　桥梁 0.05　运河 0.03 金", false);
            Line(78, "叛军占领暂停工程，易主取消在建工程。两端归同国控制后恢复通行加成。", false);
            float row = 112;
            if (land == 0) Line(row, "暂无相邻的本国陆地。", false);
            foreach (int a in _map.Adjacent(p.Id))
            {
                Province q = _map.GetProvinceById(a); if (q == null || q.IsSea || q.OwnerId != p.OwnerId) continue;
                // A pair with no link record is shown and priced as a plain path.
                LandLink l = tn.Find(p.Id, a); LinkKind cur = l != null ? l.built : LinkKind.None;
                string text = TransportNetwork.Names[(int)cur];
                // A link with months left has work in progress, shown as the target kind and the
                // months remaining.
                if (l != null && l.left > 0) text += " → " + TransportNetwork.Names[(int)l.work] + " · 余 " + l.left + " 月";
                if (_state.Conflict.IsHeld(a) || _state.Conflict.IsHeld(p.Id)) text += " · 暂停";
                Line(row, $"{_state.Civilians.LocalName(q)}　{(tn.River(p.Id, a) ? "跨河" : "陆路")}　{text}　运费 {tn.Freight(p.Id, a):0.00}", true);
                // Bridge and canal have no further upgrade, so the row shows only a note and skips
                // the buttons.
                if (cur == LinkKind.Bridge || cur == LinkKind.Canal) { Line(row + 32, "工程已达最高等级", false); row += 100; continue; }
                // From a path there is one upgrade button (kind 1); from a road there are two
                // (kinds 2 and 3) side by side, each half width. With cur = Road, i = 0 gives kind
                // 2 at x = 2 and i = 1 gives kind 3 at x = 2 + w/2.
                int first = cur == LinkKind.None ? 1 : 2;
                for (int i = 0; i < first; i++)
                {
                    int kind = first == 1 ? 1 : 2 + i; LinkKind k = (LinkKind)kind; string why = tn.Blocker(p, q, k);
                    // A button is disabled while Blocker gives a reason. The old enabled state is
                    // restored right after, so later controls are not greyed out.
                    bool old = GUI.enabled; GUI.enabled = old && why == null;
                    float x = 2 + i * w / 2;
                    // Price and duration use the player's tech mask, and the result of Start goes
                    // to Feed.
                    if (GUI.Button(new Rect(x, row + 28, w / 2 - 8, 29), $"{TransportNetwork.Names[kind]} · {TransportNetwork.Price(_state.Player, _state.Player.TechMask, k)} 金 / {TransportNetwork.Duration(_state.Player.TechMask, k)} 月", _btn)) Feed(tn.Start(p, q, k));
                    GUI.enabled = old;
                    if (why != null) EconomyLine(new Rect(x, row + 58, w / 2 - 8, 23), why, _paperBody);
                }
                row += 100;
            }
            GUI.EndScrollView();
        }

        private void DrawCommerceRoutes(Province province, Nation nation, Rect box)
        {
            UiTheme.DrawPapyrusPage(box, UiTheme.Jade);
            // The ledger toggle is checked before the transport toggle. While the ledger is open,
            // the transport button is not drawn.
            if (GUI.Button(new Rect(box.xMax - 112, box.y + 6, 101, 27), _showTradeLedger ? "返回商路" : "收支账本", _btn)) _showTradeLedger = !_showTradeLedger;
            if (_showTradeLedger) { DrawTradeLedger(province, nation, box); return; }
            if (GUI.Button(new Rect(box.xMax - 221, box.y + 6, 102, 27), _showTransport ? "返回商路" : "交通建设", _btn))
                _showTransport = !_showTransport;
            if (_showTransport) { DrawTransport(province, box); return; }
            var routes = _state.Trade.Routes(nation);
            // Revenue returns the month's actual income and passes the blockade and recovery loss
            // back through the out parameter.
            double income = _state.Trade.Revenue(nation, out double loss);
            EconomyLine(new Rect(box.x + 12, box.y + 8, box.width - 240, 26), $"全国商路 {routes.Count} 条 · 月实收 {income:0.00} 金 · 封锁及恢复损失 {loss:0.00} 金", _paperHeading);
            Rect view = new Rect(box.x + 10, box.y + 40, box.width - 20, box.height - 50);
            // Scroll height follows the per-route steps of the loop below: 56 per route, 56 more
            // if the route ends in this province, and 60 more if this province starts it and the
            // far end is foreign. With 3 routes, 2 touching and 1 foreign, that is 350 + 168 + 112
            // + 60 = 690.
            float w = view.width - 18; int touching = 0;
            foreach (RegionalTradeRoute r in routes) if (r.Provinces[0] == province.Id || r.Provinces[r.Provinces.Length - 1] == province.Id) touching++;
            int foreign = 0;
            foreach (RegionalTradeRoute r in routes) if (r.Provinces[0] == province.Id && _map.GetProvinceById(r.Provinces[r.Provinces.Length - 1]).OwnerId != nation.Id) foreign++;
            _tradeScroll = GUI.BeginScrollView(view, _tradeScroll, new Rect(0, 0, w, 350 + routes.Count * 56 + touching * 56 + foreign * 60));
            RegionalTrade t = _state.Trade;
            CivilianProvince c = _state.Civilians.Snapshot(province.Id);
            // The toolbar index is cast to Good, so GoodNames must be in enum order.
            _marketGood = (RegionalTrade.Good)GUI.Toolbar(new Rect(2, 0, w - 4, 28), (int)_marketGood, RegionalTrade.GoodNames);
            RegionalTrade.MarketQuote quote = t.Quote(province, _marketGood);
            (int from, double foreignPrice) = t.CheapestImport(province, nation, _marketGood);
            EconomyLine(new Rect(2, 32, w - 4, 22), $"现货 {RegionalTrade.Stock(c, _marketGood):0.00} · 基价 {quote.Base:0.00} · 本地市价 {quote.Price:0.00} 金/单位", _paperHeading);
            // Grain shows 产销, Iron shows 工坊, and every other good falls to 船坞.
            string industry = _marketGood == RegionalTrade.Good.Grain ? "产销" : _marketGood == RegionalTrade.Good.Iron ? "工坊" : "船坞";
            // The '+0%;-0%;0%' format multiplies by 100 and forces a sign, so 0.15 shows as +15%
            // and zero shows as 0%.
            EconomyLine(new Rect(2, 57, w - 4, 22), $"库存 {quote.Inventory:+0%;-0%;0%} · {industry} {quote.Demand:+0%;-0%;0%} · 战时 {quote.War:+0%;-0%;0%} · 封锁 {quote.Blockade:+0%;-0%;0%} · 限幅 50%–200%", _paperBody);
            float half = w * .5f;
            if (GUI.Button(new Rect(2, 83, half - 4, 27), $"收储 1 粮 · {t.Price(province, RegionalTrade.Good.Grain):0.00} 金", _btn)) Feed(t.StoreGrain(province, nation));
            if (GUI.Button(new Rect(half + 2, 83, half - 4, 27), nation.DutyFreeGrain ? "粮食出口免税 · 恢复征税" : "粮食随出口税率 · 改为免税", _btn)) nation.DutyFreeGrain = !nation.DutyFreeGrain;
            // A positive delivery count means a purchase contract is active; commodity is stored
            // as an int index into GoodNames.
            EconomyLine(new Rect(2, 114, w - 4, 22), c.deliveries > 0 ? $"采购{RegionalTrade.GoodNames[c.commodity]} · {_map.ProvLabel(c.supplier)} · 余 {c.deliveries} 月 · 锁价 {c.agreedPrice:0.00}" : "可向直连商路签订六个月采购单，每月最多一单位", _paperBody);
            EconomyLine(new Rect(2, 138, w - 4, 22), c.receipt ?? "暂无交割记录", _paperBody);
            EconomyLine(new Rect(2, 162, w - 4, 22), $"储备粮 {c.reserve:0.00}/4 · 市粮低于 1.5 自动开仓", _paperBody);
            // The difference is import price minus local price, so a positive value means
            // importing costs more.
            EconomyLine(new Rect(2, 186, w - 4, 22), from < 0 ? "暂无可供货的直连外国商路" : $"进口最低 {foreignPrice:0.00} 金/单位（含税运） · 比本地 {foreignPrice - quote.Price:+0.00;-0.00;0.00} · {_map.ProvLabel(from)}", _paperHeading);
            float y = 214;
            // Each click moves ExportBand through 0, 1, 2 and back to 0.
            if (GUI.Button(new Rect(2, y, Mathf.Min(w - 4, 240), 26), $"名义税 {nation.ExportPercent}% · 实征最高 {RegionalTrade.Rate(nation, RegionalTrade.Good.Iron, false)}% · 切换", _btn))
                nation.ExportBand = (nation.ExportBand + 1) % 3;
            y += 32;
            // Cancelling is offered only when this nation is the buyer on the active contract.
            if (c.deliveries > 0 && c.buyer == nation.Id)
            {
                string label = c.stateContract ? "解约 " + RegionalTrade.ContractName((RegionalTrade.Good)c.commodity) + " · 通常关系 −8" : $"取消剩余 {c.deliveries} 期采购";
                if (GUI.Button(new Rect(2, y, Mathf.Min(w - 4, 280), 26), label, _btn)) Feed(t.CancelOrder(province, nation));
                y += 32;
            }
            if (routes.Count == 0)
            {
                GUI.Label(new Rect(2, y, w - 4, 60), "集市或工坊可连接邻近的集市与商港。对外海运需要两国商港和商贸条约。", _paperBody);
            }
            foreach (RegionalTradeRoute r in routes)
            {
                int[] ps = r.Provinces;
                bool cross = _map.GetProvinceById(ps[ps.Length - 1]).OwnerId != nation.Id;
                string kind = r.SeaLine != null ? "对外海运" : cross ? "跨境陆贸" : r.MaritimeHub ? "国内集港" : "内陆商路";
                string cap = r.Blockaded ? "封锁中" : r.Recovering ? "恢复中" : "畅通";
                EconomyLine(new Rect(2, y, w - 4, 25), $"{kind} · {_map.ProvLabel(ps[0])} → {_map.ProvLabel(ps[ps.Length - 1])}", _paperHeading);
                EconomyLine(new Rect(2, y + 25, w - 4, 22), $"{cap} · 月实收 {r.Revenue:0.00} 金 · 畅通时 {r.Gross:0.00} 金", _paperBody);
                y += 56;
                if (ps[0] == province.Id || ps[ps.Length - 1] == province.Id)
                {
                    // On a route that touches this province, the other end is the counterpart
                    // whose price and owner set the landed cost.
                    int other = ps[0] == province.Id ? ps[ps.Length - 1] : ps[0]; Province o = _map.GetProvinceById(other);
                    double price = t.Price(o, _marketGood); Nation foreignNation = _map.GetNation(o.OwnerId);
                    double duty = t.Duty(foreignNation, nation, _marketGood, price);
                    // Landed cost is the sum of goods price, purchase freight and duty. For
                    // example, 1.20 + 0.30 + 0.10 shows 到货 1.60.
                    EconomyLine(new Rect(2, y, w - 4, 22), $"到货 {price + t.PurchaseFreight(r, nation) + duty:0.00} = 货价 {price:0.00} + 运 {t.PurchaseFreight(r, nation):0.00} + 税 {duty:0.00} · {_map.ProvLabel(other)}", _paperBody);
                    // Ordering is blocked while any contract is active or the route is blockaded.
                    // Both exit paths restore the saved enabled state.
                    bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && c.deliveries == 0 && !r.Blockaded;
                    if (GUI.Button(new Rect(2, y + 23, Mathf.Min(w - 4, 220), 26), "签订" + RegionalTrade.GoodNames[(int)_marketGood] + "采购单", _btn)) Feed(t.Order(province, nation, other, _marketGood, false));
                    if (cross)
                    {
                        string why = t.ContractBlocker(province, nation, foreignNation, _marketGood);
                        // The AND keeps the earlier disable in force and adds the
                        // contract-specific blocker on top of it.
                        GUI.enabled = GUI.enabled && why == null;
                        if (GUI.Button(new Rect(2, y + 54, Mathf.Min(w - 4, 220), 26), "签订国家合同 · " + RegionalTrade.ContractName(_marketGood), _btn)) Feed(t.Order(province, nation, other, _marketGood, true));
                        GUI.enabled = oldEnabled;
                        // When a contract is blocked, its reason replaces the standing terms text.
                        EconomyLine(new Rect(2, y + 82, w - 4, 24), why ?? "六期锁价 · 资金、库存或仓位导致欠交时关系 −2，买方提前解约时关系 −8", _paperBody);
                        y += 60;
                    }
                    GUI.enabled = oldEnabled; y += 56;
                }
            }
            GUI.EndScrollView();
        }

        private void DrawTradeLedger(Province province, Nation nation, Rect box)
        {
            // A row is listed only if this nation is buyer or seller. The scope and shortfall
            // filters then narrow it further.
            bool Visible(TradeReceipt row) => (row.buyer == nation.Id || row.seller == nation.Id)
                && (!_localReceipts || row.source == province.Id || row.destination == province.Id)
                && (!_shortReceipts || row.Shortfall > 0);
            EconomyLine(new Rect(box.x + 12, box.y + 8, box.width - 130, 26), _map.ProvLabel(province.Id) + " · 本国货物交割 · 最近十二个月", _paperHeading);
            if (GUI.Button(new Rect(box.x + 12, box.y + 42, 130, 27), _localReceipts ? "范围 · 本省往来" : "范围 · 全国往来",
                _btn)) { _localReceipts = !_localReceipts; _receiptScroll = Vector2.zero; }
            if (GUI.Button(new Rect(box.x + 152, box.y + 42, 120, 27), _shortReceipts ? "仅看欠交" : "全部交割",
                _btn)) { _shortReceipts = !_shortReceipts; _receiptScroll = Vector2.zero; }
            IReadOnlyList<TradeReceipt> all = _state.Trade.Ledger;
            int count = 0; double paid = 0, got = 0; float shortages = 0;
            // Totals cover only visible rows. A row where the nation is both buyer and seller adds
            // to both paid and received.
            foreach (TradeReceipt row in all) if (Visible(row))
            { count++; shortages += row.Shortfall; if (row.buyer == nation.Id) paid += row.BuyerCost; if (row.seller == nation.Id) got += row.SellerIncome; }
            EconomyLine(new Rect(box.x + 12, box.y + 73, box.width - 24, 25), $"所列 {count} 笔 · 收入 {got:0.00} 金 · 支出 {paid:0.00} 金 · 欠交 {shortages:0.##} 单位", _paperBody);
            Rect view = new Rect(box.x + 10, box.y + 103, box.width - 20, box.height - 114);
            float w = view.width - 18;
            _receiptScroll = GUI.BeginScrollView(view, _receiptScroll,
                new Rect(0, 0, w, Mathf.Max(32, count * 84)));
            if (count == 0) EconomyLine(new Rect(2, 0, w - 4, 26), _shortReceipts ? "当前范围内没有欠交记录。" : "暂无记录。采购合同从下月开始记账。", _paperBody);
            float y = 0; GameTime time = new GameTime();
            // Rows are drawn from the last entry backward, so the most recently added appear at
            // the top.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                TradeReceipt row = all[i]; if (!Visible(row)) continue;
                // Rows outside the viewport only move y forward. With scroll at 300 and a 400 px
                // view, rows starting between 216 and 700 are drawn.
                if (y + 84 < _receiptScroll.y || y > _receiptScroll.y + view.height) { y += 84; continue; }
                // One GameTime is reused for every row. BC years show as 前 followed by the negated
                // year.
                time.TotalMonths = row.month; string when = time.IsBC ? $"前{-time.Year}" : $"{time.Year}";
                // The other end is the destination when this province is the source, and the
                // source otherwise, including rows in the national scope that don't touch this
                // province.
                float buttonW = 66; int otherId = province.Id == row.source ? row.destination : row.source;
                if (GUI.Button(new Rect(w - buttonW, y, buttonW, 24), "定位", _btn)) FocusConflictProvince(otherId);
                EconomyLine(new Rect(2, y, w - buttonW - 6, 25),
                    $"{when}年{time.Month}月　{_map.ProvLabel(row.source)} → {_map.ProvLabel(row.destination)}", _paperHeading);
                EconomyLine(new Rect(2, y + 26, w - 4, 23),
                    $"{RegionalTrade.GoodNames[(int)row.good]} · {(row.installment == 0 ? "请愿采购" : $"第 {row.installment}/6 期")} · 订购 {row.ordered:0.##} · 实到 {row.delivered:0.##} · {row.status}", _paperBody);
                string settled = row.buyer == nation.Id ? $"实付 {row.BuyerCost:0.00}" : $"实收 {row.SellerIncome:0.00}";
                EconomyLine(new Rect(2, y + 50, w - 4, 23),
                    $"货款 {row.payment:0.00} · 运费 {row.freight:0.00} · 出口税 {row.duty:0.00} · {settled} 金", _paperBody);
                y += 84;
            }
            GUI.EndScrollView();
        }
    }
}

/*
 * Draws the side panel for the selected map province with immediate-mode GUI, so it rebuilds the
 * whole layout on every GUI pass and handles clicks in the same call. A foreign owner whose
 * details are hidden gets a short gated view and an early return. Otherwise the province falls
 * into one of four cases: no selection, sea, land with a scrolling detail list, or land with a
 * bottom action area. The action area depends on whether the owner is the player, another nation,
 * or nobody. Each visible label and button is passed to Audit, and the button rectangles are
 * collected so that AuditRowOverlaps can check them at the end.
 */
using UnityEngine;
using RiverOfHistory;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        private void DrawProvincePanel()
        {
            // p is null when nothing is selected, and every later branch has to tolerate that.
            Province p = _map.GetProvinceById(_selProvId);
            // player stays null while _state is null, so the gate below can only fire once a game
            // state exists.
            var owner = p == null ? null : _map.GetNation(p.OwnerId);
            Nation player = _state != null ? _state.Player : null;

            // —— 他国国家信息门控：他国且未放行 → 只显示归属，不显示军力/国库/科技。
            if (owner != null && owner != player && _state != null && _state.IsInfoHidden(owner.Id))
            {
                // The gate runs only with a non-null owner and _state, so the owner and _state
                // reads below need no further null checks. It returns before the row lists are
                // cleared and checked.
                Rect gate = ProvincePanelRect();
                MarkHover(gate);
                GUI.Box(gate, "", _panel);
                GUI.Label(new Rect(gate.x + 12, gate.y + 8, gate.width - 24, 24), p != null ? _map.ProvLabel(p.Id) : "—", _title);
                if (p != null && !p.IsSea)
                {
                    // Three 20 px rows stacked at offsets 36, 56 and 76, ending at 96, just above
                    // the explanatory note at offset 100.
                    Rect ownerLine = new Rect(gate.x + 12, gate.y + 36, gate.width - 24, 20);
                    Rect continentLine = new Rect(gate.x + 12, gate.y + 56, gate.width - 24, 20);
                    Rect economyLine = new Rect(gate.x + 12, gate.y + 76, gate.width - 24, 20);
                    // A suffix marks a nation the player has blocked individually, as opposed to
                    // foreign info being hidden in general.
                    string ownerText = "归属：" + owner.NameZh + (_state.IsInfoBlocked(owner.Id) ? "（已屏蔽）" : "");
                    string continentText = "大洲：" + Zh(p.Continent) + (p.IsCoastal ? "   沿海" : "   内陆");
                    string economyText = "税收 " + p.BaseTax.ToString("0") + "   生产 " + p.BaseProduction.ToString("0") +
                                            "   人力 " + p.BaseManpower.ToString() + "   面积 " + p.Cells.ToString();
                    // Audit receives the same fitted string that the label draws, so the layout
                    // check measures exactly what appears on screen.
                    Audit("prov.f.hdr1", ownerLine, FitToWidth(_smallL, ownerText, ownerLine.width), _smallL);
                    Audit("prov.f.hdr2", continentLine, FitToWidth(_smallL, continentText, continentLine.width), _smallL);
                    Audit("prov.f.hdr3", economyLine, FitToWidth(_smallL, economyText, economyLine.width), _smallL);
                    GUI.Label(ownerLine, FitToWidth(_smallL, ownerText, ownerLine.width), _smallL);
                    GUI.Label(continentLine, FitToWidth(_smallL, continentText, continentLine.width), _smallL);
                    GUI.Label(economyLine, FitToWidth(_smallL, economyText, economyLine.width), _smallL);
                }
                // The note picks its wording by cause: a per-nation block, or the general
                // foreign-info setting, which also points to the diplomacy panel and settings as
                // ways to lift it.
                GUI.Label(new Rect(gate.x + 12, gate.y + 100, gate.width - 24, 56),
                    _state.IsInfoBlocked(owner.Id) ? "（你已单独屏蔽该国的军力/国库/科技）"
                                               : "（他国信息显示已关闭，故不显示其军力/国库/科技）\n可在【外交】逐个放行，或在设置中开启他国情报。", _wrap);
                // Skips the detail list and every action button, so hidden nations never expose
                // army, treasury or tech values.
                return;
            }

            Rect r = ProvincePanelRect();
            MarkHover(r);
            Audit("provPanel.box", r, "", _panel);
            GUI.Box(r, "", _panel);
            // With no selection the panel shows usage hints in place of province data.
            if (p == null)
            {
                GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - 24, 24), "点击地图上的省份", _title);
                GUI.Label(new Rect(r.x + 12, r.y + 40, r.width - 24, 170),
                    "左键点选省份 / 滚轮缩放 / WASD、中键拖拽或四边屏缘平移。\n\n·" +
                    " 点任意省份可查看它的归属、大洲、税收、生产、人力、面积\n·" +
                    " 在自己的省份上可征兵、科研、提升稳定度\n·" +
                    " 打开【外交】可赠礼、结盟、联姻、签约、宣战与和谈", _wrap);
                return;
            }
            // Sea provinces stop after name, continent and size, because they can have no owner
            // actions.
            if (p.IsSea)
            {
                GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - 24, 24), "海洋", _title);
                GUI.Label(new Rect(r.x + 12, r.y + 40, r.width - 24, 100),
                    _map.ProvLabel(p.Id) + "\n\n大洲：" + Zh(p.Continent) + "\n面积：" + p.Cells + " 格\n\n（海域不可占领，仅供航行参照）", _smallL);
                return;
            }
            GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - 24, 24), _map.ProvLabel(p.Id), _title);
            DrawFlag(new Rect(r.x + 12, r.y + 32, 30, 20), owner != null ? owner.Id : null, owner);
            // When there is no owner, the fallback text depends on observer mode: missing data for
            // an observer, unclaimed land for a player.
            GUI.Label(new Rect(r.x + 48, r.y + 34, r.width - 60, 48), "归属：" + ((owner != null ? owner.NameZh : null) ?? (_state.IsObserver ? "归属未载" : "无主 / 未殖民")), _wrap);
            Province capitalProvince = owner != null ? _map.GetProvinceById(owner.CapitalProvinceId) : null;
            // Ids are compared so that a missing capital lookup simply leaves isCapital false.
            bool isCapital = capitalProvince != null && capitalProvince.Id == p.Id;
            float scrollTop = r.y + 88;
            // 228 px are kept for the header above and the actions below. For a 400 px panel the
            // view is 172 px high and ends 140 px above the bottom, clear of the economy line at
            // 132. The 24 px minimum keeps the view usable in very short panels.
            float viewH = Mathf.Max(24, r.height - (224 + 4));
            // Content height is fixed: five 24 px rows give 120, and the two civilian rows outside
            // historical mode add 48 to reach 168. The content is 16 px narrower than the view.
            _provinceScroll = GUI.BeginScrollView(new Rect(r.x + 12, scrollTop, r.width - 24, viewH),
                _provinceScroll,
                new Rect(0, 0, r.width - 40, _state.HistoricalMode ? 120 : 168));
            // inner is the running y inside the scroll content and advances 24 per row, so
            // optional rows do not leave gaps.
            float inner = 0;
            float innerW = r.width - 40;

            string geo = "地形 " + Zh(p.Terrain) + "   大洲：" + Zh(p.Continent) + (p.IsCoastal ? "   沿海" : "   内陆") + (isCapital ? "   ★ 首都" : "");
            string val = "税收 " + p.BaseTax.ToString("0") + "   生产 " + p.BaseProduction.ToString("0") + "   人力 " + p.BaseManpower.ToString();
            // Development is the sum of tax, production and manpower, rounded by the "0" format.
            // For example 3 + 2.6 + 4 gives 10.
            string dev = "发展度 " + (p.BaseTax + p.BaseProduction + p.BaseManpower).ToString("0") + "   面积 " + p.Cells + " 格";
            string feat = "文化 " + Zh(p.Culture) + "   宗教 " + Zh(p.Religion) + "   物产 " + Zh(p.TradeGood);
            string modifier = TerrainMod.Describe(p);
            string modText = "地形修正：" + modifier;
            Rect l1 = new Rect(0, inner, innerW, 24); inner += 24;
            string l1v = FitToWidth(_smallL, geo, innerW); Audit("prov.geo", l1, l1v, _smallL); GUI.Label(l1, l1v, _smallL);
            Rect l2 = new Rect(0, inner, innerW, 24); inner += 24;
            string l2v = FitToWidth(_smallL, val, innerW); Audit("prov.val", l2, l2v, _smallL); GUI.Label(l2, l2v, _smallL);
            Rect l3 = new Rect(0, inner, innerW, 24); inner += 24;
            string l3v = FitToWidth(_smallL, dev, innerW); Audit("prov.dev", l3, l3v, _smallL); GUI.Label(l3, l3v, _smallL);
            if (feat.Length > 4)
            { Rect l4 = new Rect(0, inner, innerW, 24); inner += 24; string l4v = FitToWidth(_smallL, feat, innerW); Audit("prov.feat", l4, l4v, _smallL); GUI.Label(l4, l4v, _smallL); }
            // The terrain modifier row appears only when TerrainMod.Describe returns text.
            if (modifier.Length > 0)
            { Rect l5 = new Rect(0, inner, innerW, 24); inner += 24; string l5v = FitToWidth(_smallL, modText, innerW); Audit("prov.mod", l5, l5v, _smallL); GUI.Label(l5, l5v, _smallL); }
            if (!_state.HistoricalMode)
            {
                var civil = _state.Civilians.Snapshot(p.Id);
                // CityTier is used as a 1-based index, so tier 1 reads CityNames[0].
                var cityClass = CivilianSystem.CityNames[_state.Civilians.CityTier(p) - 1];
                EconomyLine(new Rect(0, inner, innerW, 24), string.Format("{0} · 人口 {1:0.0} · 储粮 {2:0.0}", cityClass, civil.population, civil.grain), _smallL); inner += 24;
                EconomyLine(new Rect(0, inner, innerW, 24), string.Format("民生困苦 {0:0}/100 · 建筑面板可查看民生", civil.distress), _smallL);
            }
            // Must pair with BeginScrollView. No return sits between the two calls, which keeps
            // the GUI layout stack balanced.
            GUI.EndScrollView();
            // ---------- 操作按钮 ----------
            float y = r.yMax - 110;
            float w = r.width - 24;
            // The row lists are rebuilt on every pass, so only the rectangles registered in this
            // call are checked at the end.
            _pnRowRects.Clear(); _pnRowTags.Clear();
            if (owner != null && player != null && owner.Id == player.Id)
            {
                var placeEco = _state.Development.Economy(p, player.TechMask);
                // Provinces with a troop transport port show that port in place of the monthly tax
                // figure.
                EconomyLine(new Rect(r.x + 12, r.yMax - 132, w, 20), "控制 " + placeEco.Control + " · 补给 " + _state.Armies.SupplyAt(p.Id) + "%" +
                    (_state.Armies.HasTransportPort(p) ? " · 可运兵港口" : " · 月税 " + _state.ProvinceIncome(p, player, placeEco).ToString("0.00")), _smallL);
                Rect onProv = new Rect(r.x + 12, r.yMax - 110, w, 20);
                var garrison = _state.Armies.GarrisonRoster(p.Id);
                GUI.Label(onProv, FitToWidth(_smallL, "驻军 " + garrison.Total + "k · " + garrison.Describe(), w), _smallL);
                y += 22;
                float buttonY = r.yMax - 86;
                // Three equal buttons with 6 px gaps fill the width. With w = 300 each is 96 px,
                // starting at offsets 12, 114 and 216 and ending at 312.
                float tool = (w-12) / 3;
                Rect troop = new Rect(r.x+12, buttonY, tool, 34), tech = new Rect(r.x+18+tool, buttonY, tool, 34), stable = new Rect(r.x+24+tool*2, buttonY, tool, 34);
                Rect kindButton = new Rect(r.x + 12, buttonY + 40, w * 0.45f, 34);
                // On the second row the recruit-kind selector takes 45% of w, details takes 58% of
                // what remains after the gaps, and the buildings button fills the rest up to 12 px
                // from the right edge. With w = 300 that gives 135, about 88.7 and about 64.3 px.
                Rect details = new Rect(kindButton.xMax + 6, kindButton.y, (w - kindButton.width - 12) * 0.58f, 34);
                Rect developmentButton = new Rect(details.xMax + 6, kindButton.y, r.xMax - details.xMax - 18, 34);
                // The label changes when the selected recruit kind has a required technology.
                string recruitKindLabel = TroopCatalog.RequiredTech(_recruitKind) != null ? "解锁科技" : "科技";
                PnRec(troop, "征兵…"); PnRec(tech, recruitKindLabel); PnRec(stable, "稳定 +10"); PnRec(details, "省份详情");  PnRec(developmentButton, "建筑");
                Audit("prov.btn1", troop, "征兵…", MapButton);
                Audit("prov.btn2", tech, recruitKindLabel, MapButton);
                Audit("prov.btn3", stable, "稳定 +10", MapButton);
                Audit("prov.btn4", details, "省份详情", MapButton);
                if (GUI.Button(troop, "征兵…", MapButton)) OpenTroopDetails(_recruitKind);
                if (GUI.Button(tech, recruitKindLabel, MapButton)) OpenRecruitTechnology();
                if (GUI.Button(stable, "稳定 +10", MapButton)) Feed(_state.ImproveStability());
                // The selector shows the current kind and opens the same troop details as the
                // recruit button.
                if (GUI.Button(kindButton, FitToWidth(MapButton, RecruitKindLabel() + " ▾", kindButton.width - 8), MapButton)) OpenTroopDetails(_recruitKind);
                if (GUI.Button(details, "省份详情", MapButton)) OpenOnly("provInfo");
                if (GUI.Button(developmentButton, "建筑", MapButton)) OpenDevelopment();
            }
            else if (owner != null)
            {
                // A foreign owner whose info is visible gets its province count and army, plus
                // query buttons instead of management actions.
                Rect onOwner = new Rect(r.x + 12, r.yMax - 102, w, 24);
                y = r.yMax - 78;
                string ownerInfo = "省份 " + owner.ProvinceCount + "   军力 " + owner.Army;
                string fitted = FitToWidth(_smallL, ownerInfo, w);
                Audit("prov.owner", onOwner, fitted, _smallL); GUI.Label(onOwner, fitted, _smallL);
                // A vassal adds a line at yMax-78, between the owner line and the buttons at
                // yMax-46.
                if (owner.OverlordTag.Length > 0)
                {
                    Nation lord = _map.GetNation(owner.OverlordTag);
                    Rect lordLine = new Rect(r.x + 12, y, w, 24); y += 24;
                    // If the overlord tag does not resolve to a nation, the raw tag is shown.
                    string lordText = "★ 附庸国 · 宗主：" + (lord != null ? lord.NameZh : owner.OverlordTag);
                    string fittedLordText = FitToWidth(_smallL, lordText, w);
                    Audit("prov.lord", lordLine, fittedLordText, _smallL); GUI.Label(lordLine, fittedLordText, _smallL);
                }

                // Two half-width buttons with an 8 px gap between them.
                float queryY = r.yMax - 46, half = (w - 8) / 2;
                Rect diplo = new Rect(r.x + 12, queryY, half, 34);
                Rect capital = new Rect(r.x + 12 + half + 8, queryY, half, 34);
                PnRec(diplo, _state.IsObserver ? "国家资料" : "外交 / 宣战");
                PnRec(capital, "查看该国首都");
                Audit("prov.qb1", diplo, _state.IsObserver ? "国家资料" : "外交 / 宣战", MapButton);
                Audit("prov.qb2", capital, "查看该国首都", MapButton);
                if (GUI.Button(diplo, FitToWidth(MapButton, _state.IsObserver ? "国家资料" : "外交 / 宣战", diplo.width - 10), MapButton))
                {
                    // Observers get the nation info page, players the diplomacy page, and both
                    // target the owner through _selNationId.
                    OpenOnly(_state.IsObserver ? "nationInfo" : "diplo");
                    _selNationId = owner.Id;
                }
                if (GUI.Button(capital, FitToWidth(MapButton, "查看该国首都", capital.width - 10), MapButton)) CenterOnNation(owner.Id);
            }
            else
            {
                // Unowned land offers settlement details only to a player on a coastal province.
                // The IsSea check cannot fail here, because sea provinces returned earlier.
                if (player != null && p.IsCoastal && !p.IsSea && GUI.Button(new Rect(r.x + 12, r.yMax - 46, w, 34), "定居远征详情", MapButton))
                    OpenOnly("provInfo");
                GUI.Label(new Rect(r.x + 12, y, w, 40), p.IsCoastal ? "沿海省份 · 查看详情可核对定居条件与舰队进度。" : "该省目前没有国家管辖。", _wrap);
            }
            // Runs for all three owner cases. The unowned case registers no rows, so there is
            // nothing to compare.
            AuditRowOverlaps("province", _pnRowRects, _pnRowTags);
        }
    }
}

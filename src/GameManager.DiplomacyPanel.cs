/*
 * Draws the game's modal IMGUI panels: diplomacy, the history event popup, the encyclopedia and
 * the rules text. It also builds the asset credit lines from a tab-separated file. These methods
 * make IMGUI calls, so they run in Unity's GUI pass, and all layout is recomputed on every GUI
 * event. Each panel stores its area in _modalRect, and the diplomacy panel also registers it
 * through MarkHover. Button presses call into _state subsystems such as Diplomacy, Conflict,
 * Maritime and Trade, and the message each call returns is passed to Feed. LoadCredits fills
 * _creditRows and _creditLines once, and the later grouping works only on those two lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Lists the player's wars, then one row per relevant nation with its status text and
        /// action buttons. Row height and the sandbox-only block below depend on HistoricalMode.
        /// </summary>
        void DrawDiplomacyPanel()
        {
            // Observers have no nation to act for, so the panel switches itself off and shows
            // nation info instead; clearing _showDiplo keeps later frames from coming back here.
            if (_state.IsObserver)
            {
                _showDiplo = false;
                _showNationInfo = true;
                DrawNationInfoPanel();
                return;
            }

            // Width is the screen width minus 548, but never below 320; height is 430 or the
            // screen height minus 120, whichever is smaller. At 1920x1080 the panel is 1372x430;
            // at 800x500 it is 320x380.
            Rect r = new Rect(360, 48, Mathf.Max(320, Screen.width - 548), Mathf.Min(430, Screen.height - 120));
            // The area is registered before the null-player return below, so the box still counts
            // as the modal area when only the title is drawn.
            _modalRect = r;
            MarkHover(r);
            Audit("diplo.box", r, "", _panel);
            GUI.Box(r, "", _panel);
            GUI.Label(new Rect(r.x + 14, r.y + 8, 300, 26), "外交", _title);
            var player = _state.Player;
            if (player == null) return;
            // The AE label shrinks with the panel: its width is min(228, width − 315), so a
            // 320-wide panel leaves it 5 px.
            GUI.Label(new Rect(r.x + 65, r.y + 10, Mathf.Min(228f, r.width - 315f), 20),
                "侵略扩张(AE) " + _state.Diplomacy.GetAE(player.Id).ToString("0"), _small);
            if (GUI.Button(new Rect(r.xMax - 238f, r.y + 7f, 98f, 27f), "关系图", _btn))
            {
                _tiesOpen = true;
                SetTiesRoot(player.Id);
            }
            if (GUI.Button(new Rect(r.xMax - 134f, r.y + 7f, 120f, 27f), "列强与势力", _btn))
            {
                // Opening the powers view resets its scroll and sets both _powerMode and
                // _powerArea to zero.
                _showPowers = true; _powerScroll = Vector2.zero; _powerMode = _powerArea = 0;
            }

            var wars = _state.Diplomacy.WarsOf(player.Id);
            float y = 42;
            if (wars.Count > 0)
            {
                GUI.Label(new Rect(r.x + 14, r.y + y, 400, 22), "进行中的战争（" + wars.Count + "）", _title);
                y += 26;
                // At most four wars are listed. The loop also stops once y passes height − 120,
                // which keeps room for the nation list.
                for (int i = 0; i < wars.Count && i < 4; i++)
                {
                    var w = wars[i];
                    int side = w.SideOf(player.Id);
                    // The score is multiplied by the player's side value. With Score 60 and side
                    // −1, advantage is −60, so the vassal offer below stays locked.
                    float advantage = w.Score * side;
                    string info = _state.Diplomacy.Name(w.Attacker) + " → " + _state.Diplomacy.Name(w.Defender) +
                                  "   战果 " + w.Score.ToString("0") + "（我方优势 " + advantage.ToString("0") + "）";
                    GUI.Label(new Rect(r.x + 18, r.y + y, r.width - 40, 20), info, _small);
                    y += 22;
                    if (GUI.Button(new Rect(r.x + 18, r.y + y, 175f, 26f), "战况与和平条约", _btn))
                        OpenConflict(w.Id);
                    // The opponent is whichever principal is not the player. When the player is
                    // neither principal this yields the attacker, but the attacker/defender check
                    // in canVassalize then rules the offer out.
                    string opp = w.Attacker == player.Id ? w.Defender : w.Attacker;
                    var opponent = _map.GetNation(opp);
                    // A war vassalization needs all of these: the opponent is alive and has no
                    // overlord, the player is a principal, advantage is at least 50, the opponent
                    // holds at most 8 provinces, the player's army is at least double, and Hre
                    // does not block it for the current year.
                    bool canVassalize = opponent != null && opponent.IsAlive && opponent.OverlordTag.Length == 0 &&
                        (w.Attacker == player.Id || w.Defender == player.Id) && advantage >= 50 && opponent.OwnedProvinceIds.Count <= 8 && player.Army >= opponent.Army * 2 &&
                        !_state.Hre.BlocksOrdinaryVassalage(opponent.Id, player.Id, _state.Time.Year);
                    // GUI.Button is evaluated first so the button always renders. Only its label
                    // shows whether the offer is available, and a click does nothing unless
                    // canVassalize holds.
                    if (GUI.Button(new Rect(r.x + 222f, r.y + y, 96f, 26f), canVassalize ? "收为附庸" : "附庸(未满)", _btn) && canVassalize)
                    {
                        // Vassalage is applied only when Propose's message starts with the ordinal
                        // prefix "和约生效". Changing that message text in Conflict would stop
                        // vassalization here. The OverlordTag check confirms SetVassal took effect
                        // before the note is added.
                        string s = _state.Conflict.Propose(new PeaceTerms { war = w.Id, proposer = player.Id, recipient = opponent.Id, years = 5 });
                        if (s.StartsWith("和约生效", StringComparison.Ordinal)) { _state.Diplomacy.SetVassal(opponent.Id, player.Id); if (opponent.OverlordTag == player.Id) s += " · " + opponent.NameZh + " 转为附庸"; }
                        Feed(s);
                    }
                    y += 32;
                    if (y > r.height - 120) break;
                }
                y += 6;
            }

            GUI.Label(new Rect(r.x + 14, r.y + y, 500, 22), "邻国 / 相关国家（点击行内按钮操作）", _title);
            y += 24;
            // Removing the selected nation and then inserting it at index 0 puts it first without
            // a duplicate entry.
            var rel = _state.Diplomacy.RelevantTo(player.Id, 40);
            var sel = _map.GetNation(_selNationId);
            if (sel != null && sel != player && sel.IsAlive) { rel.Remove(sel.Id); rel.Insert(0, sel.Id); }
            Rect scrollR = new Rect(r.x + 10, r.y + y, r.width - 20, r.height - y - 12);
            // Sandbox rows are 181 px tall to fit the extra envoy, aid, guarantee and treaty
            // lines. The content height is count × rowH + 20, so 10 sandbox nations give 1830 px.
            int rowH = _state.HistoricalMode ? 66 : 181;
            diploScroll = GUI.BeginScrollView(scrollR, diploScroll,
                new Rect(0, 0, scrollR.width - 20, rel.Count * rowH + 20));
            for (int ri = 0; ri < rel.Count; ri++)
            {
                string tag = rel[ri];
                var n = _map.GetNation(tag);
                if (n == null) continue;
                float relv = _state.Diplomacy.GetRelation(player.Id, tag);
                // The row rect is in scroll-view coordinates, with a 4 px gap below each row.
                Rect row = new Rect(0, ri * rowH, scrollR.width - 24, rowH - 4);
                // rowTag joins the row index and the nation tag; every RowFlag, RowLabel and
                // RowButton call on this row receives it.
                string rowTag = ri + ":" + tag;
                GUI.Box(row, "", _small);
                if (_rowProbe)
                {
                    // The red 3 px strip marks the top of each row. GUI.color is restored right
                    // after so later drawing keeps its tint.
                    Color prev = GUI.color; GUI.color = new Color(1, 0, 0, 1);
                    GUI.DrawTexture(new Rect(row.x, row.y, row.width, 3), Texture2D.whiteTexture); GUI.color = prev;
                }
                string status = "";
                if (_state.Powers.Patron(tag) == player.Id) status += "[影响圈·结盟门槛−10]";
                if (n.OverlordTag == player.Id) status += "[其宗主：你]";
                else if (n.OverlordTag.Length > 0) { var o2 = _map.GetNation(n.OverlordTag); status += "[附庸于" + (o2 != null ? o2.NameZh : n.OverlordTag) + "]"; }
                if (player.OverlordTag == tag) status += "[你的宗主]";
                if (_state.Diplomacy.IsAllied(player.Id, tag)) status += "[同盟]";
                if (_state.Diplomacy.HasMarriage(player.Id, tag)) status += "[联姻]";
                if (_state.Diplomacy.HasNap(player.Id, tag)) status += "[互不侵犯]";
                if (_state.Diplomacy.AtWar(player.Id, tag)) status += "[交战中]";
                if (_state.Diplomacy.IsTruce(player.Id, tag)) status += "[停战至" + _state.Diplomacy.TruceUntil(player.Id, tag) + "]";
                // This counts only wars where the player and this nation face each other as
                // principal attacker and defender.
                bool atWar = _state.Diplomacy.WarsOf(player.Id).Exists(w => (w.Attacker == player.Id && w.Defender == tag) || (w.Defender == player.Id && w.Attacker == tag));
                // Diplomatic vassalage requires an army ratio of 2.5 rather than the 2× of the war
                // path. Against an army of 40, the player needs 100.
                bool canBecome = !atWar && n.OverlordTag.Length == 0 && relv >= 50 && n.OwnedProvinceIds.Count <= 8 && player.Army >= n.Army * 2.5f;
                string requirements = "";
                // Only the first failing condition is shown, checked in this order: war, relation,
                // provinces, army. A nation at war with relation 20 shows only the war message.
                if (n.OverlordTag.Length == 0 && !canBecome) { if (atWar) requirements = "　（附庸条件：不可交战）"; else if (relv < 50) requirements = "　（附庸条件：关系≥50，现 " + relv.ToString("0") + "）"; else if (n.OwnedProvinceIds.Count > 8) requirements = "　（附庸条件：≤8 省，现 " + n.OwnedProvinceIds.Count + "）"; else requirements = "　（附庸条件：军力≥其 2.5 倍）"; }
                RowFlag("diplo.rows", row, rowTag, new Rect(8, row.y + 10, 34, 24), "旗", tag, n);
                bool hiddenInfo = _state.IsInfoHidden(n.Id);
                bool blockedInfo = _state.IsInfoBlocked(n.Id);
                // Hidden info drops the province and army figures from the name line; blocked info
                // only appends a marker.
                string nameInfo = n.NameZh + (blockedInfo ? "（已屏蔽）" : "") +
                    (hiddenInfo ? "" : "  省份 " + n.ProvinceCount + "  军力 " + n.Army);
                // The button columns start at statsWidth, 272 px in from the scroll width, and the
                // text lines stop 60 px short of them.
                float statsWidth = scrollR.width - 272f;
                Rect line1 = new Rect(48, row.y + 2, statsWidth - 60, 18);
                RowLabel("diplo.rows", row, rowTag, line1, "国名", FitToWidth(_smallL, nameInfo, line1.width - 8f), _smallL);
                Rect line2 = new Rect(48, row.y + 20, statsWidth - 60, 18);
                RowLabel("diplo.rows", row, rowTag, line2, "关系/状态", FitToWidth(_small, "关系 " + relv.ToString("0") + "  " + status + requirements, line2.width - 8f), _small);
                if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth, row.y + 5, 58, 26), "赠礼", "赠礼", _btn))
                    Feed(_state.Diplomacy.SendGift(player.Id, tag));
                bool allied = _state.Diplomacy.IsAllied(player.Id, tag);
                string allyLabel = allied ? "断盟" : "同盟";
                if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 62, row.y + 5, 58, 26), allyLabel, allyLabel, _btn))
                    Feed(allied
                        ? _state.Diplomacy.BreakAlliance(player.Id, tag)
                        : _state.Diplomacy.ProposeAlliance(player.Id, tag));
                if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 124, row.y + 5, 58, 26), "联姻", "联姻", _btn))
                    Feed(_state.Diplomacy.RoyalMarriage(player.Id, tag));
                bool truce = _state.Diplomacy.IsTruce(player.Id, tag);
                // With a truce, the first click stores this tag in _confirmTruceBreak and calls
                // DeclareWar with false. The next click on the same row clears the stored tag and
                // opens the declaration with the truce-break flag. Without a truce, the stored tag
                // is cleared and the declaration opens normally.
                string warLabel = truce ? (_confirmTruceBreak == tag ? "确认撕约" : "撕约") : "宣战";
                if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 186, row.y + 5, 58, 26), warLabel, warLabel, _btn))
                {
                    bool confirmBreak = truce && _confirmTruceBreak == tag;
                    _confirmTruceBreak = truce && !confirmBreak ? tag : null;
                    if (!truce || confirmBreak)
                        OpenWarDeclaration(tag, confirmBreak);
                    else Feed(_state.Diplomacy.DeclareWar(player.Id, tag, false));
                }
                // Independent nations get a diplomatic vassal button and the player's own vassals
                // get a release button; vassals of other nations get neither.
                if (n.OverlordTag.Length == 0)
                {
                    if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth, row.y + ArmyMarkerHeight + 5, ArmyMarkerWidth, 26), "附庸", canBecome ? "外交附庸" : "附庸(未满)", _btn) && canBecome)
                    {
                        _state.Diplomacy.SetVassal(n.Id, player.Id);
                        Feed("通过外交将 " + n.NameZh + " 纳为附庸国（需关系≥50、我方军力达其 2.5 倍、其不超过 8 省）。");
                    }
                }
                else if (n.OverlordTag == player.Id &&
                    RowButton("diplo.rows", row, rowTag, new Rect(statsWidth, row.y + ArmyMarkerHeight + 5, ArmyMarkerWidth, 26), "释放附庸", "释放附庸", _btn))
                {
                    _state.ReleaseVassal(n.Id);
                    Feed("已释放附庸国 " + n.NameZh + "。");
                }
                if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 104, row.y + ArmyMarkerHeight + 5, 58, 26), "屏蔽", blockedInfo ? "放行" : "屏蔽", _btn))
                {
                    // ToggleInfoBlock's return value is the new blocked state, and it picks which
                    // message is fed.
                    bool blocked = _state.ToggleInfoBlock(n.Id);
                    Feed(blocked ? "已屏蔽 " + n.NameZh + " 的信息显示。" : "已放行 " + n.NameZh + " 的信息显示。");
                }
                if (!_state.HistoricalMode)
                {
                    var dip = _state.Diplomacy;
                    // EnvoyOf returns one record for the player. The button reads recall only on
                    // its target's row; pressing send on another row calls ImproveRelations.
                    var envoy = dip.EnvoyOf(player.Id);
                    bool mine = envoy != null && envoy.target == tag;
                    string envoyLabel = mine ? "召回" : "派使";
                    if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 166, row.y + ArmyMarkerHeight + 5, 78, 26), envoyLabel, envoyLabel, _btn))
                        Feed(mine ? dip.RecallEnvoy(player.Id) : dip.ImproveRelations(player.Id, tag));
                    Rect diploLine = new Rect(48, row.y + 40, statsWidth - 56, 18);
                    RowLabel("diplo.rows", row, rowTag, diploLine, "外交条件", FitToWidth(_small, "联姻需 10 关系　结盟需 " + dip.AllianceThreshold(player.Id, tag) + " 关系", diploLine.width), _small);
                    diploLine.y += 19;
                    RowLabel("diplo.rows", row, rowTag, diploLine, "外交行动", FitToWidth(_small, mine ? "使节驻留中　剩余 " + envoy.months + " 个月" : "赠礼 25 金（+12）　派使每月 +3，共 6 月", diploLine.width), _small);
                    bool nap = dip.HasNap(player.Id, tag);
                    // Aid is looked up per giver in the same way, so only the current recipient's
                    // row shows the cancel label.
                    var aid = dip.AidFrom(player.Id);
                    bool aiding = aid != null && aid.recipient == tag;
                    // The treaty and aid buttons form a second button block, 90 px below the row
                    // top.
                    float rowY2 = row.y + 90f;
                    string napLabel = nap ? "解除条约" : "互不侵犯";
                    if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth, rowY2, 121, 26), napLabel, napLabel, _btn))
                        Feed(nap ? dip.BreakNap(player.Id, tag) : dip.ProposeNap(player.Id, tag));
                    string helpLabel = aiding ? "停止援助" : "财政援助";
                    if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth + 123, rowY2, 121, 26), helpLabel, helpLabel, _btn))
                        Feed(aiding ? dip.CancelAid(player.Id) : dip.OfferAid(player.Id, tag));
                    diploLine.y += 19;
                    string aidText = aiding ? "援助中：每月 5 金，余 " + aid.remaining + " 月" : "援助：每月 5 金，共 12 月，每期关系 +1";
                    RowLabel("diplo.rows", row, rowTag, diploLine, "援助说明", FitToWidth(_small, aidText, diploLine.width), _small);
                    diploLine.y += 19;
                    string treatyText = (nap ? "解除互不侵犯：关系 −20" : "互不侵犯：关系 ≥0 可签，禁止直接宣战");
                    if (dip.IsAllied(player.Id, tag)) treatyText += "　断盟 −50";
                    RowLabel("diplo.rows", row, rowTag, diploLine, "条约说明", FitToWidth(_small, treatyText, diploLine.width), _small);
                    // With no guarantee the null-conditional yields null, which never equals the
                    // tag, so the button offers a new guarantee.
                    bool guaranteeing = dip.GuaranteeOf(player.Id)?.beneficiary == tag;
                    string guaranteeLabel = guaranteeing ? "撤回保障" : "保障独立";
                    if (RowButton("diplo.rows", row, rowTag, new Rect(statsWidth, rowY2 + 29, 121, 26), guaranteeLabel, guaranteeLabel, _btn))
                        Feed(guaranteeing ? dip.WithdrawGuarantee(player.Id, tag) : dip.GuaranteeIndependence(player.Id, tag));
                    diploLine.y += 22;
                    string guarantor = dip.GuarantorNames(tag);
                    // An empty name string means no guarantor, and the general rule is shown
                    // instead.
                    string guaranteeText = guarantor.Length == 0 ? "受保障国遭直接宣战时，保障国加入守方" : "独立由 " + guarantor + " 保障";
                    RowLabel("diplo.rows", row, rowTag, diploLine, "保障说明", FitToWidth(_small, guaranteeText, diploLine.width), _small);
                    DrawTreatyButton(row, rowTag, MaritimeTreatyKind.Trade, "商贸条约", statsWidth, -1f, n);
                    DrawTreatyButton(row, rowTag, MaritimeTreatyKind.PortAccess, "港口通行", statsWidth + 123f, -1f, n);
                    DrawTreatyButton(row, rowTag, MaritimeTreatyKind.Charter, "通商特许", statsWidth, row.y + 148f, n);
                    Rect tariff = new Rect(48, row.y + 148f, statsWidth - 56, 22);
                    // Once a charter exists, the actual duty per 100 gold of iron is shown in both
                    // directions; before that, each side's rate is shown without and with a
                    // charter.
                    string tariffText = _state.Maritime.Find(player.Id, tag, MaritimeTreatyKind.Charter) != null
                        ? $"现行每百金铁货税 · 我 {_state.Trade.Duty(player, n, RegionalTrade.Good.Iron, 100):0} / 对方 {_state.Trade.Duty(n, player, RegionalTrade.Good.Iron, 100):0}"
                        : $"特许前后每百金铁货税 · 我 {RegionalTrade.Rate(player, RegionalTrade.Good.Iron, false)}→{RegionalTrade.Rate(player, RegionalTrade.Good.Iron, true)} / 对方 {RegionalTrade.Rate(n, RegionalTrade.Good.Iron, false)}→{RegionalTrade.Rate(n, RegionalTrade.Good.Iron, true)}";
                    RowLabel("diplo.rows", row, rowTag, tariff, "特许条件", FitToWidth(_small, tariffText, tariff.width), _small);
                }
                if (_rowSelfTest)
                {
                    // These two probe labels are placed over the envoy button column and 40 px
                    // above the row.
                    RowLabel("diplo.rows", row, rowTag, new Rect(statsWidth + 138, row.y + 39, 96, 20), "自检·重叠控", "自检重叠", _small);
                    RowLabel("diplo.rows", row, rowTag, new Rect(statsWidth + 138, row.y - 40, 96, 20), "自检·行外控", "自检行外", _small);
                }
            }
            GUI.EndScrollView();
        }
        /// <summary>
        /// One maritime treaty button of a sandbox row. A negative y puts it on the free line 61 px
        /// below the row top. A charter opens the preview, which signs it; the other kinds are
        /// proposed at once.
        /// </summary>
        void DrawTreatyButton(Rect row, string rowTag, MaritimeTreatyKind kind, string label, float x, float y, Nation n)
        {
            if (!RowButton("diplo.rows", row, rowTag, new Rect(x, y < 0f ? row.y + 61f : y, 121, 26), label, label, _btn)) return;
            if (kind == MaritimeTreatyKind.Charter) _charterReview = n.Id;
            else Feed(_state.Maritime.Propose(_state.Player, n, kind));
        }
        /// <summary>
        /// Shows the current history event and its buttons. _hoverUI is set even when there is no
        /// event, and then only the frame and heading draw.
        /// </summary>
        void DrawEventPopup()
        {
            _hoverUI = true;
            // The popup is a fixed 660x350 box centred on the screen.
            Rect r = new Rect(Screen.width / 2f - 330, Screen.height / 2f - 175, 660, 350);
            _modalRect = r;
            Audit("event.modal", r, "", _panel);
            GUI.Box(r, "", _panel);
            GUI.Label(new Rect(r.x + 20, r.y + 16, r.width - 40, 30), "【历史事件】", _title);
            if (_currentEvent != null)
            {
                GUI.Label(new Rect(r.x + 20, r.y + 52, r.width - 40, 28),
                    (_currentEvent.Year <= 0 ? "公元前 " + (-_currentEvent.Year) + " 年" : "公元 " + _currentEvent.Year + " 年") + "  |  " + _currentEvent.Title, _title);
                string body = _currentEvent.Body;
                if (!string.IsNullOrEmpty(_currentEvent.Ref)) body += "\n\n（详见史书分卷：" + _currentEvent.Ref + "）";
                Texture2D eventPicture = AssetProvider.EventPicture(_currentEvent.Title);
                // With a picture, the body moves to x + 164 and narrows by 130 px, so the text
                // sits between the picture and the button column.
                float bodyX = r.x + 20, bodyW = r.width - 170, bodyY = r.y + 90, bodyH = 210;
                if (eventPicture != null)
                {
                    GUI.DrawTexture(new Rect(r.x + 20, r.y + 88, 132, 99), eventPicture, ScaleMode.ScaleToFit, true);
                    bodyX = r.x + 164; bodyW = r.width - 300; bodyH = 205;
                }
                GUI.Label(new Rect(bodyX, bodyY, bodyW, bodyH), body, _wrap);
                // 事件按钮：固定在对话框右侧，避免按文本挤入遮挡。
                float popupButtonW = 118f;
                // The four buttons are right-aligned 16 px from the edge and stacked 36 px apart.
                float popupButtonX = r.x + r.width - popupButtonW - 16f;
                float popupButtonY = r.y + 88f;
                if (GUI.Button(new Rect(popupButtonX, popupButtonY, popupButtonW, 30), "继续", _btn))
                    DismissHistoryEvent();
                popupButtonY += 36f;
                if (GUI.Button(new Rect(popupButtonX, popupButtonY, popupButtonW, 30), "查阅史书", _btn))
                {
                    OpenOnly("book");
                    // Opening the book resets era ordering to int.MinValue and clears the search
                    // text and the hit list.
                    _bookOrderEra = int.MinValue; _bookSearch = ""; _bookHits.Clear();
                    int target = -1;
                    if (!string.IsNullOrEmpty(_currentEvent.Ref))
                    {
                        string rf = _currentEvent.Ref;
                        // Ref is cut at its first separator, so "A,B" becomes "A". A separator at
                        // index 0 leaves Ref whole because cut must be positive.
                        int cut = rf.IndexOfAny(new char[] { '、', ',', '，', ' ', '/', ';' });
                        if (cut > 0) rf = rf.Substring(0, cut);
                        target = HistoryLibrary.FindDocByPrefix(rf);
                    }
                    // The fallback order is: reference prefix, then a title search, then the first
                    // document of the current era, then the document found by its title string.
                    if (target < 0)
                    {
                        _bookSearch = _currentEvent.Title;
                        _bookHits = HistoryLibrary.Search(_bookSearch, 300);
                        if (_bookHits.Count == 0)
                        {
                            _bookSearch = "";
                            int era = (int)_state.Time.CurrentEra;
                            for (int i = 0; i < HistoryLibrary.Docs.Count; i++)
                                if (HistoryLibrary.Docs[i].EraTag == era) { target = i; break; }
                            if (target < 0) target = HistoryLibrary.FindDocByTitle("世界史总纲");
                        }
                    }
                    // If nothing is found, _bookDoc keeps its previous value; the search hits may
                    // still be shown.
                    if (target >= 0) { _bookDoc = target; _bookScroll = Vector2.zero; }
                    DismissHistoryEvent();
                }
                popupButtonY += 36f;
                if (GUI.Button(new Rect(popupButtonX, popupButtonY, popupButtonW, 30), _speedIndex == 0 ? "继续时间" : "暂停时间", _btn))
                {
                    // Resuming restores the speed saved at the last pause, or 2 if none was saved.
                    // Pausing saves the current speed first.
                    if (_speedIndex == 0) _speedIndex = _speedBeforePause > 0 ? _speedBeforePause : 2;
                    else { _speedBeforePause = _speedIndex; _speedIndex = 0; }
                }
                popupButtonY += 36f;
                if (GUI.Button(new Rect(popupButtonX, popupButtonY, popupButtonW, 30), "屏蔽事件", _btn))
                {
                    if (_state != null)
                    {
                        // Popups are turned off, and the setting is passed to
                        // GameSettings.Capture. The popup is dismissed even when _state is null.
                        _state.ShowHistoryEvents = false;
                        GameSettings.Capture(_state);
                        Feed("已屏蔽历史事件显示（事件仍在【史书】中可查阅，只是不弹出）。");
                    }
                    DismissHistoryEvent();
                }
                GUI.Label(new Rect(popupButtonX - 6f, popupButtonY + 34f, popupButtonW + 12f, 20), "空格 = 暂停/继续", _small);
            }
        }

        /// <summary>
        /// Every encyclopedia entry takes a fixed 92 px slot: an 86 px box with a 24 px title and a
        /// 52 px body area.
        /// </summary>
        void DrawEncyclopedia()
        {
            _hoverUI = true;
            _modalRect = new Rect(60, 50, Screen.width - 120, Screen.height - 100);
            Audit("encyc.box", _modalRect, "", _panel);
            GUI.Box(new Rect(60, 50, Screen.width - 120, Screen.height - 100), "", _panel);
            GUI.Label(new Rect(80, 64, 300, 30), "历史百科", _title);
            // Pressing Return only clears the flag; the rest of the list still draws this frame.
            if (GUI.Button(new Rect(Screen.width - 190, 64, 110, 30), "返回", _btn)) _showEncyc = false;
            encScroll = GUI.BeginScrollView(new Rect(80, 104, Screen.width - 160, Screen.height - 170), encScroll,
                new Rect(0, 0, Screen.width - 200, GameData.Encyclopedia.Length * 92));
            for (int i = 0; i < GameData.Encyclopedia.Length; i++)
            {
                var e = GameData.Encyclopedia[i];
                int y = i * 92;
                GUI.Box(new Rect(0, y, Screen.width - 220, 86), "", _small);
                GUI.Label(new Rect(12, y + 4, Screen.width - 260, 24), e.Title, _title);
                GUI.Label(new Rect(12, y + 32, Screen.width - 260, 52), e.Body, _wrap);
            }
            GUI.EndScrollView();
        }

        void DrawRules(Rect r)
        {
            // The content width cw is 22 px narrower than the view to leave room for the
            // scrollbar.
            Rect rr = new Rect(r.x + 18, r.y + 102, r.width - 36, r.height - 122);
            float cw = rr.width - 22;
            // The text is measured at cw, and that height sets the scroll range. The measured
            // string must match the drawn string below, or the scroll range will not fit the text.
            float h = _wrap.CalcHeight(new GUIContent(
                "目标：在真实世界地图上，从古代或近代出发，经营国家并观察历史演变。\n\n" +
                "· 时间：顶栏控制速度；史实旁观可在事件发生时查看讲解。\n" +
                "· 地图：滚轮缩放，WASD、中键或四边屏缘平移，左键点选省份，「居中」跳到你的首都。\n" +
                "· 内政：在自己的省份上征兵、科研、提升稳定度。\n" +
                "· 外交（顶栏「外交」按钮）：\n" +
                "    赠礼 —— 向对方支付 25 金，关系立即 +12\n" +
                "    派使 —— 每国一名使节，驻留六个月，每月关系 +3，可召回。\n" +
                "    同盟 —— 联姻降低门槛，侵略扩张提高门槛（开战时盟友可能参战）\n" +
                "    联姻 —— 关系 ≥10 时可联姻，并获得宣战理由\n" +
                "    宣战 —— 无宣战理由会损失稳定度并招致反感\n" +
                "· 战争：宣战后调遣部队进攻敌省，打赢才能占领。可在外交面板和谈。\n" +
                "· 侵略扩张(AE)：吞并过多会招致各国敌视。\n\n" +
                "史实旁观按年代展示版图变迁；沙盒开局后由各国行动、战场结果与条约决定归属。"), cw);
            _rulesScroll = GUI.BeginScrollView(rr, _rulesScroll, new Rect(0, 0, cw, h));
            GUI.Label(new Rect(0, 0, cw, h),
                "目标：在真实世界地图上，从古代或近代出发，经营国家并观察历史演变。\n\n" +
                "· 时间：顶栏控制速度；史实旁观可在事件发生时查看讲解。\n" +
                "· 地图：滚轮缩放，WASD、中键或四边屏缘平移，左键点选省份，「居中」跳到你的首都。\n" +
                "· 内政：在自己的省份上征兵、科研、提升稳定度。\n" +
                "· 外交（顶栏「外交」按钮）：\n" +
                "    赠礼 —— 向对方支付 25 金，关系立即 +12\n" +
                "    派使 —— 每国一名使节，驻留六个月，每月关系 +3，可召回。\n" +
                "    同盟 —— 联姻降低门槛，侵略扩张提高门槛（开战时盟友可能参战）\n" +
                "    联姻 —— 关系 ≥10 时可联姻，并获得宣战理由\n" +
                "    宣战 —— 无宣战理由会损失稳定度并招致反感\n" +
                "· 战争：宣战后调遣部队进攻敌省，打赢才能占领。可在外交面板和谈。\n" +
                "· 侵略扩张(AE)：吞并过多会招致各国敌视。\n\n" +
                "史实旁观按年代展示版图变迁；沙盒开局后由各国行动、战场结果与条约决定归属。", _wrap);
            GUI.EndScrollView();
        }
        /// <summary>
        /// Ranks license strings for sorting: BY-SA 0, BY 1, CC0 2, anything else 3. BY-SA is
        /// tested first because it also contains "BY". Upper-casing makes the match
        /// case-insensitive, and null becomes "", which ranks 3.
        /// </summary>
        static int CreditRank(string lic)
        {
            string l = (lic ?? "").ToUpperInvariant();
            if (l.Contains("BY-SA")) return 0;
            if (l.Contains("BY")) return 1;
            if (l.Contains("CC0")) return 2;
            return 3;
        }

        /// <summary>
        /// The flag is set before reading, so a missing or unreadable file is not retried. Both
        /// lists are recreated on that single pass.
        /// </summary>
        void LoadCredits()
        {
            if (_creditsLoaded) return;
            _creditsLoaded = true;
            _creditRows = new List<string[]>();
            _creditLines = new List<string>();
            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, "map", CreditFileName);
                // A missing file leaves only this message line, and the return skips the grouping
                // below.
                if (!File.Exists(path)) { _creditLines.Add("未找到 " + CreditFileName + "（应位于 StreamingAssets/map/）"); return; }
                string[] all = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].Length == 0) continue;
                    // A header is skipped only on the first line and only when it starts with
                    // "license".
                    if (i == 0 && all[i].StartsWith("license")) continue;            // 表头
                    string[] f = all[i].Split('\t');
                    // Lines with fewer than six tab fields are dropped; any extra fields are kept
                    // but not shown.
                    if (f.Length < 6) continue;
                    _creditRows.Add(f);                                               // [0]许可证 [1]文件 [2]名称 [3]条目 [4]作者 [5]来源
                }
            }
            catch (Exception ex) { _creditLines.Add("读取 credits.tsv 失败：" + ex.GetType().Name); return; }
            // 许可证类型名（去重）
            var lics = new List<string>();
            // The distinct license names are collected in first-seen order.
            for (int i = 0; i < _creditRows.Count; i++) if (!lics.Contains(_creditRows[i][0])) lics.Add(_creditRows[i][0]);
            // Sorting compares ranks by subtraction, which cannot overflow for values 0 to 3.
            // List.Sort is unstable, so names with the same rank may come out in any order.
            lics.Sort((a, b) => CreditRank(a) - CreditRank(b));
            for (int li = 0; li < lics.Count; li++)
            {
                string lic = lics[li];
                int cnt = 0;
                // Each license gets a count pass, then a heading line, then three lines per entry:
                // name and file with the entry field, author, and source.
                for (int i = 0; i < _creditRows.Count; i++) if (_creditRows[i][0] == lic) cnt++;
                _creditLines.Add("■ " + lic + "　共 " + cnt + " 面");
                for (int i = 0; i < _creditRows.Count; i++)
                {
                    if (_creditRows[i][0] != lic) continue;
                    _creditLines.Add("    " + _creditRows[i][2] + "（" + _creditRows[i][1] + "）　" + _creditRows[i][3]);
                    _creditLines.Add("        作者：" + _creditRows[i][4]);
                    _creditLines.Add("        来源：" + _creditRows[i][5]);
                }
            }
            // This note is reached only after a successful read that produced no rows; the
            // missing-file and exception paths have already returned.
            if (_creditRows.Count == 0) _creditLines.Add("（credits.tsv 无有效数据行）");
        }
    }
}

/*
 * Draws the game's IMGUI screens on this part of GameManager: the nation panel, the save-slot
 * panel, the city view toggle, the realm-formation list and the province panel rectangle, plus a
 * formatter for a province's ownership timeline. Every Draw method runs each GUI frame, computes
 * fixed-offset rectangles from the screen size and reads live data from _state and _map. Most draw
 * methods record their box in _modalRect and call MarkHover on it. Clicks act straight away
 * through _state subsystems such as Diplomacy, Formations and SaveSystem, and report the result
 * string through Feed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
public partial class GameManager : MonoBehaviour
{
        /// <summary>
        /// Pure formatter for the chronological ownership timeline of a province.
        /// </summary>
        public static string FormatProvinceHistory(WorldMap map, int provinceId)
        {
            // Walks the ownership events from map.TimelineOf(provinceId, true) as year/tag pairs
            // and writes one line per change of owner. An empty tag gets a fixed placeholder
            // label. Otherwise the name for that tag in that year is used, falling back to the raw
            // tag when the lookup returns null.
            StringBuilder sb = new StringBuilder();
            string lastTag = null;
            string lastName = null;
            foreach (KeyValuePair<int, string> ev in map.TimelineOf(provinceId, true))
            {
                string name = ev.Value.Length == 0
                    ? "归属未载"
                    : (map.ChineseNameOfAt(ev.Value, ev.Key) ?? ev.Value);
                // Only a repeat of both tag and resolved name is dropped. So a tag whose name
                // changes between years still gives a new line, while back-to-back identical
                // events collapse into one.
                if (ev.Value == lastTag && name == lastName) continue;
                lastTag = ev.Value;
                lastName = name;
                if (sb.Length > 0) sb.Append('\n');
                // Negative years are printed as their absolute value with the BC prefix, so key
                // -221 becomes the prefix followed by "221年"; positive years are printed plainly.
                if (ev.Key < 0) sb.Append("公元前");
                sb.Append(Math.Abs(ev.Key)).Append("年\u3000").Append(name);
            }
            // With no events, or a null-free but empty timeline, a fixed "no record" message is
            // returned instead of an empty string.
            return sb.Length == 0 ? "史书数据中该省没有归属记录" : sb.ToString();
        }

        /// <summary>
        /// Draws one wrapped label and returns the y for the next line. Height is the style's
        /// wrapped height rounded up plus 2, and a 4-pixel gap is added. For example, CalcHeight
        /// 37.2 at y = 100 gives height 40 and returns 144.
        /// </summary>
        static float ProvincePaperLine(float x, float y, float width, string text,
                                       GUIStyle style)
        {
            GUIContent c = new GUIContent(text);
            float height = Mathf.Ceil(style.CalcHeight(c, width)) + 2f;
            GUI.Label(new Rect(x, y, width, height), c, style);
            return y + height + 4f;
        }

        /// <summary>
        /// Returns the HRE status line for a tag with a leading newline, so callers can append it
        /// directly to multi-line text. It returns an empty string when state, Hre or the tag is
        /// missing, or when DescribeFor has nothing to say.
        /// </summary>
        string HrePanelLine(string tag)
        {
            if (_state == null || _state.Hre == null || string.IsNullOrEmpty(tag))
                return "";
            string line = _state.Hre.DescribeFor(tag, _state.Time.Year);
            return line.Length > 0 ? "\n" + line : "";
        }

        void DrawNationInfoPanel()
        {
            // Width is Screen.width - 548 but never under 320, and height is capped at 430 and at
            // Screen.height - 120. On a 1920×1080 screen this gives a 1372×430 box at (360, 48).
            Rect box = new Rect(360, 48, Mathf.Max(320, Screen.width - 548), Mathf.Min(430, Screen.height - 120));
            _modalRect = box;
            MarkHover(box);
            Audit("nationInfo.box", box, "", _panel); GUI.Box(box, "", _panel);
            Nation n = _map.GetNation(_selNationId);
            GUI.Label(new Rect(box.x + 14, box.y + 8, 420, 26), _state.IsObserver ? "国家资料 · 旁观" : "国家信息 · 外交", _title);
            Rect close = new Rect(box.xMax - 104, box.y + 8, 90, 26); MarkHover(close);
            if (GUI.Button(close, "关闭", _btn)) CloseAllPanels();

            // A selection with no owning nation shows an explanation and stops, so everything
            // below may assume n is non-null.
            if (n == null)
            {
                GUI.Label(new Rect(box.x + 14, box.y + 44, box.width - 28, 80),
                    "该省份当前无主（未殖民或未被占领），因此没有国家可查询。\n\n可用左键查看省份自身的税收、生产、人力与文化 / 宗教 / 物产。", _wrap);
                return;
            }

            Nation player = _state != null ? _state.Player : null;
            // The player's own nation is never hidden. For others, IsInfoHidden decides whether
            // stats are replaced by a notice.
            bool blind = _state != null && n != player && _state.IsInfoHidden(n.Id);

            Rect flag = new Rect(box.x + 14, box.y + 44, 48, 32);
            DrawFlag(flag, n.Id, n);
            MarkHover(flag);
            // An empty GUIStyle is created once and kept, so the flag button draws nothing itself
            // and only adds a click area and tooltip over the flag drawn just before.
            if (_flagBtn == null) _flagBtn = new GUIStyle();
            if (GUI.Button(flag, new GUIContent("", "点击跳到该国首都"), _flagBtn))
                CenterOnNation(n.Id);

            string[] head = { "国名", "tag行" };
            Rect headBand = new Rect(box.x + 14, box.y + 38, box.width - 28, 52);
            Rect nameRow = new Rect(box.x + 72, box.y + 42, box.width - 90, 22);
            // Historical mode and hidden nations show the plain Chinese name rather than the
            // banner title.
            string nationTitle = _state.HistoricalMode || blind ? n.NameZh : NationalBanner.Title(n);
            string shownTitle = FitToWidth(_title, nationTitle, nameRow.width - 10f);
            Audit("nationInfo.name", nameRow, shownTitle, _title);
            RowLabel("nationInfo.head", headBand, "head", nameRow, head[0],
                shownTitle, _title);
            Rect tagRow = new Rect(box.x + 72, box.y + 66, box.width - 90, 20);
            string tagText = "tag " + n.Id + (n.FormedTag.Length > 0 ? "   （成立政权：" + n.FormedTag + "）" : "")
                             + (n.IsPlayer ? "   ★ 这是你" : "") + "    （点旗帜跳到该国首都）";
            RowLabel("nationInfo.head", headBand, "head", tagRow, head[1],
                FitToWidth(_small, tagText, tagRow.width - 8f), _small);
            // When hidden, only the notice is drawn here. The diplomacy rows further down are
            // still drawn for non-player nations.
            if (blind)
            {
                GUI.Label(new Rect(box.x + 14, box.y + 92, box.width - 28, 86),
                    "（你已屏蔽或关闭了这个国家的信息显示，因此不显示其军力、国库、科技）\n\n"
                  + "可点下方「放行信息」单独放行，或在设置中开启他国情报。\n"
                  + "外交状态（是否同盟 / 交战）仍会显示，因为它直接影响你的决策。", _wrap);
            }
            else
            {
                // The reserve note is added only when Reserve.active is above zero. Treasury and
                // stability are rounded to whole numbers.
                GUI.Label(new Rect(box.x + 14, box.y + 92, box.width - 28, 20),
                    "省份 " + n.ProvinceCount + "   军力 " + n.Army +
                    (n.Reserve.active > 0 ? string.Format("（含预备役 {0}k）", n.Reserve.active) : "") +
                    "   国库 " + n.Treasury.ToString("0") + "   科技 " + n.TechLevel +
                    "   稳定 " + n.Stability.ToString("0"), _small);
                string gov = string.IsNullOrEmpty(n.Government) ? "—" : n.Government;
                string cul = string.IsNullOrEmpty(n.CultureGroup) ? "—" : n.CultureGroup;
                Province cap = _map.GetProvinceById(n.CapitalProvinceId);
                GUI.Label(new Rect(box.x + 14, box.y + 112, box.width - 28, 20),
                    "政体 " + gov + "   文化 " + cul + "   首都 " + (cap != null ? _map.ProvLabel(cap.Id) : "—"), _small);
                // Research and building lines appear only for AI nations outside historical mode,
                // at y + 132 and y + 152.
                if (!_state.HistoricalMode && !n.IsPlayer)
                {
                    TechnologyTree.Node active = TechnologyTree.Active(n);
                    if (active != null || !string.IsNullOrEmpty(n.ResearchDecision))
                    {
                        // Without an active tech node only the research decision text is shown;
                        // otherwise the text reads like "name 3/12 月", with " · decision" appended
                        // when a decision exists.
                        string research = active == null
                            ? n.ResearchDecision
                            : active.Name + " " + n.ResearchMonths + "/" + active.Months + " 月" +
                              (string.IsNullOrEmpty(n.ResearchDecision) ? "" : " · " + n.ResearchDecision);
                        GUI.Label(new Rect(box.x + 14, box.y + 132, box.width - 28, 20),
                            FitToWidth(_smallL, "研究 · " + research, box.width - 28), _smallL);
                    }
                    if (!string.IsNullOrEmpty(n.BuildingDecision))
                        GUI.Label(new Rect(box.x + 14, box.y + 152, box.width - 28, 20),
                            FitToWidth(_smallL, "建设 · " + n.BuildingDecision, box.width - 28), _smallL);
                }
            }
            // The next section's y depends on which block above was drawn: 184 below the hidden
            // notice, 177 below the AI research/building rows, 142 below the two stat rows alone.
            float y = box.y + (blind ? 184 : (!_state.HistoricalMode && !n.IsPlayer ? 177 : 142));

            // ---- 与玩家的关系 / 我方信息 ----
            if (player == null)
            {
                // Historical observer: read-only standing and active wars only.
                GUI.Label(new Rect(box.x + 14, y, box.width - 28, 20),
                          "史实旁观 · 国家关系与战争按史料推进", _small);
                // At most five wars are listed, each as attacker → defender. The method returns
                // here, so an observer never reaches the relation, alliance or info-block
                // controls.
                List<War> allWar = _state.Diplomacy.WarsOf(n.Id);
                float wy = y + 28;
                for (int i = 0; i < allWar.Count && i < 5; i++)
                {
                    War w = allWar[i];
                    GUI.Label(new Rect(box.x + 14, wy, box.width - 28, 24),
                              FitToWidth(_smallL,
                                         _state.Diplomacy.Name(w.Attacker) + " → " +
                                         _state.Diplomacy.Name(w.Defender),
                                         box.width - 40), _smallL);
                    wy += 24;
                }
                if (allWar.Count == 0)
                    GUI.Label(new Rect(box.x + 14, wy, box.width - 28, 24),
                              "当前没有参与战争", _smallL);
                if (GUI.Button(new Rect(box.x + 14, box.yMax - 44, 150, 32), "查看其首都", _btn))
                    CenterOnNation(n.Id);
                return;
            }
            // Viewing your own nation shows finances and vassal/bloc/score figures instead of
            // relations, then returns. The treasury change uses a three-part format, so a 120
            // treasury against a 100 opening shows "+20.00".
            if (n == player)
            {
                GUI.Label(new Rect(box.x + 14, y, box.width - 28, 24), FitToWidth(_smallL,
                    "月税 " + n.Income.ToString("0.00") + " · 军费 " + n.Expenses.ToString("0.00") +
                    " · 建筑维护 " + n.BuildingMaintenance.ToString("0.00") +
                    " · 建设支出 " + n.ConstructionSpent.ToString("0.00") +
                    " · 本月国库变化 " + (n.Treasury - n.OpeningTreasury).ToString("+0.00;-0.00;0.00"),
                    box.width - 28), _smallL);
                y += 25;
                GUI.Label(new Rect(box.x + 14, y, box.width - 28, 92),
                    "这是你自己的国家。\n附庸 " + _state.VassalCount +
                    " 国，势力范围 " + (_state.PlayerBlocShare * 100f).ToString("0.0") +
                    "%   分数 " + ((int)_state.PlayerScore) + "。" +
                    (player.OverlordTag.Length > 0
                        ? "\n★ 你是「" + (_map.GetNation(player.OverlordTag) != null ? _map.GetNation(player.OverlordTag).NameZh : player.OverlordTag) + "」的附庸国。"
                        : "") + HrePanelLine(player.Id), _wrap);
                return;
            }
            // Relation and aggressive expansion are both rounded to whole numbers on one
            // title-style row.
            float rel = _state.Diplomacy.GetRelation(player.Id, n.Id);
            GUI.Label(new Rect(box.x + 14, y, box.width - 28, 22), "与你的关系： " + rel.ToString("0") + "    侵略扩张(AE)： " + _state.Diplomacy.GetAE(n.Id).ToString("0"), _title);
            y += 26;

            var all = new StringBuilder();
            // When at war, only the first player war that involves this nation is shown. Its score
            // is multiplied by the player's SideOf value, so the figure is read from the player's
            // side.
            if (_state.Diplomacy.AtWar(player.Id, n.Id))
            {
                List<War> wars = _state.Diplomacy.WarsOf(player.Id);
                for (int i = 0; i < wars.Count; i++)
                    if (wars[i].Involves(n.Id))
                    {
                        int side = wars[i].SideOf(player.Id);
                        all.Append("【交战中】我方优势 ").Append((wars[i].Score * side).ToString("0")).Append("  "); break;
                    }
            }
            else
            {
                // In peace, every treaty that applies is appended in turn. The plain "no treaty"
                // tag is used only when none matched.
                if (_state.Diplomacy.IsAllied(player.Id, n.Id)) all.Append("【同盟】 ");
                if (_state.Diplomacy.HasMarriage(player.Id, n.Id)) all.Append("【王室联姻】 ");
                if (_state.Diplomacy.HasNap(player.Id, n.Id)) all.Append("【互不侵犯】 ");
                if (_state.Diplomacy.IsTruce(player.Id, n.Id)) all.Append("【停战至 ")
                        .Append(_state.Diplomacy.TruceUntil(player.Id, n.Id)).Append(" 年】 ");
                if (_state.Diplomacy.HasCasusBelli(player.Id, n.Id)) all.Append("【有宣战理由】 ");
                if (all.Length == 0) all.Append("【无条约 · 和平】");
            }
            GUI.Label(new Rect(box.x + 14, y, box.width - 28, 24), all.ToString(), _small);
            y += 28;

            // If the overlord tag has no nation on the map, the raw tag is shown instead of a
            // name.
            if (n.OverlordTag.Length > 0)
            {
                Nation ov = _map.GetNation(n.OverlordTag);
                string line = "它是 " + (ov != null ? ov.NameZh : n.OverlordTag) + " 的附庸国";
                GUI.Label(new Rect(box.x + 14, y, box.width - 28, 20),
                          FitToWidth(_smallL, line, box.width - 40), _smallL);
                y += 22;
            }

            // HRE：本国的成员状态，以及当前皇帝。
            if (_state != null && _state.Hre != null)
            {
                // The member line and the emperor line are each drawn only when non-empty, and
                // each one drawn moves y down by 22.
                int year = _state.Time.Year;
                string memberLine = _state.Hre.DescribeFor(n.Id, year);
                if (memberLine.Length > 0)
                {
                    Rect hreBox = new Rect(box.x + 14, y, box.width - 28, 20);
                    string shownHre = FitToWidth(_smallL, memberLine, hreBox.width - 8f);
                    Audit("nationInfo.hre", hreBox, shownHre, _smallL);
                    GUI.Label(hreBox, shownHre, _smallL);
                    y += 22;
                }
                string emperorLine = _state.Hre.DescribeEmperor(year);
                if (emperorLine.Length > 0)
                {
                    Rect emBox = new Rect(box.x + 14, y, box.width - 28, 20);
                    string shownEm = FitToWidth(_smallL, emperorLine, emBox.width - 8f);
                    Audit("nationInfo.emperor", emBox, shownEm, _smallL);
                    GUI.Label(emBox, shownEm, _smallL);
                    y += 22;
                }
            }

            // Allies are found by checking this nation against every other living nation on the
            // map each frame. Null entries, dead nations and the nation itself are skipped.
            var aliNames = new List<string>();
            foreach (KeyValuePair<string, Nation> kv in _map.Nations)
            {
                if (kv.Value == null || !kv.Value.IsAlive || kv.Key == n.Id) continue;
                if (_state.Diplomacy.IsAllied(n.Id, kv.Key)) aliNames.Add(kv.Value.NameZh);
            }
            string aliLine = "其盟友（" + aliNames.Count + "）： " + (aliNames.Count > 0 ? string.Join("、", aliNames.ToArray()) : "无");
            GUI.Label(new Rect(box.x + 14, y, box.width - 28, 20),
                      FitToWidth(_smallL, aliLine, box.width - 40), _smallL);
            y += 24;

            var war = new StringBuilder();
            List<War> ownWar = _state.Diplomacy.WarsOf(n.Id);
            // Up to three wars are listed with the other side as opponent. Here the score is shown
            // raw, not adjusted to either side, and the count in the label still covers all wars.
            for (int i = 0; i < ownWar.Count && i < 3; i++)
            {
                War cur = ownWar[i];
                string opp = cur.Attacker == n.Id ? cur.Defender : cur.Attacker;
                Nation nn = _map.GetNation(opp);
                war.Append(nn != null ? nn.NameZh : opp).Append("（战果 ").Append(cur.Score.ToString("0")).Append("） ");
            }
            if (ownWar.Count == 0) war.Append("无");
            string warLine = "它参与的战争（" + ownWar.Count + "）： " + war;
            GUI.Label(new Rect(box.x + 14, y, box.width - 28, 20),
                      FitToWidth(_smallL, warLine, box.width - 40), _smallL);

            // The action buttons sit 44 pixels above the box bottom, spaced 158 apart. After
            // OpenOnly("diplo") the selection is assigned again so the diplomacy panel opens on
            // this nation.
            float by = box.yMax - 44;
            if (GUI.Button(new Rect(box.x + 14, by, 150, 32), "打开外交面板", _btn))
            {
                OpenOnly("diplo");
                _selNationId = n.Id;
            }
            if (GUI.Button(new Rect(box.x + 14 + 158, by, 150, 32), "查看其首都", _btn))
                CenterOnNation(n.Id);
            // The button label follows IsInfoBlocked. ToggleInfoBlock returns the new state, and
            // that return value chooses the feed message.
            bool blocked = _state.IsInfoBlocked(n.Id);
            if (GUI.Button(new Rect(box.x + 14 + 158 * 2, by, 150, 32), blocked ? "放行信息" : "屏蔽信息", _btn))
            {
                bool isBlocked = _state.ToggleInfoBlock(n.Id);
                Feed(isBlocked ? "已屏蔽 " + n.NameZh + " 的信息。" : "已放行 " + n.NameZh + " 的信息。");
            }
        }

        void DrawSavePanel()
        {
            // Uses the same position and width rule as the nation panel, with height capped at
            // 340.
            Rect b = new Rect(360, 48, Mathf.Max(320, Screen.width - 548), Mathf.Min(340, Screen.height - 120));
            Audit("saves.box", b, "", _panel); _modalRect = b; MarkHover(b); GUI.Box(b, "", _panel);
            GUI.Label(new Rect(b.x + 14, b.y + 8, 420, 26), "存档 / 读档 · 槽位", _title);
            Rect close = new Rect(b.xMax - 104, b.y + 8, 90, 26); MarkHover(close);
            if (GUI.Button(close, "关闭", _btn)) _showSaves = false;
            GUI.Label(new Rect(b.x + 14, b.y + 36, b.width - 28, 20), "存档保存在 " + Application.persistentDataPath + "（每个槽位一个 JSON 文件）", _small);

            // Slots are numbered 1 to 3, and each row is 58 high on a 64-pixel stride starting 62
            // below the box top.
            for (int i = 1; i <= 3; i++)
            {
                float ry = b.y + 62 + (i - 1) * 64;
                Rect row = new Rect(b.x + 10, ry, b.width - 20, 58);
                string slotTag = "槽" + i;
                GUI.Box(row, "", _small);
                bool selected = i == _saveSlot;
                // The shared _title style's text colour is saved here and restored after the slot
                // name, so the highlight does not carry into later labels this frame.
                Color oldTitleColor = _title.normal.textColor;
                if (selected) _title.normal.textColor = UiTheme.Brass;
                RowLabel("saves.slots", row, slotTag, new Rect(row.x + 10, row.y + 6, 90, 22),
                         "槽名", selected ? "▶ 槽位 " + i : "槽位 " + i, _title);
                _title.normal.textColor = oldTitleColor;
                RowLabel("saves.slots", row, slotTag, new Rect(row.x + 104, row.y + 8,
                         row.width - 330, 20), "槽信息", SaveSystem.Info(i), _small);
                // Saving makes this slot the current one both in the panel and in persisted
                // GameSettings, then shows the message returned by SaveSystem.Save.
                if (RowButton("saves.slots", row, slotTag,
                              new Rect(row.xMax - 220, row.y + 12, 66, 30), "保存",
                              "保存", _btn))
                {
                    _saveSlot = i;
                    GameSettings.SaveSlot = i;
                    Feed(SaveSystem.Save(_state, i));
                }
                if (RowButton("saves.slots", row, slotTag,
                              new Rect(row.xMax - 148, row.y + 12, 66, 30), "读取",
                              "读取", _btn))
                {
                    // After loading, transient UI state is reset in order: army selection, tech
                    // view and recruit kind are cleared, settings are re-applied to the loaded
                    // state, the historical flag is copied from it, playable data is rebuilt,
                    // _nameMap is cleared, and the camera recentres on the player before the panel
                    // closes.
                    _saveSlot = i;
                    GameSettings.SaveSlot = i;
                    Feed(SaveSystem.Load(_state, i));
                    ResetMapArmySelection();
                    ResetTechnologyView();
                    _recruitKind = TroopKind.Infantry;
                    GameSettings.Apply(_state);
                    _historicalMode = _state.HistoricalMode;
                    RebuildPlayable();
                    _nameMap = null;
                    CenterOnPlayer();
                    _showSaves = false;
                }
                // Deleting does not change the selected slot; only SaveSystem.Delete's message is
                // shown.
                if (RowButton("saves.slots", row, slotTag,
                              new Rect(row.xMax - 76, row.y + 12, 66, 30), "删除",
                              "删除", _btn))
                    Feed(SaveSystem.Delete(i));
            }

            GUI.Label(new Rect(b.x + 14, b.yMax - 30, b.width - 28, 22), "提示：设置（他国信息 / 开局提示 / 历史事件）会自动记住，下次开局沿用。", _small);
        }

        void ToggleCity()
        {
            // With no CityView instance nothing happens. If the view is already on, the same
            // Toggle call with empty arguments switches it off.
            if (CityView.Instance == null) return;
            if (CityView.Instance.IsOn) { CityView.Instance.Toggle("", Color.white, 0, null, null); return; }
            Province city = _map.GetProvinceById(_selProvId);
            Nation owner = _map.GetNation(_selNationId);
            // A missing or sea selection falls back to the player's capital, then to the first
            // owned province, and the player becomes the owner for tinting. An observer has no
            // player, so city stays null and the prompt is shown.
            if (city == null || city.IsSea)
            {
                Nation pl = _state.Player;
                if (pl != null) { city = _map.GetProvinceById(pl.CapitalProvinceId); if (city == null && pl.OwnedProvinceIds.Count > 0) city = _map.GetProvinceById(pl.OwnedProvinceIds[0]); owner = pl; }
            }
            if (city == null) { Feed("请先在地图上选择一个省份。"); return; }
            Color tint = owner != null ? owner.Color : new Color(0.7f, 0.7f, 0.7f);
            // Observers use the province's BaseTax rounded to an integer as the tier. Players use
            // Civilians.CityTier, which is then used as a 1-based index into CityNames, so tier 3
            // gives CityNames[2].
            int tier = _state.IsObserver ? Mathf.RoundToInt(city.BaseTax) : _state.Civilians.CityTier(city);
            string label = _map.ProvLabel(city.Id);
            if (!_state.IsObserver) label += " · " + CivilianSystem.CityNames[tier - 1];
            CityView.Instance.Toggle(label, tint, tier, city, _state);
        }

        void DrawFormationPanel()
        {
            // Observers cannot form realms, so the flag is cleared and nothing is drawn.
            if (_state.IsObserver) { _showForm = false; return; }
            float w = Mathf.Min(820f, Screen.width - 24f);
            float h = Mathf.Min(524f, Screen.height - 100f);
            // The panel is centred but kept at least 78 from the top. On 1920×1080 it is 820×524
            // at (550, 278).
            Rect b = new Rect((Screen.width - w) * 0.5f, Mathf.Max(78f, (Screen.height - h) * 0.5f), w, h);
            _modalRect = b; MarkHover(b);
            Audit("form.box", b, "", _panel); GUI.Box(b, "", _panel);
            GUI.Label(new Rect(b.x + 14, b.y + 8, 520, 26), _formationLevel > 0
                ? "政权决策 · " + TechnologyTree.MilestoneName(_formationLevel)
                : "政权决策 · 成立国家", _title);
            // With no player only the box and title are drawn.
            Nation player = _state.Player; if (player == null) return;
            if (GUI.Button(new Rect(b.xMax - 90, b.y + 8, 74, ArmyMarkerHeight), "关闭", _btn))
            {
                CloseAllPanels();
                return;
            }
            DrawFlag(new Rect(b.x + 16, b.y + 48, 105, 70), player.Id, player);
            float textX = b.x + 138, textW = w - 154f;
            GUI.Label(new Rect(textX, b.y + 43, textW, 27), FitToWidth(_title, NationalBanner.Title(player), textW - 10f), _title);
            string capName = _map.ProvLabel(MapPlaceSearch.Seat(_map, player));
            string governmentText = string.IsNullOrEmpty(player.Government) ? "" : player.Government + "   ·   ";
            GUI.Label(new Rect(textX, b.y + 72, textW, 22),
                      FitToWidth(_smallL, governmentText + "辖地 " + player.ProvinceCount + " 省   ·   驻地 " + capName, textW - 8f), _smallL);
            GUI.Label(new Rect(textX, b.y + 98, textW, 22),
                      "右下角徽记代表政体或执政家族，随继承变化。", _smallL);
            UiTheme.BrassRule(new Rect(b.x + 14, b.y + 130, w - 28, 2));

            // The button switches between level 0 (nearby candidates) and -1 (every rule), and it
            // resets the scroll so the new list starts at the top. A positive level, set
            // elsewhere, keeps only rules whose AdmTech equals it.
            if (GUI.Button(new Rect(b.xMax - 226, b.y + 8, 128, ArmyMarkerHeight),
                           _formationLevel == 0 ? "全部决议" : "附近决议", _btn))
            {
                _formationLevel = _formationLevel == 0 ? -1 : 0;
                _formScroll = Vector2.zero;
            }
            // Level 0 asks Formations.Candidates for the player with argument 14. Otherwise
            // AllRules is filtered: any negative level keeps all rules, and a positive one keeps
            // matching AdmTech.
            var candidates = _formationLevel == 0
                ? _state.Formations.Candidates(player.Id, 14)
                : _state.Formations.AllRules.FindAll(rule =>
                    _formationLevel < 0 || rule.AdmTech == _formationLevel);
            if (candidates.Count == 0)
            {
                GUI.Label(new Rect(b.x + 14, b.y + 148, b.width - 28, 104),
                    "暂无可成立政权。\n\n多占领历史核心省份（如莫斯科、诺夫哥罗德）并提升科技，即会解锁对应的成立决议。", _wrap);
                return;
            }

            // Content height is 54 per row plus 10, and rows are 50 high, so each leaves a 4-pixel
            // gap.
            Rect viewport = new Rect(b.x + 10, b.y + 144, b.width - 20, b.height - 156);
            MarkHover(viewport);
            _formScroll = GUI.BeginScrollView(viewport, _formScroll,
                                             new Rect(0, 0, viewport.width - 20,
                                                      candidates.Count * 54 + 10));
            for (int i = 0; i < candidates.Count; i++)
            {
                FormationRule rule = candidates[i];
                Rect row = new Rect(0, i * 54, viewport.width - 24, 50);
                // The row index is part of the tag, so two rules with the same ToTag still get
                // distinct row keys.
                string rowTag = i + ":" + rule.ToTag;
                GUI.Box(row, "", _small);
                // When _rowProbe is set, a 3-pixel green strip marks each row's top edge;
                // GUI.color is restored right after.
                if (_rowProbe)
                {
                    Color oldProbeColor = GUI.color;
                    GUI.color = new Color(0f, 1f, 0f, 1f);
                    GUI.DrawTexture(new Rect(row.x, row.y, row.width, 3f),
                                    Texture2D.whiteTexture);
                    GUI.color = oldProbeColor;
                }
                string why;
                List<int> uncovered;
                // Formability is checked for every row each frame, and the reason text is kept for
                // the label and the button.
                bool can = _state.Formations.CanForm(player, rule, out why, out uncovered);
                // Rows that can be formed get brass button text. The previous colour is restored
                // at the end of the row.
                Color oldAction = _btn.normal.textColor;
                if (can) _btn.normal.textColor = UiTheme.Brass;
                DrawDecisionFlag(new Rect(8, row.y + 6, 57, 38), rule, player);
                string displayName = WorldMap.FormatNationName(
                    _state.Formations.DisplayName(rule), true);
                TechId? requiredEra = TechnologyTree.Milestone(rule.AdmTech);
                // The name and condition columns lose 152 pixels when a required-era button is
                // shown.
                float content = viewport.width - 256f - (requiredEra == null ? 0 : 152);
                if (requiredEra != null && RowButton("form.rows", row, rowTag,
                        new Rect(viewport.width - 323f, row.y + 11, 145, 28), "所需时代",
                        TechnologyTree.MilestoneName(rule.AdmTech), _btn))
                {
                    // The era button opens the tech panel and selects the era at AdmTech - 1 in
                    // the tree.
                    OpenOnly("tech"); ChooseTreeEra(player, rule.AdmTech - 1);
                }
                RowLabel("form.rows", row, rowTag, new Rect(76, row.y + 2, content, 20),
                    "政权名", FitToWidth(_title, "成立「" + displayName + "」", content - 8f), _title);
                RowLabel("form.rows", row, rowTag, new Rect(76, row.y + 24, content, 20),
                    "条件", FitToWidth(_smallL, can ? "条件已满足" : why, content - 8f), _smallL);
                // Clicking an unformable row only repeats the reason in the feed; only a formable
                // row calls ApplyFormation.
                if (RowButton("form.rows", row, rowTag,
                              new Rect(viewport.width - 172f, row.y + 11, 146, 28),
                              "成立按钮", can ? "成立政权" : "条件未满", _btn))
                    Feed(can ? _state.Formations.ApplyFormation(player.Id, rule) : why);
                _btn.normal.textColor = oldAction;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Adds a rectangle and its tag to two parallel lists at the same index, so the two lists
        /// must stay the same length.
        /// </summary>
        void PnRec(Rect r, string tag) { _pnRowRects.Add(r); _pnRowTags.Add(tag); }

        Rect ProvincePanelRect()
        {
            // Width is 28% of the screen clamped to 348–420, then capped at Screen.width - 160. A
            // 1920 screen gives 420 and a 1280 screen about 358.4.
            float w = Mathf.Min(420f, Mathf.Max(348f, Screen.width * 0.28f));
            w = Mathf.Min(w, Screen.width - 160f);
            // Height stops at 362 and leaves room below the top bar plus 16. The rectangle is
            // anchored 8 pixels from the bottom-left corner.
            float h = Mathf.Min(362f, Screen.height - MapTopBarRect().height - 16f);
            return new Rect(8, Screen.height - h - 8, w, h);
        }
    }
}

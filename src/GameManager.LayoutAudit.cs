/*
 * Collects layout readings while the interface is drawn and turns them into a text report that is
 * rewritten periodically. Audit and AuditMapLabel are called once per drawn control. They measure
 * text with that control's own GUIStyle, record off-screen or clipped results per tag, and pass
 * each sample to AuditInv, which keeps the widest text seen for the tag. Row and child rectangles
 * are gathered in parallel lists that share one index: _rcRow, _rcChild, _rcGroup, the two tag
 * lists, _rcStyle and _rcText. RowChildAudit checks these for containment, sibling overlap and
 * text clipping. UiDiag counts its calls and runs UiAuditDump on every 20th; the map-label
 * worst-case fields are shared between AuditMapLabel and the dump, which resets them each time.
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
        /// Appends four sections to sb: centre containment, pairwise sibling overlap within a row,
        /// text clipping, and a capped listing of every entry. All _rc* lists must have the same
        /// length and be indexed together, because every loop reads index i from each of them and
        /// only _rcChild.Count is checked.
        /// </summary>
        private void RowChildAudit(StringBuilder sb)
        {
            // 容差：中心越界 2px 以内算 PASS（避免 rect 起始坐标浮点 -1.0000004 这类噪声）
            const float TOL = 2.0f;
            sb.Append("--- 【行内控件包含性断言·CHILD_OUTSIDE_ROW】rowRect.Contains(child.center)，容差 ").Append(TOL.ToString("F0")).Append("px ---\n");
            if (_rcChild.Count == 0)
            {
                sb.Append("  => 受检组合=0（本帧未绘制受断言覆盖的列表）结论=N/A\n");
                return;
            }

            int bad = 0, partial = 0, shown = 0;
            var groupStats = new Dictionary<string, int[]>(); // [0]=受检 [1]=中心越界 [2]=整体溢出
            string worstLine = null; float worstScore = -1f;
            for (int i = 0; i < _rcChild.Count; i++)
            {
                Rect r = _rcRow[i], c = _rcChild[i];
                if (!groupStats.TryGetValue(_rcGroup[i], out var cnt)) { cnt = new int[3]; groupStats[_rcGroup[i]] = cnt; }
                cnt[0]++;

                // 自算中心与整体相对行的越界距离
                float cdx_out = Mathf.Max(0f, Mathf.Max(r.x - c.center.x, c.center.x - r.xMax));
                float cdy_out = Mathf.Max(0f, Mathf.Max(r.y - c.center.y, c.center.y - r.yMax));
                // Edge overflow: how far the child's own edges pass the row edges. A child
                // spanning x 100–120 in a row spanning 10–110 gives par_dx = 10. It is flagged
                // only above 4px, which is looser than the centre test.
                float par_dx = Mathf.Max(0f, Mathf.Max(r.x - c.x, c.xMax - r.xMax));
                float par_dy = Mathf.Max(0f, Mathf.Max(r.y - c.y, c.yMax - r.yMax));
                bool centerOut = cdx_out > TOL || cdy_out > TOL;
                bool partialOut = par_dx > 4f || par_dy > 4f;  // 整体溢出另立一档，不混在 CENTER_OUT 里
                // A child is counted in only one bucket, and centre-out takes precedence. Only the
                // centre-out count decides PASS or FAIL; partial overflow is reported but never
                // fails the check.
                if (centerOut) { bad++; cnt[1]++; }
                else if (partialOut) { partial++; cnt[2]++; }

                if (centerOut || partialOut)
                {
                    string tag = "";
                    // 疑似行级 rect 未传入：child 整体在 row 上方 → 疑似漏传 row.y
                    if (c.y < r.y - TOL && r.y > TOL) tag += " SUSPECT_MISSING_ROW_Y";
                    // 疑似漏传 rx：child 在 row 左方 → 漏传 row.x（行列表整体左移）
                    if (c.x < r.x - TOL && r.x > TOL) tag += " SUSPECT_MISSING_ROW_X";
                    // Printing stops after 60 lines, but the counters, group stats and worst-case
                    // tracking keep running over every entry.
                    if (shown < 60)
                    {
                        sb.Append("  >>> ").Append(centerOut ? "CHILD_OUTSIDE_ROW" : "CHILD_PARTIAL_OUTSIDE")
                          .Append("  ").Append(_rcGroup[i])
                          .Append("  行[").Append(_rcRowTag[i]).Append("] ").Append(r.ToString("F0"))
                          .Append("  控件[").Append(_rcChildTag[i]).Append("] ").Append(c.ToString("F0"))
                          .Append("  中心溢出 dx=").Append(cdx_out.ToString("F1")).Append(" dy=").Append(cdy_out.ToString("F1"))
                          .Append("  整体溢出 dx=").Append(par_dx.ToString("F1")).Append(" dy=").Append(par_dy.ToString("F1"))
                          .Append(tag).Append('\n');
                        shown++;
                    }
                    // Score adds the larger of the centre and edge overshoot on each axis. Because
                    // the comparison is strict, on a tie the earlier entry stays the worst.
                    float score = Mathf.Max(cdx_out, par_dx) + Mathf.Max(cdy_out, par_dy);
                    if (score > worstScore)
                    {
                        worstScore = score;
                        worstLine = "  " + (centerOut ? "CHILD_OUTSIDE_ROW" : "CHILD_PARTIAL_OUTSIDE")
                          + "  " + _rcGroup[i]
                          + " 行[" + _rcRowTag[i] + "] " + r.ToString("F0")
                          + "  控件[" + _rcChildTag[i] + "] " + c.ToString("F0")
                          + "  中心溢出 dx=" + cdx_out.ToString("F1") + " dy=" + cdy_out.ToString("F1")
                          + "  整体溢出 dx=" + par_dx.ToString("F1") + " dy=" + par_dy.ToString("F1") + tag;
                    }
                }
            }

            // Printed only when at least one child was flagged, since worstLine stays null
            // otherwise.
            if (worstLine != null) sb.Append("  [最差一条]").Append(worstLine).Append('\n');
            sb.Append("  => 受检组合=").Append(_rcChild.Count)
              .Append("  中心越界 CHILD_OUTSIDE_ROW=").Append(bad)
              .Append("  整体溢出 CHILD_PARTIAL_OUTSIDE=").Append(partial)
              .Append("  结论=").Append(bad == 0 ? "PASS" : "FAIL").Append('\n');

            // 分组按键字典序
            var keys = new List<string>(groupStats.Keys);
            // Sorting makes the group order the same from one dump to the next, because Dictionary
            // enumeration order is not something to rely on.
            keys.Sort();
            for (int k = 0; k < keys.Count; k++)
                sb.Append("     ").Append(keys[k].PadRight(18)).Append(" 受检=").Append(groupStats[keys[k]][0])
                  .Append(" 中心越界=").Append(groupStats[keys[k]][1]).Append(" 整体溢出=").Append(groupStats[keys[k]][2]).Append('\n');

            // 同一行内两两重叠判定（交叠宽、高均>1px 才算）
            var rowBuckets = new Dictionary<string, List<int>>();
            for (int i = 0; i < _rcChild.Count; i++)
            {
                // Children are bucketed by group plus row tag, so two groups that reuse a row tag
                // are never compared with each other.
                string rk = _rcGroup[i] + "|" + _rcRowTag[i];
                if (!rowBuckets.TryGetValue(rk, out var lst)) { lst = new List<int>(); rowBuckets[rk] = lst; }
                lst.Add(i);
            }
            int ov = 0, ovShown = 0;
            var rowKeys = new List<string>(rowBuckets.Keys);
            rowKeys.Sort();
            for (int rk = 0; rk < rowKeys.Count; rk++)
            {
                var lst = rowBuckets[rowKeys[rk]];
                for (int a = 0; a < lst.Count; a++)
                for (int b = a + 1; b < lst.Count; b++)
                {
                    Rect A = _rcChild[lst[a]], B = _rcChild[lst[b]];
                    // Overlap extent on each axis; the value is negative when the rectangles are
                    // apart. Example: A spans x 0–50 and B spans 45–90, so ox = 50 − 45 = 5. Both
                    // extents must exceed 1px, so shared edges or 1px touches are not counted.
                    // Every pair in a row is compared.
                    float ox = Mathf.Min(A.xMax, B.xMax) - Mathf.Max(A.x, B.x);
                    float oy = Mathf.Min(A.yMax, B.yMax) - Mathf.Max(A.y, B.y);
                    if (ox > 1f && oy > 1f)
                    {
                        ov++;
                        if (ovShown < 60)
                        {
                            sb.Append("  >>> SIBLING_OVERLAP  ").Append(rowKeys[rk])
                              .Append("  [").Append(_rcChildTag[lst[a]]).Append("] ").Append(A.ToString("F0"))
                              .Append("  与  [").Append(_rcChildTag[lst[b]]).Append("] ").Append(B.ToString("F0"))
                              .Append("  交叠 ").Append(ox.ToString("F1")).Append(" x ").Append(oy.ToString("F1")).Append(" px = ")
                              .Append((ox * oy).ToString("F0")).Append(" px²\n");
                            ovShown++;
                        }
                    }
                }
            }
            sb.Append("  => 同级重叠对 SIBLING_OVERLAP=").Append(ov)
              .Append("  结论=").Append(ov == 0 ? "PASS" : "FAIL").Append('\n');

            // 文字（仅对 _rcStyle/_rcText 均非 null / 非空的组合判断）
            int clip = 0, clipShown = 0;
            for (int i = 0; i < _rcChild.Count; i++)
            {
                GUIStyle st = _rcStyle[i];
                if (st == null) continue;
                string txt = _rcText[i] ?? "";
                if (txt.Length == 0) continue;
                // Required width is the style's CalcSize width, which already includes horizontal
                // padding, with 0.5px slack. Unlike Audit, word wrap is not considered here, so
                // wrapped text that fits in height still counts as clipped.
                float needW = st.CalcSize(new GUIContent(txt)).x;
                if (needW > _rcChild[i].width + 0.5f)
                {
                    clip++;
                    if (clipShown < 60)
                    {
                        sb.Append("  >>> CHILD_TEXT_CLIP  ").Append(_rcGroup[i]).Append(" [").Append(_rcChildTag[i]).Append("] rectW=")
                          .Append(_rcChild[i].width.ToString("F0")).Append("  needW=").Append(needW.ToString("F0"))
                          .Append("  超出 ").Append((needW - _rcChild[i].width).ToString("F1")).Append("px")
                          .Append("  txt=").Append(txt.Length > 24 ? txt.Substring(0, 24) : txt).Append('\n');
                        clipShown++;
                    }
                }
            }
            sb.Append("  => 行内文字裁切 CHILD_TEXT_CLIP=").Append(clip)
              .Append("  结论=").Append(clip == 0 ? "PASS" : "FAIL").Append('\n');
            sb.Append("--- 行内控件全量清单（group / 行 / 控件 / row / child / 文字宽），封顶 400 条，共 ").Append(_rcChild.Count).Append(" 条 ---\n");
            int dumped = 0;
            // dumped is incremented together with i, so it equals the number of lines written.
            // When it stops at 400 the remainder is reported below.
            for (int i = 0; i < _rcChild.Count && dumped < 400; i++, dumped++)
            {
                GUIStyle st = _rcStyle[i]; string txt = _rcText[i] ?? "";
                string tw = "  textW= (无文字)";
                if (st != null && txt.Length > 0) tw = "  textW=" + st.CalcSize(new GUIContent(txt)).x.ToString("F0");
                sb.Append("  ").Append(_rcGroup[i])
                  .Append(" 行[").Append(_rcRowTag[i]).Append("] row=").Append(_rcRow[i].ToString("F0"))
                  .Append("  控件[").Append(_rcChildTag[i]).Append("] ").Append(_rcChild[i].ToString("F0"))
                  .Append(tw).Append("  txt=").Append(txt.Length > 22 ? txt.Substring(0, 22) : txt).Append('\n');
            }
            if (dumped < _rcChild.Count)
                sb.Append("  （已截断，剩余 ").Append(_rcChild.Count - dumped).Append(" 条未列）\n");
        }

        /// <summary>
        /// 重复控件记账：每个 tag 只保留文字宽度最大（最易裁切）的一次样本，连同其 rect/text/style。
        /// </summary>
        private void AuditInv(string tag, Rect r, string text, GUIStyle st)
        {
            // The first sample for a tag is stored as it is. Later samples replace it only when
            // their text is strictly wider in their own style. The four _inv lists are kept
            // parallel by adding or replacing all of them together, and IndexOf makes each call a
            // linear scan over the tags.
            if (!_uiAudit || st == null) return;
            string txt = text ?? "";
            int ix = _invTags.IndexOf(tag);
            if (ix < 0)
            {
                _invTags.Add(tag);
                _invRects.Add(r);
                _invTexts.Add(txt);
                _invStyles.Add(st);
            }
            else
            {
                // 保留该 tag 上文字宽度最大（最易裁切）那一次样本
                float nw = st.CalcSize(new GUIContent(txt)).x;
                // The stored text's width is measured again with the sample's own style on every
                // call; it is not cached.
                float ow = _invStyles[ix].CalcSize(new GUIContent(_invTexts[ix])).x;
                if (nw <= ow) return;
                _invRects[ix] = r;
                _invTexts[ix] = txt;
                _invStyles[ix] = st;
            }
        }

        /// <summary>
        /// 控件读数审计（用真实生成样式 CalcSize —— GUI.skin.label.CalcSize 恒用默认样式，会骗人）。
        /// 按 tag 记入全量清单与超标清单（越界 OFFSCREEN / 文字裁切 CLIP），并记入重复控件最坏样本。
        /// </summary>
        private void Audit(string tag, Rect r, string text, GUIStyle st)
        {
            if (!_uiAudit || st == null) return;
            string txt = text ?? "";
            Vector2 sz = st.CalcSize(new GUIContent(txt));
            // Off-screen test with 0.5px slack on each edge of the screen.
            bool off = r.x < -0.5f || r.y < -0.5f || r.xMax > Screen.width + 0.5f || r.yMax > Screen.height + 0.5f;
            // Clipped when the text is wider than the rect and either wrapping is off or the
            // wrapped height overflows by more than 1px. Example: text 120 wide in a rect 100 wide
            // and 40 high with wrap on is not clipped if CalcHeight at width 100 returns 36.
            bool cut = sz.x > r.width + 0.5f && (!st.wordWrap || st.CalcHeight(new GUIContent(txt), r.width) > r.height + 1f);
            string flag = (off ? "  OFFSCREEN" : "") + (cut ? "  CLIP" : "");

            // Both maps are keyed by tag, so the latest call for a tag overwrites the earlier one.
            // _auditBad is set to null when the control passes, which clears an earlier problem,
            // and the dump skips null entries.
            _auditAll[tag] = tag.PadRight(16) + " rect=" + r.ToString("F0") + "  rectW=" + r.width.ToString("F0")
                + "  textW=" + sz.x.ToString("F0") + "  align=" + st.alignment + flag + "  txt=" + (txt.Length > 34 ? txt.Substring(0, 34) : txt);
            _auditBad[tag] = flag.Length > 0 ? tag.PadRight(16) + " rect=" + r.ToString("F0") + "  rectW=" + r.width.ToString("F0")
                + "  textW=" + sz.x.ToString("F0") + flag + "  txt=" + (txt.Length > 30 ? txt.Substring(0, 30) : txt) : null;

            // txt has already been null-coalesced, so AuditInv never stores a null text.
            AuditInv(tag, r, txt, st);
        }

        private void UiAuditDump()
        {
            if (!_uiAudit) return;
            try
            {
                var sb = new StringBuilder();
                // Font sizes print as 0 when a style has not been created.
                sb.Append("SCREEN ").Append(Screen.width).Append("x").Append(Screen.height)
                  .Append("  inGame=").Append(_inGame)
                  .Append("  fontBtn=").Append(_btn != null ? _btn.fontSize : 0)
                  .Append("  fontSmall=").Append(_small != null ? _small.fontSize : 0)
                  .Append("  fontTitle=").Append(_title != null ? _title.fontSize : 0)
                  .Append("  fontBook=").Append(_book != null ? _book.fontSize : 0)
                  .Append("  vassalWarn=see-topbar")
                  .Append('\n');

                sb.Append("--- 下列控件存在【越界 OFFSCREEN】或【文字宽度超出控件宽度 CLIP】 ---\n");
                // After the null entries are skipped, badShown is the number of tags whose latest
                // reading failed.
                var badKeys = new List<string>(_auditBad.Keys);
                badKeys.Sort();
                int badShown = 0;
                for (int i = 0; i < badKeys.Count; i++)
                {
                    string v = _auditBad[badKeys[i]];
                    if (v == null) continue;
                    sb.Append(v).Append('\n'); badShown++;
                }
                sb.Append("  => 本帧超标控件数=").Append(badShown).Append('\n');

                sb.Append("--- 历史累积问题（每个 tag 保留最差一次）---\n");
                var keys = new List<string>(_auditLine.Keys);
                keys.Sort();
                for (int i = 0; i < keys.Count; i++) sb.Append(_auditLine[keys[i]]).Append('\n');

                // The row checks sit between the per-control problem list and the full listing,
                // all in the same report.
                RowChildAudit(sb);

                sb.Append("\n=== 全量控件清单（含未超标者，用于逐控件核对）===\n");
                var all = new List<string>(_auditAll.Keys);
                all.Sort();
                for (int i = 0; i < all.Count; i++) sb.Append(_auditAll[all[i]]).Append('\n');

                sb.Append("\n=== 重复控件最坏情况清单（同 tag 取文字最宽的一条）===\n");
                for (int i = 0; i < _invTags.Count; i++)
                {
                    // Measured again from the stored style and text. The same 0.5px threshold as
                    // Audit is used, but wrap is ignored.
                    float maxTextW = _invStyles[i].CalcSize(new GUIContent(_invTexts[i])).x;
                    Rect R = _invRects[i]; bool clip = maxTextW > R.width + 0.5f;
                    sb.Append(_invTags[i].PadRight(16)).Append(" rect=").Append(R.ToString("F0"))
                      .Append("  rectW=").Append(R.width.ToString("F0"))
                      .Append("  maxTextW=").Append(maxTextW.ToString("F0"))
                      .Append(clip ? "  >>> CLIP!" : "  FIT")
                      .Append("  txt=").Append(_invTexts[i].Length > 40 ? _invTexts[i].Substring(0, 40) : _invTexts[i]).Append('\n');
                }

                // Measures fixed sample strings in each list style, skipping any style that is
                // null, as a width reference for the other sections.
                sb.Append("\n=== 国名宽度实测（GUIStyle.CalcSize，单位像素）===\n");
                string[] probe = { "奥地利（哈布斯堡君主国）", "阿尔巴尼亚（斯坎德培）", "保加利亚第一帝国", "柏林" };
                GUIStyle[] probeStyle = { _listItem, _small, _smallL, _title, _btn };
                string[] probeName = { "_listItem", "_small", "_smallL", "_title", "_btn" };
                for (int s = 0; s < probeStyle.Length; s++)
                {
                    var st = probeStyle[s]; if (st == null) continue;
                    sb.Append("  ").Append(probeName[s]).Append(" fontSize=").Append(st.fontSize).Append(" :");
                    for (int i = 0; i < probe.Length; i++)
                        sb.Append("  [").Append(probe[i].Length).Append("字]=").Append(st.CalcSize(new GUIContent(probe[i])).x.ToString("F1"));
                    sb.Append('\n');
                }
                // Works on a copy so that changing fontSize does not change _title. The scan runs
                // from 12 to 24 in steps of 2, giving seven readings of one character.
                GUIStyle titleCopy = new GUIStyle(_title);
                sb.Append("  汉字步进扫描(单字柏) :");
                for (int fs = 12; fs <= 24; fs += 2) { titleCopy.fontSize = fs; sb.Append(" fs").Append(fs).Append("=").Append(titleCopy.CalcSize(new GUIContent("柏")).x.ToString("F1")); }
                sb.Append('\n');

                // 地图国名标签：按 _mapName 的 fontSize 输出本轮最坏的一条读数
                sb.Append("\n=== 地图国名标签：同一字号下文字宽 vs 控件宽（本窗口最坏一条，溢出>0.5px 即被裁切）===\n");
                // An empty tag means no map label was audited since the last reset. Because
                // _mapLabelWorstOver restarts at negative infinity, the first label in a window
                // always becomes the worst, even one with room to spare.
                if (_mapLabelWorstTag.Length == 0)
                    sb.Append("  （本窗口内未绘制国名标签：可能未开局 / 已关国名显示 / 落点全部越界）\n");
                else
                    sb.Append("  ").Append(_mapLabelWorstTag.PadRight(10))
                      .Append(" fontSize=").Append(_mapName != null ? _mapName.fontSize : 0)
                      .Append(" textW=").Append(_mapLabelWorstNeed.ToString("F1"))
                      .Append(" rectW=").Append(_mapLabelWorstRectW.ToString("F1"))
                      .Append(" 溢出=").Append(_mapLabelWorstOver.ToString("F1"))
                      .Append(_mapLabelWorstOver > 0.5f ? "  >>> CLIP!" : "  FIT（无裁切）")
                      .Append("  txt=").Append(_mapLabelWorstTxt).Append('\n');
                // 清零供下一轮统计
                _mapLabelWorstTag = ""; _mapLabelWorstTxt = ""; _mapLabelWorstOver = float.NegativeInfinity;

                // The reset above happens before this write, so a failed write still starts the
                // next window fresh. The file is overwritten in full on every dump.
                System.IO.File.WriteAllText(@"C:\Users\player\Desktop\deepseek\river of history\_uiaudit.txt", sb.ToString());
            }
            catch { /* 审计写盘失败不影响游戏 */ }
        }

        /// <summary>
        /// Records the label through Audit under a "mapName." prefix, then tracks the largest
        /// overflow, text width minus rect width. Example: text 130 wide in a rect 120 wide gives
        /// over = 10, which the dump marks CLIP because it is above 0.5; a negative value means
        /// there is room to spare.
        /// </summary>
        private void AuditMapLabel(string tag, Rect r, string text)
        {
            if (!_uiAudit || _mapName == null) return;
            // 正常入账（进全量 / 超标清单）
            Audit("mapName." + tag, r, text, _mapName);
            float txtW = _mapName.CalcSize(new GUIContent(text)).x;
            float over = txtW - r.width;
            if (over > _mapLabelWorstOver)
            {
                _mapLabelWorstOver = over;
                _mapLabelWorstTag = tag;
                _mapLabelWorstTxt = text;
                _mapLabelWorstNeed = txtW;
                _mapLabelWorstRectW = r.width;
            }
        }

        /// <summary>
        /// _auditTick advances only while auditing is on, so a dump happens on every 20th call made
        /// with auditing enabled.
        /// </summary>
        private void UiDiag()
        {
            if (_uiAudit)
            {
                // —— 每 20 帧把读数写入桌面文件 ——
                _auditTick++;
                if (_auditTick % 20 == 0) UiAuditDump();
            }
            if (_uiCal)
            {
                // Five 60px squares: one in each screen corner in a different colour, plus one in
                // the centre offset by half its size. IMGUI measures from the top-left corner.
                CalRect(new Rect(0, 0, 60, 60), Color.magenta);
                CalRect(new Rect(Screen.width - 60, 0, 60, 60), Color.green);
                CalRect(new Rect(0, Screen.height - 60, 60, 60), Color.red);
                CalRect(new Rect(Screen.width - 60, Screen.height - 60, 60, 60), Color.yellow);
                CalRect(new Rect(Screen.width * 0.5f - 30, Screen.height * 0.5f - 30, 60, 60), Color.cyan);
            }
        }

        private static void CalRect(Rect r, Color c)
        {
            // The previous GUI.color is restored afterwards so that later IMGUI drawing is not
            // tinted by the square's colour.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}

/*
 * Loads tab-separated tables once from the map data directory, and draws an IMGUI browser for them
 * on every GUI pass. EnsureLoaded registers fixed files through Add, which skips missing or empty
 * files and swallows read errors, so Tables holds only what loaded. Draw picks the current table
 * and counts rows per group. It then filters rows by the chosen group and the search text, and
 * measures each row's wrapped height before drawing so the scroll view's content size is known.
 * RowText builds the displayed line. Selection, search and scroll positions live in static fields
 * between frames, and CloseRequested is only set here, for the caller to read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
	/// <summary>
	/// Read-only data-table viewer (the table files live under Assets/StreamingAssets/map/).
	/// Each table groups rows by one column, shows per-group counts, and renders another
	/// column in full wrapping text, with a search box over all columns.
	/// </summary>
	public static class DataTables
	{
		/// <summary>
		/// Column indices are zero-based into each tab-split row. Rows may be shorter than Head, so
		/// every reader checks an index against the row length first.
		/// </summary>
		public class Table
		{
			public string Id;
			public string Title;
			public string Note;        // shown under the table list (source note)
			public string[] Head;      // the header row verbatim (column names)
			public int GroupCol;       // column index used for the group list
			public int TextCol;        // column rendered as the row's main text
			public int DetailCol = -1; // optional column appended after the main text with "── "
			public List<string[]> Rows = new List<string[]>();
		}

		/// <summary>
		/// Tables appear in registration order, which is also the order of the table list.
		/// </summary>
		public static readonly List<Table> Tables = new List<Table>();

		/// <summary>
		/// Set before any file is read, so a failed load is never retried.
		/// </summary>
		static bool _loaded;

		public static void EnsureLoaded()
		{
			if (_loaded) return;
			_loaded = true;
			// Each call passes the group column, text column and detail column; -1 means no detail
			// column.
			Add("kaifeng_scenes.tsv", "汴梁城 · 东京梦华录", "北宋都城市场、节庆与机制（《东京梦华录》十卷，公有领域）", 0, 2, 3);
			Add("tang_offices.tsv", "唐代官制 · 通典职官", "历代编制、官品、封爵与给禄（《通典》卷019，公有领域）", 0, 2, 3);
			Add("slave_trade_flows.tsv", "跨大西洋奴隶贸易", "Slave Voyages 估算交叉表（口径 12,521,354；勿与 11,678,385 混用）", 0, 1, -1);
		}

		static void Add(string file, string title, string note, int groupCol, int textCol, int detailCol)
		{
			try
			{
				string path = System.IO.Path.Combine(WorldMap.DataDir, file);
				if (!System.IO.File.Exists(path)) return;
				var t = new Table { Id = file, Title = title, Note = note,
					GroupCol = groupCol, TextCol = textCol, DetailCol = detailCol };
				var lines = System.IO.File.ReadAllLines(path);
				// The first line is always the header. Later empty lines are skipped, and fields
				// are split on tab only, with no quoting.
				if (lines.Length == 0) return;
				t.Head = lines[0].Split('\t');
				for (int i = 1; i < lines.Length; i++)
					if (lines[i].Length > 0) t.Rows.Add(lines[i].Split('\t'));
				Tables.Add(t);
			}
			catch { }
		}

		/// <summary>
		/// -1 until the first Draw, which clamps it to a valid index.
		/// </summary>
		static int _cur = -1;
		/// <summary>
		/// An empty string means no group filter.
		/// </summary>
		static string _group = "";
		static string _search = "";
		static Vector2 _groupScroll;
		static Vector2 _rowScroll;

		/// <summary>Set by the Close button.</summary>
		public static bool CloseRequested;

		/// <summary>Header name → Chinese display name (an empty name hides the column).</summary>
		static readonly Dictionary<string, string> ColZh = new Dictionary<string, string>
		{
			{ "category", "分类" }, { "juan", "卷" }, { "source", "出处" },
			{ "embarked", "登船" }, { "disembarked", "下船" }, { "dimension", "维度" },
			{ "key1", "" }, { "key2", "" }, { "key3", "" },
		};

		/// <summary>
		/// Returns the panel rect it drew.
		/// </summary>
		public static Rect Draw()
		{
			EnsureLoaded();
			Rect area = new Rect(40, 44, Screen.width - 80, Screen.height - 88);
			GUIStyle panel = UiTheme.Panel(UiTheme.Ink2, UiTheme.Hairline, 12, 8);
			GUI.Box(area, "", panel);
			GUIStyle title = UiTheme.Text(UiTheme.SizeTitle, UiTheme.Paper, TextAnchor.MiddleLeft, true);
			GUIStyle body = UiTheme.Text(UiTheme.SizeBody, UiTheme.PaperDim, TextAnchor.UpperLeft, false);
			body.wordWrap = true;
			var wrap = new GUIStyle(body) { wordWrap = true };
			GUI.Label(new Rect(area.x + 14, area.y + 8, area.width - 200, 26), "史料数据表 · 查阅", title);
			if (GUI.Button(new Rect(area.xMax - 106, area.y + 8, 92, 26), "关闭", UiTheme.Button(UiTheme.Brass, false)))
				CloseRequested = true;
			if (Tables.Count == 0)
			{
				GUI.Label(new Rect(area.x + 14, area.y + 46, area.width - 28, 40),
					"未找到数据表（应为 Assets/StreamingAssets/map/ 下的 kaifeng_scenes.tsv / tang_offices.tsv / slave_trade_flows.tsv）。", wrap);
				return area;
			}
			// Clamping here keeps the index valid even if the table count changed.
			if (_cur < 0 || _cur >= Tables.Count) _cur = 0;
			var t = Tables[_cur];

			// --- left: table list + group list ---
			float pad = area.x + 12, top = area.y + 44;
			GUIStyle rowStyle = UiTheme.ListRow(UiTheme.Brass);
			float lw = 260;
			for (int i = 0; i < Tables.Count; i++)
			{
				Rect r = new Rect(pad, top + i * 32, lw, 30);
				Color save = rowStyle.normal.textColor;
				// The highlight color is set on the style and restored after the button, so later
				// rows draw in the normal color.
				if (i == _cur) rowStyle.normal.textColor = UiTheme.Brass;
				string label = GameManager.FitToWidth(rowStyle, Tables[i].Title + "（" + Tables[i].Rows.Count + "）", lw - 10);
				if (GameManager.AuditHook != null) GameManager.AuditHook("tables.pick" + i, r, label, rowStyle);
				// Switching table clears the group filter and scroll but keeps the search text.
				if (GUI.Button(r, label, rowStyle)) { _cur = i; _group = ""; _rowScroll = Vector2.zero; }
				rowStyle.normal.textColor = save;
			}
			GUI.Label(new Rect(pad, top + Tables.Count * 32 + 6, lw, 60), t.Note, wrap);

			// Group list fills to the panel bottom
			float gy = top + Tables.Count * 32 + 72;
			GUI.Label(new Rect(pad, gy - 20, lw, 20), "分类（点击筛选）", body);
			var groups = new List<KeyValuePair<string, int>>();
			var counts = new Dictionary<string, int>();
			for (int i = 0; i < t.Rows.Count; i++)
			{
				string g = t.GroupCol < t.Rows[i].Length ? t.Rows[i][t.GroupCol] : "";
				if (g.Length == 0) continue;
				// TryGetValue leaves n at 0 for a new key, so the first row of a group stores 1.
				int n; counts.TryGetValue(g, out n); counts[g] = n + 1;
			}
			foreach (var kv in counts) groups.Add(kv);
			// Sorted by count, descending. Groups with equal counts have no guaranteed order.
			groups.Sort((a, b) => b.Value.CompareTo(a.Value));            // biggest group first
			Rect gArea = new Rect(pad, gy, lw, area.yMax - gy - 14);
			// One 26-pixel slot for the "all" button plus one per group, plus 8 of margin. For
			// example, 10 groups gives 11 × 26 + 8 = 294.
			float gh = (groups.Count + 1) * 26 + 8;
			GUIStyle gBtn = UiTheme.ListRow(UiTheme.Brass);
			_groupScroll = GUI.BeginScrollView(gArea, _groupScroll, new Rect(0, 0, lw - 4, gh));
			if (GUI.Button(new Rect(0, 0, lw - 8, 24), GameManager.FitToWidth(gBtn, "全部（" + t.Rows.Count + "）", lw - 18), gBtn)) { _group = ""; _rowScroll = Vector2.zero; }
			for (int i = 0; i < groups.Count; i++)
			{
				Rect r = new Rect(0, 26 + i * 26, lw - 8, 24);
				Color save = gBtn.normal.textColor;
				if (_group == groups[i].Key) gBtn.normal.textColor = UiTheme.Brass;
				string glabel = GameManager.FitToWidth(gBtn, groups[i].Key + "（" + groups[i].Value + "）", lw - 18);
				if (GameManager.AuditHook != null) GameManager.AuditHook("tables.group" + i, r, glabel, gBtn);
				if (GUI.Button(r, glabel, gBtn)) { _group = groups[i].Key; _rowScroll = Vector2.zero; }
				gBtn.normal.textColor = save;
			}
			GUI.EndScrollView();

			// --- right: search + filtered rows, all wrapping text (no horizontal scrolling) ---
			float rx = pad + lw + 16, rw = area.xMax - 14 - rx;
			_search = GUI.TextField(new Rect(rx, area.y + 44, rw, 26), _search ?? "");
			var rows = new List<string[]>();
			string q = (_search ?? "").Trim();
			for (int i = 0; i < t.Rows.Count; i++)
			{
				var row = t.Rows[i];
				// The match is exact. When a group is chosen, rows too short to have a group
				// column are excluded.
				if (_group.Length > 0 && !(t.GroupCol < row.Length && row[t.GroupCol] == _group)) continue;
				if (q.Length > 0)
				{
					bool hit = false;
					for (int c = 0; c < row.Length; c++)
						if (row[c].IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
					if (!hit) continue;
				}
				rows.Add(row);
			}
			// _search is non-null here because the TextField result was just assigned.
			GUI.Label(new Rect(rx, area.y + 74, rw, 20), "共 " + rows.Count + " 条" + (_group.Length > 0 ? "（分类：" + _group + "）" : "") + (_search.Length > 0 ? "（搜索：" + _search + "）" : ""), body);
			Rect rArea = new Rect(rx, area.y + 98, rw, area.yMax - area.y - 112);
			float rh = 0;
			var heights = new List<float>();
			for (int i = 0; i < rows.Count; i++)
			{
				string txt = RowText(t, rows[i]);
				// Heights are measured in a first pass so the scroll view's content height is
				// known before BeginScrollView. Each row is at least 26 pixels high.
				float h = Mathf.Max(26, wrap.CalcHeight(new GUIContent(txt), rw - 20));
				heights.Add(h);
				rh += h + 6;
			}
			// Max keeps a non-zero content rect when no row matches.
			_rowScroll = GUI.BeginScrollView(rArea, _rowScroll, new Rect(0, 0, rw - 18, Mathf.Max(1, rh)));
			float ry = 0;
			for (int i = 0; i < rows.Count; i++)
			{
				// RowText is built again here rather than kept from the measuring pass.
				string txt = RowText(t, rows[i]);
				GUI.Label(new Rect(2, ry, rw - 22, heights[i]), txt, wrap);
				ry += heights[i] + 6;
			}
			GUI.EndScrollView();

			return area;
		}

		/// <summary>One readable line per row: group tag, the wrapping text column, then the
		/// remaining columns as 列名：值 pairs (the optional detail column folds in with " ── ").</summary>
		static string RowText(Table t, string[] row)
		{
			var sb = new System.Text.StringBuilder();
			// A group value, when present, is shown first as a bracketed tag.
			string group = t.GroupCol < row.Length ? row[t.GroupCol] : "";
			string txt = t.TextCol < row.Length ? row[t.TextCol] : "";
			if (group.Length > 0) sb.Append("【").Append(group).Append("】");
			sb.Append(txt);
			if (t.DetailCol >= 0 && t.DetailCol < row.Length && row[t.DetailCol].Length > 0)
				sb.Append("  ── ").Append(row[t.DetailCol]);
			for (int c = 0; c < row.Length; c++)
			{
				// Columns already shown are skipped. A DetailCol of -1 never matches a real
				// column.
				if (c == t.GroupCol || c == t.TextCol || c == t.DetailCol) continue;
				if (row[c].Length == 0) continue;
				// When the header is shorter than the row, the column is labelled "c" plus its
				// index.
				string head = t.Head != null && c < t.Head.Length ? t.Head[c] : "c" + c;
				string zh;
				// A mapped name is used in place of the header, and a mapping to an empty name
				// hides the column entirely.
				if (ColZh.TryGetValue(head, out zh)) { if (zh.Length > 0) sb.Append("   ").Append(zh).Append('：').Append(row[c]); }
				else sb.Append("   ").Append(head).Append('：').Append(row[c]);   // unknown column: original header
			}
			return sb.ToString();
		}
	}
}

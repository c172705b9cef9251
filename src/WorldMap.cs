/*
 * Builds the world map model in a fixed order: Load decodes the province-id image into a cell
 * grid, reads province rows, stats and the owner timeline from tab-separated files, then derives
 * anchors, land adjacency and coast data from that grid. Ownership is held twice, as OwnerId on
 * each Province and as OwnedProvinceIds on each Nation. The bulk layer methods write province
 * owners first and then call RebuildOwnership to regenerate the nation lists and alive flags.
 * ApplyTimelineUpTo instead advances incrementally from _tlAppliedYear. Chinese names, span years
 * and stable colors are loaded lazily on first use and then cached for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// World map: one province id per cell on a GridW x GridH grid.
    /// Resources: StreamingAssets/map/province_index.dat (RGB-encoded province id per cell, PNG),
    ///            provinces.tsv, province_traits.tsv, province_stats.tsv, owner_timeline.tsv, nations.tsv.
    /// When province contours are set, picking and province anchors follow the smooth outlines;
    /// cells stay the gameplay grid.
    /// </summary>
    public class WorldMap
    {
        /// <summary>
        /// When set, ProvinceAtWorld picks through the contours and TryProvinceAnchor returns
        /// _contourAnchors; when null, both fall back to the cell grid.
        /// </summary>
        private ProvinceContours _contours;
        /// <summary>
        /// Indexed by province id like ById; filled only for land provinces that have an anchor
        /// cell, so other entries stay at the default Vector2.
        /// </summary>
        private Vector2[] _contourAnchors;
        public int GridW;
        public int GridH;
        /// <summary>
        /// Row-major with row 0 as the bottom map row, so cell (x, y) is at y * GridW + x; 0 means
        /// void, and ids with no ById entry are treated like void by most queries.
        /// </summary>
        private int[] _cell;                                  // GridW*GridH, province id per cell
        /// <summary>
        /// Per province id, the grid cell used as its anchor, or -1 when the province owns no cell;
        /// built in BuildAdjacency, so it is null until Load has run.
        /// </summary>
        private int[] _provinceAnchorCells;

        /// <summary>
        /// Sized maxId + 1 from provinces.tsv, so ids missing from the file leave null holes; null
        /// itself until LoadProvinceMeta finds the file.
        /// </summary>
        public Province[] ById;                               // index 0..N, 0 = void
        public bool Loaded;
        /// <summary>
        /// Incremented on every ApplyTimelineUpTo call, including calls that change nothing.
        /// </summary>
        public int TimelineApplyCalls;

        // --- 国名中文化：tag → 中文名 / 基础名 / 分年代名 ---
        private Dictionary<string, string> _zhNames;
        /// <summary>
        /// Base names used by ChineseNameOfAt when a year falls outside every era window of a tag.
        /// </summary>
        private Dictionary<string, string> _zhBase;
        /// <summary>
        /// Era name windows per tag, start and end both inclusive.
        /// </summary>
        private Dictionary<string, List<EraName>> _zhEra;
        /// <summary>
        /// Built once on the first StableNationColor call; later unknown tags are appended with
        /// their hash color.
        /// </summary>
        private Dictionary<string, Color32> _stableNationColors;
        /// <summary>
        /// When true, parenthetical notes are stripped from displayed names and
        /// RefreshNationNamesForYear skips nations whose banner tag differs from their own key.
        /// </summary>
        public bool SandboxNationNames;
        /// <summary>
        /// Cached on first LoadSpans call; only tags with a certain span, a known start and a
        /// registered nation with a capital end up here.
        /// </summary>
        private List<RegimeSpan> _spans;
        /// <summary>
        /// Unknown span ends are stored as int.MinValue in both maps; both stay null until
        /// LoadSpanYears runs.
        /// </summary>
        private Dictionary<string, int> _spanStart;
        private Dictionary<string, int> _spanEnd;

        public List<Province> Provinces = new List<Province>();
        public Dictionary<string, Nation> Nations = new Dictionary<string, Nation>();
        /// <summary>
        /// Land-to-land neighbours only; every edge is stored in both directions by AddEdge.
        /// </summary>
        private readonly Dictionary<int, int[]> _adj = new Dictionary<int, int[]>();
        /// <summary>
        /// Land province ids in provinces.tsv row order; returned directly by LandProvinceIds, so
        /// callers share this list.
        /// </summary>
        private readonly List<int> _landIds = new List<int>();
        /// <summary>
        /// Case-insensitive land-name lookup; with duplicate names the first row in provinces.tsv
        /// wins.
        /// </summary>
        private readonly Dictionary<string, int> _nameToProv = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string LastError = "";
        public string PlayerTag = "";
        /// <summary>
        /// Per coastal land province, sorted indices of sea cells that touch it on one of four
        /// sides.
        /// </summary>
        private readonly Dictionary<int, int[]> _seaShore = new Dictionary<int, int[]>();
        /// <summary>
        /// Per coastal land province, the sea province ids behind its shore cells; SharesSea
        /// intersects these sets.
        /// </summary>
        private readonly Dictionary<int, System.Collections.Generic.HashSet<int>> _seaZones = new Dictionary<int, System.Collections.Generic.HashSet<int>>();

        /// <summary>Use smooth contours for picking and province anchors; null falls back to the cell grid.</summary>
        internal void SetContours(ProvinceContours contours)
        {
            // Must run after Load, because it reads _landIds and _provinceAnchorCells built by
            // BuildAdjacency.
            _contours = contours;
            if (contours == null)
            {
                _contourAnchors = null;
                return;
            }
            // Anchors are computed once here from the current anchor cells; calling again with new
            // contours recomputes them.
            _contourAnchors = new Vector2[ById.Length];
            foreach (int pid in _landIds)
            {
                int cell = _provinceAnchorCells[pid];
                // Provinces with no owned cell keep a zero entry, which TryProvinceAnchor never
                // returns because it checks the anchor cell first.
                if (cell >= 0) _contourAnchors[pid] = contours.InteriorPoint(pid, CellCenter(cell));
            }
        }

        /// <summary>
        /// Set by ApplyAncientLayer and cleared by ClearOwnership; ActivateAncientCiv does nothing
        /// while it is false.
        /// </summary>
        public bool UsingAncientLayer { get; private set; }

        public static string DataDir => Path.Combine(Application.streamingAssetsPath, "map");

        public bool Load()
        {
            try
            {
                // Order matters: the grid must exist before the meta rows, names must exist for
                // the islet patch, and adjacency reads both the grid and ById. Only a missing or
                // unreadable index image stops the load; the other files are optional.
                if (!LoadIndex()) return false;
                LoadProvinceMeta();
                ApplyIslandIndex(null);
                LoadStats();
                LoadTimeline();
                BuildAdjacency();
                // Any exception from the steps above lands in the catch, leaves Loaded false and
                // stores the full exception text in LastError.
                Loaded = true;
                return true;
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                Debug.LogError("[WorldMap] load failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Unity forbids Destroy outside play mode, so the editor path uses DestroyImmediate.
        /// </summary>
        private static void SafeDestroy(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Returns false with LastError set for a missing file or undecodable image; GridW and
        /// GridH come from the image itself.
        /// </summary>
        private bool LoadIndex()
        {
            string path = Path.Combine(DataDir, "province_index.dat");
            if (!File.Exists(path))
            {
                LastError = "missing " + path;
                return false;
            }
            byte[] png = File.ReadAllBytes(path);

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(png))
            {
                LastError = "LoadImage failed";
                SafeDestroy(tex);
                return false;
            }
            GridW = tex.width;
            GridH = tex.height;
            Color32[] px = tex.GetPixels32();
            // The pixel array is already copied out, so the texture can be released before
            // decoding.
            SafeDestroy(tex);

            // RGB -> id, flip Y (PNG row 0 is top; grid row 0 is the bottom row)
            _cell = new int[GridW * GridH];
            for (int y = 0; y < GridH; y++)
            {
                // Source row for grid row y counts down from the top; with GridH = 1024, grid row
                // 0 reads PNG row 1023.
                int srcRow = (GridH - 1 - y) * GridW;
                int dstRow = y * GridW;
                for (int x = 0; x < GridW; x++)
                {
                    Color32 c = px[srcRow + x];
                    // Only red and green carry the id, giving 0 to 65535; for example r = 10, g =
                    // 2 yields 10 + 512 = 522. Blue and alpha are ignored.
                    _cell[dstRow + x] = c.r | (c.g << 8);
                }
            }
            return true;
        }

        /// <summary>Moves a few islets out of neighbouring provinces into their own province ids.
        /// Without contours it patches the cell grid; otherwise the 2x contour index (3 bytes per texel).</summary>
        internal void ApplyIslandIndex(byte[] contours)
        {
            // Runs only for a grid of exactly 2816 x 1024 whose province 4942 is named Amami; any
            // other map is left untouched.
            if (GridW != 2816 || GridH != 1024 || GetProvinceById(4942)?.Name != "Amami") return;
            // The contour index has twice the resolution in each direction, so every cell
            // coordinate below is doubled in that mode.
            int scale = contours == null ? 1 : 2;
            void Replace(int x, int y, int from, int to)
            {
                // Row stride is GridW * scale, which matches the doubled width of the contour
                // index.
                int i = y * GridW * scale + x;
                if (contours == null)
                {
                    if (_cell[i] == from) _cell[i] = to;
                    return;
                }
                // Each texel stores its id as low byte then high byte, so the id is contours[o] +
                // 256 * contours[o + 1]; a texel is rewritten only when it currently holds from.
                int o = 3 * i;
                if (contours[o] + 256 * contours[o + 1] != from) return;
                contours[o] = (byte)(to & 255);
                contours[o + 1] = (byte)(to >> 8);
                // Only moves out of 1392 also write 255 into the third byte of the texel.
                if (from == 1392) contours[o + 2] = 255;
            }
            void Islet(int id, int x, int y, int mask)
            {
                if (contours == null)
                {
                    Replace(x, y, 1392, id);
                    return;
                }
                // Bit q of mask selects one of the four sub-texels of the cell: column q % 2, row
                // q / 2. For example mask 14 (bits 1, 2, 3) covers (1, 0), (0, 1) and (1, 1),
                // skipping (0, 0). Without contours the whole cell moves regardless of mask.
                for (int q = 0; q < 4; q++)
                    if ((mask & (1 << q)) != 0) Replace(2 * x + q % 2, 2 * y + q / 2, 1392, id);
            }
            // Rectangle in cell units: rows 546 to 558 and columns 2405 to 2419, with only cells
            // still holding 1015 reassigned.
            for (int y = 546 * scale; y < 559 * scale; y++)
                for (int x = 2405 * scale; x < 2420 * scale; x++)
                    Replace(x, y, 1015, 4942);
            // The second patch is guarded separately, so it applies only when province 4945 exists
            // with that name.
            if (GetProvinceById(4945)?.Name == "Iki")
            {
                for (int y = 603 * scale; y < 605 * scale; y++)
                    for (int x = 2415 * scale; x < 2416 * scale; x++)
                        Replace(x, y, 1818, 4945);
            }
            Islet(4943, 2378, 525, 14);
            Islet(4943, 2379, 525, 7);
            Islet(4943, 2378, 526, 11);
            Islet(4943, 2376, 526, 14);
            Islet(4944, 2364, 525, 14);
            Islet(4944, 2365, 525, 13);
            Islet(4944, 2369, 525, 15);
            Islet(4944, 2369, 526, 6);
            Islet(4944, 2359, 526, 7);
        }

        private void LoadProvinceMeta()
        {
            string path = Path.Combine(DataDir, "provinces.tsv");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            // first pass: max id
            int maxId = 0;
            var rows = new List<string[]>(lines.Length);
            // Row 0 is a header and is skipped; rows with fewer than 7 fields or a non-numeric id
            // are dropped before ById is sized.
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 7) continue;
                if (!int.TryParse(f[0], out int id)) continue;
                rows.Add(f);
                if (id > maxId) maxId = id;
            }
            // Two passes let ById be sized to the largest id seen, so any id up to maxId indexes
            // directly.
            ById = new Province[maxId + 1];
            foreach (string[] f in rows)
            {
                int.TryParse(f[4], out int cells);
                int.TryParse(f[5], out int cx);
                int.TryParse(f[6], out int cy);
                var p = new Province
                {
                    Id = int.Parse(f[0]),
                    Name = f[1],
                    Continent = f[2],
                    IsSea = f[3] == "1",
                    Cells = cells,
                    Cx = cx,
                    Cy = cy,
                };
                // A repeated id overwrites the earlier ById entry, yet both rows stay in
                // Provinces.
                ById[p.Id] = p;
                Provinces.Add(p);
                if (!p.IsSea)
                {
                    _landIds.Add(p.Id);
                    // First land province with a given name keeps the lookup entry.
                    if (!_nameToProv.ContainsKey(p.Name)) _nameToProv[p.Name] = p.Id;
                }
            }
            // Names and traits are attached only after every province row exists, since both look
            // provinces up by id.
            LoadProvinceChineseNames();
            LoadProvinceTraits();
        }

        /// <summary>
        /// Columns are id, culture, religion, trade good, optional terrain and optional culture
        /// family; rows for unknown ids are skipped.
        /// </summary>
        private void LoadProvinceTraits()
        {
            string path = Path.Combine(DataDir, "province_traits.tsv");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 4) continue;
                if (!int.TryParse(f[0], out int id)) continue;
                var p = GetProvinceById(id);
                if (p == null) continue;
                p.Culture = f[1];
                // Culture family falls back to an empty string when column 5 is absent.
                p.CultureFamily = f.Length > 5 ? f[5] : ""; p.Religion = f[2];
                p.TradeGood = f[3];
                if (f.Length > 4) p.Terrain = f[4];
            }
        }
        /// <summary>地名中文化：provinces_zh.tsv 覆盖写入，provinces_zh_auto.tsv 仅补空缺的 NameZh。</summary>
        private void LoadProvinceChineseNames()
        {
            string p = Path.Combine(DataDir, "provinces_zh.tsv");
            if (File.Exists(p)) ApplyZhTable(p, overwrite: true);
            string p2 = Path.Combine(DataDir, "provinces_zh_auto.tsv");
            if (File.Exists(p2)) ApplyZhTable(p2, overwrite: false);
        }

        /// <summary>
        /// With overwrite, a later non-empty row replaces an earlier one; without it, only
        /// provinces whose NameZh is still empty are filled, so the manual table always beats the
        /// auto table.
        /// </summary>
        private void ApplyZhTable(string path, bool overwrite)
        {
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 2 || !int.TryParse(f[0], out int id)) continue;
                Province p = GetProvinceById(id);
                if (p == null || f[1].Length == 0) continue;
                if (overwrite || p.NameZh.Length <= 0) p.NameZh = f[1];
            }
        }

        /// <summary>省份显示名：有中文则「中文（原名）」。</summary>
        public string ProvLabel(int id)
        {
            var p = GetProvinceById(id);
            if (p == null) return "#" + id;
            // For NameZh "X" and Name "Rome" this yields "X（Rome）" with full-width parentheses;
            // with no Chinese name it falls back to Name, then to "#" plus the id.
            if (p.NameZh.Length > 0) return p.NameZh + (p.Name.Length > 0 ? "（" + p.Name + "）" : "");
            return p.Name.Length > 0 ? p.Name : "#" + id;
        }

        /// <summary>base tax etc; missing values are synthesized from province size.</summary>
        private void LoadStats()
        {
            string path = Path.Combine(DataDir, "province_stats.tsv");
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 4) continue;
                    if (!int.TryParse(f[0], out int id)) continue;
                    var p = GetProvinceById(id);
                    if (p == null) continue;
                    // Unparsable numbers parse as 0, which the default pass below then replaces.
                    int.TryParse(f[1], out int tax);
                    int.TryParse(f[2], out int prod);
                    int.TryParse(f[3], out int mp);
                    p.BaseTax = tax;
                    p.BaseProduction = prod;
                    p.BaseManpower = mp;
                }
            }
            // Defaults when stats missing
            foreach (var p in Provinces)
            {
                if (p.IsSea) continue;
                if (p.BaseTax <= 0f) p.BaseTax = Mathf.Clamp(1f + p.Cells / 12f, 1f, 12f);
                if (p.BaseProduction <= 0f) p.BaseProduction = Mathf.Clamp(p.BaseTax * 0.8f, 1f, 10f);
                if (p.BaseManpower <= 0) p.BaseManpower = Mathf.Clamp(1 + p.Cells / 20, 1, 10);
            }
        }

        // (year, provinceId, owner tag) sorted ascending by year
        private readonly List<int> _tlYear = new List<int>();
        /// <summary>
        /// Parallel to _tlYear and _tlOwner; entry i of all three lists describes one ownership
        /// change.
        /// </summary>
        private readonly List<int> _tlProv = new List<int>();
        private readonly List<string> _tlOwner = new List<string>();
        /// <summary>
        /// int.MinValue means no timeline position yet; ApplyTimelineUpTo then treats it as 1444.
        /// </summary>
        private int _tlAppliedYear = int.MinValue;

        /// <summary>
        /// Rows are appended in file order without sorting, so the binary search in
        /// ApplyTimelineUpTo and the early break in ApplyTimelineOnly rely on the file already
        /// being in ascending year order.
        /// </summary>
        private void LoadTimeline()
        {
            string path = Path.Combine(DataDir, "owner_timeline.tsv");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 3) continue;
                if (!int.TryParse(f[0], out int yr)) continue;
                if (!int.TryParse(f[1], out int prov)) continue;
                _tlYear.Add(yr);
                _tlProv.Add(prov);
                // An empty owner field is kept and later means the province becomes unowned.
                _tlOwner.Add(f[2]);
            }
        }

        /// <summary>
        /// Derives from the grid the anchor cell of each land province, the land adjacency graph
        /// and each coastal province's shore cells and sea zones.
        /// </summary>
        private void BuildAdjacency()
        {
            _seaShore.Clear();
            _seaZones.Clear();
            // Working sets keyed by land province; converted to arrays once the scan is done.
            var shore = new Dictionary<int, System.Collections.Generic.HashSet<int>>();
            var sets = new Dictionary<int, System.Collections.Generic.HashSet<int>>();
            // provinceId -> directly adjacent sea cells (and, below, the sea provinces they belong to)
            int byLen = ById != null ? ById.Length : 0;
            void AddShore(int province, int seaCell)
            {
                // Only neighbours that are real sea provinces are recorded; void cells and map
                // edges make a province coastal but never appear in its shore list.
                int sea = _cell[seaCell];
                if (sea <= 0 || sea >= byLen || ById[sea]?.IsSea != true) return;
                if (!shore.TryGetValue(province, out var s)) shore.Add(province, s = new System.Collections.Generic.HashSet<int>());
                s.Add(seaCell);
            }
            // A province id may cover several unconnected parts, and its centroid can land in the
            // sea. Anchor each land province on its centroid cell when it owns that cell, otherwise
            // on its own cell nearest to the centroid.
            _provinceAnchorCells = new int[byLen];
            var anchorDistance = new int[byLen];
            foreach (int pid in _landIds)
            {
                var p = ById[pid];
                // Cy counts rows from the top, as in the PNG, so it is flipped to the grid's
                // bottom-up row; with GridH = 1024, Cy = 100 becomes row 923.
                int centroidRow = GridH - 1 - p.Cy;
                _provinceAnchorCells[pid] = -1;
                anchorDistance[pid] = int.MaxValue;
                // A centroid cell owned by the province wins outright at distance 0, and the scan
                // below then leaves it alone.
                if (ProvinceIdAt(p.Cx, centroidRow) == pid)
                {
                    _provinceAnchorCells[pid] = centroidRow * GridW + p.Cx;
                    anchorDistance[pid] = 0;
                }
            }
            // Build the province graph and keep the nearest cell as anchor.
            for (int y = 0; y < GridH; y++)
                for (int x = 0; x < GridW; x++)
                {
                    int a = _cell[y * GridW + x];
                    if (a <= 0) continue;
                    var pa = a < byLen ? ById[a] : null;
                    if (pa == null || pa.IsSea) continue;
                    if (anchorDistance[a] > 0)
                    {
                        int dx = x - pa.Cx, dy = y - (GridH - 1 - pa.Cy);
                        int d = dx * dx + dy * dy;
                        // Squared distance with strict less-than, so on a tie the cell met first
                        // in the bottom-up, left-to-right scan keeps the anchor.
                        if (d < anchorDistance[a]) { anchorDistance[a] = d; _provinceAnchorCells[a] = y * GridW + x; }
                    }
                    // Checking only the right and upper neighbour visits each touching pair once;
                    // AddEdge stores both directions and ignores sea and void.
                    if (x + 1 < GridW) AddEdge(sets, a, _cell[y * GridW + x + 1]);
                    if (y + 1 < GridH) AddEdge(sets, a, _cell[(y + 1) * GridW + x]);
                }
            // The set-to-array copy gives an arbitrary neighbour order.
            foreach (var kv in sets)
            {
                var arr = new int[kv.Value.Count];
                kv.Value.CopyTo(arr);
                _adj[kv.Key] = arr;
            }
            for (int y = 0; y < GridH; y++)
                for (int x = 0; x < GridW; x++)
                {
                    int p = _cell[y * GridW + x];
                    if (p <= 0) continue;
                    var prov = p < byLen ? ById[p] : null;
                    if (prov == null || prov.IsSea) continue;
                    // A land cell touching the map edge, a void cell or a sea cell marks its
                    // province coastal; the flag is only ever set here, never cleared.
                    if (!prov.IsCoastal &&
                        (IsSeaOrVoid(x + 1, y) || IsSeaOrVoid(x - 1, y) || IsSeaOrVoid(x, y + 1) || IsSeaOrVoid(x, y - 1)))
                        prov.IsCoastal = true;
                    if (!prov.IsCoastal) continue;
                    int i = y * GridW + x;
                    // 沿海陆格：记录四邻中的海 cell
                    if (x + 1 < GridW) AddShore(p, i + 1);
                    // Shore cells are gathered from every cell of a coastal province, so the scan
                    // must run after that province's flag is set, which holds for cells later in
                    // the scan.
                    if (x > 0) AddShore(p, i - 1);
                    if (y + 1 < GridH) AddShore(p, i + GridW);
                    if (y > 0) AddShore(p, i - GridW);
                }
            // 沿海陆省：海岸 cell 列表 + 所邻海省集合
            foreach (var kv in shore)
            {
                var arr = new int[kv.Value.Count];
                kv.Value.CopyTo(arr);
                // Sorting makes the shore list order independent of HashSet iteration.
                System.Array.Sort(arr);
                _seaShore[kv.Key] = arr;
                var zone = new System.Collections.Generic.HashSet<int>();
                // The shore cells already passed the sea check in AddShore, so each id added here
                // is a sea province.
                foreach (int sc in arr) zone.Add(_cell[sc]);
                _seaZones[kv.Key] = zone;
            }
        }

        /// <summary>
        /// True only when both provinces have shore data and touch at least one common sea
        /// province.
        /// </summary>
        internal bool SharesSea(int first, int second)
            => _seaZones.TryGetValue(first, out var a) && _seaZones.TryGetValue(second, out var b)
               && a.Overlaps(b);

        /// <summary>省份的海岸线（紧邻的海 cell 下标），无则空。</summary>
        internal int[] SeaShore(int province) => _seaShore.TryGetValue(province, out var s) ? s : System.Array.Empty<int>();
        /// <summary>
        /// Takes a cell index, not a province id; void and unknown ids are not navigation water.
        /// </summary>
        internal bool IsNavigationWater(int cell) => GetProvinceById(_cell[cell])?.IsSea == true;
        /// <summary>
        /// Returns world coordinates of the cell centre with y growing upward from the bottom row;
        /// for GridW = 2816, cell 0 maps to x = -1407.5.
        /// </summary>
        internal Vector2 CellCenter(int cell) => new(WorldXOfGrid(cell % GridW + .5f), cell / GridW + .5f - GridH * .5f);

        /// <summary>
        /// Records a and b as mutual neighbours; void, self-links and sea targets are ignored, and
        /// the HashSets drop duplicates from repeated cell contacts.
        /// </summary>
        private void AddEdge(Dictionary<int, System.Collections.Generic.HashSet<int>> sets, int a, int b)
        {
            if (b <= 0 || a == b) return;
            var pb = GetProvinceById(b);
            if (pb == null || pb.IsSea) return;
            if (!sets.TryGetValue(a, out var sa))
            {
                sa = new System.Collections.Generic.HashSet<int>();
                sets[a] = sa;
            }
            sa.Add(b);
            if (!sets.TryGetValue(b, out var sb))
            {
                sb = new System.Collections.Generic.HashSet<int>();
                sets[b] = sb;
            }
            sb.Add(a);
        }

        /// <summary>
        /// Out-of-grid coordinates count as sea so that provinces on the map edge become coastal.
        /// </summary>
        private bool IsSeaOrVoid(int gx, int gy)
        {
            if (gx < 0 || gx >= GridW || gy < 0 || gy >= GridH) return true;
            int p = _cell[gy * GridW + gx];
            if (p <= 0) return true;
            var prov = GetProvinceById(p);
            return prov == null || prov.IsSea;
        }

        /// <summary>
        /// Returns null for id 0, negative or too-large ids, or before ById exists, so callers can
        /// pass raw cell values.
        /// </summary>
        public Province GetProvinceById(int id)
        {
            if (ById == null || id <= 0 || id >= ById.Length) return null;
            return ById[id];
        }

        // Historical identities are civic locators only. A real owner, or a concrete government
        // formed by such an owner, may be a province owner; never promote the locator itself.
        public static bool IsSystemIdentity(string tag) => string.Equals((tag ?? "").Trim(), "HRERO", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Empty and unregistered tags are allowed, the system identity is refused, and so is any
        /// registered nation whose FormedTag is the system identity.
        /// </summary>
        private bool IsAllowedProvinceOwner(string tag)
        {
            if (IsSystemIdentity(tag)) return false;
            if (string.IsNullOrEmpty(tag) || !Nations.TryGetValue(tag, out var owner) || owner == null) return true;
            return !IsSystemIdentity(owner.FormedTag);
        }
        /// <summary>
        /// Maps two alternate tag spellings to one canonical tag so historical lookups match
        /// either.
        /// </summary>
        private static string CanonicalHistoricalTag(string tag)
        {
            if (tag == "DELH") return "DELHI";
            if (tag == "AXUM") return "AKSUM";
            return tag;
        }
        /// <summary>按旧身份 tag 找当前对应的国家：优先存续且有领土者，否则同 tag 的登记国家。</summary>
        public Nation ResolveHistoricalNation(string tag)
        {
            // An exact tag match that is alive with land wins immediately; otherwise canonical
            // matches on either Id or FormedTag are searched.
            if (string.IsNullOrEmpty(tag) || IsSystemIdentity(tag)) return null;
            var exact = GetNation(tag);
            if (exact != null && !IsSystemIdentity(exact.FormedTag) && exact.IsAlive && exact.OwnedProvinceIds.Count > 0) return exact;
            var canon = CanonicalHistoricalTag(tag); Nation fallback = exact != null && !IsSystemIdentity(exact.FormedTag) ? exact : null;
            foreach (var kv in Nations)
            {
                var n = kv.Value; if (n == null || IsSystemIdentity(n.Id) || IsSystemIdentity(n.FormedTag)) continue;
                bool tagMatches = CanonicalHistoricalTag(n.Id) == canon, formedMatches = !string.IsNullOrEmpty(n.FormedTag) && CanonicalHistoricalTag(n.FormedTag) == canon;
                if (!tagMatches && !formedMatches) continue;
                // The first alive match with land in Nations enumeration order is returned; only
                // Id matches, never FormedTag matches, become the fallback, and an exact
                // registered nation is preferred as fallback.
                if (n.IsAlive && n.OwnedProvinceIds.Count > 0) return n;
                if (fallback == null && tagMatches) fallback = n;
            }
            return fallback;
        }
        /// <summary>
        /// The system identity is never returned, even if an entry for it sits in Nations.
        /// </summary>
        public Nation GetNation(string id)
        {
            if (string.IsNullOrEmpty(id) || IsSystemIdentity(id) ||
                !Nations.TryGetValue(id, out var nation)) return null;
            return nation;
        }

        // Grid queries (for map->province picking)
        public int ProvinceIdAt(int gx, int gy)
        {
            // Grid coordinates are bottom-up; anything outside the grid or before the index is
            // loaded reads as 0, the void id.
            if (_cell == null || gx < 0 || gx >= GridW || gy < 0 || gy >= GridH) return 0;
            return _cell[gy * GridW + gx];
        }

        static readonly int[] EmptyInts = new int[0];
        /// <summary>
        /// Returns the stored array itself, or a shared empty array, so callers must not modify it.
        /// </summary>
        public int[] Adjacent(int provId)
        {
            return _adj.TryGetValue(provId, out var a) ? a : EmptyInts;
        }

        public List<int> LandProvinceIds => _landIds;

        /// <summary>
        /// Exact case-insensitive match over land provinces only.
        /// </summary>
        public Province FindProvinceByName(string name)
        {
            return _nameToProv.TryGetValue(name, out var id) ? GetProvinceById(id) : null;
        }

        /// <summary>Map world extents in plane units (grid cells): x in [-W/2, W/2], y in [-H/2, H/2].</summary>
        public float WorldWidth => GridW;
        public float WorldHeight => GridH;

        /// <summary>
        /// Converts grid coordinates to world units centred on the map; WorldYOfGrid flips
        /// direction, so it suits top-down row counts rather than the bottom-up grid rows used by
        /// CellCenter.
        /// </summary>
        public float WorldXOfGrid(float gx) => gx - GridW * 0.5f;
        public float WorldYOfGrid(float gy) => GridH * 0.5f - gy;
        /// <summary>Canonical map/AI/narrative point. Multi-component provinces use their nearest connected cell, not a water centroid.</summary>
        public bool TryProvinceAnchor(int id, out Vector2 point)
        {
            // Fails for sea, unknown ids, a province with no owned cell, or before BuildAdjacency
            // has run.
            point = default; var province = GetProvinceById(id);
            if (province == null || province.IsSea || _provinceAnchorCells == null) return false;
            int cell = _provinceAnchorCells[id]; if (cell < 0) return false;
            // With contours set, the contour-derived point replaces the cell centre.
            point = _contourAnchors == null ? CellCenter(cell) : _contourAnchors[id]; return true;
        }

        /// <summary>
        /// Returns a fresh list the caller may modify; the sea filter keeps it land-only even if
        /// _adj ever held sea ids.
        /// </summary>
        public List<int> NeighborsOf(int provId)
        {
            var list = new List<int>();
            if (_adj == null) return list;
            if (!_adj.TryGetValue(provId, out var arr) || arr == null) return list;
            for (int i = 0; i < arr.Length; i++)
            {
                var p = GetProvinceById(arr[i]);
                if (p != null && !p.IsSea) list.Add(arr[i]);
            }
            return list;
        }

        /// <summary>
        /// Linear scan in file order; entries that clear the owner are left out unless
        /// includeUnrecorded is true.
        /// </summary>
        public List<KeyValuePair<int, string>> TimelineOf(int provId, bool includeUnrecorded = false)
        {
            var list = new List<KeyValuePair<int, string>>();
            for (int i = 0; i < _tlYear.Count; i++)
                if (_tlProv[i] == provId && (includeUnrecorded || _tlOwner[i].Length > 0)) list.Add(new KeyValuePair<int, string>(_tlYear[i], _tlOwner[i]));
            return list;
        }

        public Province ProvinceAtWorld(float x, float y)
        {
            if (_contours != null) return GetProvinceById(_contours.Pick(x, y));
            // Inverse of CellCenter: world x = 0 with GridW = 2816 gives gx = 1408. Points off the
            // map clamp to the nearest edge cell instead of failing.
            int gx = Mathf.FloorToInt(x + GridW * 0.5f);
            int gy = Mathf.FloorToInt(GridH * 0.5f + y);
            gx = Mathf.Clamp(gx, 0, GridW - 1);
            gy = Mathf.Clamp(gy, 0, GridH - 1);
            return GetProvinceById(ProvinceIdAt(gx, gy));
        }

        /// <summary>
        /// Clears owners on both sides of the ownership link and drops ancient-layer state, so
        /// every full layer method starts from this.
        /// </summary>
        public void ClearOwnership()
        {
            UsingAncientLayer = false;
            _tlAppliedYear = int.MinValue;
            _civAnchorProv.Clear();
            foreach (var p in Provinces) p.OwnerId = "";
            foreach (var kv in Nations) kv.Value.OwnedProvinceIds.Clear();
        }

        /// <summary>
        /// Raised with the province and its previous owner tag, after both nation lists are
        /// updated.
        /// </summary>
        public event Action<Province, string> ProvinceTransferred;

        public void TransferProvince(int provId, string newOwner)
        {
            // Refused owners leave the province unchanged; a null or empty owner is allowed and
            // frees the province.
            if (!IsAllowedProvinceOwner(newOwner)) return;
            var p = GetProvinceById(provId);
            if (p == null || p.IsSea) return;
            string oldOwner = p.OwnerId;
            var loser = GetNation(oldOwner);
            if (loser != null) loser.OwnedProvinceIds.Remove(provId);
            // Updates the owner lists directly instead of calling RebuildOwnership, so the IsAlive
            // flags are not refreshed here.
            p.OwnerId = newOwner ?? "";
            var gainer = GetNation(p.OwnerId);
            if (gainer != null && !gainer.OwnedProvinceIds.Contains(provId)) gainer.OwnedProvinceIds.Add(provId);
            // No event fires when the new owner equals the old one.
            if (oldOwner != p.OwnerId) ProvinceTransferred?.Invoke(p, oldOwner);
        }

        /// <summary>Recomputes each nation's owned provinces and alive flag from the province owners.</summary>
        public void RebuildOwnership()
        {
            // Treats province OwnerId values as the source of truth and regenerates each nation's
            // owned list and IsAlive flag from them.
            var drop = new List<string>();
            foreach (var kv in Nations)
            {
                if (IsSystemIdentity(kv.Key) || (kv.Value != null && IsSystemIdentity(kv.Value.Id))) drop.Add(kv.Key);
                else if (kv.Value != null)
                {
                    if (IsSystemIdentity(kv.Value.FormedTag)) kv.Value.FormedTag = "";
                    kv.Value.OwnedProvinceIds.Clear();
                }
            }
            // Removal happens after the loop because a Dictionary cannot be modified while it is
            // enumerated.
            foreach (string tag in drop) Nations.Remove(tag);
            int cleared = 0;
            foreach (int id in _landIds)
            {
                var p = GetProvinceById(id);
                if (p == null) continue;
                // Provinces held by the system identity become unowned; no other nation inherits
                // them.
                if (IsSystemIdentity(p.OwnerId)) { p.OwnerId = ""; cleared++; }
                if (string.IsNullOrEmpty(p.OwnerId)) continue;
                var owner = GetNation(p.OwnerId);
                // Owner tags with no Nation entry stay on the province but appear in no owned
                // list.
                if (owner != null) owner.OwnedProvinceIds.Add(id);
            }
            foreach (var kv in Nations)
                if (kv.Value != null) kv.Value.IsAlive = kv.Value.OwnedProvinceIds.Count > 0;
            if (cleared > 0)
                Debug.LogWarning("[WorldMap] Removed system-identity province owners without inventing successors: " + cleared);
        }

        /// <summary>从 owners_1444.tsv 的起始归属出发，按时间线演化到 year。</summary>
        public bool ApplyModernLayer(int year)
        {
            // Order: reset, seed owners from owners_1444.tsv, register nations, mark 1444 as
            // applied, replay the timeline forward to year, rebuild lists and refresh names.
            // Always returns true, even when the seed file is absent.
            ClearOwnership();
            string seed = Path.Combine(DataDir, "owners_1444.tsv");
            if (File.Exists(seed))
            {
                string[] lines = File.ReadAllLines(seed);
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 2) continue;
                    if (!int.TryParse(f[0], out int id)) continue;
                    var p = GetProvinceById(id);
                    if (p == null || p.IsSea) continue;
                    if (IsAllowedProvinceOwner(f[1])) p.OwnerId = f[1];
                }
            }
            // Nations are loaded after seeding; LoadNationsModern only clears owned lists and
            // leaves province OwnerId values in place for the rebuild.
            LoadNationsModern();
            // Setting 1444 here makes ApplyTimelineUpTo skip entries at or before the seed year.
            _tlAppliedYear = 1444;
            ApplyTimelineUpTo(year); RebuildOwnership(); RefreshNationNamesForYear(year);
            return true;
        }

        /// <summary>
        /// Tags registered during the current LoadNationsModern call; cleared at the start of each
        /// call.
        /// </summary>
        private readonly HashSet<string> _seenTags = new();
        /// <summary>按 nations.tsv 登记国家：名称、首都、稳定色；表中没有的 tag 置为非存续。
        /// 之后由 ApplyChineseNames 覆盖中文名。</summary>
        private void LoadNationsModern()
        {
            _seenTags.Clear();
            string path = Path.Combine(DataDir, "nations.tsv");
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 1; i < lines.Length; i++) // 跳过表头
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 6) continue;
                    string tag = f[0];
                    if (IsSystemIdentity(tag)) continue;
                    // Existing Nation objects are reused and reset, so references held elsewhere
                    // stay valid across reloads.
                    if (!Nations.TryGetValue(tag, out var n) || n == null)
                    {
                        n = new Nation { Id = tag };
                        Nations[tag] = n;
                    }
                    n.NameZh = f[1]; // 占位；ApplyChineseNames 再覆盖为中文名
                    n.NameEn = f[1];
                    int.TryParse(f[2], out int cap);
                    n.CapitalProvinceId = cap;
                    byte.TryParse(f[3], out byte cr); byte.TryParse(f[4], out byte cg); byte.TryParse(f[5], out byte cb);
                    // Color comes from StableNationColor rather than the row's own columns, so the
                    // collision-resolved palette wins.
                    n.Color = StableNationColor(tag);
                    // Every registered nation starts dead with no land; the caller's
                    // RebuildOwnership revives those that own provinces.
                    n.IsAlive = false;
                    n.OwnedProvinceIds.Clear();
                    n.FormedTag = "";
                    n.OverlordTag = "";
                    n.IsPlayer = false;
                    _seenTags.Add(tag);
                }
            }
            // Nations not listed in nations.tsv are kept but reset to dead and stripped of land
            // and links.
            foreach (var kv in Nations)
                if (!_seenTags.Contains(kv.Key))
                {
                    var n = kv.Value;
                    if (n != null) { n.IsAlive = false; n.OwnedProvinceIds.Clear(); n.FormedTag = ""; n.OverlordTag = ""; }
                }
            ApplyChineseNames();
        }

        // nation_names_zh.tsv、nation_zh_auto.tsv：tag → 中文名（先载入者优先）
        // nation_names_zh.tsv 另含分年代名称（起止年）
        private void LoadChineseNames()
        {
            // Runs once; later calls return at once even if the files change.
            if (_zhNames != null) return;
            _zhNames = new Dictionary<string, string>();
            _zhBase = new Dictionary<string, string>();
            _zhEra = new Dictionary<string, List<EraName>>();
            // Since earlier entries win, nation_names_zh.tsv overrides nation_zh_auto.tsv for the
            // display name, while the base-name map takes only the auto table.
            LoadZhInto(_zhNames, Path.Combine(DataDir, "nation_names_zh.tsv"));
            LoadZhInto(_zhNames, Path.Combine(DataDir, "nation_zh_auto.tsv"));
            LoadZhInto(_zhBase, Path.Combine(DataDir, "nation_zh_auto.tsv"));
            LoadEraInto(_zhEra, Path.Combine(DataDir, "nation_names_zh.tsv"));
            string np = Path.Combine(DataDir, "nations.tsv"); // nations 表中的中文名作兜底
            if (File.Exists(np))
            {
                string[] nl = File.ReadAllLines(np);
                for (int i = 1; i < nl.Length; i++)
                {
                    if (nl[i].Length == 0) continue;
                    string[] f = nl[i].Split('\t'); if (f.Length < 2 || f[0].Length == 0 || f[1].Length == 0) continue;
                    if (_zhNames.ContainsKey(f[0])) continue;
                    bool cjk = false;
                    // A nations.tsv name is used as a fallback only when it holds a character in
                    // the CJK Unified Ideographs range.
                    for (int k = 0; k < f[1].Length; k++) { char ck = f[1][k]; if (ck >= 0x4E00 && ck <= 0x9FA5) { cjk = true; break; } }
                    if (!cjk) continue; // 只收中文名
                    _zhNames[f[0]] = f[1];
                    if (!_zhBase.ContainsKey(f[0])) _zhBase[f[0]] = f[1];
                }
            }
        }

        /// <summary>
        /// Skips the header row and rows with an empty tag or name; the first entry for a tag is
        /// kept.
        /// </summary>
        private static void LoadZhInto(Dictionary<string, string> dict, string p)
        {
            if (!File.Exists(p)) return;
            string[] lines = File.ReadAllLines(p);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t'); if (f.Length < 2 || f[0].Length == 0 || f[1].Length == 0) continue;
                if (!dict.ContainsKey(f[0])) dict[f[0]] = f[1]; // 先载入者优先
            }
        }

        /// <summary>
        /// Columns 2 and 3 hold start and end years; rows where either fails to parse are skipped,
        /// and one tag may have several eras.
        /// </summary>
        private static void LoadEraInto(Dictionary<string, List<EraName>> dict, string p)
        {
            if (!File.Exists(p)) return;
            string[] lines = File.ReadAllLines(p);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 4 || f[0].Length == 0 || f[1].Length == 0
                    || !int.TryParse(f[2], out int a) || !int.TryParse(f[3], out int b)) continue;
                if (!dict.TryGetValue(f[0], out var list)) dict[f[0]] = list = new List<EraName>();
                list.Add(new EraName { Name = f[1], Start = a, End = b });
            }
        }

        /// <summary>
        /// Only overwrites NameZh for tags that have a non-empty Chinese name; other nations keep
        /// their nations.tsv name.
        /// </summary>
        private void ApplyChineseNames()
        {
            LoadChineseNames();
            if (_zhNames.Count == 0) return;
            foreach (var kv in Nations)
                if (_zhNames.TryGetValue(kv.Key, out var zh) && zh.Length > 0) kv.Value.NameZh = zh;
        }

        /// <summary>tag 的中文名；未登记则返回 null。</summary>
        public string ChineseNameOf(string tag)
        {
            // Uses the display-name map only and ignores era windows; see ChineseNameOfAt for
            // year-aware names.
            LoadChineseNames();
            return _zhNames != null && _zhNames.TryGetValue(tag, out var z) ? z : null;
        }

        /// <summary>Return the calendar-true historical name for a nation at a specific year.
        /// Dynasty names switch here without changing the underlying nation id/tag.</summary>
        public string ChineseNameOfAt(string tag, int year)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            LoadChineseNames();
            // Tags with an era list never yield null: the first matching window wins, in file
            // order. For eras (A, 100, 200), year 150 gives A and year 250 gives the base name or,
            // without one, the tag itself.
            if (_zhEra != null && _zhEra.TryGetValue(tag, out var list))
            {
                // end year is inclusive
                for (int k = 0; k < list.Count; k++)
                    if (year >= list[k].Start && year <= list[k].End) return list[k].Name;
                // year outside every era window -> the base name, else the tag
                if (_zhBase != null && _zhBase.TryGetValue(tag, out var bs) && bs.Length > 0) return bs;
                return tag;
            }
            // Tags without era rows fall back to the plain display name, or null when
            // unregistered.
            return _zhNames != null && _zhNames.TryGetValue(tag, out var z) ? z : null;
        }

        public int TimelineAppliedYear => _tlAppliedYear;
        public bool HasTimeline => _tlYear.Count > 0;
        /// <summary>
        /// First and last entries are the earliest and latest years only when the file is sorted;
        /// both read 0 with no timeline.
        /// </summary>
        public int TimelineFirstYear => _tlYear.Count > 0 ? _tlYear[0] : 0;
        public int TimelineLastYear => _tlYear.Count > 0 ? _tlYear[_tlYear.Count - 1] : 0;

        /// <summary>Resets ownership and replays the timeline from its start up to year.
        /// Returns the number of owned land provinces.</summary>
        public int ApplyTimelineOnly(int year)
        {
            // Unlike ApplyTimelineUpTo this starts from empty ownership rather than the 1444 seed
            // and does not protect the player's provinces.
            ClearOwnership();
            LoadNationsModern();
            for (int i = 0; i < _tlYear.Count; i++)
            {
                // Stops at the first later entry, relying on ascending year order.
                if (_tlYear[i] > year) break; // 按年序
                var p = GetProvinceById(_tlProv[i]);
                if (p == null || p.IsSea) continue;
                if (!IsAllowedProvinceOwner(_tlOwner[i])) continue;
                if (p.OwnerId == _tlOwner[i]) continue;
                // Unknown owner tags get a Nation created with a stable color so RebuildOwnership
                // can list their land.
                EnsureNation(_tlOwner[i]);
                p.OwnerId = _tlOwner[i];
            }
            RebuildOwnership();
            _tlAppliedYear = year;
            // The returned count is the number of land provinces with any owner tag, including
            // tags without a registered nation.
            int cov = 0;
            for (int i = 0; i < _landIds.Count; i++)
            {
                var p = GetProvinceById(_landIds[i]);
                if (p != null && p.OwnerId.Length > 0) cov++;
            }
            RefreshNationNamesForYear(year);
            return cov;
        }

        /// <summary>
        /// 读取 owners_{year}.tsv 的整年归属快照（省 id → 所有者 tag），重建国家领土。
        /// 返回有归属的陆地省数；文件不存在则返回 0。
        /// </summary>
        public int ApplyOwnersYear(int year)
        {
            // A missing snapshot returns 0 before touching anything, so the previous ownership
            // stays intact.
            string path = Path.Combine(DataDir, "owners_" + year + ".tsv");
            if (!File.Exists(path)) return 0;
            LoadNationsModern();
            ClearOwnership();
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++) // 跳过表头
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (f.Length < 2) continue;
                if (!int.TryParse(f[0], out int id)) continue;
                var p = GetProvinceById(id);
                if (p == null || p.IsSea) continue;
                // Empty or refused owners leave the province unowned; unknown tags are registered
                // on the fly.
                if (f[1].Length > 0 && IsAllowedProvinceOwner(f[1])) { p.OwnerId = f[1]; EnsureNation(f[1]); }
            }
            RebuildOwnership();
            int cov = 0;
            for (int i = 0; i < _landIds.Count; i++) { var p = GetProvinceById(_landIds[i]); if (p != null && p.OwnerId.Length > 0) cov++; }
            // The applied year moves only when the snapshot assigned at least one province.
            if (cov > 0) _tlAppliedYear = year;
            RefreshNationNamesForYear(year);
            return cov;
        }

        // ---------- C: historical map modes (nation atlas + era layers) ----------
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>> _activePeriods = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>>();

        /// <summary>Deterministic display color per tag: the nations.tsv palette with collisions
        /// resolved, otherwise a hash color.</summary>
        public Color32 StableNationColor(string tag)
        {
            // First call builds the whole palette; the cached map is never rebuilt afterwards.
            if (_stableNationColors == null)
            {
                _stableNationColors = new Dictionary<string, Color32>(StringComparer.Ordinal);
                // A sorted palette fixes the order in which collisions are resolved, so results do
                // not depend on file order.
                var palette = new SortedDictionary<string, Color32>(StringComparer.Ordinal);
                string path = Path.Combine(DataDir, "nations.tsv");
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] f = line.Split('\t');
                        // The header is recognised by its tag column, and rows with non-numeric
                        // color fields get no palette entry.
                        if (f.Length < 6 || f[0] == "tag" || IsSystemIdentity(f[0])) continue;
                        if (!byte.TryParse(f[3], out byte r) || !byte.TryParse(f[4], out byte g) || !byte.TryParse(f[5], out byte b)) continue;
                        string name = ChineseNameOf(f[0]) ?? f[1];
                        // 推定/近似的国家不用表中颜色
                        if (name.Contains("推定") || name.Contains("近似")) DeterministicColor(f[0], out r, out g, out b);
                        palette[f[0]] = new Color32(r, g, b, 255);
                    }
                }
                // This RGB value is pre-marked as used so no nation receives it.
                var used = new HashSet<int> { 6840920 }; // reserved: (104, 98, 88)
                foreach (var kv in palette)
                {
                    Color32 c = kv.Value;
                    int attempt = 0;
                    // Colors are packed as r << 16 | g << 8 | b. A tag whose color is already
                    // taken tries hash colors of tag + "#1", "#2" and so on until a free one
                    // appears; the ordinally earlier tag keeps the file color.
                    while (!used.Add(c.r << 16 | c.g << 8 | c.b))
                    {
                        attempt++;
                        DeterministicColor(kv.Key + "#" + attempt, out byte r, out byte g, out byte b);
                        c = new Color32(r, g, b, 255);
                    }
                    _stableNationColors[kv.Key] = c;
                }
            }
            // Tags missing from nations.tsv get a hash color that is cached but not checked
            // against the palette.
            if (_stableNationColors.TryGetValue(tag, out var color)) return color;
            DeterministicColor(tag, out byte cr, out byte cg, out byte cb);
            color = new Color32(cr, cg, cb, 255);
            _stableNationColors[tag] = color;
            return color;
        }

        /// <summary>沙盒模式下去掉名称中的括注（半角与全角括号）；去完为空则保留原名。</summary>
        public static string FormatNationName(string name, bool sandbox)
        {
            // Returns the name unchanged outside sandbox mode.
            if (!sandbox || string.IsNullOrEmpty(name)) return name;
            var sb = new System.Text.StringBuilder();
            // Depth counts open brackets, so nested notes are removed whole: "Foo (Bar (Baz))"
            // becomes "Foo". A closing bracket with no opener is kept.
            int depth = 0;
            foreach (char ch in name)
            {
                if (ch == '(' || ch == '（') depth++;
                else if (ch == ')' || ch == '）')
                {
                    if (depth > 0) depth--;
                    else sb.Append(ch);
                }
                else if (depth == 0) sb.Append(ch);
            }
            // If stripping leaves nothing, as with "(X)", the original name is returned.
            string s = sb.ToString().Trim();
            return s.Length > 0 ? s : name;
        }

        /// <summary>
        /// Tags whose span source marks the dates as uncertain; YearInHistoricalSpan treats them as
        /// existing in every year.
        /// </summary>
        readonly HashSet<string> _uncertainSpanTags = new();
        /// <summary>
        /// First uncertainty note per tag, shown by HistoricalSpanText.
        /// </summary>
        readonly Dictionary<string, string> _uncertainSpanNotes = new();
        /// <summary>
        /// Tags listed in nation_spans.tsv; other span files may not add data for these tags.
        /// </summary>
        readonly HashSet<string> _primarySpanTags = new();
        /// <summary>
        /// Recomputes NameZh and Color of every nation from its banner tag for the given year; does
        /// nothing until some Chinese names are loaded.
        /// </summary>
        public void RefreshNationNamesForYear(int year)
        {
            LoadChineseNames();
            if (_zhNames == null || _zhNames.Count == 0) return;
            foreach (var kv in Nations)
            {
                var nation = kv.Value; if (nation == null) continue;
                // In sandbox mode nations flying another tag's banner keep their current name and
                // color.
                string banner = nation.BannerTag; if (SandboxNationNames && banner != kv.Key) continue;
                var zh = ChineseNameOfAt(banner, year);
                if (string.IsNullOrEmpty(zh)) continue;
                nation.NameZh = FormatNationName(zh, SandboxNationNames);
                // Color follows the banner tag, so a nation with a different banner takes that
                // banner's color.
                nation.Color = StableNationColor(banner);
            }
        }

        /// <summary>Hash color (FNV-1a over the tag, mapped to HSV).</summary>
        public static void DeterministicColor(string tag, out byte r, out byte g, out byte b)
        {
            // FNV-1a over UTF-16 code units; unchecked int arithmetic lets the multiply wrap.
            int h = unchecked((int)2166136261);
            for (int i = 0; i < tag.Length; i++)
            {
                h ^= tag[i];
                h *= 16777619;
            }
            // Low 16 bits give the hue, bits 16 to 17 one of four saturations from 0.55 to 0.70,
            // bits 18 to 19 one of four values from 0.9 to 1.0.
            float hue = (h & 0xFFFF) / 65535f;
            float sat = 0.55f + 0.15f * (((h >> 16) & 3) / 3f);
            float val = 0.9f + 0.1f * (((h >> 18) & 3) / 3f);
            Color c = Color.HSVToRGB(hue, Mathf.Clamp01(sat), Mathf.Clamp01(val));
            // Float channels are truncated, so a channel of 1.0 gives 255 and anything lower
            // rounds down.
            r = (byte)(c.r * 255f);
            g = (byte)(c.g * 255f);
            b = (byte)(c.b * 255f);
        }

        /// <summary>
        /// Returns the existing nation unchanged when present; empty and system tags return null
        /// and create nothing.
        /// </summary>
        public Nation EnsureNation(string tag)
        {
            if (string.IsNullOrEmpty(tag) || IsSystemIdentity(tag)) return null;
            var n = GetNation(tag);
            if (n != null) return n;
            // A new nation starts with the tag as its name, not alive and with no land until
            // RebuildOwnership runs.
            n = new Nation { Id = tag, NameZh = tag, NameEn = tag };
            string zh = ChineseNameOf(tag);
            if (!string.IsNullOrEmpty(zh)) n.NameZh = FormatNationName(zh, SandboxNationNames);
            n.Color = StableNationColor(tag);
            Nations[tag] = n;
            return n;
        }

        /// <summary>Applies timeline entries after the last applied year up to year.
        /// The player's provinces and provinces held by a nation formed from the listed owner are kept.</summary>
        public int ApplyTimelineUpTo(int year)
        {
            // Advances ownership forward only: entries in (applied year, year] are replayed and
            // applied year becomes year. A smaller year just records the new year without undoing
            // anything, so going back needs a resetting method.
            TimelineApplyCalls++;
            if (_tlYear.Count == 0)
            {
                _tlAppliedYear = year;
                return 0;
            }
            // With no prior position the replay starts after 1444, matching the seed year
            // ApplyModernLayer uses.
            if (_tlAppliedYear == int.MinValue) _tlAppliedYear = 1444;
            if (year <= _tlAppliedYear)
            {
                _tlAppliedYear = year;
                return 0;
            }
            int changed = 0;
            // first entry after the applied year
            int lo = 0, hi = _tlYear.Count;
            // Binary search for the first entry whose year exceeds the applied year; with years
            // [1444, 1450, 1450, 1460] and applied year 1450 it stops at index 3.
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (_tlYear[mid] <= _tlAppliedYear) lo = mid + 1;
                else hi = mid;
            }
            for (int i = lo; i < _tlYear.Count; i++)
            {
                int yr = _tlYear[i];
                if (yr <= _tlAppliedYear) continue;
                if (yr > year) break;
                var p = GetProvinceById(_tlProv[i]);
                if (p == null || p.IsSea || !IsAllowedProvinceOwner(_tlOwner[i])) continue;
                // Provinces currently held by the player are never taken by the timeline.
                if (PlayerTag.Length > 0 && p.OwnerId == PlayerTag) continue;
                var holder = GetNation(p.OwnerId);
                // A province held by a nation formed from the listed owner is also kept, so a
                // formed successor is not undone by its predecessor's entries.
                if (_tlOwner[i].Length > 0 && holder != null && holder.FormedTag == _tlOwner[i]) continue;
                if (p.OwnerId == _tlOwner[i]) continue;
                EnsureNation(_tlOwner[i]);
                p.OwnerId = _tlOwner[i];
                changed++;
            }
            _tlAppliedYear = year;
            // The rebuild runs only when something changed, but names are refreshed on every call
            // because era names depend on the year alone.
            if (changed > 0) RebuildOwnership();
            RefreshNationNamesForYear(year);
            return changed;
        }

        /// <summary>
        /// Loads once; nation_spans.tsv is read first so its tags block later data for the same
        /// tag.
        /// </summary>
        private void LoadSpanYears()
        {
            if (_spanStart != null) return;
            _spanStart = new Dictionary<string, int>();
            _spanEnd = new Dictionary<string, int>();
            ReadSpanYearFile(Path.Combine(DataDir, "nation_spans.tsv"));
            ReadSpanYearFile(Path.Combine(DataDir, "nation_names_zh.tsv"));
            // Counts tags with both ends known only for the log message.
            int both = 0;
            foreach (var kv in _spanStart)
                if (kv.Value != int.MinValue && _spanEnd[kv.Key] != int.MinValue) both++;
            Debug.Log("[WorldMap] 史料起止年：登记 " + _spanStart.Count + " 个 tag，其中两端均有据 " + both + " 个");
        }

        /// <summary>读取含 startYear/endYear 列的表；nation_spans.tsv 为主档，其余文件不覆盖主档已有的 tag。</summary>
        private void ReadSpanYearFile(string path)
        {
            // Unreadable files are silently skipped; columns are found by header name, so their
            // order may differ between files.
            if (!File.Exists(path)) return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch
            {
                return;
            }
            if (lines.Length < 2) return;
            string[] hdr = lines[0].Split('\t');
            int colStart = ColIndex(hdr, "startYear");
            int colEnd = ColIndex(hdr, "endYear");
            int colSource = ColIndex(hdr, "source");
            int colPeriods = ColIndex(hdr, "activePeriods");
            if (colStart < 0 || colEnd < 0) return;
            // The primary file is recognised by its file name alone.
            bool primary = Path.GetFileName(path) == "nation_spans.tsv";
            for (int i = 1; i < lines.Length; i++)
            {
                // Lines starting with # are comments in these tables.
                if (lines[i].Length == 0 || lines[i][0] == '#') continue;
                string[] f = lines[i].Split('\t');
                if (f.Length <= colEnd || f.Length <= colStart || f[0].Length == 0) continue;
                if (primary) _primarySpanTags.Add(f[0]);
                else if (_primarySpanTags.Contains(f[0])) continue;
                bool hasStart = int.TryParse(f[colStart], out int start);
                bool hasEnd = int.TryParse(f[colEnd], out int end);
                // Rows with neither year parseable contribute nothing, not even notes or periods.
                if (!hasStart && !hasEnd) continue;
                string tag = f[0];
                if (colSource >= 0 && f.Length > colSource)
                {
                    string src = f[colSource];
                    // Certain source prefixes or markers turn into an uncertainty note; a tag
                    // marked uncertain stays so even if a later row has no note.
                    string note = src.StartsWith("已合并") ? "合并身份，非独立政权存续期"
                        : src.Contains("Proto-Aksumite") ? "前身文化阶段，政权起止待考证"
                        : src.Contains("推断·语料首末见") ? "语料首末见，起止待考证"
                        : src.StartsWith("未考·") ? "资料估计，起止待考证"
                        : null;
                    if (note != null)
                    {
                        _uncertainSpanTags.Add(tag);
                        if (!_uncertainSpanNotes.ContainsKey(tag)) _uncertainSpanNotes[tag] = note;
                    }
                }
                // Active periods are semicolon-separated start:end pairs, first file wins per tag;
                // "100:200;300:350" gives two windows. Malformed or reversed pairs are logged and
                // dropped.
                if (colPeriods >= 0 && f.Length > colPeriods && !string.IsNullOrWhiteSpace(f[colPeriods]) && !_activePeriods.ContainsKey(tag))
                {
                    var periods = new List<KeyValuePair<int, int>>();
                    foreach (string part in f[colPeriods].Split(';'))
                    {
                        string[] ab = part.Split(':');
                        if (ab.Length == 2 && int.TryParse(ab[0], out int a) && int.TryParse(ab[1], out int b) && a <= b)
                            periods.Add(new KeyValuePair<int, int>(a, b));
                        else
                            Debug.LogWarning("[WorldMap] Invalid active period: " + tag + " " + part);
                    }
                    _activePeriods[tag] = periods;
                }
                // 已有的一端保留，缺失的一端由本行补
                int prevStart = _spanStart.ContainsKey(tag) ? _spanStart[tag] : int.MinValue;
                int prevEnd = _spanEnd.ContainsKey(tag) ? _spanEnd[tag] : int.MinValue;
                // A known end is never overwritten; only an unknown end is filled from this row.
                _spanStart[tag] = prevStart != int.MinValue ? prevStart : hasStart ? start : int.MinValue;
                _spanEnd[tag] = prevEnd != int.MinValue ? prevEnd : hasEnd ? end : int.MinValue;
            }
        }

        private static int ColIndex(string[] hdr, string name)
        {
            // The header match trims spaces and a leading byte-order mark so the first column
            // still matches in UTF-8 files with a BOM.
            for (int i = 0; i < hdr.Length; i++)
                if (hdr[i].Trim().TrimStart('\uFEFF') == name) return i;
            return -1;
        }

        /// <summary>
        /// Returns true for any registered tag even when both ends are unknown; unknown ends come
        /// back as int.MinValue.
        /// </summary>
        public bool TryGetHistoricalSpan(string tag, out int start, out int end)
        {
            start = int.MinValue;
            end = int.MinValue;
            if (string.IsNullOrEmpty(tag)) return false;
            LoadSpanYears();
            if (!_spanStart.ContainsKey(tag)) return false;
            start = _spanStart[tag];
            end = _spanEnd.ContainsKey(tag) ? _spanEnd[tag] : int.MinValue;
            return true;
        }

        /// <summary>Unknown or uncertain spans count as existing; active periods take precedence over start/end.</summary>
        public bool YearInHistoricalSpan(string tag, int year)
        {
            // Checks run in order: system identity never exists, unregistered and uncertain tags
            // always exist, active periods decide alone when present, and otherwise start and end
            // are inclusive with unknown ends open.
            if (IsSystemIdentity(tag)) return false;
            if (!TryGetHistoricalSpan(tag, out int start, out int end)) return true;
            if (_uncertainSpanTags.Contains(tag)) return true;
            if (_activePeriods.TryGetValue(tag, out var periods))
            {
                for (int i = 0; i < periods.Count; i++)
                    if (year >= periods[i].Key && year <= periods[i].Value) return true;
                // A tag whose period list ended up empty after dropping invalid pairs exists in no
                // year.
                return false;
            }
            // With start 100 and an unknown end, year 500 counts as inside and year 50 does not.
            return (start == int.MinValue || year >= start) && (end == int.MinValue || year <= end);
        }

        public string HistoricalSpanText(string tag)
        {
            if (!TryGetHistoricalSpan(tag, out int start, out int end)) return "";
            string text;
            if (_activePeriods.TryGetValue(tag, out var periods))
            {
                var parts = new List<string>();
                for (int i = 0; i < periods.Count; i++)
                    parts.Add(periods[i].Key + "—" + periods[i].Value);
                // Periods are joined with a Chinese enumeration comma; an empty period list shows
                // a pending-verification text instead.
                text = parts.Count > 0 ? string.Join("、", parts.ToArray()) : "存续区间待核实";
            }
            else
            {
                text = (start == int.MinValue ? "起年未考" : start.ToString()) + "—" + (end == int.MinValue ? "终年未考" : end.ToString());
            }
            // Annotated spans get a prefix and the note in full-width parentheses; one note has
            // its own wording.
            if (_uncertainSpanNotes.TryGetValue(tag, out var note))
            {
                if (note == "语料首末见，起止待考证") return "语料提及：" + text + "（政权起止待考证）";
                return "资料年代：" + text + "（" + note + "）";
            }
            return text;
        }

        /// <summary>
        /// Built once from the Nations present at the first call; nations registered later never
        /// join the cached spans.
        /// </summary>
        private void LoadSpans()
        {
            if (_spans != null) return;
            _spans = new List<RegimeSpan>();
            LoadSpanYears();
            var tags = new List<string>(_spanStart.Keys);
            for (int i = 0; i < tags.Count; i++)
            {
                string tag = tags[i];
                if (_uncertainSpanTags.Contains(tag) || IsSystemIdentity(tag)) continue;
                int start = _spanStart[tag];
                int end = _spanEnd.ContainsKey(tag) ? _spanEnd[tag] : int.MinValue;
                if (start == int.MinValue) continue;
                var nation = GetNation(tag);
                int capital = nation != null ? nation.CapitalProvinceId : 0;
                // A regime without a positive capital is left out, since the historical layer
                // needs its capital as a seed.
                if (capital <= 0) continue;
                _spans.Add(new RegimeSpan { Tag = tag, NameZh = ChineseNameOf(tag), Start = start, End = end, Capital = capital });
            }
        }

        public int HistoricalRegimeCount(int year)
        {
            LoadSpans();
            int count = 0;
            for (int i = 0; i < _spans.Count; i++)
            {
                var s = _spans[i];
                // Both the start check and the span check must pass; the start check matters for
                // tags whose active periods begin before their recorded start.
                if (s.Start <= year && YearInHistoricalSpan(s.Tag, year)) count++;
            }
            return count;
        }

        /// <summary>Assigns every land province to the nearest capital of the regimes existing in year.
        /// Needs at least 10 regimes and 3 usable capitals.</summary>
        public bool ApplyHistoricalLayer(int year)
        {
            // The ten-regime check runs before ClearOwnership, so a false return here leaves
            // ownership untouched.
            LoadSpans();
            var active = new List<RegimeSpan>();
            for (int i = 0; i < _spans.Count; i++)
            {
                var s = _spans[i];
                if (!IsSystemIdentity(s.Tag) && s.Start <= year && YearInHistoricalSpan(s.Tag, year)) active.Add(s);
            }
            if (active.Count < 10) return false;
            ClearOwnership();
            foreach (var s in active)
            {
                var n = EnsureNation(s.Tag);
                if (n == null) continue;
                if (!string.IsNullOrEmpty(s.NameZh)) n.NameZh = s.NameZh;
                var cap = GetProvinceById(s.Capital);
                // Capital is set only while the capital province is unowned, which holds here
                // because ownership was just cleared.
                if (cap != null && cap.OwnerId.Length == 0) n.CapitalProvinceId = s.Capital;
            }
            var seeds = new List<KeyValuePair<string, Vector2>>();
            foreach (var s in active)
            {
                var cap = GetProvinceById(s.Capital);
                if (cap != null && !cap.IsSea) seeds.Add(new KeyValuePair<string, Vector2>(s.Tag, new Vector2(cap.Cx, cap.Cy)));
            }
            // This second failure comes after ownership was cleared and nations were ensured, so
            // the map is left empty.
            if (seeds.Count < 3) return false;
            for (int i = 0; i < _landIds.Count; i++)
            {
                var p = GetProvinceById(_landIds[i]);
                if (p == null) continue;
                float best = float.MaxValue;
                string owner = null;
                for (int k = 0; k < seeds.Count; k++)
                {
                    float dx = p.Cx - seeds[k].Value.x;
                    float dy = p.Cy - seeds[k].Value.y;
                    float d = dx * dx + dy * dy;
                    if (d < best) { best = d; owner = seeds[k].Key; }
                }
                // Each land province goes to the capital with the smallest squared centroid
                // distance; ties go to the earlier regime in _spans.
                if (owner != null && IsAllowedProvinceOwner(owner)) p.OwnerId = owner;
            }
            RebuildOwnership();
            _tlAppliedYear = year;
            RefreshNationNamesForYear(year);
            return true;
        }

        /// <summary>Ancient start: nations from GameData, each land province owned by the nearest
        /// anchor of the civilizations founded and existing by startYear.</summary>
        public void ApplyAncientLayer(int startYear)
        {
            // Replaces all nations with the GameData definitions; unlike other layers it also
            // empties Nations, so earlier nation objects are dropped.
            ClearOwnership();
            UsingAncientLayer = true;
            Nations.Clear();
            var anchors = new List<KeyValuePair<string, Vector2>>();
            foreach (var kv in GameData.AncientAnchors)
            {
                if (IsSystemIdentity(kv.Key)) continue;
                // Anchors that match no land province are skipped and that civilization gets no
                // anchor or capital.
                int id = ResolveAnchor(kv.Value);
                if (id <= 0) continue;
                var p = GetProvinceById(id);
                if (p == null) continue;
                _civAnchorProv[kv.Key] = id;
                anchors.Add(new KeyValuePair<string, Vector2>(kv.Key, new Vector2(p.Cx, p.Cy)));
            }
            if (anchors.Count == 0)
            {
                // With no anchors or no founded civilization, the map stays unowned and Nations
                // stays empty.
                RebuildOwnership();
                _tlAppliedYear = startYear;
                return;
            }
            var seeds = new List<KeyValuePair<string, Vector2>>();
            foreach (var a in anchors)
                if (GameData.FoundingYear(a.Key) <= startYear && YearInHistoricalSpan(a.Key, startYear)) seeds.Add(a);
            if (seeds.Count == 0)
            {
                RebuildOwnership();
                _tlAppliedYear = startYear;
                return;
            }
            foreach (NationDef def in GameData.Nations)
            {
                if (IsSystemIdentity(def.Id)) continue;
                var n = new Nation
                {
                    Id = def.Id,
                    NameZh = def.NameZh,
                    NameEn = def.NameEn,
                };
                n.Color = StableNationColor(n.Id);
                n.Government = def.Government;
                n.CultureGroup = def.Culture;
                n.IsIndigenous = def.Indigenous;
                // Capital is the resolved anchor province, or 0 when the civilization had none.
                n.CapitalProvinceId = _civAnchorProv.ContainsKey(def.Id) ? _civAnchorProv[def.Id] : 0;
                Nations[def.Id] = n;
            }
            foreach (int pid in _landIds)
            {
                var p = GetProvinceById(pid);
                if (p == null) continue;
                float best = float.MaxValue;
                string owner = null;
                for (int k = 0; k < seeds.Count; k++)
                {
                    float dx = p.Cx - seeds[k].Value.x;
                    float dy = p.Cy - seeds[k].Value.y;
                    float d = dx * dx + dy * dy;
                    if (d < best) { best = d; owner = seeds[k].Key; }
                }
                // Same nearest-seed rule as the historical layer; seeds with no NationDef still
                // own land but get no Nation entry.
                if (owner != null && IsAllowedProvinceOwner(owner)) p.OwnerId = owner;
            }
            RebuildOwnership();
            _tlAppliedYear = startYear;
        }

        /// <summary>First land province matching a name exactly (case-insensitive), else by substring; -1 if none.</summary>
        private int ResolveAnchor(string[] names)
        {
            // Every name is tried for an exact match before any substring match, so an exact hit
            // on a later name beats a substring hit on an earlier one.
            if (names == null) return -1;
            foreach (string name in names)
            {
                var p = FindProvinceByName(name);
                if (p != null && !p.IsSea) return p.Id;
            }
            // Substring fallback returns the first land province in Provinces order whose name
            // contains the string.
            foreach (string name in names)
            {
                for (int i = 0; i < Provinces.Count; i++)
                {
                    var p = Provinces[i];
                    if (!p.IsSea && p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return p.Id;
                }
            }
            return -1;
        }

        /// <summary>Gives an ancient civilization every land province within radius of its anchor, except the player's.</summary>
        public void ActivateAncientCiv(string civId, float radius)
        {
            // Works only in the ancient layer for a civilization that got an anchor there; the
            // nation is created if it is missing.
            if (!IsAllowedProvinceOwner(civId)) return;
            if (!UsingAncientLayer) return;
            if (!_civAnchorProv.TryGetValue(civId, out int anchorId)) return;
            var anchor = GetProvinceById(anchorId);
            if (anchor == null) return;
            EnsureNation(civId);
            // Radius is in grid units between centroids and compared squared: radius 10 covers a
            // province 6 right and 8 up, since 36 + 64 = 100.
            float r2 = radius * radius;
            foreach (int pid in _landIds)
            {
                var p = GetProvinceById(pid);
                if (p == null) continue;
                float dx = p.Cx - anchor.Cx;
                float dy = p.Cy - anchor.Cy;
                // All other owners inside the radius, including other civilizations, are replaced.
                if (!string.IsNullOrEmpty(PlayerTag) && p.OwnerId == PlayerTag) continue;
                if (dx * dx + dy * dy <= r2) p.OwnerId = civId;
            }
            RebuildOwnership();
        }

        /// <summary>
        /// Anchor province per civilization from ApplyAncientLayer; ClearOwnership empties it.
        /// </summary>
        readonly Dictionary<string, int> _civAnchorProv = new();

        /// <summary>
        /// One era window of a nation's Chinese name; both years inclusive.
        /// </summary>
        private struct EraName
        {
            public string Name;
            public int Start;
            public int End;
        }

        /// <summary>
        /// Span and capital of a regime used as a seed by the historical layer; End may be
        /// int.MinValue for an unknown end.
        /// </summary>
        private struct RegimeSpan
        {
            public string Tag;
            public string NameZh;
            public int Start;
            public int End;
            public int Capital;
            public int Color;
        }
    }
}

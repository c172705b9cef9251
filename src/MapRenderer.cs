/*
 * Paints the province grid into an RGBA texture, one pixel per cell, coloured by owner or by an
 * optional per-province topic colour. Borders are either baked in as darkening or passed to a
 * shader in alpha. BuildStatic fixes each cell's province, sea flag and neighbour edge codes once;
 * BuildPaletteTable maps owners to palette indices; DrawRows turns those into pixels a band of
 * rows at a time. Callers either call UpdateTexture, or call BeginIncremental and then
 * StepIncremental each frame until it returns true. Only the final step uploads the buffer, and
 * the contour palette with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public class MapRenderer
    {
        public Texture2D Texture;

        private readonly WorldMap _map;
        private readonly Color32[] _buf;
        private int[] _provIdx; // 省形状ID → 调色板索引
        private int[] _cellProv;
        private byte[] _cellSea;
        /// <summary>
        /// Two bits per direction: left in bits 0-1, right 2-3, up 4-5, down 6-7. Code 0 means the
        /// same province, 1 another land province, and 3 sea, an empty cell or the grid edge.
        /// DrawRows turns 1 into 2 where the owners differ.
        /// </summary>
        private byte[] _cellEdges;
        /// <summary>
        /// Owner palette index of each cell, 0 for unowned, sea and empty cells. BeginIncremental
        /// refreshes it so that DrawRows can compare the owners of neighbouring cells.
        /// </summary>
        private int[] _cellOwn;

        private static readonly Color32 Ocean = new Color32(26, 50, 92, 255);
        private static readonly Color32 Void = new Color32(16, 20, 30, 255);
        private static readonly Color32 Unowned = new Color32(104, 98, 88, 255);

        private Color32[] _idxColor;
        private float[] _idxLighten;
        private readonly Dictionary<string, Color32> _politicalColors;
        public Func<Province, Color32> TopicColor;
        private Color32[] _topicPalette;

        // Shape cells never change, so their province and border analysis
        // is built once.
        private void BuildStatic()
        {
            int w = _map.GridW, h = _map.GridH, n = w * h;
            if (_cellProv != null && _cellProv.Length == n) return;
            _cellProv = new int[n]; _cellSea = new byte[n]; _cellEdges = new byte[n];
            _cellOwn = new int[n];
            Province[] byId = _map.ById;
            int provinceCount = byId != null ? byId.Length : 0;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x, id = _map.ProvinceIdAt(x, y);
                if (id < 0 || id >= provinceCount) { _cellProv[i] = -1; continue; }
                Province p = byId[id];
                if (p == null) { _cellProv[i] = -1; continue; }
                _cellProv[i] = p.Id; _cellSea[i] = (byte)(p.IsSea ? 1 : 0);
            }
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x, id = _cellProv[i];
                if (id < 0 || _cellSea[i] != 0) continue;
                // Neighbours off the grid count as 3, so cells at the grid edge are treated like
                // coast. As a result DrawRows reads i-1, i+1, i-w or i+w only when that side is
                // code 1, which means the neighbour exists.
                int left = x > 0 ? StaticEdge(id, i - 1) : 3;
                int right = x + 1 < w ? StaticEdge(id, i + 1) : 3;
                int up = y > 0 ? StaticEdge(id, i - w) : 3;
                int down = y + 1 < h ? StaticEdge(id, i + w) : 3;
                _cellEdges[i] = (byte)(left | right << 2 | up << 4 | down << 6);
            }
        }
        private int StaticEdge(int id, int neighbor)
        {
            if (_cellProv[neighbor] == id) return 0;
            if (_cellProv[neighbor] >= 0 && _cellSea[neighbor] == 0) return 1;
            return 3;
        }

        public bool UseSurfaceBorders { get; set; }
        public MapRenderer(WorldMap map, bool renderImmediately = true)
        {
            _map = map;
            _politicalColors = LoadPoliticalColors();
            Texture = new Texture2D(map.GridW, map.GridH, TextureFormat.RGBA32, false);
            Texture.filterMode = FilterMode.Bilinear; Texture.wrapMode = TextureWrapMode.Clamp;
            _buf = new Color32[map.GridW * map.GridH];
            try { System.IO.File.AppendAllText(@"C:\Users\braretec\Desktop\deepseek\river of history\_trace.txt", "MR-BUILD-BEFORE f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + "\n"); } catch { }
            if (renderImmediately) UpdateTexture();
            try { System.IO.File.AppendAllText(@"C:\Users\braretec\Desktop\deepseek\river of history\_trace.txt", "MR-BUILD-AFTER f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + "\n"); } catch { }
        }

        public int Width { get { return Texture.width; } }
        public Color32[] Snapshot() { return (Color32[])_buf.Clone(); }
        public int Height { get { return Texture.height; } }

        private int _incRow = -1;
        public bool IncrementalBusy { get { return _incRow >= 0; } }

        public void BeginIncremental()
        {
            // The palette is built first because the owner indices copied into _cellOwn below come
            // from _provIdx.
            BuildPaletteTable();
            BuildStatic();
            int n = _map.GridW * _map.GridH;
            for (int i = 0; i < n; i++)
            {
                int id = _cellProv[i];
                _cellOwn[i] = id >= 0 && _cellSea[i] == 0 ? _provIdx[id] : 0;
            }
            _incRow = 0;
        }

        public bool StepIncremental(int rowsPerFrame)
        {
            if (_incRow < 0) return true;
            // At least one row is drawn per call, so a zero or negative argument still makes
            // progress. For example, a 600-row grid at 50 rows per frame finishes on the twelfth
            // call.
            int to = Mathf.Min(_map.GridH, _incRow + Mathf.Max(1, rowsPerFrame));
            DrawRows(_incRow, to);
            _incRow = to;
            if (_incRow < _map.GridH) return false;
            // The texture is uploaded only after the last row is drawn, so a half-finished buffer
            // never reaches the screen.
            _incRow = -1; Upload();
            return true;
        }

        public void UpdateTexture()
        {
            BeginIncremental();
            StepIncremental(_map.GridH);
        }

        Texture2D _contourPalette;
        Color32[] _contourColors;
        // Keep a lookup outside the political texture: the first half holds each
        // province's colour with a terrain code in alpha, the second half its
        // owner palette index and land flag.
        internal Texture2D CreateContourPalette()
        {
            // Rows are rounded up so every province id fits. For example, 3000 provinces give 12
            // rows per half and a 256 by 24 texture, with the second half starting at index
            // 256*12.
            int palRows = (_map.ById.Length + 255) / 256;
            _contourPalette = new Texture2D(256, palRows * 2, TextureFormat.RGBA32, false, true);
            _contourPalette.name = "Province colors and owners";
            _contourPalette.filterMode = FilterMode.Point;
            _contourPalette.wrapMode = TextureWrapMode.Clamp;
            _contourColors = new Color32[256 * palRows * 2];
            // If no palette exists yet, the lookup is filled at the next Upload instead.
            if (_idxColor != null) UploadContourPalette();
            return _contourPalette;
        }
        void UploadContourPalette()
        {
            int half = _contourColors.Length / 2;
            for (int id = 0; id < _map.ById.Length; id++)
            {
                Province p = _map.ById[id];
                bool land = p != null && !p.IsSea;
                int key = _provIdx[id];
                _contourColors[id] = !land ? (p == null ? Void : Ocean)
                    : (_topicPalette != null ? _topicPalette[id] : key == 0 ? Unowned : Shade(_idxColor[key], _idxLighten[id]));
                switch (p != null ? p.Terrain : null)
                {
                    case "woods": _contourColors[id].a = 1; break;
                    case "mountain": _contourColors[id].a = 2; break;
                    case "hills": _contourColors[id].a = 3; break;
                    case "desert": _contourColors[id].a = 4; break;
                    case "coastal_desert": _contourColors[id].a = 5; break;
                    case "marsh": _contourColors[id].a = 6; break;
                    default: _contourColors[id].a = 0; break;
                }
                // The owner index is split into a low byte in red and a high byte in green, with
                // the land flag in blue. Alpha is 255 only while owner colours, rather than topic
                // colours, are in use.
                _contourColors[half + id] = new Color32((byte)key, (byte)(key >> 8), land ? (byte)255 : (byte)0, _topicPalette == null ? (byte)255 : (byte)0);
            }
            _contourPalette.SetPixels32(_contourColors);
            _contourPalette.Apply(false);
        }

        private void Upload()
        {
            if (_contourPalette != null) UploadContourPalette();
            Texture.SetPixels32(_buf);
            Texture.Apply(false);
        }

        private void DrawRows(int start, int end)
        {
            int w = _map.GridW;
            bool surface = UseSurfaceBorders;
            for (int i = start * w; i < end * w; i++)
            {
                int id = _cellProv[i];
                Color32 c; byte edge = 0;
                if (id < 0) c = Void;
                else if (_cellSea[i] != 0) c = Ocean;
                else
                {
                    int key = _cellOwn[i];
                    c = _topicPalette != null ? _topicPalette[id] : key == 0 ? Unowned : Shade(_idxColor[key], _idxLighten[id]);
                    edge = _cellEdges[i];
                    if (edge != 0)
                    {
                        // XOR with 11 turns a province border (01) into a nation border (10) when
                        // the neighbour has a different owner. Coast and same-province sides are
                        // left as they are.
                        if ((edge & 3) == 1 && _cellOwn[i - 1] != key) edge ^= 3;
                        if ((edge & 12) == 4 && _cellOwn[i + 1] != key) edge ^= 12;
                        if ((edge & 48) == 16 && _cellOwn[i - w] != key) edge ^= 48;
                        if ((edge & 192) == 64 && _cellOwn[i + w] != key) edge ^= 192;
                        // Without surface borders, darken the cell by the kind of
                        // border it touches: nation, coast or province.
                        if (!surface)
                        {
                            int inner = edge & 0xAA; // nation or coast borders
                            // edge << 1 moves each side's low bit onto its high bit, so this keeps
                            // sides coded 10 (nation borders) and drops coast (11). For example, a
                            // left nation border gives edge 2, inner 2, strong true and factor
                            // 0.55, while coast alone gives 0.8 and a province border 0.89.
                            bool strong = (inner & (~(edge << 1))) != 0;
                            c = Shade(c, strong ? 0.55f : inner != 0 ? 0.8f : 0.89f);
                        }
                    }
                }
                // With surface borders the alpha carries the four edge codes for the shader to
                // draw; otherwise the pixel is opaque.
                c.a = surface ? edge : (byte)255;
                _buf[i] = c;
            }
        }

        private static Color32 Shade(Color32 color, float factor)
        {
            // Each channel is clamped at 255 for factors above 1, and alpha is always reset to
            // opaque.
            return new Color32((byte)Mathf.Min(255, color.r * factor),
                               (byte)Mathf.Min(255, color.g * factor),
                               (byte)Mathf.Min(255, color.b * factor), 255);
        }

        private static Dictionary<string, Color32> LoadPoliticalColors()
        {
            var colors = new Dictionary<string, Color32>();
            TextAsset data = Resources.Load<TextAsset>("WorldRelief/CountryColors");
            if (data == null) return colors;
            // Each line is a tag, red, green and blue separated by tabs. Lines that do not parse
            // are skipped, and a repeated tag keeps its last colour. A missing resource yields an
            // empty table, which sends every nation to StableNationColor.
            foreach (string line in data.text.Split('\n'))
            {
                string[] parts = line.TrimEnd('\r').Split('\t');
                byte r, g, b;
                if (parts.Length == 4 && byte.TryParse(parts[1], out r) &&
                    byte.TryParse(parts[2], out g) && byte.TryParse(parts[3], out b))
                    colors[parts[0]] = new Color32(r, g, b, 255);
            }
            return colors;
        }

        private void BuildPaletteTable()
        {
            int n = _map.ById != null ? _map.ById.Length : 0;
            if (_provIdx == null || _provIdx.Length != n)
            {
                _provIdx = new int[n]; _idxLighten = new float[n];
            }
            if (TopicColor == null) _topicPalette = null;
            else if (_topicPalette == null || _topicPalette.Length != n) _topicPalette = new Color32[n];
            // Index 0 is reserved for unowned, so a zeroed _provIdx entry or _cellOwn cell renders
            // as Unowned.
            var colors = new List<Color32>();
            colors.Add(Unowned);
            var lookup = new Dictionary<string, int>();
            var jitter = new System.Random(20240910);
            // Because the loop starts at 1, province id 0 is never assigned an owner colour.
            for (int i = 1; i < n; i++)
            {
                Province p = _map.GetProvinceById(i);
                float lighten = 1f + (float)(jitter.NextDouble() - 0.5) * 0.04f;
                if (_topicPalette != null && p != null && !p.IsSea) _topicPalette[i] = TopicColor(p);
                if (p == null || p.IsSea || p.OwnerId.Length == 0) { _provIdx[i] = 0; continue; }
                int key;
                // Palette entries are per owner id, not per banner tag. Two owners that share a
                // banner tag therefore get separate indices with the same colour, and a nation
                // border still shows between them.
                if (!lookup.TryGetValue(p.OwnerId, out key))
                {
                    // Old playable targets keep their own colours; imported EU4
                    // formed countries inherit the banner colour of their formed tag.
                    Nation nation = _map.GetNation(p.OwnerId);
                    string politicalTag = nation?.BannerTag ?? p.OwnerId;
                    Color32 colour;
                    if (!_politicalColors.TryGetValue(politicalTag, out colour))
                        colour = _map.StableNationColor(politicalTag);
                    colors.Add(colour);
                    key = colors.Count - 1;
                    lookup[p.OwnerId] = key;
                }
                _provIdx[i] = key;
                // One jitter per province → stable between rebuilds
                _idxLighten[i] = lighten;
            }
            _idxColor = colors.ToArray();
        }
    }
}

/*
 * Reads a packed height stream and a colour atlas from Resources and checks both against the map
 * grid. It then builds one child mesh per 256-cell tile and a shared material that layers the
 * political texture over the atlas, plus optional grain, contour, shore, landform, river and coast
 * textures. TryCreate does all the loading and must succeed before anything else runs. SurfaceZ
 * and CellSpacing later read the same height bytes, so height queries land on the drawn surface.
 * Once BindLandscape supplies the calendar and camera, LateUpdate recomputes season weights only
 * when the day changes, and OnDestroy releases everything the component created.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RiverOfHistory
{
    /// Relief terrain built from a "WRF1".."WRF3" height stream, coloured by an atlas under the political map.
    public sealed class WorldReliefView : MonoBehaviour
    {
        private const string ResourcePath = "WorldRelief/";
        /// <summary>
        /// HeaderSize covers the four magic bytes and three little-endian 16-bit fields. TileCells
        /// is the side of each mesh tile in grid cells.
        /// </summary>
        private const int HeaderSize = 10, TileCells = 256;

        private Material _material;
        private Texture2D _atlas;
        private Texture2D _grain, _riverSpine, _riverPages;
        private Texture2D _landform, _rivers, _coast, _contours, _palette, _shoreSurface;
        private readonly List<Mesh> _tiles = new List<Mesh>();
        /// <summary>
        /// The raw stream is kept after loading, at two bytes per vertex. _stride is the number of
        /// vertices per row, one more than cells divided by step, so the east edge has its own
        /// vertex.
        /// </summary>
        private byte[] _heightData; private int _width, _height, _step, _stride;
        private GameTime _calendar; private Camera _worldCamera; private MapRenderer _political;
        private MapWoodland _woodland;
        /// <summary>
        /// Packed day key of the last applied season. MinValue makes the first refresh apply.
        /// </summary>
        private long _visibleDate = long.MinValue;

        /// <summary>
        /// Returns false and creates nothing when a required asset is missing, the shader is
        /// unsupported, or the data disagrees with the map. Each optional texture sets its material
        /// slot only if it loads.
        /// </summary>
        public static bool TryCreate(WorldMap map, MapRenderer political, Transform parent)
        {
            var shader  = Resources.Load<Shader>(ResourcePath + "PoliticalRelief");
            var heights = Resources.Load<TextAsset>(ResourcePath + "Height");
            var color   = Resources.Load<TextAsset>(ResourcePath + "Atlas");
            if (shader == null || !shader.isSupported || heights == null || color == null) return false;

            const int BlockSize = 16;  // cells per side of a v3 detail block
            byte[] data = heights.bytes;
            // Rejects streams shorter than the header or lacking the WRF magic and a version digit
            // of 1 to 3.
            if (data.Length < HeaderSize || data[0] != 'W' || data[1] != 'R' || data[2] != 'F' ||
                (data[3] != '1' && data[3] != '2' && data[3] != '3')) return false;
            int width = ReadUInt16(data, 4), height = ReadUInt16(data, 6), step = ReadUInt16(data, 8);
            // Version 3 stores every cell (step 1) in 16-cell detail blocks. Older versions sample
            // every step cells, and step must divide both the grid and the tile size so tile edges
            // fall on samples.
            if (width != map.GridW || height != map.GridH ||
                (data[3] == '3' ? step != 1 || width % BlockSize != 0 || height % BlockSize != 0
                                : step < 2 || step > TileCells || width % step != 0 ||
                                  height % step != 0 || TileCells % step != 0)) return false;
            int stride = width / step + 1;
            // Example: width 512, height 256 and step 4 give a stride of 129 and 65 rows, so the
            // stream must be exactly 10 + 2·129·65 = 16780 bytes.
            if (data.Length != HeaderSize + 2 * stride * (height / step + 1)) return false;

            var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = "World relief atlas", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
            // The atlas must match the grid one to one or be exactly double its resolution. Any
            // other atlas is destroyed and rejected.
            if (!atlas.LoadImage(color.bytes, true) ||
                (atlas.width != width || atlas.height != height) && (atlas.width != 2 * width || atlas.height != 2 * height))
            { Object.Destroy(atlas); return false; }

            var root = new GameObject("WorldMap"); root.transform.SetParent(parent, false);
            var terrain = root.AddComponent<WorldReliefView>();
            terrain._heightData = data; terrain._width = width; terrain._height = height;
            terrain._step = step; terrain._stride = stride; terrain._atlas = atlas;
            terrain._material = new Material(shader);
            // The political map is the main texture, and the relief atlas gets its own slot
            // further down.
            terrain._material.mainTexture = political.Texture;
            var grainAsset = Resources.Load<TextAsset>(ResourcePath + "GroundGrain");
            if (grainAsset != null)
            {
                // Linear and repeating, so the grain tiles across the whole map.
                terrain._grain = new Texture2D(2, 2, TextureFormat.RGB24, true, true)
                {
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear
                };
                if (terrain._grain.LoadImage(grainAsset.bytes, true))
                    terrain._material.SetTexture("_GroundGrain", terrain._grain);
            }
            var contours = ProvinceContours.Load(map);
            map.SetContours(contours);
            // Contours drive the native borders. The palette, shore surface and keyword are set up
            // only when contours load, and BindLandscape creates woodland only in that case.
            if (contours != null)
            {
                terrain._contours = contours.CreateTexture();
                terrain._palette = political.CreateContourPalette();
                terrain._material.SetTexture("_ProvinceContours", terrain._contours);
                terrain._material.SetTexture("_ProvincePalette", terrain._palette);
                var shoreAsset = Resources.Load<TextAsset>(ResourcePath + "ShoreSurface");
                if (shoreAsset != null)
                {
                    terrain._shoreSurface = new Texture2D(2, 2, TextureFormat.RGB24, true, true)
                        { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
                    if (terrain._shoreSurface.LoadImage(shoreAsset.bytes, true))
                        terrain._material.SetTexture("_ShoreSurface", terrain._shoreSurface);
                }
                terrain._material.EnableKeyword("ROH_NATIVE_BORDERS");
            }
            terrain._material.SetTexture("_ReliefAtlas", atlas);
            // Masks are sized to the atlas rather than the grid, so they follow its 1x or 2x
            // resolution.
            terrain._landform = LoadMask("LandformLight", atlas.width, atlas.height);
            if (terrain._landform != null) terrain._material.SetTexture("_LandformLight", terrain._landform);
            terrain._rivers = LoadMask("Rivers", atlas.width, atlas.height);
            if (terrain._rivers != null) terrain._material.SetTexture("_RiverMask", terrain._rivers);
            var pagesAsset = Resources.Load<TextAsset>(ResourcePath + "RiverPages");
            if (pagesAsset != null)
            {
                // Point-filtered, unmipped and linear, so sampled texels come back unblended.
                terrain._riverPages = new Texture2D(2, 2, TextureFormat.RGB24, false, true)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
                if (terrain._riverPages.LoadImage(pagesAsset.bytes, true))
                {
                    // The spine mask has a fixed size of its own, independent of the atlas and the
                    // grid.
                    terrain._riverSpine = LoadMask("RiverSpine", 4080, 5372);
                    // The spine is bound and _HasSpine raised only when both the page and spine
                    // textures load.
                    if (terrain._riverSpine != null)
                    {
                        terrain._material.SetTexture("_RiverPages", terrain._riverPages);
                        terrain._material.SetTexture("_RiverSpine", terrain._riverSpine);
                        terrain._material.SetFloat("_HasSpine", 1f);
                    }
                }
            }
            terrain._coast = LoadMask("Coast", atlas.width, atlas.height);
            if (terrain._coast != null) terrain._material.SetTexture("_CoastMask", terrain._coast);

            // Tiles start every 256 cells. The last row and column of tiles are narrower when the
            // grid is not a multiple of 256.
            for (int y = 0; y < height; y += TileCells)
                for (int x = 0; x < width; x += TileCells)
                    terrain.CreateTile(x, y);
            Debug.Log($"[WorldRelief] Loaded {terrain._tiles.Count} tiles, {atlas.width}x{atlas.height} atlas, sampling step {step}, river detail {(terrain._rivers != null ? "on." : "off.")}");
            return true;
        }

        /// A deflated 8-bit mask of the given size; null when it is missing or malformed.
        private static Texture2D LoadMask(string name, int width, int height)
        {
            var asset = Resources.Load<TextAsset>(ResourcePath + name);
            // Also returns null wherever the single-channel R8 format is unsupported.
            if (asset == null || !SystemInfo.SupportsTextureFormat(TextureFormat.R8)) return null;
            var bytes = new byte[width * height];
            try
            {
                using (var stream = new MemoryStream(asset.bytes))
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    int total = 0, read;
                    while (total < bytes.Length && (read = deflate.Read(bytes, total, bytes.Length - total)) > 0) total += read;
                    // The size must match exactly: a short stream or any trailing byte rejects the
                    // mask.
                    if (total != bytes.Length || deflate.ReadByte() != -1) return null;
                }
            }
            catch (InvalidDataException) { return null; }
            var texture = new Texture2D(width, height, TextureFormat.R8, true, true)
                { name = name, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixelData(bytes, 0);
            // Builds mipmaps, then drops the CPU-side copy.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Little-endian, with the low byte first.
        /// </summary>
        private static int ReadUInt16(byte[] data, int offset) { return data[offset] | data[offset + 1] << 8; }
        /// <summary>
        /// Turns a stored sample into a vertex z. Depths come back as negative values.
        /// </summary>
        private static float VertexZ(byte[] data, int vertex)
        {
            int value = ReadUInt16(data, HeaderSize + 2 * vertex);
            // Version 3 uses the low 14 bits as thousandths. The top two bits are the diagonal and
            // detail flags.
            if (data[3] == '3') return -(value & 0x3FFF) * 0.001f;
            float raw = (value & 0x7FFF) * 0.001f;
            // Older versions use 15 bits and exaggerate depth beyond 0.3 by 24%, capped at
            // MaxDepth. For example, raw 1.0 becomes 1.0 + 0.24·0.7 = 1.168, so z is -1.168.
            return -Mathf.Min(raw + 0.24f * Mathf.Max(0f, raw - 0.3f), MaxDepth);
        }

        /// <summary>
        /// The top bit of the sample's high byte chooses which diagonal splits the quad whose
        /// north-west corner is this vertex.
        /// </summary>
        private static bool UsesMainDiagonal(byte[] data, int corner)
        {
            return (data[HeaderSize + 2 * corner + 1] & 0x80) != 0;
        }

        private const int DetailBlock = 16;
        private const float MaxDepth = 6f;

        /// Spacing, in source cells, of the mesh around cell x, y: the sampling step before v3, 1 or 2 per detail block on v3.
        private int CellSpacing(int x, int y)
        {
            if (_heightData[3] != '3') return _step;
            // Finds the vertex index of the detail block's north-west corner; with step 1, a
            // vertex index is y·stride + x. For example, cell 37,5 reads its flag at vertex 32.
            int block = (y / DetailBlock) * DetailBlock * _stride + (x / DetailBlock) * DetailBlock;
            // Bit 0x40 set means full detail (spacing 1), and clear means every second cell
            // (spacing 2).
            return (_heightData[HeaderSize + 2 * block + 1] & 0x40) == 0 ? 2 : 1;
        }

        /// Height, in the mesh's world-space units, of the terrain surface under
        /// `point`, interpolated from the same vertex lattice the relief mesh is
        /// built from.
        internal float SurfaceZ(Vector2 point)
        {
            // Undoes the mesh's centring, since mesh x = cell x - width/2 and mesh y = height/2 -
            // cell y.
            float sampleX = Mathf.Clamp(point.x + _width * 0.5f, 0f, _width);
            float sampleY = Mathf.Clamp(_height * 0.5f - point.y, 0f, _height); // image (+y down): north is low
            // Clamped to the last cell, so points on the east and south edges use the final quad.
            int x = Mathf.Min((int)sampleX, _width - 1), y = Mathf.Min((int)sampleY, _height - 1);
            int spacing = CellSpacing(x, y);
            // Snaps to the north-west corner of the quad that holds the point. span is that quad's
            // size in vertices.
            int x0 = (x / spacing) * spacing, y0 = (y / spacing) * spacing;
            int baseVertex = (y0 / _step) * _stride + x0 / _step;
            int span = spacing / _step, down = span * _stride;
            float u = (sampleX - x0) / spacing, v = (sampleY - y0) / spacing;
            // Flat runs merged in CreateTile have zero corners all along, so lattice interpolation
            // still returns 0 inside them.
            float ne = VertexZ(_heightData, baseVertex + span);
            float sw = VertexZ(_heightData, baseVertex + down);
            // Uses the same triangle of the quad that CreateTile emits, so heights match the drawn
            // surface. On the main diagonal, u < v selects the south-west triangle nw, sw, se.
            if (UsesMainDiagonal(_heightData, baseVertex))
            {
                float nw = VertexZ(_heightData, baseVertex);
                float se = VertexZ(_heightData, baseVertex + down + span);
                if (u < v) return nw * (1f - v) + sw * (v - u) + se * u;
                return nw * (1f - u) + ne * (u - v) + se * v;
            }
            // Otherwise the quad is split along ne-sw, and u + v ≤ 1 selects the north-west
            // triangle.
            if (u + v <= 1f) return VertexZ(_heightData, baseVertex) * (1f - u - v) + ne * u + sw * v;
            return VertexZ(_heightData, baseVertex + down + span) * (u + v - 1f) + ne * (1f - v) + sw * (1f - u);
        }

        /// <summary>
        /// Builds one mesh over up to 256 by 256 cells from startX, startY, with quads sharing
        /// vertices through lookup.
        /// </summary>
        private void CreateTile(int startX, int startY)
        {
            int endX = Mathf.Min(startX + TileCells, _width), endY = Mathf.Min(startY + TileCells, _height);
            int pitch = (endX - startX) / _step + 1;
            // lookup stores vertex index + 1 for each lattice point, so 0 means the vertex has not
            // been created yet.
            var lookup = new int[pitch * ((endY - startY) / _step + 1)];
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var normals = new List<Vector3>();
            int Sample(int x, int y) { return (y / _step) * _stride + x / _step; }
            float Z(int x, int y) { return VertexZ(_heightData, Sample(x, y)); }
            int Vertex(int x, int y)
            {
                int sample = ((y - startY) / _step) * pitch + (x - startX) / _step;
                if (lookup[sample] != 0) return lookup[sample] - 1;
                int index = vertices.Count; lookup[sample] = index + 1;
                // The position is the inverse of the mapping used by SurfaceZ. uv maps the grid to
                // 0..1 with v flipped.
                vertices.Add(new Vector3(x - _width * 0.5f, _height * 0.5f - y, Z(x, y)));
                uv.Add(new Vector2((float)x / _width, 1f - (float)y / _height));
                // Normals come from central differences of z, switching to a one-sided step at the
                // map edges.
                int westX = Mathf.Max(0, x - _step), eastX = Mathf.Min(_width, x + _step);
                int northY = Mathf.Max(0, y - _step), southY = Mathf.Min(_height, y + _step);
                normals.Add(new Vector3(
                    (Z(eastX, y) - Z(westX, y)) / (eastX - westX),
                    (Z(x, northY) - Z(x, southY)) / (southY - northY),
                    -1f).normalized);
                return index;
            }
            var triangles = new List<int>();
            // A v3 stream is meshed one detail block at a time, each at its own
            // spacing; older streams one whole tile at the sampling step.
            bool deinterleaved = _heightData[3] == '3';
            int patchCells = deinterleaved ? DetailBlock : TileCells;
            for (int y = startY; y < endY; y += patchCells)
                for (int x = startX; x < endX; x += patchCells)
                {
                    // span0 is 2 or 1 for each v3 block, and the sampling step for older streams.
                    int span0 = CellSpacing(x, y);
                    int chunkEndX = Mathf.Min(x + patchCells, endX), chunkEndY = Mathf.Min(y + patchCells, endY);
                    for (int yy = y; yy < chunkEndY; yy += span0)
                        for (int xx = x; xx < chunkEndX; )
                        {
                            int east = xx + span0, south = yy + span0;
                            // A quad whose four corners are all zero is stretched east while the
                            // next column is also zero. This replaces a run of flat quads with
                            // just two triangles.
                            if (Z(xx, yy) == 0f && Z(xx, south) == 0f && Z(east, yy) == 0f && Z(east, south) == 0f)
                                while (east < chunkEndX && Z(east + span0, yy) == 0f && Z(east + span0, south) == 0f) east += span0;
                            int nw = Vertex(xx, yy), ne = Vertex(east, yy), sw = Vertex(xx, south), se = Vertex(east, south);
                            bool useMainDiagonal = UsesMainDiagonal(_heightData, Sample(xx, yy));
                            // Main diagonal gives triangles nw-ne-se and nw-se-sw; otherwise the
                            // triangles are nw-ne-sw and ne-se-sw.
                            triangles.Add(nw); triangles.Add(ne); triangles.Add(useMainDiagonal ? se : sw);
                            triangles.Add(useMainDiagonal ? nw : ne); triangles.Add(se); triangles.Add(sw);
                            xx = east;
                        }
                }

            var gameObject = new GameObject("Relief " + startX + "," + startY); gameObject.transform.SetParent(transform, false);
            var mesh = new Mesh { name = gameObject.name }; _tiles.Add(mesh);
            // A full 256-cell tile at step 1 has 257·257 = 66049 vertices, which is past the
            // 16-bit index limit.
            if (vertices.Count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetNormals(normals); mesh.SetTriangles(triangles, 0);
            // Frees the CPU-side copy, so the mesh cannot be read back afterwards.
            mesh.UploadMeshData(true);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            // Tiles neither cast nor receive shadows, and they ignore light and reflection probes.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Must be called before seasons and woodland can update; until then RefreshLandscape does
        /// nothing.
        /// </summary>
        public void BindLandscape(GameState state, Camera camera, MapRenderer political)
        {
            _calendar = state.Time; _worldCamera = camera; _political = political;
            // Woodland is created once, and only when province contours have loaded.
            if (_contours != null && _woodland == null) _woodland = MapWoodland.Create(this, state.Map, camera);
            RefreshLandscape();
        }
        private void LateUpdate() { RefreshLandscape(); }
        
        public void RefreshLandscape()
        {
            if (_calendar == null || _worldCamera == null) return;
            // Gives one key per day, distinct as long as Day stays below 32.
            long visible = _calendar.TotalMonths * 32L + _calendar.Day;
            if (visible != _visibleDate)
            {
                _visibleDate = visible;
                // Month position with the day centred, shifted back half a month. Every three
                // months move the season forward by one of four colours.
                float cycle = _calendar.MonthIndex + (_calendar.Day - 0.5f) / _calendar.DaysInMonth - 0.5f;
                float season = Mathf.Repeat(cycle / 3f, 4f);
                // Example: MonthIndex 0 and day 1 of 30 give cycle ≈ -0.483 and season ≈ 3.839, so
                // colourA = 2 and fade ≈ 0.93, making weights[2] ≈ 0.07 and weights[3] ≈ 0.93.
                int colourA = (Mathf.FloorToInt(season) + 3) % 4;
                // SmoothStep eases the blend into the next colour, and the two weights always sum
                // to 1.
                float fade = Mathf.SmoothStep(0, 1, Mathf.Repeat(season, 1f));
                var weights = Vector4.zero;
                weights[colourA] = 1f - fade;
                weights[(colourA + 1) % 4] = fade;
                _material.SetVector("_SeasonWeights", weights);
                if (_woodland != null) _woodland.SetDate(weights);
            }
            // Visibility follows the camera's zoom and is refreshed every frame, not only when the
            // date changes.
            if (_woodland != null)
                _woodland.SetVisibility(_worldCamera.orthographicSize, _political.TopicColor == null);
        }

        /// <summary>
        /// Releases every mesh, texture and material this component created. The shader and the
        /// political texture are not owned here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var mesh in _tiles) Destroy(mesh);
            Destroy(_material); Destroy(_atlas); Destroy(_grain); Destroy(_riverSpine); Destroy(_riverPages);
            Destroy(_landform); Destroy(_rivers); Destroy(_coast); Destroy(_contours); Destroy(_palette); Destroy(_shoreSurface);
        }
    }
}

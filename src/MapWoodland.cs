/*
 * Builds per-tile batches of tree instances from a packed site resource and records draw calls for
 * the tiles near the camera into a command buffer attached after opaque rendering. Create checks
 * the resource against the map size, filters each site so the whole tree stays on its own land
 * province, and groups transforms by tile and mesh. SetVisibility then attaches the buffer, sets
 * the fade and re-records only when the visible tile range changes. Detach, OnDisable and
 * OnDestroy undo the attachment.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiverOfHistory
{
    // Instanced trees on the relief, drawn from deterministic sample sites
    // while the camera is zoomed in on the political map.
    internal sealed class MapWoodland : MonoBehaviour
    {
        private const int TileSize = 32; // world units per instancing bucket
        // Three tree meshes: two broadleaf variants and a pine.
        private Mesh[] _templates;
        private Material _material;
        private Camera _camera;
        private Vector2 _halfMap;
        private CommandBuffer _draws;
        /// <summary>
        /// The tile range last recorded. Detach resets it to default, which forces a full re-record
        /// the next time trees show.
        /// </summary>
        private RectInt _drawnArea;
        private bool _attached;

        internal static MapWoodland Create(WorldReliefView relief, WorldMap map, Camera camera)
        {
            // Only instancing-capable builds draw woodland.
            if (!SystemInfo.supportsInstancing) return null;
            TextAsset data = Resources.Load<TextAsset>("WorldRelief/ForestSites");
            Material material = Resources.Load<Material>("WorldRelief/Woodland");
            if (data == null || material == null || !material.shader.isSupported) return null;
            byte[] bytes = data.bytes;
            // Layout: a four-byte tag, then grid width and height as little-endian 16-bit words,
            // then six-byte records holding x and y in sixteenths of a grid cell and a province
            // id.
            if (bytes.Length < 8 || (bytes.Length - 8) % 6 != 0
                || bytes[0] != (byte)'T' || bytes[1] != (byte)'R'
                || bytes[2] != (byte)'E' || bytes[3] != (byte)'1')
                return null;
            int Word(int o) { return bytes[o] | bytes[o + 1] << 8; }
            if (Word(4) != map.GridW || Word(6) != map.GridH) return null;
            GameObject host = new GameObject("World woodland");
            host.transform.SetParent(relief.transform, false);
            MapWoodland forest = host.AddComponent<MapWoodland>();
            forest._camera = camera;
            forest._halfMap = new Vector2(map.GridW, map.GridH) * 0.5f;
            forest._draws = new CommandBuffer { name = "Visible map woodland" };
            forest._material = new Material(material) { enableInstancing = true };
            forest._material.SetVector("_MapSize", new Vector4(1f / map.GridW, 1f / map.GridH, 0f, 0f));
            // Template index: 0 and 1 broadleaf variants, 2 pine.
            forest._templates = new Mesh[] { MakeTree(false, 0), MakeTree(false, 1), MakeTree(true, 0) };
            // Transforms for the current tile, one list per template. Flush stores them into
            // _tiles when the tile changes, so all records of one tile must be contiguous; a tile
            // met again later replaces its earlier arrays.
            List<Matrix4x4>[] groups = { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
            Vector2Int lastTile = new Vector2Int(-1, -1);
            void Flush()
            {
                // lastTile starts at -1, so the first accepted site does not store an empty tile.
                if (lastTile.x < 0) return;
                forest._tiles[lastTile] = new Matrix4x4[][] { groups[0].ToArray(), groups[1].ToArray(), groups[2].ToArray() };
                foreach (List<Matrix4x4> group in groups) group.Clear();
            }
            for (int v = 8; v < bytes.Length; v += 6)
            {
                int pixelX = Word(v), pixelY = Word(v + 2), provinceId = Word(v + 4);
                float wx = map.WorldXOfGrid(pixelX / 16f);
                float wy = map.WorldYOfGrid(pixelY / 16f);
                Province province = map.ProvinceAtWorld(wx, wy);
                // Skip samples whose world position falls in another province.
                if (province == null || province.Id != provinceId) continue;
                // Never grow trees in sea provinces.
                Province near = map.GetProvinceById(provinceId);
                if (near == null || near.IsSea) continue;
                // Keep trees off the province anchor.
                Vector2 anchor;
                // A squared distance of 0.95 keeps trees roughly one unit away from the anchor.
                if (map.TryProvinceAnchor(provinceId, out anchor)
                    && (anchor - new Vector2(wx, wy)).sqrMagnitude < 0.95f) continue;
                // Position hash keeps scale and rotation deterministic.
                uint h = (uint)(pixelX * 73856093 ^ pixelY * 19349663);
                float scale = 0.48f + (h % 251) * 0.0016f; // 0.48-0.88
                // The whole crown footprint must stay inside the province.
                Province east = map.ProvinceAtWorld(wx + scale * 0.36f, wy);
                if (east == null || east.Id != provinceId) continue;
                Province west = map.ProvinceAtWorld(wx - scale * 0.36f, wy);
                if (west == null || west.Id != provinceId) continue;
                Province north = map.ProvinceAtWorld(wx, wy + scale * 0.72f);
                if (north == null || north.Id != provinceId) continue;
                // TileSize*16 converts the sixteenth-cell coordinates into 32-cell tiles, matching
                // the tile maths in SetVisibility.
                Vector2Int bucket = new Vector2Int(pixelX / (TileSize * 16), pixelY / (TileSize * 16));
                if (bucket != lastTile) Flush();
                lastTile = bucket;
                // Stand each tree on the relief surface.
                float fz = relief.SurfaceZ(new Vector2(wx, wy));
                // Pines on two fifths of the northern or high sites; the rest
                // split between the two broadleaf variants.
                int type = (h % 5 < 2 && (pixelY / 16f < map.GridH * 0.43f || -fz > 1.15f)) ? 2 : (int)(h % 2);
                const float Lean = 43f; // shared tilt towards the camera
                Quaternion rot = Quaternion.AngleAxis(Lean, Vector3.right)
                    * Quaternion.AngleAxis(h % 360, Vector3.forward);
                groups[type].Add(Matrix4x4.TRS(
                    new Vector3(wx, wy, fz - 0.012f), rot, Vector3.one * scale));
            }
            Flush();
            return forest;
        }

        // Colours: r = shading, g = crown (0 for the trunk), b = pine marker.
        private static Mesh MakeTree(bool pine, int variant)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> indices = new List<int>();
            // One slightly irregular frustum segment. Conifers taper steeply to
            // a point; ordinary canopies stay broader.
            void Crown(float ox, float oy, float z, float height, float radius, int sides, bool trunk)
            {
                // Each row is a ring of sides vertices at a fraction of the height, with its own
                // radius scale. Non-pine rings turn 0.33 radians per row, and neighbouring rings
                // are joined by two triangles per side.
                int start = vertices.Count;
                float[] scales = trunk ? new[] { 1f, 0.72f } : pine ? new[] { 0.74f, 1f, 0.04f } : new[] { 0.38f, 0.94f, 0.76f, 0.14f };
                float[] heights = trunk ? new[] { 0f, 1f } : pine ? new[] { 0f, 0.13f, 1f } : new[] { 0f, 0.30f, 0.69f, 1f };
                for (int row = 0; row < heights.Length; row++)
                {
                    for (int side = 0; side < sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / sides + row * 0.33f * (pine ? 0 : 1);
                        float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                        vertices.Add(new Vector3(ox + c * radius * scales[row], oy + s * radius * scales[row], -(z + height * heights[row])));
                        // Shading is brighter towards the top and on the side where sine exceeds
                        // cosine. For example, the top row of a crown at angle 0 gets 0.35 + 0.55
                        // - 0.17 = 0.73.
                        float shade = Mathf.Clamp01(0.35f + 0.55f * heights[row] + 0.17f * (s - c));
                        colors.Add(new Color(shade, trunk ? 0 : 1, pine ? 1 : 0));
                        if (row + 1 < heights.Length)
                        {
                            int a = start + row * sides + side, b = start + row * sides + (side + 1) % sides;
                            indices.Add(a); indices.Add(b); indices.Add(a + sides);
                            indices.Add(b); indices.Add(b + sides); indices.Add(a + sides);
                        }
                    }
                }
                // Only the last ring is capped, as a fan from its first vertex; the bottom stays
                // open.
                int cap = start + (heights.Length - 1) * sides;
                for (int side = 1; side < sides - 1; side++) { indices.Add(cap); indices.Add(cap + side); indices.Add(cap + side + 1); }
            }
            Crown(0, 0, 0f, 0.55f, 0.043f, 5, true);
            if (pine)
            {
                Crown(0f, 0f, 0.20f, 0.52f, 0.38f, 8, false);
                Crown(0.01f, 0f, 0.43f, 0.45f, 0.27f, 7, false);
                Crown(0f, 0f, 0.66f, 0.45f, 0.17f, 6, false);
            }
            else
            {
                Crown(-0.14f, 0.03f, 0.32f, 0.37f, 0.26f, 7, false);
                Crown(0.15f, -0.05f, 0.31f, 0.44f, 0.235f, 7, false);
                // Only this lobe's y offset depends on variant, and that offset is what separates
                // the two broadleaf meshes.
                Crown(0.015f, variant * 0.075f, 0.46f, 0.43f, 0.285f, 8, false);
            }
            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            return mesh;
        }

        internal void SetDate(Vector4 weights) { _material.SetVector("_SeasonWeights", weights); }

        internal void SetVisibility(float zoom, bool political)
        {
            // The fade below reaches zero at zoom 66, so trees are already invisible when the
            // buffer is detached at that zoom.
            if (zoom >= 66f || !political || !isActiveAndEnabled)
            {
                Detach();
                return;
            }
            if (!_attached) { _camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _draws); _attached = true; }
            // Trees stay at full strength up to zoom 30 and then fade smoothly. For example, zoom
            // 48 is halfway, which gives 0.5.
            _material.SetFloat("_TreeVisibility", 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 66f, zoom)));
            // Record only the tiles inside the camera's view plus a small margin.
            Vector3 camera = _camera.transform.position;
            // Converts the camera's centred world position into grid coordinates measured from the
            // top-left, flipping y. This is the same frame the tiles were bucketed in.
            float left = camera.x + _halfMap.x, top = _halfMap.y - camera.y;
            // zoom times aspect serves as the half-width, and TileSize / 16 adds a two-cell margin
            // on every side.
            float halfWidth = zoom * _camera.aspect + TileSize / 16f, halfHeight = zoom + TileSize / 16f;
            int firstX = Mathf.FloorToInt((left - halfWidth) / TileSize),
                firstY = Mathf.FloorToInt((top - halfHeight) / TileSize);
            RectInt area = new RectInt(firstX, firstY,
                Mathf.FloorToInt((left + halfWidth) / TileSize) - firstX + 1,
                Mathf.FloorToInt((top + halfHeight) / TileSize) - firstY + 1);
            // An unchanged tile range keeps the recorded buffer, so panning within a tile costs
            // only the fade update.
            if (area.Equals(_drawnArea)) return;
            _drawnArea = area;
            _draws.Clear();
            for (int y = area.yMin; y < area.yMax; y++)
                for (int x = area.xMin; x < area.xMax; x++)
                {
                    if (!_tiles.TryGetValue(new Vector2Int(x, y), out Matrix4x4[][] bucket)) continue;
                    for (int type = 0; type < bucket.Length; type++)
                        if (bucket[type].Length > 0) _draws.DrawMeshInstanced(_templates[type], 0, _material, 0, bucket[type], bucket[type].Length);
                }
        }

        private void Detach()
        {
            if (!_attached) return;
            if (_camera != null) _camera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, _draws);
            _attached = false;
            _drawnArea = default;
            _draws.Clear(); // drop the recorded draws while hidden
        }
        private void OnDisable() { Detach(); }

        private void OnDestroy()
        {
            Detach();
            // The command buffer, the cloned material and the template meshes belong to this
            // component and are released here.
            _draws?.Release();
            if (_templates != null) foreach (Mesh template in _templates) Destroy(template);
            Destroy(_material);
        }
        /// <summary>
        /// The field initializer runs when AddComponent creates the component, so Create can
        /// already fill it. Each value, keyed by tile, holds one transform array per template.
        /// </summary>
        private readonly Dictionary<Vector2Int, Matrix4x4[][]> _tiles = new Dictionary<Vector2Int, Matrix4x4[][]>();
    }
}

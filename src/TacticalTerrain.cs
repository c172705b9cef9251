/*
 * The ground of a tactical battle: a field 29 by 17 units around the battlefield's origin, the
 * friendly side at negative x and the enemy at positive x. The layout follows the province's
 * terrain key (open plain, mountain pass, forest corridor) or, when the attack crosses a river,
 * a river along z with two fords whose course bows by the crossing's bend. A smooth height field
 * and a grid of 0.5-unit cells, one zone each, answer what the battle asks: walkability, travel
 * speed, shelter, line of shot and A* routes around what blocks. Buildings reserve cells on top
 * of the zones. River crossings between provinces come from map/rivers.tsv.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// 战术地形：沙盘战场的地势、分区、通行与射线。布局取自省份群系，跨河进攻时为河流渡口。
    /// </summary>
    public sealed class TacticalTerrain
    {
        public enum Layout { Plain, River, Mountain, Forest }

        /// <summary>
        /// Ground kinds of the cells. Water, Rock and Building cells cannot be walked; Building
        /// is never stored, it is what At reports for a cell a building has reserved.
        /// </summary>
        public enum Zone { Open, Woods, Ford, Water, Pass, Heights, Rock, Building }

        public enum ShotObstruction { None, Building, Ridge, Trees, Distance }

        /// <summary>
        /// Half extents of the grid, matching the field that SandboxBattlefield clamps orders to
        /// (14 by 8) plus half a unit, the margin its pointer test accepts.
        /// </summary>
        private const float HalfWidth = 14.5f;
        private const float HalfDepth = 8.5f;
        private const float Cell = 0.5f;
        private const int Columns = 58;
        private const int Rows = 34;
        /// <summary>
        /// Half width of the river channel; at most bend 1 moves its middle 1.6 off the centre, so
        /// water always stays inside the 4.8 lines the buildings and works keep to.
        /// </summary>
        private const float RiverHalfWidth = 1.3f;
        /// <summary>Height above the ground of the eye, or the missile's start and end.</summary>
        private const float EyeHeight = 1.1f;

        private readonly Zone[] _zones = new Zone[Columns * Rows];
        private readonly bool[] _buildings = new bool[Columns * Rows];
        private readonly float _bend;
        private readonly float _relief;
        private readonly float _seedX;
        private readonly float _seedZ;

        /// <summary>River crossings read from map/rivers.tsv, kept for the map they were read for.</summary>
        private static Dictionary<(int, int), float> _rivers;
        private static WorldMap _riverMap;

        public Layout Style { get; }

        /// <summary>The terrain's line in the battle's conditions text.</summary>
        public string Guide => Style switch
        {
            Layout.River => "河流渡口 · 深水不可涉，两处浅滩可渡",
            Layout.Mountain => "山口隘道 · 两侧高地减速，峭壁阻隔",
            Layout.Forest => "林地走廊 · 林中行军迟缓，可避箭矢",
            _ => "开阔平原 · 利于骑兵冲锋"
        };

        /// <summary>
        /// A river crossing makes the River layout whatever the province's terrain; otherwise the
        /// terrain key picks it. The province id seeds the roll of the ground and the edges of the
        /// woods, so each province keeps its own field.
        /// </summary>
        public TacticalTerrain(string terrain, int provinceId, bool crossing, float bend)
        {
            Style = crossing ? Layout.River : terrain switch
            {
                "mountain" or "highlands" => Layout.Mountain,
                "forest" or "woods" or "jungle" => Layout.Forest,
                _ => Layout.Plain
            };
            _bend = bend;
            _relief = terrain == "hills" ? 0.9f : 0.35f;
            _seedX = 3.1f + provinceId * 0.7548777f % 61f;
            _seedZ = 5.3f + provinceId * 0.5698403f % 53f;
            for (var row = 0; row < Rows; row++)
            {
                for (var column = 0; column < Columns; column++)
                {
                    _zones[row * Columns + column] = ZoneOf(
                        -HalfWidth + (column + 0.5f) * Cell, -HalfDepth + (row + 0.5f) * Cell);
                }
            }
        }

        /// <summary>
        /// True when a march from one province into its neighbour crosses a river; bend is the
        /// river's bow in -1..1 as the side marching from the first province sees it. A pair
        /// listed the other way round counts too, with the bend turned over. Without
        /// map/rivers.tsv there is no river.
        /// </summary>
        public static bool TryRiverCrossing(WorldMap map, int from, int to, out float bend)
        {
            if (_riverMap != map)
            {
                // Columns: from, to, bend; the first line is a header.
                _riverMap = map;
                _rivers = new Dictionary<(int, int), float>();
                var path = Path.Combine(WorldMap.DataDir, "rivers.tsv");
                var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                for (var i = 1; i < lines.Length; i++)
                {
                    var f = lines[i].Split('\t');
                    if (f.Length >= 3 && int.TryParse(f[0], out var a) && int.TryParse(f[1], out var b) &&
                        float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        _rivers[(a, b)] = value;
                    }
                }
            }
            if (!_rivers.TryGetValue((from, to), out bend))
            {
                if (!_rivers.TryGetValue((to, from), out bend))
                {
                    return false;
                }
                bend = -bend;
            }
            // A river only parts provinces that share a border.
            return System.Array.IndexOf(map.Adjacent(from), to) >= 0;
        }

        public static float PlanarDistance(Vector3 a, Vector3 b)
        {
            var x = a.x - b.x;
            var z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Travel factor of a zone, 0 where it cannot be walked. Horses lose more in woods and
        /// on slopes than foot, less in the shallow water of a ford.
        /// </summary>
        public static float ZoneSpeed(Zone zone, bool mounted)
        {
            switch (zone)
            {
                case Zone.Open: return 1f;
                case Zone.Woods: return mounted ? 0.58f : 0.78f;
                case Zone.Ford: return mounted ? 0.72f : 0.6f;
                case Zone.Pass: return mounted ? 0.92f : 1f;
                case Zone.Heights: return mounted ? 0.66f : 0.82f;
                default: return 0f;
            }
        }

        public static string ZoneName(Zone zone)
        {
            switch (zone)
            {
                case Zone.Woods: return "林地";
                case Zone.Ford: return "浅水渡口";
                case Zone.Water: return "深水河道";
                case Zone.Pass: return "山口";
                case Zone.Heights: return "高地";
                case Zone.Rock: return "峭壁";
                case Zone.Building: return "建筑";
                default: return "开阔地";
            }
        }

        /// <summary>Ground height at a point; out of the field the formulas simply go on.</summary>
        public float Height(float x, float z)
        {
            var height = (Mathf.PerlinNoise(_seedX + x * 0.16f, _seedZ + z * 0.16f) - 0.5f) * _relief;
            if (Style == Layout.Mountain)
            {
                // Both flanks of the pass climb to crests near |z| = 5 that stand highest over the
                // middle of the field and fall off a little behind the crest and toward each end.
                var across = Mathf.Abs(z);
                height += 2.4f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.2f, 4.6f, across)) *
                          (1f - 0.3f * Mathf.InverseLerp(5.5f, 8.5f, across)) *
                          Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(3f, 11f, Mathf.Abs(x)));
            }
            else if (Style == Layout.River)
            {
                // The banks slope down into the channel, which is shallower at the fords.
                var off = Mathf.Abs(x - RiverX(z));
                height -= (Fording(z) ? 0.22f : 0.5f) *
                          (1f - Mathf.InverseLerp(RiverHalfWidth, RiverHalfWidth + 1.4f, off));
            }
            return height;
        }

        public Vector3 OnGround(Vector3 position)
        {
            return new Vector3(position.x, Height(position.x, position.z), position.z);
        }

        public Zone At(Vector3 position)
        {
            var cell = CellOf(position.x, position.z);
            return _buildings[cell] ? Zone.Building : _zones[cell];
        }

        public bool Walkable(Vector3 position)
        {
            return Mathf.Abs(position.x) < HalfWidth && Mathf.Abs(position.z) < HalfDepth &&
                   ZoneSpeed(At(position), false) > 0f;
        }

        /// <summary>The point itself on the ground when walkable, else the nearest walkable cell's centre.</summary>
        public Vector3 NearestWalkable(Vector3 position)
        {
            if (Walkable(position))
            {
                return OnGround(position);
            }
            var best = position;
            var bestDistance = float.PositiveInfinity;
            for (var cell = 0; cell < _zones.Length; cell++)
            {
                var centre = Centre(cell);
                var distance = PlanarDistance(position, centre);
                if (distance < bestDistance && Passable(cell))
                {
                    best = centre;
                    bestDistance = distance;
                }
            }
            return OnGround(best);
        }

        public Vector3 CellCenter(Vector3 position)
        {
            return OnGround(Centre(CellOf(position.x, position.z)));
        }

        /// <summary>Defiles: the mountain pass and the fords, both running along x.</summary>
        public bool Narrow(Vector3 position)
        {
            var zone = At(position);
            return zone == Zone.Pass || zone == Zone.Ford;
        }

        /// <summary>Open, gently sloping ground where riders can build up a charge.</summary>
        public bool ChargeGround(Vector3 position)
        {
            var dx = Height(position.x + 0.25f, position.z) - Height(position.x - 0.25f, position.z);
            var dz = Height(position.x, position.z + 0.25f) - Height(position.x, position.z - 0.25f);
            return At(position) == Zone.Open && Mathf.Sqrt(dx * dx + dz * dz) < 0.15f;
        }

        /// <summary>
        /// True when every point of the segment, past its start, can be walked. wide also keeps a
        /// body's width, 0.3 either side, clear, so a shortcut never brushes a corner.
        /// </summary>
        public bool ClearSegment(Vector3 from, Vector3 to, bool wide)
        {
            var delta = to - from;
            delta.y = 0f;
            var side = wide ? Vector3.Cross(Vector3.up, delta.normalized) * 0.3f : Vector3.zero;
            var steps = Mathf.CeilToInt(delta.magnitude / (Cell * 0.25f));
            for (var i = 1; i <= steps; i++)
            {
                var point = from + delta * (i / (float)steps);
                if (!Walkable(point) || (wide && (!Walkable(point + side) || !Walkable(point - side))))
                {
                    return false;
                }
            }
            return true;
        }

        public bool WithinShot(Vector3 from, Vector3 to, float reach)
        {
            return Obstruction(from, to, reach) == ShotObstruction.None;
        }

        /// <summary>
        /// What stops a shot, or a look, from one point to another within reach: a building on
        /// the line, ground or a cliff top (1 above its slope) rising over it, or woods, each unit
        /// of which on the line takes 0.5 off the reach.
        /// </summary>
        public ShotObstruction Obstruction(Vector3 from, Vector3 to, float reach)
        {
            var distance = PlanarDistance(from, to);
            if (distance > reach)
            {
                return ShotObstruction.Distance;
            }
            var fromEye = Height(from.x, from.z) + EyeHeight;
            var toEye = Height(to.x, to.z) + EyeHeight;
            var steps = Mathf.CeilToInt(distance / (Cell * 0.5f));
            var woods = 0f;
            for (var i = 1; i < steps; i++)
            {
                var t = i / (float)steps;
                var x = Mathf.Lerp(from.x, to.x, t);
                var z = Mathf.Lerp(from.z, to.z, t);
                var cell = CellOf(x, z);
                if (_buildings[cell])
                {
                    return ShotObstruction.Building;
                }
                if (Height(x, z) + (_zones[cell] == Zone.Rock ? 1f : 0f) > Mathf.Lerp(fromEye, toEye, t))
                {
                    return ShotObstruction.Ridge;
                }
                if (_zones[cell] == Zone.Woods)
                {
                    woods += distance / steps;
                }
            }
            return distance > reach - woods * 0.5f ? ShotObstruction.Trees : ShotObstruction.None;
        }

        /// <summary>
        /// Divides a strike's damage: woods shelter the target, above all from missiles, a ford
        /// exposes it, and every unit of height it stands above the attacker adds 12% (6% off
        /// per unit below), counted up to two units.
        /// </summary>
        public float Protection(Vector3 from, Vector3 to, bool ranged)
        {
            var zone = At(to);
            var cover = zone == Zone.Woods ? (ranged ? 1.4f : 1.12f) : zone == Zone.Ford ? 0.85f : 1f;
            var rise = Mathf.Clamp(Height(to.x, to.z) - Height(from.x, from.z), -2f, 2f);
            return cover * (1f + rise * (rise > 0f ? 0.12f : 0.06f));
        }

        /// <summary>
        /// Travel factor for a step: the zone ahead (or the one left, when ahead cannot be walked)
        /// and the climb, which costs up to 45% on a one-in-one slope.
        /// </summary>
        public float TravelSpeed(Vector3 from, Vector3 to, bool mounted)
        {
            var speed = ZoneSpeed(At(to), mounted);
            if (speed <= 0f)
            {
                speed = ZoneSpeed(At(from), mounted);
            }
            var run = PlanarDistance(from, to);
            if (run > 0.001f)
            {
                speed *= 1f - 0.45f * Mathf.Clamp01((Height(to.x, to.z) - Height(from.x, from.z)) / run);
            }
            return speed;
        }

        /// <summary>
        /// Fills route with the cell centres of the quickest way (A*, time by ZoneSpeed) from one
        /// point to another, ending on the goal itself. Diagonal steps never cut a blocked corner.
        /// A goal that cannot be reached gives the way to the reachable cell nearest to it.
        /// </summary>
        public void FindRoute(Vector3 from, Vector3 to, bool mounted, List<Vector3> route)
        {
            route.Clear();
            var startPoint = NearestWalkable(from);
            var goalPoint = NearestWalkable(to);
            var start = CellOf(startPoint.x, startPoint.z);
            var goal = CellOf(goalPoint.x, goalPoint.z);
            var cost = new float[_zones.Length];
            var previous = new int[_zones.Length];
            var closed = new bool[_zones.Length];
            for (var i = 0; i < cost.Length; i++)
            {
                cost[i] = float.PositiveInfinity;
            }
            cost[start] = 0f;
            var open = new SortedSet<(float, int)> { (0f, start) };
            var best = start;
            while (open.Count > 0)
            {
                var cell = open.Min.Item2;
                open.Remove(open.Min);
                // A cell may be queued more than once; only its first, cheapest turn counts.
                if (closed[cell])
                {
                    continue;
                }
                closed[cell] = true;
                if (cell == goal || PlanarDistance(Centre(cell), goalPoint) < PlanarDistance(Centre(best), goalPoint))
                {
                    best = cell;
                }
                if (cell == goal)
                {
                    break;
                }
                int column = cell % Columns, row = cell / Columns;
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        int c = column + dx, r = row + dz;
                        if ((dx == 0 && dz == 0) || c < 0 || c >= Columns || r < 0 || r >= Rows)
                        {
                            continue;
                        }
                        var next = r * Columns + c;
                        if (closed[next] || !Passable(next) ||
                            (dx != 0 && dz != 0 && (!Passable(row * Columns + c) || !Passable(r * Columns + column))))
                        {
                            continue;
                        }
                        var total = cost[cell] + (dx != 0 && dz != 0 ? 1.4142f : 1f) * Cell /
                            ZoneSpeed(_zones[next], mounted);
                        if (total < cost[next])
                        {
                            cost[next] = total;
                            previous[next] = cell;
                            open.Add((total + PlanarDistance(Centre(next), goalPoint), next));
                        }
                    }
                }
            }
            for (var cell = best; cell != start; cell = previous[cell])
            {
                route.Add(OnGround(Centre(cell)));
            }
            route.Reverse();
            if (best == goal)
            {
                if (route.Count > 0) route[route.Count - 1] = goalPoint;
                else route.Add(goalPoint);
            }
        }

        /// <summary>Drops every building reservation.</summary>
        public void ClearBuildings()
        {
            System.Array.Clear(_buildings, 0, _buildings.Length);
        }

        /// <summary>
        /// Reserves the cells under a building's footprint (battlefield-local corners). Refused,
        /// leaving nothing reserved, when the footprint leaves the field or touches ground that
        /// cannot be walked, another building included.
        /// </summary>
        public bool ReserveBuilding(Vector3 min, Vector3 max)
        {
            if (!Walkable(min) || !Walkable(max))
            {
                return false;
            }
            int first = CellOf(min.x, min.z), last = CellOf(max.x, max.z);
            for (var pass = 0; pass < 2; pass++)
            {
                for (var row = first / Columns; row <= last / Columns; row++)
                {
                    for (var column = first % Columns; column <= last % Columns; column++)
                    {
                        // The first pass only checks, so a refusal leaves nothing reserved.
                        if (pass == 1)
                        {
                            _buildings[row * Columns + column] = true;
                        }
                        else if (!Passable(row * Columns + column))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The field's surface: a grid mesh on the height field, one vertex every half unit,
        /// coloured by zone.
        /// </summary>
        public Mesh CreateGround()
        {
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            for (var row = 0; row <= Rows; row++)
            {
                for (var column = 0; column <= Columns; column++)
                {
                    var x = -HalfWidth + column * Cell;
                    var z = -HalfDepth + row * Cell;
                    vertices.Add(new Vector3(x, Height(x, z), z));
                    colors.Add(ZoneColor(_zones[CellOf(x, z)]));
                    if (row < Rows && column < Columns)
                    {
                        var corner = row * (Columns + 1) + column;
                        triangles.AddRange(new[]
                        {
                            corner, corner + Columns + 1, corner + Columns + 2,
                            corner, corner + Columns + 2, corner + 1
                        });
                    }
                }
            }
            var mesh = new Mesh { name = "Battlefield ground" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Trees on every other woods cell and crags on the cliff cells, as small pyramids; null
        /// when the layout has neither.
        /// </summary>
        public Mesh CreateScenery()
        {
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            for (var cell = 0; cell < _zones.Length; cell++)
            {
                var tree = _zones[cell] == Zone.Woods && (cell % Columns + cell / Columns) % 2 == 0;
                if (!tree && _zones[cell] != Zone.Rock)
                {
                    continue;
                }
                var top = tree ? 1.6f : 0.6f + Mathf.PerlinNoise(_seedX + cell * 0.37f, _seedZ) * 0.7f;
                var radius = tree ? 0.3f : 0.34f;
                var foot = OnGround(Centre(cell)) + (tree ? Vector3.up * 0.35f : Vector3.zero);
                var first = vertices.Count;
                vertices.Add(foot + Vector3.up * top);
                vertices.Add(foot + new Vector3(-radius, 0f, -radius));
                vertices.Add(foot + new Vector3(-radius, 0f, radius));
                vertices.Add(foot + new Vector3(radius, 0f, radius));
                vertices.Add(foot + new Vector3(radius, 0f, -radius));
                for (var i = 0; i < 5; i++)
                {
                    colors.Add(tree ? new Color(0.16f, 0.33f, 0.17f) : new Color(0.45f, 0.43f, 0.40f));
                }
                triangles.AddRange(new[]
                {
                    first, first + 1, first + 2, first, first + 2, first + 3,
                    first, first + 3, first + 4, first, first + 4, first + 1
                });
            }
            if (vertices.Count == 0)
            {
                return null;
            }
            var mesh = new Mesh { name = "Battlefield scenery" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Lays out one cell. Mountain: a pass along x through the middle third, walled by cliffs,
        /// with high ground beyond. Forest: two belts of woods, one on each flank, around
        /// (-1.8, -4.4) and (1.8, 4.4), their edges roughened by noise, an open corridor between.
        /// River: the channel, fordable where it meets z = ±4.
        /// </summary>
        private Zone ZoneOf(float x, float z)
        {
            switch (Style)
            {
                case Layout.Mountain:
                    if (Mathf.Abs(x) < 4.4f && Mathf.Abs(z) < 3.2f)
                    {
                        return Mathf.Abs(z) < 1.6f ? Zone.Pass : Zone.Rock;
                    }
                    return Height(x, z) > 0.9f ? Zone.Heights : Zone.Open;
                case Layout.Forest:
                    var flank = z < 0f ? -1f : 1f;
                    var u = (x - flank * 1.8f) / 4.4f;
                    var v = (z - flank * 4.4f) / 2.6f;
                    return u * u + v * v < 1f + (Mathf.PerlinNoise(_seedX + x * 0.5f, _seedZ + z * 0.5f) - 0.5f) * 0.6f
                        ? Zone.Woods : Zone.Open;
                case Layout.River:
                    if (Mathf.Abs(x - RiverX(z)) >= RiverHalfWidth) return Zone.Open;
                    return Fording(z) ? Zone.Ford : Zone.Water;
                default:
                    return Zone.Open;
            }
        }

        /// <summary>Middle of the river at z: straight for bend 0, bowed up to 1.6 toward +x at bend 1.</summary>
        private float RiverX(float z)
        {
            return _bend * 1.6f * Mathf.Cos(z * Mathf.PI / 17f);
        }

        private static bool Fording(float z)
        {
            return Mathf.Abs(Mathf.Abs(z) - 4f) < 0.9f;
        }

        private static Color ZoneColor(Zone zone)
        {
            switch (zone)
            {
                case Zone.Woods: return new Color(0.24f, 0.38f, 0.20f);
                case Zone.Ford: return new Color(0.50f, 0.62f, 0.60f);
                case Zone.Water: return new Color(0.20f, 0.36f, 0.48f);
                case Zone.Pass: return new Color(0.58f, 0.52f, 0.40f);
                case Zone.Heights: return new Color(0.48f, 0.47f, 0.34f);
                case Zone.Rock: return new Color(0.42f, 0.40f, 0.38f);
                default: return new Color(0.40f, 0.52f, 0.28f);
            }
        }

        private static int CellOf(float x, float z)
        {
            return Mathf.Clamp(Mathf.FloorToInt((z + HalfDepth) / Cell), 0, Rows - 1) * Columns +
                   Mathf.Clamp(Mathf.FloorToInt((x + HalfWidth) / Cell), 0, Columns - 1);
        }

        private static Vector3 Centre(int cell)
        {
            return new Vector3(-HalfWidth + (cell % Columns + 0.5f) * Cell, 0f,
                -HalfDepth + (cell / Columns + 0.5f) * Cell);
        }

        private bool Passable(int cell)
        {
            return !_buildings[cell] && ZoneSpeed(_zones[cell], false) > 0f;
        }
    }
}

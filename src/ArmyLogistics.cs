/*
 * Computes how well the player's armies are supplied and how long and costly each move is, over
 * land or through a water-cell search along the coast. SupplyAt lazily rebuilds a per-province
 * supply map once per game month per player nation, spreading outward from well-controlled or port
 * provinces and losing supply at each step. Land legs and sea lanes are cached per ordered
 * province pair. Seconds, Arrive and Replenish combine a leg's time or cost with the army's
 * current stock and the destination's supply. Port and PortFacility decide where sea-borne supply
 * applies, and Invalidate forces the next supply query to rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Holds the routes found plus counts of blocked and stationed armies and a message; the class
    /// sets none of these itself.
    /// </summary>
    public sealed class ArmyRoutePreview
    {
        public readonly List<ArmyRoute> Routes = new List<ArmyRoute>();
        public int Blocked;
        public int Stationed;
        public string Message;
    }

    public sealed class ArmyRoute
    {
        public ProvinceArmy Army { get; internal set; }
        public int[] Provinces { get; internal set; }
        public UnityEngine.Vector2[] SeaLine { get; internal set; }
        public float Seconds { get; internal set; }
        public int FinalSupply { get; internal set; }
        public int LowestSupply { get; internal set; }
        public int RiverCrossings { get; internal set; }
        public int RoughLegs { get; internal set; }
        /// <summary>
        /// A route counts as seaborne exactly when it carries a sea polyline, so land routes must
        /// leave SeaLine null.
        /// </summary>
        public bool BySea { get { return SeaLine != null; } }
    }

    /// <summary>
    /// Polyline of a sea route with its cumulative length, so a position can be sampled by the
    /// fraction of distance travelled.
    /// </summary>
    internal sealed class SeaLane
    {
        public readonly UnityEngine.Vector2[] Points;
        public int WaterCells { get; }
        /// <summary>
        /// _distance[i] is the path length from Points[0] to Points[i]; index 0 stays 0, so the
        /// array never decreases, which the BinarySearch in At relies on.
        /// </summary>
        private readonly float[] _distance;

        public float Distance { get { return _distance[_distance.Length - 1]; } }
        public SeaLane(UnityEngine.Vector2[] points, int waterCells)
        {
            Points = points;
            WaterCells = waterCells;
            _distance = new float[points.Length];
            for (int i = 1; i < points.Length; i++)
                _distance[i] = _distance[i - 1] + UnityEngine.Vector2.Distance(points[i - 1], points[i]);
        }

        /// <summary>
        /// Example: points (0,0),(3,4),(3,10) give distances 0,5,11; progress 0.5 is 5.5,
        /// BinarySearch returns the complement of 2, and the result lies 1/12 of the way from (3,4)
        /// to (3,10), at (3,4.5).
        /// </summary>
        public UnityEngine.Vector2 At(float progress)
        {
            float distance = Distance * UnityEngine.Mathf.Clamp01(progress);
            int index = Array.BinarySearch(_distance, distance);
            if (index >= 0) return Points[index];
            // A miss yields the bitwise complement of the first larger entry; clamping to
            // 1..Length-1 keeps both index-1 and index valid.
            index = UnityEngine.Mathf.Clamp(~index, 1, Points.Length - 1);
            return UnityEngine.Vector2.Lerp(Points[index - 1], Points[index],
                UnityEngine.Mathf.InverseLerp(_distance[index - 1], _distance[index], distance));
        }

        /// <summary>
        /// Copies the points so the original lane is untouched and recomputes distances for the new
        /// order; the water-cell count does not depend on direction.
        /// </summary>
        public SeaLane Reverse()
        {
            UnityEngine.Vector2[] reversed = (UnityEngine.Vector2[])Points.Clone();
            Array.Reverse(reversed);
            return new SeaLane(reversed, WaterCells);
        }
    }

    internal sealed class ArmyLogistics
    {
        /// <summary>
        /// Stock thresholds for movement speed in Seconds; LowSupply is also the minimum local
        /// control for a port to operate.
        /// </summary>
        public const int CriticalSupply = 20;
        public const int LowSupply = 60;
        /// <summary>
        /// Largest search depth, in water cells, for a coastal lane; offshore searches use 1100
        /// instead.
        /// </summary>
        public const int MaximumSeaCells = 140;
        /// <summary>
        /// Flat supply granted at usable foreign ports and to armies currently at sea.
        /// </summary>
        private const int SeaStock = 42;
        private WorldMap Map { get { return _state.Map; } }
        internal readonly struct LandLeg
        {
            public readonly float Seconds;
            public readonly int Cost;
            public readonly bool River;
            public readonly bool Rough;
            public LandLeg(float seconds, int cost, bool river, bool rough)
            { Seconds = seconds; Cost = cost; River = river; Rough = rough; }
        }
        private readonly GameState _state;
        /// <summary>
        /// Keyed by ordered pair because the destination's terrain sets the slowdown.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.ValueTuple<int, int>, LandLeg> _land = new Dictionary<System.ValueTuple<int, int>, LandLeg>();
        /// <summary>
        /// Keyed by endpoints and the offshore flag; null entries record searches that found no
        /// lane, so they are not repeated.
        /// </summary>
        private readonly Dictionary<System.ValueTuple<int, int, bool>, SeaLane> _sea = new Dictionary<System.ValueTuple<int, int, bool>, SeaLane>();
        private readonly Dictionary<int, int> _supply = new Dictionary<int, int>();
        private string _supplyNation;
        /// <summary>
        /// long.MinValue never equals a real month count, so the first SupplyAt call, or the first
        /// after Invalidate, rebuilds.
        /// </summary>
        private long _supplyMonth = long.MinValue;

        public ArmyLogistics(GameState state) { _state = state; }
        public void Invalidate() { _supplyMonth = long.MinValue; }

        /// <summary>
        /// A province serves the player as a port when the player owns it or holds a port-access
        /// treaty with its owner, and the owner's facility works.
        /// </summary>
        public bool Port(Province p)
        {
            Nation player = _state.Player;
            if (p == null || player == null) return false;
            Nation owner = Map.GetNation(p.OwnerId);
            return (owner == player || _state.Maritime.Find(player.Id, p.OwnerId,
                    MaritimeTreatyKind.PortAccess) != null) && PortFacility(p, owner);
        }

        /// <summary>
        /// The capital qualifies without a harbor; otherwise it needs a harbor above level zero
        /// whose building is operational, since &amp;&amp; binds tighter than ||. Provinces with no
        /// adjacent sea cells, held provinces and those under LowSupply control never qualify.
        /// </summary>
        internal bool PortFacility(Province p, Nation owner)
        {
            if (p == null || p.IsSea || owner == null || !owner.IsAlive || p.OwnerId != owner.Id ||
                Map.SeaShore(p.Id).Length == 0 || _state.Conflict.IsHeld(p.Id) ||
                _state.Development.Economy(p, owner.TechMask).Control < LowSupply) return false;
            return p.Id == owner.CapitalProvinceId || _state.Development.Level(p, BuildingId.Harbor) > 0 &&
                   _state.Development.IsOperational(p, owner, ProvinceDevelopment.Buildings[2]);
        }

        /// <summary>
        /// Returns 0 to 100; with no player, or for an observer, everything reads as fully
        /// supplied, and usable foreign ports return SeaStock without touching the cached map.
        /// Provinces the spread never reached read 0.
        /// </summary>
        public int SupplyAt(int province)
        {
            Nation player = _state.Player;
            if (player == null || _state.IsObserver) return 100;
            Province target = Map.GetProvinceById(province);
            if (target != null && target.OwnerId != player.Id && Port(target)) return SeaStock;
            if (_supplyMonth != _state.Time.TotalMonths || _supplyNation != player.Id) BuildSupply(player);
            int value;
            return _supply.TryGetValue(province, out value) ? value : 0;
        }

        private void BuildSupply(Nation player)
        {
            _supply.Clear(); _supplyMonth = _state.Time.TotalMonths; _supplyNation = player.Id;
            HashSet<int> contested = new HashSet<int>();
            foreach (WarOccupation row in _state.Conflict.Occupations)
                if (row.occupier == player.Id) contested.Add(row.province);
            // Entries are (negative supply, province), so Min pops the strongest source first,
            // with ties going to the lower id.
            SortedSet<System.ValueTuple<int, int>> queue = new SortedSet<System.ValueTuple<int, int>>();
            bool logistics = TechnologyTree.Has(player, TechId.Logistics);
            foreach (int home in player.OwnedProvinceIds)
            {
                Province province = Map.GetProvinceById(home);
                if (province == null || _state.Conflict.IsHeld(home)) continue;
                ProvinceDevelopment.LocalEconomy local = _state.Development.Economy(province, player.TechMask);
                // Seeds at 100 when the province is a usable port, or when the player has no
                // occupation row for it and its control is at least 80; otherwise it uses its own
                // local supply.
                int value = Port(province) || (!contested.Contains(home) && local.Control >= 80) ? 100 : local.Supply;
                // A supply origin overrides this: interrupted maritime supply drops the province
                // to local supply even if it is a port; otherwise it gets at least 70, or 100 as a
                // port.
                if (_state.Development.SupplyOrigin(home) != 0)
                    value = _state.Maritime.SupplyInterrupted(player, home)
                    ? local.Supply : Math.Max(value, Port(province) ? 100 : 70);
                // Zero-supply provinces are neither stored nor used as sources.
                if (value == 0) continue;
                _supply[home] = value; queue.Add(new System.ValueTuple<int, int>(-value, home));
            }
            while (queue.Count > 0)
            {
                System.ValueTuple<int, int> current = queue.Min;
                queue.Remove(current);
                // Stale entry: the province was raised after this tuple was queued, and its newer
                // tuple handles it.
                if (_supply[current.Item2] != -current.Item1) continue;
                foreach (int next in Map.Adjacent(current.Item2))
                {
                    if (Map.GetProvinceById(next)?.OwnerId != player.Id || _state.Conflict.IsHeld(next)) continue;
                    int known, old; old = _supply.TryGetValue(next, out known) ? known : 0;
                    if (old == 100) continue;
                    LandLeg leg = Land(current.Item2, next);
                    // Example without Logistics: a 100 seed loses 18+7 into hills, giving 75, then
                    // 18+4 into plains, giving 53, then 31, then 9; the next step gives -13, which
                    // fails against the default 0 and ends the spread. Every step loses at least
                    // 17, so the loop terminates.
                    int value = -current.Item1 - (logistics ? 13 : 18) - leg.Cost;
                    if (value <= old) continue;
                    _supply[next] = value; queue.Add(new System.ValueTuple<int, int>(-value, next));
                }
            }
        }

        public LandLeg Land(int from, int to)
        {
            LandLeg leg;
            if (_land.TryGetValue(new System.ValueTuple<int, int>(from, to), out leg)) return leg;
            UnityEngine.Vector2 a; Map.TryProvinceAnchor(from, out a);
            UnityEngine.Vector2 b; Map.TryProvinceAnchor(to, out b);
            string terrain = Map.GetProvinceById(to)?.Terrain;
            // Slowdown depends on the destination terrain; anything unlisted, including null, is
            // 1.
            float slowdown = terrain == "mountain" ? 1.55f
                : terrain == "highlands" || terrain == "marsh" || terrain == "jungle" ? 1.32f
                : terrain == "hills" || terrain == "desert" || terrain == "coastal_desert" ||
                  terrain == "forest" || terrain == "woods" || terrain == "snow" || terrain == "arctic" ? 1.18f : 1f;
            bool river = TacticalTerrain.TryRiverCrossing(Map, from, to, out float edge);
            // Example: anchors 70 apart give 2.0, times 1.18 for hills is 2.36, and a river
            // crossing makes it about 2.83; the distance term is clamped to 0.4..2.5.
            float gameSeconds = Mathf.Clamp(Vector2.Distance(a, b) / 35f, 0.4f, 2.5f) * slowdown * (river ? 1.2f : 1f);
            // Costs are 10 for the 1.32 and 1.55 terrains, 7 for 1.18 and 4 for open ground, plus
            // 4 for a river.
            int cost = (slowdown >= 1.3f ? 10 : slowdown > 1f ? 7 : 4) + (river ? 4 : 0);
            leg = new LandLeg(gameSeconds, cost, river, slowdown > 1f);
            _land.Add(new System.ValueTuple<int, int>(from, to), leg); return leg;
        }

        public float Seconds(int from, int to, bool sea, int stock)
        {
            SeaLane lane = sea ? Lane(from, to) : null;
            // With no sea lane the land time is used even if sea was requested. Low stock slows
            // the move: 2.0 seconds at stock 50 become about 2.44.
            float speed = stock < CriticalSupply ? 0.6f : stock < LowSupply ? 0.82f : 1f;
            return (lane == null ? LandSeconds(from, to) : 1.2f + lane.Distance / 23f) / speed;
        }

        private float LandSeconds(int from, int to)
        {
            LandLeg leg = Land(from, to);
            LinkKind kind = _state.Transport.Active(from, to);
            // Any link other than None cuts the leg time by a fifth.
            float seconds = leg.Seconds * (kind == LinkKind.None ? 1f : 0.8f);
            if (!leg.River) return seconds;
            // A bridge link divides out the 1.2 river penalty already inside leg.Seconds.
            if (kind == LinkKind.Bridge) return seconds / 1.2f;
            Province a = Map.GetProvinceById(from), b = Map.GetProvinceById(to);
            // Across banks with different owners, or no owner, the raw cached leg time is
            // returned.
            if (a == null || a.OwnerId == null || a.OwnerId != b?.OwnerId) return leg.Seconds;
            Nation owner = Map.GetNation(a.OwnerId);
            // A bridge station on either bank counts, and the higher level is used: level 1 leaves
            // 1.1/1.2 of the time, level 2 cancels the river penalty, and level 3 makes the
            // crossing faster than open ground.
            int level = Math.Max(_state.Development.ActiveLevel(a, owner, BuildingId.BridgeStation), _state.Development.ActiveLevel(b, owner, BuildingId.BridgeStation));
            return level == 0 ? seconds : seconds * ((1.2f - level * 0.1f) / 1.2f);
        }

        public int Arrive(int from, int to, bool sea, int stock)
        {
            SeaLane lane = sea ? Lane(from, to) : null;
            // Sea cost grows with the lane's water cells in integer steps: 50 cells cost 14+7=21.
            int cost = lane == null ? Land(from, to).Cost : 14 + lane.WaterCells / 7;
            int supply = SupplyAt(to);
            int after = Mathf.Max(0, stock - cost);
            // Destinations with supply of 85 or more restore up to 8 after the cost; stock 70
            // moving into hills drops by 7 to 63, and supply 100 lifts it to 71.
            return supply < 85 ? after : after + Mathf.Clamp(supply - after, 0, 8);
        }

        public int Replenish(ProvinceArmy army)
        {
            // An army under sea transport that has started moving draws SeaStock. A landed army
            // keeps at least SeaStock while its landing port stays usable and its province is not
            // held.
            int supply = army.SeaTransport && army.progress > 0 ? SeaStock : SupplyAt(army.province);
            if (!army.SeaTransport && army.LandingPort > 0 && !_state.Conflict.IsHeld(army.province) &&
                Port(Map.GetProvinceById(army.LandingPort))) supply = Math.Max(supply, SeaStock);
            // The reserve rises by up to 25 per call and falls by up to 18, never overshooting:
            // reserve 30 toward 100 becomes 55, and reserve 80 toward 42 becomes 62.
            int rate = supply >= army.SupplyReserve ? 25 : 18;
            return (int)Mathf.MoveTowards(army.SupplyReserve, supply, rate);
        }

        public SeaLane Lane(int from, int to, bool offshore = false)
        {
            if (from == to) return null;
            SeaLane lane;
            if (_sea.TryGetValue(new System.ValueTuple<int, int, bool>(from, to, offshore), out lane)) return lane;
            lane = FindLane(from, to, offshore);
            // The whole cache is dropped once it passes 128 entries, before the new pair is
            // stored.
            if (_sea.Count > 128) _sea.Clear();
            _sea[new System.ValueTuple<int, int, bool>(from, to, offshore)] = lane;
            // Stores the reversed lane for the opposite direction so the return trip reuses this
            // search.
            _sea[new System.ValueTuple<int, int, bool>(to, from, offshore)] = lane?.Reverse();
            return lane;
        }

        private SeaLane FindLane(int from, int to, bool offshore)
        {
            // cap bounds both the search depth and the anchor distance; margin pads the search box
            // around the two anchors.
            int cap = offshore ? 1100 : MaximumSeaCells, margin = offshore ? 100 : 36;
            int[] fromWater = Map.SeaShore(from), toWater = Map.SeaShore(to);
            Vector2 source, target;
            if (fromWater.Length == 0 || toWater.Length == 0 || !Map.TryProvinceAnchor(from, out source) ||
                !Map.TryProvinceAnchor(to, out target) || Vector2.Distance(source, target) > cap + 24) return null;
            int mapWidth = Map.GridW;
            // Adding half the grid size converts anchors to grid cell coordinates; the padded box
            // is then clamped to the grid.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(source.x, target.x) + mapWidth * 0.5f) - margin);
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(source.y, target.y) + Map.GridH * 0.5f) - margin);
            int maxX = Mathf.Min(mapWidth - 1, Mathf.CeilToInt(Mathf.Max(source.x, target.x) + mapWidth * 0.5f) + margin);
            int maxY = Mathf.Min(Map.GridH - 1, Mathf.CeilToInt(Mathf.Max(source.y, target.y) + Map.GridH * 0.5f) + margin);
            int width = maxX - minX + 1, height = maxY - minY + 1;
            int[] parents = new int[width * height];
            ushort[] depth = new ushort[parents.Length];
            bool[] isTarget = new bool[parents.Length];
            Queue<int> queue = new Queue<int>();
            // Local maps a row-major grid cell to its box index, or -1 outside the box; Global is
            // the inverse.
            int Local(int cell) { int x = cell % mapWidth - minX, y = cell / mapWidth - minY; return x < 0 || x >= width || y < 0 || y >= height ? -1 : y * width + x; }
            int Global(int index) { return (index / width + minY) * mapWidth + index % width + minX; }
            void Visit(int neighbor, int parent)
            {
                // A depth of 0 marks a cell as unvisited, so each cell is queued at most once, and
                // only navigation water is entered.
                if (depth[neighbor] != 0 || !Map.IsNavigationWater(Global(neighbor))) return;
                depth[neighbor] = (ushort)(depth[parent] + 1); parents[neighbor] = parent; queue.Enqueue(neighbor);
            }
            foreach (int cell in toWater) { int index = Local(cell); if (index >= 0) isTarget[index] = true; }
            foreach (int cell in fromWater) { int index = Local(cell); if (index < 0) continue;
                // Every source shore cell inside the box seeds the search at depth 1 with no
                // parent; seeds are not checked for navigation water.
                parents[index] = -1; depth[index] = 1; queue.Enqueue(index); }
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                // Breadth-first order means the first target dequeued has the fewest cells; if a
                // source shore cell is also a target shore cell, the lane has one cell.
                if (isTarget[index])
                {
                    List<Vector2> points = new List<Vector2> { target };
                    int count = depth[index];
                    while (index >= 0) { points.Add(Map.CellCenter(Global(index))); index = parents[index]; }
                    // The path is built target-first and then reversed, so it runs source anchor,
                    // water cells, target anchor; the target's depth counts the cells on the path.
                    points.Add(source); points.Reverse(); return new SeaLane(points.ToArray(), count);
                }
                // Cells at the cap depth are not expanded, so a lane never exceeds cap cells.
                if (depth[index] >= cap) continue;
                int x = index % width, y = index / width;
                // Only four-way neighbours are used, and the x and y bounds stop the search
                // wrapping across box rows.
                if (x > 0) Visit(index - 1, index); if (x + 1 < width) Visit(index + 1, index);
                if (y > 0) Visit(index - width, index); if (y + 1 < height) Visit(index + width, index);
            }
            return null;
        }
    }
}

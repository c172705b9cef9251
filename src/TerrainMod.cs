/*
 * Maps a province's terrain name to tax, manpower and cavalry multipliers and formats them as one
 * detail line. The three multiplier methods and Describe all read the same static table below.
 */
using System;
using System.Collections.Generic;

namespace RiverOfHistory
{
    /// 群系对省的乘子 — 单一来源：税收、征兵、骑兵三项各取群系表中的乘数；
    /// 未列入表中或没有群系的省一律取 1。
    public static class TerrainMod
    {
        /// <summary>
        /// Example: terrain "Steppe" matches the steppe row despite its case, giving tax 0.85,
        /// manpower 1.10 and cavalry 1.40.
        /// </summary>
        public static float Tax(Province p) => p == null || string.IsNullOrEmpty(p.Terrain) || !Table.TryGetValue(p.Terrain, out var m) ? 1f : m.Tax;
        public static float Manpower(Province p) => p == null || string.IsNullOrEmpty(p.Terrain) || !Table.TryGetValue(p.Terrain, out var m) ? 1f : m.Mp;
        /// <summary>
        /// Describe rates cavalry from this value. A terrain missing from the table still gets a
        /// detail line reading ×1.00 twice and 普通, because 1 lies between 0.7 and 1.15. Mountain
        /// gives ×0.70, ×0.65 and 不利.
        /// </summary>
        public static float Cavalry(Province p) => p == null || string.IsNullOrEmpty(p.Terrain) || !Table.TryGetValue(p.Terrain, out var m) ? 1f : m.Cav;
        /// 省详页地形明细一行（空 = 这省没有地形信息）。报税收与征兵乘子；骑兵 ≥ 1.15 为有利、≤ 0.7 为不利，其余为普通。
        public static string Describe(Province p) => p == null || string.IsNullOrEmpty(p.Terrain) ? "" :
            "税收 ×" + Tax(p).ToString("0.00") + "  征兵 ×" + Manpower(p).ToString("0.00") + "  骑兵 " + (Cavalry(p) >= 1.15f ? "有利" : Cavalry(p) <= 0.7f ? "不利" : "普通");
        /// <summary>
        /// Holds one table row; in this code its fields are set only by the constructor calls in
        /// the table.
        /// </summary>
        private struct M { public float Tax, Mp, Cav; public M(float t, float m, float c) { Tax = t; Mp = m; Cav = c; } }
        // 群系 → (税收, 征兵, 骑兵) 乘子；键不区分大小写。
        private static readonly Dictionary<string, M> Table = new Dictionary<string, M>(StringComparer.OrdinalIgnoreCase)
        {
            { "farmlands",     new M(1.20f, 1.10f, 0.90f) },
            { "grasslands",    new M(1.05f, 1.00f, 1.20f) },
            { "plains",        new M(1.05f, 1.00f, 1.20f) },
            { "steppe",        new M(0.85f, 1.10f, 1.40f) },
            { "savannah",      new M(0.90f, 0.95f, 1.20f) },
            { "drylands",      new M(0.85f, 0.85f, 1.10f) },
            { "hills",         new M(0.90f, 0.95f, 0.80f) },
            { "highlands",     new M(0.80f, 0.90f, 0.70f) },
            { "mountain",      new M(0.70f, 0.65f, 0.50f) },
            { "desert",        new M(0.55f, 0.60f, 1.00f) },
            { "coastal_desert",new M(0.60f, 0.65f, 1.00f) },
            { "forest",        new M(0.90f, 0.90f, 0.70f) },
            { "woods",         new M(0.90f, 0.90f, 0.70f) },
            { "jungle",        new M(0.70f, 0.70f, 0.60f) },
            { "marsh",         new M(0.75f, 0.70f, 0.50f) },
            { "arctic",        new M(0.35f, 0.40f, 0.60f) },
            { "snow",          new M(0.30f, 0.30f, 0.50f) },
            { "impassable",    new M(0.20f, 0.20f, 0.30f) },
            { "pti",           new M(0.20f, 0.20f, 0.30f) },
        };
    }
}

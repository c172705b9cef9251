/*
 * Holds one province's fixed data as plain public fields, with two derived economic values worked
 * out on every read rather than stored; other code reads and writes the fields directly, and
 * nothing here validates them.
 */
namespace RiverOfHistory
{
    /// 一座 省份 — 地图的一格：现实世界轮廓上的一块领土。
    /// 省名、文化、宗教等底层数据都挂在这里。
    public class Province
    {
        public int    Id;
        public string Name = "";          // 英文名
        public string NameZh = "";        // 中文名（报表一律用它）
        public string Continent = "";
        public bool   IsSea;              // 海域（ocean / sea）。
        public int    Cells;              // 占地图格数 — 面积抽象。
        public int    Cx, Cy;             // 质心（基准坐标 1536×768）。
        public bool   IsCoastal;          // 现实海岸省 — 可上港口 / 造船。
        public string OwnerId = "";       // 所属国家。
        public string Culture = "";       // 文化（Culture 枚举字符串）。
        public string CultureFamily = ""; // 文化家族（枚举字符串）。
        public string Religion = "";      // 宗教。
        public string TradeGood = "";     // 史实商品（"" = 这里不产任何贸易货），只做地图标签 / 名录展示。
        public float  BaseTax;            // 税收基数。
        public float  BaseProduction;     // 生产基数。
        public int    BaseManpower;       // 人力基数。
        public string Terrain = "";       // 群系类别（草原 / 沼泽 / 丘陵 / 冻原 …）— 说明文字 + 地形加成表。
        /// <summary>
        /// Example: BaseTax 4 and BaseProduction 3 give Development 7.
        /// </summary>
        public float  Development        => BaseTax + BaseProduction;  // 发展度 — 税 + 产之和；贸易货不算。
        /// <summary>
        /// With BaseTax 4 this gives 0.4; terrain multipliers are not applied here.
        /// </summary>
        public float  TaxValue           => BaseTax * 0.1f;            // 税收值 — 税基 ×0.1。
    }
}

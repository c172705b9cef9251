/*
 * Holds per-era year bounds and converts between displayed years, which skip year zero, and a
 * continuous calendar index.
 */
using System;

namespace RiverOfHistory
{
    public static class StartCalendar
    {
        public static readonly int[] First ={ -3000, -1199, -499, 477, 1454, 1790 },
            Last ={ -1200, -500, 476, 1453, 1789, 1900 },
            Typical ={ -3000, -1000, -221, 800, 1600, 1800 };
        public static string Label(int year) => year < 0 ? "前" + (-year) : year.ToString();
        // 游戏内部没有公元0年；日历索引把前1年和公元1年之间的不存在年份折叠掉。
        public static int Index(int year) => year >= 0 ? year - 1 : year;
        /// <summary>
        /// Inverse of Index: index 0 gives year 1, and index -1 stays year -1.
        /// </summary>
        public static int Year(int index) => index >= 0 ? index + 1 : index;
        /// <summary>
        /// A positive number typed for an era whose last year is negative is read as a BC year, so
        /// 600 becomes -600 before the range check; era must index the arrays.
        /// </summary>
        public static bool Parse(string value, int era, out int year)
        {
            value = (value ?? "").Trim().Replace("公元", "").Replace("前", "-").Replace("年", "");
            if (!int.TryParse(value, out year) || year == 0) return false;
            if (Last[era] < 0 && year > 0) year = -year;
            return year >= First[era] && year <= Last[era];
        }
    }
}

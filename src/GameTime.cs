/*
 * Converts a month counter starting at 3000 BC into year, month and day, skipping year zero and
 * applying Gregorian leap rules. AdvanceMonths and SetDate move whole months, while
 * SetMonthProgress places the day within the current month. ArrivalDate projects a day count
 * forward, and static helpers name eras.
 */
using System;

namespace RiverOfHistory
{
    /// <summary>
    /// 游戏日期(月为单位累加)。起点 公元前3000年。
    /// </summary>
    public class GameTime
    {
        private static readonly int StartYearBC = -3000;

        /// <summary>
        /// 累计月数(0 起)
        /// </summary>
        public long TotalMonths = 0;

        public int Year
        {
            get
            {
                // At 36000 months y is 0, which is shown as year 1, so BC years stay negative and
                // year zero never appears.
                int y = StartYearBC + (int)(TotalMonths / 12);
                // 公历里没有公元0年：BC纪年下 -1 年是公元前1年，0 年不存在
                return y < 0 ? y : y + 1;
            }
        }
        public int MonthIndex => (int)(TotalMonths % 12);
        public int Month => MonthIndex + 1;

        public int YearCE => Year;
        public bool IsBC => Year < 0;

        public double MonthProgress { get; private set; }
        public int DaysInMonth => MonthLength(Year, Month);
        /// <summary>
        /// Progress 0.5 in a 30-day month gives day 16, and the Min caps the day at the month
        /// length.
        /// </summary>
        public int Day => 1 + System.Math.Min(DaysInMonth - 1, (int)(MonthProgress * DaysInMonth + 1e-9));
        public string DisplayDate => (IsBC ? "前" : "") + Math.Abs(Year) + "年" + Month + "月" + Day + "日";

        private static int MonthLength(int year, int month)
        {
            if (month == 2)
            {
                // BC years shift by one before the leap test, so 1 BC and 5 BC count as leap
                // years.
                int leap = year < 0 ? year + 1 : year;
                return leap % 4 == 0 && (leap % 100 != 0 || leap % 400 == 0) ? 29 : 28;
            }
            return month == 4 || month == 6 || month == 9 || month == 11 ? 30 : 31;
        }

        public void SetMonthProgress(double value)
        {
            // NaN becomes 0 and values stay below 1, so Day always stays inside the month.
            MonthProgress = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(0.99999999999, value));
        }

        public string ArrivalDate(double days)
        {
            int year = Year, month = Month;
            // Example: in January with progress 0, a request for 40 days leaves 9 after January's
            // 31, giving 2月10日. The year is printed only when it differs from the current one.
            double remaining = MonthProgress * DaysInMonth + Math.Max(0, days);
            while (remaining + 1e-9 >= MonthLength(year, month))
            {
                remaining -= MonthLength(year, month);
                // Crossing December increments the year and jumps straight from -1 to 1.
                if (++month > 12) { month = 1; if (++year == 0) year = 1; }
            }
            int day = 1 + (int)Math.Max(0, Math.Floor(remaining + 1e-9));
            return (year == Year ? "" : (year < 0 ? "前" : "") + Math.Abs(year) + "年") + month + "月" + day + "日";
        }

        public GameTime() { }

        public void AdvanceMonths(long months)
        {
            // Leaves MonthProgress unchanged, so the day within the month carries over.
            TotalMonths += months;
        }

        /// <summary>
        /// 跳转到指定日期 (年份: 负数=公元前, 正数=公元, 月份 1-12)
        /// </summary>
        public void SetDate(int year, int month)
        {
            if (month < 1) month = 1;
            if (month > 12) month = 12;
            if (year == 0) year = 1;
            // This is the inverse of Year: year 1 gives 36000 months, and dates before 3000 BC
            // clamp to the start.
            long months = ((year > 0 ? year - 1L : year) - StartYearBC) * 12 + (month - 1);
            TotalMonths = months < 0 ? 0 : months;
            MonthProgress = 0;
        }

        // ---------- 时代 ----------
        public static Era EraForYear(int y)
        {
            // Upper bounds are inclusive, so -500 is IronAge and 476 is Classical.
            if (y <= -1200) return Era.Bronze;
            if (y <= -500) return Era.IronAge;
            if (y <= 476) return Era.Classical;
            if (y <= 1453) return Era.Medieval;
            if (y <= 1789) return Era.EarlyModern;
            return Era.Modern;
        }
        public static string EraName(Era e)
        {
            switch (e)
            {
                case Era.Bronze: return "青铜时代";
                case Era.IronAge: return "铁器时代";
                case Era.Classical: return "古典时代";
                case Era.Medieval: return "中世纪";
                case Era.EarlyModern: return "近代早期";
                case Era.Modern: return "近代";
                default: return "未知时代";
            }
        }
        public static string EraSpan(Era e)
        {
            switch (e)
            {
                case Era.Bronze: return "约公元前3000 — 公元前1200";
                case Era.IronAge: return "约公元前1200 — 公元前500";
                case Era.Classical: return "约公元前500 — 公元476";
                case Era.Medieval: return "公元476 — 1453";
                case Era.EarlyModern: return "公元1453 — 1789";
                case Era.Modern: return "公元1789 — 1900";
                default: return "";
            }
        }
        public Era CurrentEra => EraForYear(Year);
        /// <summary>显示年(无 公元0年 问题)</summary>
        public string DisplayYear => IsBC ? ("公元前 " + (-Year) + " 年") : ("公元 " + Year + " 年");
    }
}

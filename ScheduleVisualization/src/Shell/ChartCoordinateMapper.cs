/*
 * Maps times to horizontal pixel positions on a linear scale, both as plain numbers and as CSS
 * calc expressions built on a per-day pixel variable. The constructor fixes the range and pixels
 * per minute, and XOf and TimeAt convert numerically. CssVariables emits the :root value that
 * XExpr, DaysExpr, SpanExpr and ContentWidthExpr multiply by, so rewriting that one variable
 * rescales every emitted position together. Gutters shift positions but carry no time.
 */
using System.Globalization;

namespace ScheduleVisualization.Shell
{
    /// <summary>
    /// 图区内容坐标映射器：时间按分钟线性映射为绝对像素，可选左右留白（留白不含任何时间语义）。
    /// 刻度与区块共用同一坐标系。
    /// </summary>
    internal sealed class ChartCoordinateMapper
    {
        /// <summary>当前缩放下每日像素数（--sv-pd）；刻度/区块/标记单位均消费它的 calc 形式。</summary>
        public const string PxPerDayVar = "--sv-pd";

        /// <summary>同一内容的完整长度值（calc(var(--sv-pd) * 1px)），绝对坐标一律用长度 calc 得出，杜绝 px*变量=无效单元。</summary>
        public const string PxPerDayLengthVar = PxPerDayVar + "x";

        /// <summary>一天 1440 分钟。</summary>
        private const double MinutesPerDay = 1440d;

        private readonly DateTime _rangeStart;
        private readonly DateTime _rangeEnd;
        private readonly double _pxPerMinute;
        private readonly double _contentWidthPx;
        private readonly double _leftGutterPx;
        private readonly double _plotRightGutterPx;

        /// <summary>
        /// Both checks throw ArgumentException. The range must have positive length and the gutters
        /// must leave a positive plot width, so _pxPerMinute is positive and the division in TimeAt
        /// never divides by zero.
        /// </summary>
        public ChartCoordinateMapper(DateTime rangeStart, DateTime rangeEnd, double contentWidthPx, double leftGutterPx = 0d, double rightGutterPx = 0d)
        {
            double totalMinutes = (rangeEnd - rangeStart).TotalMinutes;
            if (totalMinutes <= 0)
            {
                throw new ArgumentException("时间范围必须为正（end > start）", nameof(rangeEnd));
            }
            double plotWidth = contentWidthPx - leftGutterPx - rightGutterPx;
            if (plotWidth <= 0)
            {
                throw new ArgumentException("内容宽度必须大于左右留白之和", nameof(contentWidthPx));
            }
            _rangeStart = rangeStart;
            _rangeEnd = rangeEnd;
            // For 4000 px over 731 days (1,052,640 minutes) this is about 0.0038 px per minute, or
            // about 5.472 px per day.
            _pxPerMinute = plotWidth / totalMinutes;
            _contentWidthPx = contentWidthPx;
            _leftGutterPx = leftGutterPx;
            _plotRightGutterPx = rightGutterPx;
        }

        public double PxPerMinute
        {
            get
            {
                return _pxPerMinute;
            }
        }

        /// <summary>内容总宽（基准缩放像素）。</summary>
        public double ContentWidth
        {
            get
            {
                return _contentWidthPx;
            }
        }

        /// <summary>时间轴区内内容宽度（不含左右留白）。</summary>
        public double PlotWidthPx
        {
            get
            {
                return _contentWidthPx - _leftGutterPx - _plotRightGutterPx;
            }
        }

        /// <summary>图区左缘留白像素（不含任何时间语义）。</summary>
        public double LeftGutterPx
        {
            get
            {
                return _leftGutterPx;
            }
        }

        public DateTime RangeStart
        {
            get
            {
                return _rangeStart;
            }
        }

        /// <summary>每日像素数（基准缩放）。</summary>
        public double PxPerDay
        {
            get
            {
                return _pxPerMinute * MinutesPerDay;
            }
        }

        /// <summary>时间总天数（小数）。</summary>
        public double TotalDays
        {
            get
            {
                return (_rangeEnd - _rangeStart).TotalDays;
            }
        }

        /// <summary>起点起的天数（小数）。</summary>
        public double DaysFromStart(DateTime time)
        {
            return (time - _rangeStart).TotalDays;
        }

        /// <summary>时间点绝对坐标 = 左缘留白 + (t - start) × pxPerMinute；按基准像素算出。</summary>
        public double XOf(DateTime time)
        {
            // Times before RangeStart land left of the gutter because nothing is clamped. With a
            // 20 px gutter and 5.472 px per day, noon on day 10 gives 20 + 10.5 × 5.472 ≈ 77.46.
            return (_leftGutterPx + ((time - _rangeStart).TotalMinutes * _pxPerMinute));
        }

        /// <summary>绝对坐标反推时间。</summary>
        public DateTime TimeAt(double x)
        {
            return _rangeStart.AddMinutes((x - _leftGutterPx) / _pxPerMinute);
        }

        /// <summary>
        /// 标尺 CSS 变量（挂 :root）：每日像素量 --sv-pd 及其长度形式。
        /// 缩放时改写 --sv-pd 即等比伸展整个内容画布。
        /// </summary>
        public string CssVariables()
        {
            // At 5.472 px per day this yields :root{--sv-pd:5.472;--sv-pdx:calc(var(--sv-pd) *
            // 1px)}. --sv-pd stays a unitless number that can be rewritten, and --sv-pdx turns it
            // into a length.
            return ":root{" + PxPerDayVar + ":" + Num(PxPerDay) + ";"
                + PxPerDayLengthVar + ":calc(var(" + PxPerDayVar + ") * 1px)}";
        }

        /// <summary>时间点在标尺内的绝对 x 坐标表达式（各时间轴壳共用此同一套表达式）。</summary>
        public string XExpr(DateTime time)
        {
            // Unlike XOf, this multiplies days by the length variable, so it follows any later
            // rewrite of --sv-pd. At the base value it matches XOf up to the four-decimal rounding
            // of Num, and day 10.5 with a 20 px gutter gives calc(20px + var(--sv-pdx) * 10.5).
            return "calc(" + Num(_leftGutterPx) + "px + var(" + PxPerDayLengthVar + ") * " + Num(DaysFromStart(time)) + ")";
        }

        /// <summary>自起点起若干天（小数）的绝对坐标表达式。</summary>
        public string DaysExpr(double days)
        {
            return "calc(" + Num(_leftGutterPx) + "px + var(" + PxPerDayLengthVar + ") * " + Num(days) + ")";
        }

        /// <summary>时间跨度像素量表达式（供条带/区块/标记等按天跨度定宽的元素）。</summary>
        public string SpanExpr(DateTime from, DateTime to)
        {
            return SpanDaysExpr((to - from).TotalDays);
        }

        public string LeftGutterCss
        {
            get
            {
                return Num(_leftGutterPx) + "px";
            }
        }

        /// <summary>指定天数跨度的像素量表达式。</summary>
        public string SpanDaysExpr(double days)
        {
            return "calc(var(" + PxPerDayLengthVar + ") * " + Num(days) + ")";
        }

        /// <summary>画布总宽表达式（左右留白 + 全程天数伸展量）。</summary>
        public string ContentWidthExpr()
        {
            // Both gutters are added here, so at base scale the result equals ContentWidth, e.g.
            // 0px + 5.472 × 731 ≈ 4000 px.
            return "calc(" + Num(_leftGutterPx + _plotRightGutterPx) + "px + var(" + PxPerDayLengthVar + ") * " + Num(TotalDays) + ")";
        }

        /// <summary>坐标表达式加/减一个固定像素偏移（避免单位不匹配的量纲运算）。</summary>
        public static string Offset(string expr, double offsetPx)
        {
            // A zero offset returns the expression untouched. Otherwise the sign picks + or - and
            // only the magnitude is written, so Offset(e, -3) gives calc(e - 3px) rather than +
            // -3px.
            if (offsetPx == 0d)
            {
                return expr;
            }
            return "calc(" + expr + (offsetPx > 0d ? " + " : " - ") + Num(Math.Abs(offsetPx)) + "px)";
        }

        /// <summary>像素值统一输出：最多 4 位小数，固定区域性。</summary>
        internal static string Num(double value)
        {
            // Invariant culture keeps a dot as the decimal separator in CSS whatever the system
            // locale. The format rounds to four decimals and drops trailing zeros, so 5.47195
            // gives 5.472 and 3.0 gives 3.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}

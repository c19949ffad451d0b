/*
 * Builds the HTML and SVG markup for a schedule chart's time axis: year and month bands, a row of
 * day-number blocks, grid lines and three sample bars. Every horizontal position comes from
 * ChartCoordinateMapper, either as a pixel number from XOf or as a CSS expression from XExpr and
 * SpanExpr, so separately emitted pieces line up. A caller merges the axis ends, month boundaries
 * and day anchors with BuildBlockBorders and passes the result to ScaleRowsHtml, while Css
 * supplies the container-query rules that show or hide day numbers. Two records at the end carry
 * the input and output of a task tooltip.
 */
using System.Globalization;
using System.Text;
using ScheduleAnalysis.Contracts;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Shell;

// 时间轴刻度、网格与演示条的 HTML/SVG 片段；位置由坐标映射器给出。
internal static class ScaleMarkup
{
    // 日号块显示一位/两位数字所需的最小宽度。
    public const double DaySingleDigitWidthPx = 7;
    /// <summary>
    /// Both widths are written into Css() with the format "0", so 7 and 13 become 7px and 13px, and
    /// a fractional value would be rounded in the emitted rule.
    /// </summary>
    public const double DayDoubleDigitWidthPx = 13;
    // 年/月 band 标签两侧预留的空间；宽度不足时标签改为 title 提示。
    public const double BandPaddingPx = 4;

    // 合并轴首末、月界与日锚点，去重后按时间排序，作为日号块的边界。
    public static List<DateTime> BuildBlockBorders(DateTime axisStart, DateTime axisEnd, IReadOnlyList<DateTime> boundaries, IReadOnlyList<DateTime> dayAnchors)
    {
        // Seeding with both axis ends makes the blocks cover the whole axis even when no boundary
        // falls on an end; Distinct drops exact duplicates, so an anchor equal to a month boundary
        // gives one border instead of a zero-width block. With empty lists this yields one block,
        // and if start equals end only one border remains and no block is drawn.
        List<DateTime> borders = [axisStart, axisEnd];
        borders.AddRange(boundaries);
        borders.AddRange(dayAnchors);
        return borders.Distinct().OrderBy(x => x).ToList();
    }

    // 日号块用容器查询：块宽不足以容纳一位/两位数字时隐藏日号。
    public static string Css() =>
        ".scale-row{position:relative;height:21px;border-bottom:1px solid var(--sv-month);}" +
        ".scale-band{position:absolute;top:0;bottom:0;box-sizing:border-box;border-right:1px solid var(--sv-month);font-size:12px;overflow:hidden;white-space:nowrap;color:var(--sv-text);display:flex;align-items:center;justify-content:center;padding:0 2px}" +
        ".block-row{position:relative;height:20px;border-bottom:1px solid var(--sv-month)}" +
        ".block{position:absolute;top:0;bottom:0;box-sizing:border-box;border-right:1px solid var(--sv-grid);font-size:10px;overflow:hidden;white-space:nowrap;color:var(--sv-text);text-align:right;display:flex;align-items:center;justify-content:flex-end;padding:0 3px;container-type:inline-size}" +
        ".block>i{font-style:normal;visibility:hidden}" +
        $"@container (min-width: {DaySingleDigitWidthPx:0}px){{.block.t1>i{{visibility:visible}}}}" +
        $"@container (min-width: {DayDoubleDigitWidthPx:0}px){{.block.t2>i{{visibility:visible}}}}";

    /// <summary>
    /// Rough pixel estimate of 7.5 per digit and 12 per other character: "2024年" gives 4*7.5+12 =
    /// 42, "12月" gives 2*7.5+12 = 27, and an empty label gives 0.
    /// </summary>
    public static double EstimateLabelWidth(string label)
    {
        int digits = label.Count(char.IsDigit);
        return digits * 7.5 + (label.Length - digits) * 12;
    }

    /// <summary>
    /// Rows are emitted in a fixed order of years, months, then day blocks; 8 KB is only the
    /// builder's starting capacity.
    /// </summary>
    public static string ScaleRowsHtml(ChartCoordinateMapper mapper,
        IReadOnlyList<TimeScaleSegment> years, IReadOnlyList<TimeScaleSegment> months, IReadOnlyList<DateTime> blockBorders)
    {
        var sb = new StringBuilder(8 * 1024);
        AppendScaleRow(sb, mapper, years, TimeScaleLayer.Year);
        AppendScaleRow(sb, mapper, months, TimeScaleLayer.Month);
        AppendBlockRow(sb, mapper, blockBorders);
        return sb.ToString();
    }

    private static void AppendScaleRow(StringBuilder sb, ChartCoordinateMapper mapper,
        IReadOnlyList<TimeScaleSegment> segments, TimeScaleLayer layer)
    {
        sb.Append("<div class=\"scale-row\">");
        foreach (var s in segments)
        {
            // The pixel width is used only to decide whether the label fits; the band itself is
            // placed by the CSS expressions. For "12月" the threshold is 27+4 = 31, so a 30px band
            // gets an empty body and the label moves into the title attribute.
            double rawWidth = mapper.XOf(s.EndExclusive) - mapper.XOf(s.Start);
            string label = layer == TimeScaleLayer.Year ? $"{s.Year}年" : $"{s.Month}月";
            bool needsTooltip = rawWidth < EstimateLabelWidth(label) + BandPaddingPx;
            string titleAttr = needsTooltip ? $" title=\"{label}\"" : string.Empty;
            sb.Append("<div class=\"scale-band\" style=\"left:")
              .Append(mapper.XExpr(s.Start)).Append(";width:")
              .Append(mapper.SpanExpr(s.Start, s.EndExclusive)).Append('"')
              .Append(titleAttr)
              .Append('>')
              .Append(needsTooltip ? string.Empty : label)
              .Append("</div>");
        }
        sb.Append("</div>");
    }

    // 相邻边界之间画一个日号块，底色交替；块内数字取右边界的日号，
    // 右边界恰为某月 1 日时改取前一天（上月最后一天）。
    private static void AppendBlockRow(StringBuilder sb, ChartCoordinateMapper mapper, IReadOnlyList<DateTime> borders)
    {
        sb.Append("<div class=\"block-row\">");
        // Runs Count-1 times, so fewer than two borders give an empty row; background alternates
        // by block index, not by date.
        for (int i = 0; i < borders.Count - 1; i++)
        {
            DateTime s = borders[i], e = borders[i + 1];
            string bg = i % 2 == 0 ? "var(--sv-band-a)" : "var(--sv-band-b)";
            // Tier t1 marks one-digit labels and t2 two-digit ones, matching the 7px and 13px
            // container thresholds in Css().
            string label = BlockEndLabel(e).ToString(CultureInfo.InvariantCulture);
            string tier = label.Length == 1 ? "t1" : "t2";
            sb.Append("<div class=\"block ").Append(tier).Append("\" style=\"left:").Append(mapper.XExpr(s))
              .Append(";width:").Append(mapper.SpanExpr(s, e)).Append(";background:").Append(bg).Append("\">")
              .Append("<i>").Append(label).Append("</i>")
              .Append("</div>");
        }
        sb.Append("</div>");
    }

    private static int BlockEndLabel(DateTime rightBoundary)
    {
        // Only the Day part is read, so the time of day is ignored: a border at 2024-03-15 gives
        // 15, and one at 2024-03-01 steps back to 2024-02-29 and gives 29.
        return rightBoundary.Day != 1 ? rightBoundary.Day : rightBoundary.AddDays(-1).Day;
    }

    public static string GridLayerHtml(ChartCoordinateMapper mapper, IReadOnlyList<DateTime> boundaries, IReadOnlyList<DateTime> dayAnchors)
    {
        var sb = new StringBuilder(2 * 1024);
        // All month lines are written before any day anchor, each as a div positioned by the same
        // XExpr used for the scale blocks.
        sb.Append("<div class=\"grid-layer\">");
        foreach (var date in boundaries) AppendLine(sb, mapper, date, "month-line");
        foreach (var date in dayAnchors) AppendLine(sb, mapper, date, "day-anchor");
        sb.Append("</div>");
        return sb.ToString();
    }

    // 演示任务条按百分比定位：百分比 = 坐标 / 内容宽度。
    public static string DemoBarsHtml(ChartCoordinateMapper mapper, DateTime axisStart, DateTime axisEnd)
    {
        // Samples sit at fixed fractions of the span computed in whole ticks: 0 to 1/8, 1/3 to
        // 1/3+1/8, and 5/8 to 3/4, with only the first marked critical.
        long span = (axisEnd - axisStart).Ticks;
        var samples = new[]
        {
            (axisStart, axisStart.AddTicks(span / 8), true),
            (axisStart.AddTicks(span / 3), axisStart.AddTicks(span / 3 + span / 8), false),
            (axisStart.AddTicks(span * 5 / 8), axisStart.AddTicks(span * 3 / 4), false)
        };
        var sb = new StringBuilder(512);
        sb.Append("<div class=\"demo-bars\">");
        foreach (var (start, end, critical) in samples)
        {
            // For example, XOf 250 with ContentWidth 1000 gives "25"; the invariant "0.###" format
            // keeps a dot separator and at most three decimals.
            double left = mapper.XOf(start) / mapper.ContentWidth * 100;
            double width = (mapper.XOf(end) - mapper.XOf(start)) / mapper.ContentWidth * 100;
            sb.Append("<div class=\"bar").Append(critical ? " critical" : string.Empty).Append("\" style=\"left:")
              .Append(left.ToString("0.###", CultureInfo.InvariantCulture))
              .Append("%;width:")
              .Append(width.ToString("0.###", CultureInfo.InvariantCulture))
              .Append("%\"></div>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, ChartCoordinateMapper mapper, DateTime time, string cssClass)
    {
        // Grid lines use the mapper's expression, like the scale blocks and SVG lines, so they
        // stay aligned at any zoom. The title uses yyyy-MM-dd under the current culture.
        sb.Append("<div class=\"").Append(cssClass).Append("\" title=\"").Append(time.ToString("yyyy-MM-dd")).Append("\" style=\"left:")
          .Append(mapper.XExpr(time)).Append("\"></div>");
    }

    // 每条纵线用 transform:translateX(expr) 定位，expr 为坐标映射器给出的 calc() 表达式。
    // axisEnd 非空时额外在日期轴末刻度处画一条与月界相同的加粗线。
    public static void AppendSvgGrid(StringBuilder sb, ChartCoordinateMapper mapper,
        IReadOnlyList<DateTime> boundaries, IReadOnlyList<DateTime> anchors, double height, DateTime? axisEnd = null)
    {
        // Formatted once with the invariant culture so the y2 attribute uses a dot decimal
        // separator under any culture.
        string heightText = height.ToString("0.###", CultureInfo.InvariantCulture);
        foreach (var date in boundaries)
            sb.Append("<line x1=\"0\" y1=\"0\" x2=\"0\" y2=\"").Append(heightText)
              .Append("\" style=\"transform:translateX(").Append(mapper.XExpr(date))
              .Append(")\" stroke=\"var(--sv-month)\" stroke-width=\"2\"/>");
        foreach (var date in anchors)
            sb.Append("<line x1=\"0\" y1=\"0\" x2=\"0\" y2=\"").Append(heightText)
              .Append("\" style=\"transform:translateX(").Append(mapper.XExpr(date))
              .Append(")\" stroke=\"var(--sv-grid)\" stroke-width=\"1\"/>");
        // SVG paints in document order, so the end line, drawn last, covers any anchor line at the
        // same x, and anchors cover month lines.
        if (axisEnd is DateTime end)
            sb.Append("<line x1=\"0\" y1=\"0\" x2=\"0\" y2=\"").Append(heightText)
              .Append("\" style=\"transform:translateX(").Append(mapper.XExpr(end))
              .Append(")\" stroke=\"var(--sv-month)\" stroke-width=\"2\"/>");
    }
}

/// <summary>
/// Bundles what a task tooltip needs: the task, its computed start and finish, the milestone,
/// summary and critical flags, timing, an optional report date and minutes per day.
/// </summary>
internal sealed record TaskTipInput(
    TaskDto Task, DateTime Start, DateTime Finish, bool IsMilestone, bool IsSummary,
    bool IsCritical, TaskTiming Timing, DateTime? ReportDate, int MinutesPerDay);

/// <summary>
/// Being a record struct holding a List, equality compares the Rows list by reference, not by its
/// contents.
/// </summary>
internal readonly record struct TaskTip(string Title, List<(string Label, string Value)> Rows);

/*
 * Draws three overlays on the Gantt chart: dependency links with arrowheads, the data-date line
 * and the progress front. Link and front geometry keeps horizontal positions in days from the axis
 * start. A CSS transform then shifts that by the left gutter and scales it by the px-per-day
 * variable, so every pixel constant is first converted to days through 1/PxPerDay. Row anchors are
 * built once from the layout rows and keyed by task uid, and each dependency is routed between the
 * anchors of its two ends. The progress front runs from the top of the data-date line through the
 * progress point of each ongoing row, then back to the bottom of the line.
 */
using System.Globalization;
using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Gantt;

/// <summary>甘特图的「逻辑连线 / 前锋线 / 数据日期线」渲染。</summary>
internal static partial class GanttHtmlRenderer
{
    // 链接几何：每行任务的完成/开始天数、行中线 Y 与是否里程碑
    private readonly record struct RowAnchor(double DaysEnd, double DaysStart, double CenterY, bool Milestone);

    // 链接几何：单条链接线的起终点坐标
    private readonly record struct LinkSpan(double D1, double Y1, double D2, double Y2, string Class);

    // 标签游标：位置的 calc 表达式 + 对应的像素数值
    private readonly record struct LabelCursor(string Expr, double Num)
    {
        /// <summary>
        /// Moves the calc expression and its numeric twin by the same pixel amount, so the two stay
        /// in step. For example, Num 100 shifted by -8 becomes 92, and Expr gets the same -8px
        /// offset.
        /// </summary>
        public LabelCursor Shift(double px) => new(ChartCoordinateMapper.Offset(Expr, px), Num + px);
    }

    private static void AppendLogicLinks(
        StringBuilder sb, ParsedSchedule schedule,
        GanttLayout layout,
        IReadOnlyDictionary<int, TaskDto> tasksByUid,
        IReadOnlySet<int> criticalUids)
    {
        Dictionary<int, RowAnchor> anchors = BuildRowAnchors(layout);
        // A dependency is drawn only when both its predecessor and its successor have a row in the
        // layout; otherwise it is skipped without output.
        foreach (DependencyDto dep in schedule.Dependencies)
        {
            if (anchors.TryGetValue(dep.PredecessorUid, out RowAnchor p) && anchors.TryGetValue(dep.SuccessorUid, out RowAnchor s))
            {
                AppendOneLink(sb, dep, p, s, criticalUids, layout.Mapper);
            }
        }
    }

    private static Dictionary<int, RowAnchor> BuildRowAnchors(GanttLayout layout)
    {
        double rowH = layout.RowHeightPx;
        var anchors = new Dictionary<int, RowAnchor>();
        for (int i = 0; i < layout.Rows.Count; i++)
        {
            GanttRow row = layout.Rows[i];
            // The Y value is the centre of the row: with rowH 24, row 2 gives 2*24 + 12 = 60. If
            // two rows carry the same TaskUid, the later row replaces the earlier one in the
            // dictionary.
            anchors[row.TaskUid] = new RowAnchor(
                layout.Mapper.DaysFromStart(row.Finish), layout.Mapper.DaysFromStart(row.Start), i * rowH + rowH / 2, row.IsMilestone);
        }
        return anchors;
    }

    private static void AppendOneLink(
        StringBuilder sb, DependencyDto dep, RowAnchor pred, RowAnchor succ, IReadOnlySet<int> criticalUids,
        ChartCoordinateMapper mapper)
    {
        // unit is days per pixel. It turns pixel constants into day offsets: at PxPerDay 4, unit
        // is 0.25, so the 12px milestone tip becomes 3 days.
        double unit = 1d / mapper.PxPerDay;
        // A milestone predecessor has no bar end, so the link starts at the right tip of its
        // diamond. The diamond is drawn from Start, and its tip sits MilestoneRightTipOffsetPx to
        // the right.
        double src = pred.Milestone ? pred.DaysStart + MilestoneRightTipOffsetPx * unit : pred.DaysEnd;
        double srcY = pred.CenterY;
        // 终点退到后续任务开始前 6px，箭头由此指向任务条左缘。
        double dropApproach = succ.DaysStart - TailLeadPx * unit;
        double dstY = succ.CenterY;
        // The link and its arrow are both classed critical when either end is on the critical set.
        string cls = criticalUids.Contains(dep.PredecessorUid) || criticalUids.Contains(dep.SuccessorUid) ? "critical" : string.Empty;
        AppendOrthoPath(sb, new LinkSpan(src, srcY, dropApproach, dstY, cls), mapper);
        // The arrow is drawn in pixels from x 0 to ArrowLengthPx and then translated to
        // dropApproach. Because TailLeadPx and ArrowLengthPx are both 6, the tip lands exactly on
        // the successor's start.
        sb.Append($"<polygon points=\"0,{Num(dstY - ArrowHalfHeightPx)} {Num(ArrowLengthPx)},{Num(dstY)} 0,{Num(dstY + ArrowHalfHeightPx)}\" class=\"arrow {cls}\" style=\"transform:translateX({mapper.DaysExpr(dropApproach)})\"/>");
    }

    private static void AppendOrthoPath(StringBuilder sb, LinkSpan span, ChartCoordinateMapper mapper)
    {
        double unit = 1d / mapper.PxPerDay;
        // Path coordinates are in days. translateX adds the gutter and scaleX multiplies by
        // px-per-day. vector-effect non-scaling-stroke keeps the 1px stroke from being stretched
        // by that scale.
        string style = $"transform:translateX({mapper.LeftGutterCss}) scaleX(var({ChartCoordinateMapper.PxPerDayVar}))";
        string nonScaling = "fill=\"none\" stroke=\"var(--sv-muted)\" stroke-width=\"1\" opacity=\"0.55\" vector-effect=\"non-scaling-stroke\" style=\"" + style + "\"";
        // A three-segment route is used when the target lies more than 4px right of the source:
        // across to the midpoint, vertically to the target row, then across. For example, D1 10
        // and D2 20 at 4px/day give 20 > 11, so the route turns at day 15.
        if (span.D2 > span.D1 + 4 * unit)
        {
            double mid = (span.D1 + span.D2) / 2;
            sb.Append($"<path d=\"M{Num(span.D1)} {Num(span.Y1)} H{Num(mid)} V{Num(span.Y2)} H{Num(span.D2)}\" class=\"link {span.Class}\" {nonScaling}/>");
            return;
        }
        // Otherwise the link detours. It first runs right to whichever is further: 6px past the
        // source or 4px past the target. This keeps it clear of the source end and the arrow.
        double detour = Math.Max(span.D1 + MilestoneHalfSpanPx * unit, span.D2 + ArrowGapAfterDropPx * unit);
        // The return leg runs 14px from the successor's centre on the side facing the source. For
        // example, Y1 12 and Y2 60 give 46. Equal Y values take the lower side.
        double approach = span.Y1 < span.Y2 ? span.Y2 - OverBarApproachPx : span.Y2 + OverBarApproachPx;
        double drop = span.D2 - ArrowGapAfterDropPx * unit;
        sb.Append($"<path d=\"M{Num(span.D1)} {Num(span.Y1)} H{Num(detour)} V{Num(approach)} H{Num(drop)} V{Num(span.Y2)} H{Num(span.D2)}\" class=\"link {span.Class}\" {nonScaling}/>");
    }

    // 数据日期纵线：红色 2px 虚线（6 开 4 关）。
    internal static string DataDateDashArray
        => DataDateDashOnPx.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " "
            + DataDateDashOffPx.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the HTML div line the same dash as the SVG line's "6 4" dasharray. Each 10px period is
    /// coloured for 0–6px and transparent for 6–10px.
    /// </summary>
    private static string DataDateDashGradient
        => "repeating-linear-gradient(to bottom,var(--sv-critical) 0 "
            + DataDateDashOnPx.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "px,transparent "
            + DataDateDashOnPx.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "px "
            + (DataDateDashOnPx + DataDateDashOffPx).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "px)";

    // 时标区内的数据日期纵线：仅在显示前锋线且有数据日期时绘制。
    private static void AppendDataDateMarker(
        StringBuilder sb,
        ChartCoordinateMapper mapper,
        ChartOptions options)
    {
        // Uses the same condition as the progress front in BuildBody, so the time-scale marker and
        // the SVG line appear together.
        if (!options.ShowProgressLine || options.ReportDate == null)
        {
            return;
        }
        // The left edge is moved back by half the 2px width, so the line is centred on the report
        // date.
        string lineLeft = ChartCoordinateMapper.Offset(mapper.XExpr(options.ReportDate.Value), -DataDateLineWidthPx / 2);
        sb.Append("<div class=\"dd-line\" style=\"left:").Append(lineLeft).Append("\"></div>");
    }

    private static void AppendProgressFront(
        StringBuilder sb, ChartCoordinateMapper mapper,
        GanttLayout layout,
        DateTime reportDate,
        IReadOnlyDictionary<int, TaskDto> tasksByUid)
    {
        double svgHeight = layout.Rows.Count * layout.RowHeightPx;
        // SVG 内的数据日期纵线，高度与全部行同高；前锋线从数据日期顶端
        // 经各进行中任务的进度点，回到数据日期底端。
        sb.Append($"<line x1=\"0\" y1=\"0\" x2=\"0\" y2=\"{Num(svgHeight)}\" class=\"data-date\" style=\"transform:translateX({mapper.XExpr(reportDate)})\"/>");

        // The list already starts with the top point. Adding the bottom point means that with no
        // ongoing task there are only 2 points, so no polyline or dots are drawn beyond the dashed
        // line.
        var points = CollectFrontPoints(layout, tasksByUid, reportDate);
        points.Add((reportDate, svgHeight));
        if (points.Count < MinFrontPointCount)
        {
            return;
        }
        AppendFrontPolyline(sb, points, mapper);
        AppendFrontDots(sb, points, mapper);
    }

    private static List<(DateTime Moment, double Y)> CollectFrontPoints(
        GanttLayout layout, IReadOnlyDictionary<int, TaskDto> tasksByUid, DateTime reportDate)
    {
        // The first vertex is the top of the data-date line; CollectFrontPoints keeps row order
        // after it.
        var result = new List<(DateTime Moment, double Y)> { (reportDate, 0) };
        double rowH = layout.RowHeightPx;
        for (int i = 0; i < layout.Rows.Count; i++)
        {
            GanttRow row = layout.Rows[i];
            // Every row's uid must be present in tasksByUid, or the indexer throws
            // KeyNotFoundException.
            TaskDto task = tasksByUid[row.TaskUid];
            if (IsOngoingForFront(row, task, reportDate))
            {
                result.Add((FrontProgressMoment(row), i * rowH + rowH / 2));
            }
        }
        return result;
    }

    /// <summary>
    /// A row counts as ongoing only if it is not a summary or milestone and has an actual start.
    /// That start must be no later than both the planned finish and the report date, and the task
    /// must not be finished by the report date.
    /// </summary>
    private static bool IsOngoingForFront(GanttRow row, TaskDto task, DateTime reportDate)
        => !row.IsSummary && !row.IsMilestone && task.ActualStart.HasValue
           && StartedWithinPlan(row, task, reportDate) && NotYetCompleted(task, reportDate);

    // 实际开始不得晚于计划完成，也不得晚于数据日期。
    private static bool StartedWithinPlan(GanttRow row, TaskDto task, DateTime reportDate)
        => task.ActualStart!.Value <= row.Finish && task.ActualStart.Value <= reportDate;

    // 未实际完成；实际完成超过数据日期则仍按前锋线计入。
    private static bool NotYetCompleted(TaskDto task, DateTime reportDate)
        => task.ActualFinish == null || task.ActualFinish > reportDate;

    /// <summary>
    /// Interpolates across the planned span by percent complete. A 10-day plan at 30% gives Start
    /// plus 3 days. Planned Start is used here, not the actual start.
    /// </summary>
    private static DateTime FrontProgressMoment(GanttRow row)
        => row.Start.AddDays((row.Finish - row.Start).TotalDays * row.PercentComplete / 100d);

    private static void AppendFrontPolyline(
        StringBuilder sb, IReadOnlyList<(DateTime Moment, double Y)> points, ChartCoordinateMapper mapper)
    {
        // Vertices are written in days and then scaled by the same CSS transform as the links, so
        // the polyline follows zoom changes.
        string pts = string.Join(" ", points.Select(p => Num(mapper.DaysFromStart(p.Moment)) + "," + Num(p.Y)));
        sb.Append($"<polyline points=\"{pts}\" class=\"progress-front\" style=\"transform:translateX({mapper.LeftGutterCss}) scaleX(var({ChartCoordinateMapper.PxPerDayVar}))\" vector-effect=\"non-scaling-stroke\"/>");
    }

    private static void AppendFrontDots(StringBuilder sb, IReadOnlyList<(DateTime Moment, double Y)> points, ChartCoordinateMapper mapper)
    {
        // The first and last vertices, the ends of the data-date line, get no dot. Only task
        // progress points are marked, and each dot is placed in pixels through XExpr.
        for (int i = 1; i < points.Count - 1; i++)
        {
            sb.Append($"<circle cx=\"0\" cy=\"{Num(points[i].Y)}\" r=\"{Num(FrontDotRadiusPx)}\" fill=\"var(--sv-milestone)\" stroke=\"var(--sv-panel)\" stroke-width=\"1\" style=\"transform:translateX({mapper.XExpr(points[i].Moment)})\"/>");
        }
    }
}

/*
 * Renders each layout row into the SVG: an optional group separator, an optional odd-row band, a
 * bar or milestone diamond, an actual-progress strip and date and name labels. AppendRows walks
 * the rows with y = i * rowH, and AppendTaskBar works out the bar geometry, fill and tooltip
 * attributes for each one. The progress strip follows actual dates when an actual start exists;
 * otherwise it covers the planned start by percent complete. Labels are placed through LabelCursor
 * values, which pair a CSS calc expression with a numeric pixel estimate. The estimate decides
 * whether a label still fits before ContentWidth.
 */
using System.Globalization;
using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Gantt;

/// <summary>甘特图的「任务条 / 里程碑 / 实际进展标记」渲染。</summary>
internal static partial class GanttHtmlRenderer
{
    // 实际任务状态三态判定（基于 reportDate；无实际开始即为 NotStarted）
    private enum TaskProgressState { NotStarted, Ongoing, Finished }

    private static void AppendActualProgress(
        StringBuilder sb,
        ChartCoordinateMapper mapper,
        TaskDto task, GanttRow row,
        double centerY, double barHeight,
        ChartOptions options)
    {
        // No strip is drawn for summary rows, or when either of the two progress options is off.
        if (row.IsSummary || !options.ShowProgress || !options.ShowActualProgress)
        {
            return;
        }

        // The strip height is barHeight/3, but at least 2px. centerY here holds the bar's top edge
        // as passed in by AppendTaskBar, so the strip sits flush with the bar's bottom. For
        // example, a bar top of 5 with height 14 gives a strip height of 4.667 at Y 14.333, ending
        // at 19.
        double stripHeight = Math.Max(MinStripWidthPx, barHeight / StripHeightDivisor);
        double stripY = centerY + (barHeight - stripHeight) / 2;
        // Points at the id that ShapeAttrs gives the bar ("d" plus uid). That id exists only when
        // a tooltip is emitted, which is why None leaves both out.
        string tipForAttr = options.TooltipKind == TaskTooltipKind.None ? string.Empty : $" data-tipfor=\"d{row.TaskUid}\"";

        // Once an actual start exists, the percent strip is never drawn, even if the actual strip
        // itself is then too short to show.
        if (task.ActualStart.HasValue)
        {
            AppendActualStrip(sb, mapper, task, row, stripY, stripHeight, options, tipForAttr);
            return;
        }

        AppendPercentStrip(sb, mapper, row, stripY, stripHeight, tipForAttr);
    }

    private static void AppendActualStrip(
        StringBuilder sb,
        ChartCoordinateMapper mapper,
        TaskDto task, GanttRow row,
        double stripY, double stripHeight,
        ChartOptions options, string tipForAttr)
    {
        TaskProgressState status = TaskStatusOf(task, row, options.ReportDate);
        if (status != TaskProgressState.Finished && status != TaskProgressState.Ongoing)
        {
            return;
        }

        DateTime stripStart = task.ActualStart!.Value;
        DateTime stripEnd = ActualStripEnd(status, task, row, options.ReportDate);
        // The strip is drawn only when its end lies more than 1px right of its start. For example,
        // if the report date falls before the actual start, the clamped end precedes the start and
        // nothing is drawn.
        if (mapper.XOf(stripEnd) > mapper.XOf(stripStart) + MinStripAdvancePx)
        {
            AppendStripRect(sb, mapper.XExpr(stripStart), mapper.SpanExpr(stripStart, stripEnd), stripY, stripHeight, tipForAttr);
        }
    }

    private static DateTime ActualStripEnd(TaskProgressState status, TaskDto task, GanttRow row, DateTime? reportDate)
    {
        if (status == TaskProgressState.Finished)
        {
            // A finished task has an actual finish by definition of TaskStatusOf, so the strip
            // ends there.
            return task.ActualFinish ?? row.Finish;
        }

        // An ongoing strip ends at the actual start plus the planned duration times percent,
        // clamped to the report date. For example, a start on the 3rd with 10 planned days at 50%
        // gives the 8th; a report date on the 6th cuts it to the 6th.
        DateTime planned = task.ActualStart!.Value
            .AddDays((row.Finish - row.Start).TotalDays * row.PercentComplete / 100d);
        return reportDate.HasValue && reportDate.Value < planned ? reportDate.Value : planned;
    }

    private static void AppendPercentStrip(
        StringBuilder sb, ChartCoordinateMapper mapper,
        GanttRow row,
        double stripY, double stripHeight, string tipForAttr)
    {
        // Zero or negative percent complete draws nothing.
        if (row.PercentComplete <= 0)
        {
            return;
        }
        // A planned span of 8 days at 25% gives a 2-day strip from the planned start.
        double stripDays = (row.Finish - row.Start).TotalDays * row.PercentComplete / 100d;
        AppendStripRect(sb, mapper.XExpr(row.Start), mapper.SpanDaysExpr(stripDays), stripY, stripHeight, tipForAttr);
    }

    private static void AppendStripRect(
        StringBuilder sb, string x, string width, double stripY, double stripHeight, string tipForAttr)
    {
        // CSS max() keeps very short or zero spans visible at 2px. The strip takes the milestone
        // colour.
        sb.Append($"<rect x=\"{x}\" y=\"{Num(stripY)}\" width=\"max({Num(MinStripWidthPx)}px, {width})\" height=\"{Num(stripHeight)}\" fill=\"var(--sv-milestone)\" opacity=\"0.95\" rx=\"1\"{tipForAttr}/>");
    }

    private static void AppendRows(
        StringBuilder sb, GanttLayout layout, ChartOptions options,
        NetworkAnalysisResult analysis,
        IReadOnlyDictionary<int, TaskDto> tasksByUid,
        int minutesPerDay)
    {
        ChartCoordinateMapper mapper = layout.Mapper;
        double rowH = layout.RowHeightPx;
        IReadOnlySet<int> criticalUids = analysis.CriticalUidSet;
        // Odd-indexed rows get the translucent band only when the theme is Work; other themes get
        // no band.
        bool hasRowBands = options.Theme != ThemeKind.Work;
        string contentW = mapper.ContentWidthExpr();

        for (int i = 0; i < layout.Rows.Count; i++)
        {
            GanttRow row = layout.Rows[i];
            double y = i * rowH;
            // A 2px separator is drawn at the top of each row where a group begins. Every group is
            // scanned for every row.
            if (layout.Groups.Any(g => g.StartRowIndex == i))
            {
                sb.Append($"<rect x=\"0\" y=\"{Num(y)}\" width=\"{contentW}\" height=\"2\" fill=\"var(--sv-month)\"/>");
            }
            if (!hasRowBands && i % 2 == 1)
            {
                sb.Append($"<rect x=\"0\" y=\"{Num(y)}\" width=\"{contentW}\" height=\"{Num(rowH)}\" fill=\"var(--sv-band-a)\" opacity=\"0.35\"/>");
            }
            // The bar, strip and labels for a row are appended after its separator and band, so
            // they paint over them.
            AppendTaskBar(sb, mapper, row, tasksByUid, y, rowH, criticalUids, options, analysis, layout.IsHierarchical, minutesPerDay);
        }
    }

    private static void AppendTaskBar(
        StringBuilder sb,
        ChartCoordinateMapper mapper,
        GanttRow row,
        IReadOnlyDictionary<int, TaskDto> tasksByUid, double y,
        double rowHeight, IReadOnlySet<int> criticalUids,
        ChartOptions options, NetworkAnalysisResult analysis,
        bool hierarchical,
        int minutesPerDay)
    {
        string x = mapper.XExpr(row.Start);
        double xNum = mapper.XOf(row.Start);
        double xEndNum = mapper.XOf(row.Finish);
        // Summary bars are 6px tall; other bars keep a 5px margin top and bottom, so a row of 24
        // gives 14. centerY is the bar's top edge, which centres the bar in the row.
        double barHeight = row.IsSummary ? 6 : rowHeight - 10;
        double centerY = y + (rowHeight - barHeight) / 2;
        bool isCritical = criticalUids.Contains(row.TaskUid);
        TaskDto task = tasksByUid[row.TaskUid];

        // The tooltip is built before the shape, because ShapeAttrs needs it to decide whether the
        // shape gets an id.
        string tipAttr = TooltipAttribute(task, row, options, analysis, minutesPerDay);
        string shapeAttrs = ShapeAttrs(row, tipAttr);
        double labelLead = row.IsMilestone ? MilestoneLabelLeadPx : FinishLabelLeadPx;
        // The name cursor starts 16px right of the bar's finish. For a milestone it starts 16px
        // right of the diamond's anchor x.
        LabelCursor nameCursor = NameCursor(mapper, row, x, xNum, xEndNum, labelLead);

        if (row.IsMilestone)
        {
            AppendMilestoneShape(sb, x, y + rowHeight / 2, shapeAttrs);
        }
        else
        {
            AppendBarRect(sb, x, BarWidthExpr(mapper, row), barHeight, centerY, shapeAttrs, BarFill(task, row, isCritical, options), row.IsSummary);
            // The strip is appended after the bar so it is painted on top of it.
            AppendActualProgress(sb, mapper, task, row, centerY, barHeight, options);
        }
        // barCursor sits at the bar's start and is used only for the right-aligned start-date
        // label.
        AppendBarLabels(sb, mapper, row, task, nameCursor, new LabelCursor(x, xNum), y + rowHeight / 2, options, hierarchical);
    }

    private static string ShapeAttrs(GanttRow row, string tipAttr)
        => tipAttr.Length == 0 ? string.Empty : $" id=\"d{row.TaskUid}\"{tipAttr}";

    private static LabelCursor NameCursor(
        ChartCoordinateMapper mapper, GanttRow row, string x, double xNum, double xEndNum, double labelLead)
    {
        string calc = ChartCoordinateMapper.Offset(row.IsMilestone ? x : mapper.XExpr(row.Finish), labelLead);
        return new LabelCursor(calc, (row.IsMilestone ? xNum : xEndNum) + labelLead);
    }

    /// <summary>
    /// Zero-length or very short bars still render 4px wide.
    /// </summary>
    private static string BarWidthExpr(ChartCoordinateMapper mapper, GanttRow row)
        => $"max({Num(MinBarWidthPx)}px, {mapper.SpanExpr(row.Start, row.Finish)})";

    private static void AppendMilestoneShape(StringBuilder sb, string xExpr, double midY, string shapeAttrs)
    {
        string top = Num(midY - MilestoneHalfHeightPx);
        string cy = Num(midY);
        string bot = Num(midY + MilestoneHalfHeightPx);
        string halfSpan = Num(MilestoneHalfSpanPx);
        string rightTip = Num(MilestoneRightTipOffsetPx);
        // The diamond's left tip is at 0, its top and bottom at 6px and its right tip at 12px. It
        // spans 12px by 16px to the right of the start x, and the right tip is the same point
        // AppendOneLink uses as a link source.
        sb.Append($"<polygon points=\"0,{cy} {halfSpan},{top} {rightTip},{cy} {halfSpan},{bot}\" fill=\"var(--sv-milestone)\" style=\"transform:translateX({xExpr})\"{shapeAttrs}/>");
    }

    private static string BarFill(TaskDto task, GanttRow row, bool isCritical, ChartOptions options)
    {
        if (row.IsSummary)
        {
            return "var(--sv-panel)";
        }
        TaskProgressState status = TaskStatusOf(task, row, options.ReportDate);
        // Finished status takes precedence over critical, so a completed critical task is grey.
        // Summary rows always use the panel colour.
        return status == TaskProgressState.Finished ? "var(--sv-grid)"
            : isCritical ? "var(--sv-critical)"
            : "var(--sv-task)";
    }

    private static void AppendBarRect(
        StringBuilder sb, string x, string width, double barHeight, double centerY,
        string tipAttr, string fill, bool isSummary)
    {
        // Summary bars get a task-coloured outline around the panel fill, matching the summary
        // legend swatch.
        string stroke = isSummary ? "var(--sv-task)" : "var(--sv-panel)";
        sb.Append($"<rect x=\"{x}\" y=\"{Num(centerY)}\" width=\"{width}\" height=\"{Num(barHeight)}\" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"1\" rx=\"2\"{tipAttr}/>");
    }

    /// <summary>输出开始日（条左侧）、完成日与名称（条右侧）；右侧空间不足时省略。</summary>
    private static void AppendBarLabels(
        StringBuilder sb,
        ChartCoordinateMapper mapper,
        GanttRow row, TaskDto task,
        LabelCursor nameCursor, LabelCursor barCursor,
        double midY,
        ChartOptions options,
        bool hierarchical)
    {
        // All labels are skipped when the name position plus 20px reaches the content width. For
        // example, 985 + 20 ≥ 1000.
        if (nameCursor.Num + DateLabelLeadPx >= mapper.ContentWidth)
        {
            return;
        }
        // The date labels move the cursor right. The name needs another 40px beyond that cursor,
        // or only the dates are shown.
        LabelCursor afterMetadata = AppendDateLabels(sb, row, options, nameCursor, barCursor, midY);
        if (afterMetadata.Num + NameLabelReservePx >= mapper.ContentWidth)
        {
            return;
        }
        string weight = row.IsSummary ? "font-weight:bold;" : string.Empty;
        // In hierarchical layouts the label is the WBS code label; otherwise it is the task name,
        // with a fixed placeholder for null.
        string label = hierarchical
            ? ScheduleVisualization.Shell.WbsGrouper.CodeLabel(task)
            : (task.Name ?? "(未命名)");
        sb.Append($"<text x=\"0\" y=\"{Num(midY + TextBaselineOffsetPx)}\" font-size=\"12\" style=\"{weight}transform:translateX({afterMetadata.Expr})\">{Html(label)}</text>");
    }

    private static LabelCursor AppendDateLabels(
        StringBuilder sb, GanttRow row,
        ChartOptions options,
        LabelCursor nameCursor,
        LabelCursor barCursor,
        double midY)
    {
        // Milestones and hidden dates return the cursor unchanged, so the name sits at nameCursor.
        if (!options.ShowTaskDates || row.IsMilestone)
        {
            return nameCursor;
        }
        LabelCursor startLabelEndX = barCursor.Shift(-StartLabelOffsetPx);
        // The start label is right-aligned 8px before the bar and is drawn only when more than
        // 50px remain left of that point. A bar at x 70 gives 62 − 50 > 0 and draws the label; a
        // bar at x 50 does not.
        if (startLabelEndX.Num - StartLabelMinSpacePx > 0)
        {
            sb.Append($"<text x=\"0\" y=\"{Num(midY + TextBaselineOffsetPx)}\" class=\"task-date\" text-anchor=\"end\" style=\"transform:translateX({startLabelEndX.Expr})\">{DateLabel(row.Start, row.IsSummary)}</text>");
        }
        string finishLabel = DateLabel(row.Finish, row.IsSummary);
        sb.Append($"<text x=\"0\" y=\"{Num(midY + TextBaselineOffsetPx)}\" class=\"task-date\" style=\"transform:translateX({nameCursor.Expr})\">{finishLabel}</text>");
        // The finish label's width is estimated at 6px per character plus a 6px gap. "MM-dd" gives
        // 36px; a summary's "yyyy-MM-dd" gives 66px.
        return nameCursor.Shift(finishLabel.Length * DateCharWidthPx + DateNameGapPx);
    }

    /// <summary>
    /// Formats with invariant culture and up to 4 decimals, dropping trailing zeros: 2.5 gives
    /// "2.5" and 4.666666 gives "4.6667".
    /// </summary>
    private static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

}

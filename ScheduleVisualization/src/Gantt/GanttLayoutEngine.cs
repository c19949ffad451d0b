using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Gantt;

/// <summary>
/// Pure layout math for the Gantt report: resolved task ranges,
/// WBS row assembly and the axis mapper. Visibility filtering is
/// the view's job; the engine lays out the tasks it is given.
/// </summary>
internal static class GanttLayoutEngine
{
    /// <summary>Fixed page row height (the designed rule).</summary>
    public const double RowHeightPx = 26.0;

    /// <summary>Page pixels per day at 100% zoom (the designed rule).</summary>
    public const double PxPerDay = ChartMetrics.PxPerDay;

    /// <summary>
    /// Zoom percentages outside this range are clamped in ComputeAxis, so 5% lays out as 10% and
    /// 500% as 300%.
    /// </summary>
    public const double MinZoomPercent = ChartMetrics.MinZoomPercent;
    public const double MaxZoomPercent = ChartMetrics.MaxZoomPercent;

    /// <summary>
    /// Page pixels reserved left of the time axis; the mapper receives it as the left inset.
    /// </summary>
    public const double LeftGutterPx = ChartMetrics.LeftGutterPx;

    /// <summary>
    /// Page pixels reserved right of the time axis so end labels have room.
    /// </summary>
    public const double RightGutterPx = ChartMetrics.RightGutterPx;

    public static GanttLayout Build(ParsedSchedule schedule, int wbsLevel, double zoomPercent = 100.0)
    {
        List<TaskDto> ordered = [.. schedule.Tasks];

        Dictionary<int, (DateTime, DateTime)> dated = CollectDatedTasks(ordered);
        // Must run after CollectDatedTasks, because summary roll-ups read the ranges of
        // descendants already collected.
        ExpandUndatedSummaries(ordered, dated);
        // Only tasks with a direct or rolled-up range become rows; undated leaves and summaries
        // with no dated descendants drop out.
        var displayUids = dated.Keys.ToHashSet();

        WbsModel wbs = schedule.Wbs;
        // Stage grouping wins when it applies; otherwise grouping falls back to the WBS at the
        // requested level.
        var groups = WbsGrouper.TryGroupByStages(schedule.Tasks)
            ?? WbsGrouper.Group(schedule.Tasks, wbs, wbsLevel);

        (List<GanttRow> rows, List<GanttGroup> outputGroups) = BuildRows(groups, dated, ordered, displayUids);

        (DateTime axisStart, DateTime axisEnd, ChartCoordinateMapper mapper) =
            ComputeAxis(dated, zoomPercent);

        return new GanttLayout(axisStart, axisEnd, mapper, rows, outputGroups, RowHeightPx, wbs.IsHierarchical);
    }

    /// <summary>Tasks with both dates are plotted directly.</summary>
    private static Dictionary<int, (DateTime, DateTime)> CollectDatedTasks(IReadOnlyList<TaskDto> tasks)
    {
        var dated = new Dictionary<int, (DateTime, DateTime)>();
        foreach (TaskDto task in tasks)
        {
            if (task.Start is { } start && task.Finish is { } finish)
            {
                dated[task.Uid] = (start, finish);
            }
        }

        return dated;
    }

    /// <summary>
    /// Summaries without MSP dates roll up from their own outline
    /// subtree: the span of every descendant that has both dates.
    /// </summary>
    private static void ExpandUndatedSummaries(
        IReadOnlyList<TaskDto> ordered,
        IDictionary<int, (DateTime Start, DateTime Finish)> dated)
    {
        // A single forward pass: a nested undated summary is expanded after its parent, so the
        // parent's span excludes that summary unless its own leaves are dated.
        for (int index = 0; index < ordered.Count; index++)
        {
            TaskDto task = ordered[index];
            if (!task.IsSummary || dated.ContainsKey(task.Uid))
            {
                continue;
            }

            // The subtree is the run of following tasks with a deeper outline level, so the list
            // order must be the outline order.
            var children = CollectOutlineChildren(ordered, index, task.OutlineLevel, dated);
            if (children.Count > 0)
            {
                // Children at 3-5 March and 4-9 March give the summary 3-9 March.
                dated[task.Uid] = (children.Min(c => c.Start), children.Max(c => c.Finish));
            }
        }
    }

    private static List<(DateTime Start, DateTime Finish)> CollectOutlineChildren(
        IReadOnlyList<TaskDto> ordered,
        int startIndex,
        int taskLevel,
        IDictionary<int, (DateTime Start, DateTime Finish)> dated)
    {
        var results = new List<(DateTime, DateTime)>();
        for (int index = startIndex + 1; index < ordered.Count; index++)
        {
            TaskDto task = ordered[index];
            // The first task at the same or a shallower level ends this subtree.
            if (task.OutlineLevel <= taskLevel)
            {
                break;
            }

            if (dated.TryGetValue(task.Uid, out (DateTime, DateTime) range))
            {
                results.Add(range);
            }
        }

        return results;
    }

    /// <summary>
    /// Emits displayable rows group by group and builds the group ranges.
    /// Rows keep the WBS order; display-only summaries are kept as parents
    /// when their subtree has plotted work.
    /// </summary>
    private static (List<GanttRow> Rows, List<GanttGroup> Groups) BuildRows(
        IReadOnlyList<WbsGroup> groups,
        IReadOnlyDictionary<int, (DateTime Start, DateTime Finish)> dated,
        IReadOnlyList<TaskDto> tasks,
        ISet<int> displayUids)
    {
        var tasksByUid = tasks.ToDictionary(t => t.Uid);
        List<GanttRow> rows = [];
        List<GanttGroup> outputGroups = [];

        foreach (WbsGroup group in groups)
        {
            var visibleUids = group.TaskUids.Where(displayUids.Contains).ToList();
            if (visibleUids.Count == 0)
            {
                continue;
            }

            // StartRowIndex is the number of rows already emitted, so group ranges are contiguous
            // and never overlap.
            outputGroups.Add(new GanttGroup(group.Key, group.DisplayName, rows.Count, visibleUids.Count));

            foreach (int uid in visibleUids)
            {
                // Throws on a group uid that is absent from the task list; duplicate task uids
                // make the dictionary build throw.
                TaskDto task = tasksByUid[uid];
                rows.Add(CreateRow(task, dated[uid]));
            }
        }

        return (rows, outputGroups);
    }

    private static GanttRow CreateRow(TaskDto task, (DateTime Start, DateTime Finish) range) =>
        new(
            TaskUid: task.Uid,
            Name: task.Name,
            Start: range.Start,
            Finish: range.Finish,
            IsSummary: task.IsSummary,
            IsMilestone: task.IsMilestone,
            IsCritical: task.IsCritical,
            PercentComplete: task.PercentComplete);

    /// <summary>
    /// The axis spans the displayable data range with margins so
    /// end labels stay visible; the mapper spans the chart width.
    /// </summary>
    private static (DateTime AxisStart, DateTime AxisEnd, ChartCoordinateMapper Mapper) ComputeAxis(
        IReadOnlyDictionary<int, (DateTime Start, DateTime Finish)> dated,
        double zoomPercent)
    {
        double effective = Math.Clamp(zoomPercent, MinZoomPercent, MaxZoomPercent);
        double pxPerDay = PxPerDay * (effective / 100.0);

        // Throws when no task is dated, since Min over an empty sequence has no value.
        DateTime dataStart = dated.Values.Min(v => v.Start);
        DateTime dataEnd = dated.Values.Max(v => v.Finish);

        DateTime axisStart = TimeScaleCalculator.AxisStartBefore(dataStart, pxPerDay);
        DateTime axisEnd = TimeScaleCalculator.AxisEndAfter(dataEnd);

        double days = (axisEnd - axisStart).TotalDays;
        // At 50% zoom (5 px/day) a 100-day axis gives 130 + 200 + 500 = 830 px.
        double totalWidthPx = LeftGutterPx + RightGutterPx + days * pxPerDay;

        var mapper = new ChartCoordinateMapper(axisStart, axisEnd, totalWidthPx, LeftGutterPx, RightGutterPx);

        return (axisStart, axisEnd, mapper);
    }
}

/*
 * Supplies the pieces that depend on task timing: the data-tip attribute filled from the analysis
 * result, the three-state progress status measured against the report date, and the date label
 * text.
 */
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Gantt;

/// <summary>甘特图的「任务提示框 / 任务状态 / 日期文案」。提示框内容由共享
/// <see cref="TaskTipBuilder"/> 统一提供，这里只负责把任务的时间与分析结果喂进去。</summary>
internal static partial class GanttHtmlRenderer
{
    private static string TooltipAttribute(
        TaskDto task, GanttRow row,
        ChartOptions options, NetworkAnalysisResult analysis, int minutesPerDay)
    {
        // This is a linear search over all timings for each row; a task with no timing passes null
        // on to the builder.
        TaskTiming? timing = analysis.Timings.FirstOrDefault(t => t.Uid == row.TaskUid);
        bool isCritical = analysis.CriticalUidSet.Contains(row.TaskUid);
        TaskTip? tip = TaskTipBuilder.Build(
            options.TooltipKind,
            new TaskTipInput(task, row.Start, row.Finish, row.IsMilestone, row.IsSummary, isCritical, timing, options.ReportDate, minutesPerDay));
        // An empty result also suppresses the shape's id and the strip's data-tipfor reference.
        return tip == null ? string.Empty : $" data-tip=\"{TaskTipBuilder.Serialize(tip.Value)}\"";
    }

    private static TaskProgressState TaskStatusOf(TaskDto task, GanttRow row, DateTime? reportDate)
    {
        if (task.ActualStart == null)
        {
            return TaskProgressState.NotStarted;
        }
        // Without a report date, any recorded actual finish counts as finished. With one, a finish
        // after the report date still counts as ongoing.
        DateTime reference = reportDate ?? DateTime.MaxValue;
        bool finished = task.ActualFinish.HasValue && task.ActualFinish.Value <= reference;
        return finished ? TaskProgressState.Finished : TaskProgressState.Ongoing;
    }

    private static string DateLabel(DateTime date, bool isSummary)
        => isSummary ? date.ToString("yyyy-MM-dd") : date.ToString("MM-dd");

}

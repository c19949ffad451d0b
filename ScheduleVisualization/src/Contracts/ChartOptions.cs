/*
 * Defines the chart view selector and the immutable options record sent with each render. The last
 * four parameters have defaults, so callers may leave them out.
 */
namespace ScheduleVisualization.Contracts;

// 当前图表视图。AOA 尚未接入。
public enum ChartViewKind
{
    Gantt,
    Pdm,
    /// <summary>
    /// Aoa can be selected, but rendering it throws NotSupportedException.
    /// </summary>
    Aoa
}

// 工作区对当前图表的显示选项。
public sealed record ChartOptions(
    ThemeKind Theme,
    int WbsGroupLevel,
    bool ShowTimeScale,
    double ZoomPercent,
    bool ShowCriticalPath,
    bool ShowProgress,
    bool ShowProgressLine,
    DateTime? ReportDate,
    ChartViewKind ActiveView,
    bool ShowLogicLinks = true,
    // 任务条是否叠印起止日期。
    bool ShowTaskDates = false,
    // 鼠标停在任务条、逻辑连线任一端上时弹出的说明块详略。
    TaskTooltipKind TooltipKind = TaskTooltipKind.Simple,
    // 任务条上叠印的实际进度填充;关掉即只显示计划进度。
    bool ShowActualProgress = true);

// 任务条上悬停说明块的详略。
public enum TaskTooltipKind
{
    None,
    Simple,
    Detail
}

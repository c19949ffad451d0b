using System.Collections.Generic;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;

namespace ScheduleVisualization.Gantt;

/// <summary>
/// One displayed row of the Gantt chart (the designed <c>GanttRow</c> record).
/// </summary>
internal sealed record GanttRow(
    int TaskUid,
    string Name,
    DateTime Start,
    DateTime Finish,
    bool IsSummary,
    bool IsMilestone,
    bool IsCritical,
    int PercentComplete);

/// <summary>
/// A display group with its row range (the designed <c>GanttGroup</c>).
/// </summary>
internal sealed record GanttGroup(
    string Key,
    string Title,
    int StartRowIndex,
    int RowCount);

/// <summary>
/// The produced layout: axis, mapper, rows, groups and roll-up flag.
/// </summary>
internal sealed record GanttLayout(
    DateTime AxisStart,
    DateTime AxisEnd,
    ChartCoordinateMapper Mapper,
    IReadOnlyList<GanttRow> Rows,
    IReadOnlyList<GanttGroup> Groups,
    double RowHeightPx,
    bool IsHierarchical);

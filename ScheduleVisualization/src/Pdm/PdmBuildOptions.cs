/*
 * Options for building PDM output; the defaults hide actual progress, set no report date and use
 * simple tooltips.
 */
using ScheduleVisualization.Contracts;

namespace ScheduleVisualization.Pdm;

internal readonly record struct PdmSegment(string Text, PdmTone Tone);

internal sealed record PdmBuildOptions(
    bool ShowActualProgress = false,
    DateTime? ReportDate = null,
    TaskTooltipKind TooltipKind = TaskTooltipKind.Simple)
{
    public static PdmBuildOptions Default { get; } = new();
}

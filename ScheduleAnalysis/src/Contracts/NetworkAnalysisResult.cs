/*
 * Result shapes for network analysis: early and late dates with floats for each task, cycle
 * warnings listing the UIDs involved, and the critical UID set with a flag.
 */
namespace ScheduleAnalysis.Contracts;

/// <summary>单任务的时间参数。</summary>
public sealed record TaskTiming(
    int Uid,
    DateTime Es,
    DateTime Ef,
    DateTime Ls,
    DateTime Lf,
    TimeSpan TotalFloat,
    TimeSpan FreeFloat);

/// <summary>逻辑环警告（环中任务的 UID 及提示信息）。</summary>
public sealed record CycleWarning(
    IReadOnlyList<int> TaskUidsInCycle,
    string ChineseMessage);

public sealed record NetworkAnalysisResult(
    IReadOnlySet<int> CriticalUidSet,
    IReadOnlyList<TaskTiming> Timings,
    IReadOnlyList<CycleWarning> CycleWarnings,
    bool ComputedByFallback);

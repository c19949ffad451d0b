namespace SchedulePlan.Contracts;

/// <summary>Serializable-neutral task representation after parsing. Times are already-local DateTimes (no TZ info from MSPDI).</summary>
public sealed record TaskDto(
    int Uid,
    string Id,
    string Name,
    string Wbs,
    string OutlineNumber,
    int OutlineLevel,
    DateTime? Start,
    DateTime? Finish,
    TimeSpan? PlannedDuration,
    DateTime? ActualStart,
    DateTime? ActualFinish,
    TimeSpan? ActualDuration,
    bool IsMilestone,
    bool IsSummary,
    bool IsCritical,
    int PercentComplete,
    TimeSpan? RemainingDuration = null);

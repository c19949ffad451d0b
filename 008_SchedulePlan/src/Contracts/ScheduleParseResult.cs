namespace SchedulePlan.Contracts;

/// <summary>
/// Result of importing one MSPDI XML file.
/// </summary>
public sealed record ScheduleParseResult(
    ScheduleParseStatus Status,
    ParsedSchedule? Schedule,
    IReadOnlyList<ScheduleIssue> Issues,
    string? DetectedEncoding);

/*
 * Pairs a schedule issue kind with its message text.
 */
namespace SchedulePlan.Contracts;

public sealed record ScheduleIssue(ScheduleIssueKind Kind, string ChineseMessage);

/*
 * Immutable project header record; CurrentDate may be null, and MinutesPerDay falls back to
 * ScheduleDefaults when it is omitted.
 */
namespace SchedulePlan.Contracts;

public sealed record ProjectInfoDto(string Name, string Company, DateTime? CurrentDate = null, int MinutesPerDay = ScheduleDefaults.MinutesPerDay);

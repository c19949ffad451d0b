namespace SchedulePlan.Contracts;

/// <summary>
/// Immutable view of one schedule as read from the XML file: the project header, task list,
/// dependency list and whether the file carries critical-task flags.
/// </summary>
public sealed record ParsedSchedule(
    ProjectInfoDto Project,
    IReadOnlyList<TaskDto> Tasks,
    IReadOnlyList<DependencyDto> Dependencies,
    bool FileHasCriticalTask);

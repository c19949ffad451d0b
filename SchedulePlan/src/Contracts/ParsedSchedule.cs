namespace SchedulePlan.Contracts;

/// <summary>Result of a single file parse, ready for merging with an action plan.</summary>
public sealed record ParsedSchedule(
    ProjectInfoDto Project,
    IReadOnlyList<TaskDto> Tasks,
    IReadOnlyList<DependencyDto> Dependencies,
    bool HasSourceCriticalFlag)
{
    /// <summary>
    /// Built lazily on first access and cached; never rebuilt if Tasks changes afterwards.
    /// </summary>
    private WbsModel? _wbs;

    public WbsModel Wbs => _wbs ??= WbsNormalizer.Build(Tasks);
}

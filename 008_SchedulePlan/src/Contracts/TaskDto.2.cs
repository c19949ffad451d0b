namespace SchedulePlan.Contracts;

/// <summary>
/// 规范化任务——形状被所有视图继承（sc:003 C1）。
/// </summary>
public sealed record TaskDto(
    int Uid,
    int Id,
    string? Name,
    string Wbs = "",
    string OutlineNumber = "",
    int OutlineLevel = 0,
    DateTime? Start = null,
    DateTime? Finish = null,
    bool IsMilestone = false,
    bool IsSummary = false,
    bool IsInvalid = false,
    double PercentComplete = 0,
    string Notes = "",
    string Resources = "");

namespace SchedulePlan.Contracts;

/// <summary>
/// 统一的、忠实的解析——该服务的“产品”（sc:002 C1）。原始形状，不为
/// 任一视图缩减（sc:027）。<paramref name="WbsModel"/> 是与其并存的一个视图。
/// </summary>
public sealed record ParsedSchedule(
    ProjectDto Project,
    IReadOnlyList<TaskDto> Tasks,
    IReadOnlyList<DependencyDto> Dependencies,
    WbsModel WbsModel);

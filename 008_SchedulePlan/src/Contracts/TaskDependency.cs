namespace SchedulePlan.Contracts;

/// <summary>
/// Members are listed alphabetically. Code that converts numeric values to this enum has to map
/// them explicitly rather than rely on member order.
/// </summary>
public enum DependencyKind
{
    FinishToFinish,
    FinishToStart,
    StartToFinish,
    StartToStart,
}

/// <summary>
/// 与 <see cref="TaskDto"/> 一同存储——从不扁平化为每任务的单个后继列表（sc:002 V6）。
/// </summary>
public sealed record DependencyDto(
    int PredecessorUid,
    int SuccessorUid,
    DependencyKind Type,
    int LagMinutes);

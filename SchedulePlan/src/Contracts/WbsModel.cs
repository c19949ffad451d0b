namespace SchedulePlan.Contracts;

/// <summary>
/// 由某种解析方法推导出的工作分解之树。各种推导方式共用同一份契约，
/// 所用方式由 <see cref="Source"/> 标明。
/// </summary>
public sealed record WbsModel(
    WbsSource Source,
    bool IsHierarchical,
    int MaxDepth,
    IReadOnlyList<WbsNode> Nodes);

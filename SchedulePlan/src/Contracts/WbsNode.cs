namespace SchedulePlan.Contracts;

/// <summary>
/// WBS 之树上的一个节点。
/// <para>
/// 携带节点在其树中的<b>位置</b>——<see cref="Depth"/>——而非空间坐标（WBS 是拓扑视图）。
/// <see cref="Code"/> 为 null 表示该来源无编号：平铺桶、或该任务本身没有编号。
/// </para>
/// </summary>
public sealed record WbsNode(
    int Uid,
    string? Code,
    int Depth,
    bool IsSummary,
    string? Label);

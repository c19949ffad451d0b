using MediatR;

namespace SchedulePlan.Contracts;

/// <summary>
/// 计划文件导入完成后发布的事件。
/// 任意成功导入都发布；失败态（文件不存在、非 XML、无 Project 根等）不发布。
/// </summary>
/// <param name="FilePath">导入的计划文件完整路径。</param>
/// <param name="ProjectName">计划名称（<c>&lt;Project&gt;/&lt;Name&gt;</c>），缺省为空串。</param>
/// <param name="OpenedAt">本次导入完成的本地时间，由 SchedulePlan 写入。</param>
public sealed record ScheduleOpenedEvent(
    string FilePath,
    string ProjectName,
    DateTime OpenedAt) : INotification;

namespace SchedulePlan.Contracts;

/// <summary>
/// 导入服务契约：在 <c>SchedulePlan.Contracts</c> 中声明、在 <c>SchedulePlan.Application</c> 实现。
/// </summary>
public interface IScheduleImportService
{
    /// <summary>
    /// 把一个 MS Project 计划文件解析为统一的逻辑排程表（日程表）。
    /// 传入实际的本地文件路径——绝不是二进制内容。
    /// </summary>
    ScheduleParseResult Import(string filePath);
}

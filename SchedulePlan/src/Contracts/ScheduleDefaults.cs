namespace SchedulePlan.Contracts;

/// <summary>
/// 契约层缺省常量。置于 Contracts（而非 Infrastructure）以便跨模块消费方
/// 引用统一的「一天 = 几分钟」，不绕道引入反向引用。
/// </summary>
public static class ScheduleDefaults
{
    /// <summary>
    /// 文件无任何日历数据时的缺省工作日长度（分钟）。
    /// </summary>
    public const int MinutesPerDay = 480;
}

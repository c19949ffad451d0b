namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 广告链路时间预算的唯一出处。
/// </summary>
internal static class AdTiming
{
    /// <summary>整条链路的兜底上限，超时按失败退回，浮层保留位置不撑开。</summary>
    internal static readonly TimeSpan CreativeDeadline = TimeSpan.FromSeconds(12);

    /// <summary>等接口的单次上限。</summary>
    internal static readonly TimeSpan ConfigTimeout = CreativeDeadline / 2;

    /// <summary>接口之后到布局入场之间的定局窗口：足够提交内容与成片，
    /// 又不吃掉显示时间。</summary>
    internal static readonly TimeSpan CreativeSettleDelay = CreativeDeadline / 3;

    /// <summary>宿主等就绪回传的兜底上限 = 接口上限 + 整条链路上限。</summary>
    internal static readonly TimeSpan Watchdog = ConfigTimeout + CreativeDeadline;

    /// <summary>单步上限：内核初始化、导航这类容易被新交互抢走话语权的环节，
    /// 超时就地放弃，绝不把整条链路一起拖死。</summary>
    internal static readonly TimeSpan BridgeDeadline = TimeSpan.FromSeconds(5);
}

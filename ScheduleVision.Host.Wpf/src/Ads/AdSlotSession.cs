namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 单次显示的生命周期。
/// 外部每个异步节点之后都要先看一眼 <see cref="Dismissed"/>，关掉就停印——
/// 否则网络慢的那一刻用户已经关了，广告却照样亮出来并发起曝光。
/// </summary>
internal sealed class AdSlotSession
{
    /// <summary>
    /// Once true it never goes back to false. There is no reset.
    /// </summary>
    internal bool Dismissed { get; private set; }

    /// <summary>可重复调用，结果相同。</summary>
    internal void Dismiss() => Dismissed = true;
}

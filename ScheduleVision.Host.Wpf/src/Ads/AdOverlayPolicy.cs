/*
 * Maps an ad slot state to a banner host placement and decides click-through from it. Also sets,
 * clears or tests the transparent bit in an extended-style value; only that bit is changed.
 */
namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 横幅宿主「命中穿透」与「放置」纯逻辑。
/// <para>WS_EX_TRANSPARENT 使命中测试穿透到下方主窗口;<b>命中穿透仅在 Standby 生效</b>,
/// Shown/Removed 不穿透。</para>
/// </summary>
internal static class AdOverlayPolicy
{
    /// <summary>
    /// Failed and Dismissed go to Removed, and every state not listed here falls to Standby.
    /// </summary>
    internal static AdOverlayPlacement PlacementFor(AdSlotState state) => state switch
    {
        AdSlotState.Shown => AdOverlayPlacement.Shown,
        AdSlotState.Failed or AdSlotState.Dismissed => AdOverlayPlacement.Removed,
        _ => AdOverlayPlacement.Standby,
    };

    internal static bool IsClickThrough(AdOverlayPlacement placement) =>
        placement == AdOverlayPlacement.Standby;

    internal static int ClickThroughStyle(int exStyle, bool clickThrough)
    {
        const int wsExTransparent = 0x00000020;
        return clickThrough ? exStyle | wsExTransparent : exStyle & ~wsExTransparent;
    }

    internal static bool HasClickThroughStyle(int exStyle)
    {
        const int wsExTransparent = 0x00000020;
        return (exStyle & wsExTransparent) != 0;
    }
}

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// Client-side rules for the application-level modal ad. The config file may disable or
/// replace a creative, but dimensions and safety buttons stay fixed.
/// </summary>
internal static class AdUnitSpec
{
    /// <summary>
    /// This is the fixed creative size, 300 by 250; the config cannot change it.
    /// </summary>
    internal const int Width = 300;
    internal const int Height = 250;
    internal const string BadgeText = "广告";
    internal const string CloseGlyph = "×";
}

/// <summary>The larger window-sized layout shell around the fixed creative.</summary>
internal static class AdWindowSpec
{
    /// <summary>
    /// The shell is wider than the creative: 375 minus 300 leaves 75 DIP, which is 37.5 on each
    /// side.
    /// </summary>
    internal const double Width = 375.0;
    internal const double Height = 310.0;
    /// <summary>
    /// The ratio 0.125 times 300 gives 37.5, matching each horizontal gutter.
    /// </summary>
    private const double HorizontalGutterRatio = 0.125;
    private const double VerticalGutterRatio = 0.12;
}

/// <summary>Message names posted by the ad page.</summary>
internal static class AdProtocol
{
    /// <summary>
    /// These strings must match what the ad page posts through MessageReceived.
    /// </summary>
    internal const string Ready = "sv-ad-ready";
    internal const string Fail = "sv-ad-fail";
    internal const string Close = "sv-ad-close";
}

/// <summary>Lifecycle state for one ad window.</summary>
internal enum AdSlotState
{
    Idle,
    Fetching,
    Loading,
    Shown,
    Failed,
    Dismissed
}

/// <summary>Where the ad overlay is at any moment.</summary>
internal enum AdOverlayPlacement
{
    Standby,
    Shown,
    Removed
}

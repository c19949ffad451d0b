namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>The published location of the ad config.</summary>
internal static class AdConfigLocation
{
    /// <summary>
    /// This must be an absolute URI; the convenience constructor builds it with UriKind.Absolute.
    /// </summary>
    internal const string Uri = "https://ads.example/assets/ad.config.js";
}

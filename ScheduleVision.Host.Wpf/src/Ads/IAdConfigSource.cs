namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>Supplies the ad creatives to show.</summary>
internal interface IAdConfigSource
{
    /// <summary>
    /// An empty list means there is nothing to show; the HTTP source returns it instead of throwing
    /// on fetch failures.
    /// </summary>
    Task<IReadOnlyList<AdCreative>> FetchAsync(CancellationToken ct);
}

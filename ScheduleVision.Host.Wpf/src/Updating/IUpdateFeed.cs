namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// Supplies the manifest to check against. Returns null when no manifest can be obtained.
/// </summary>
internal interface IUpdateFeed
{
    /// <summary>
    /// Null means no manifest was obtained, not that the build is up to date.
    /// </summary>
    Task<UpdateManifest?> GetLatestAsync(CancellationToken cancellationToken);
}

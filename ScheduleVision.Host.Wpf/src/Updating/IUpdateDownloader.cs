namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// Fetches a manifest's payload. The result names the failure.
/// </summary>
internal interface IUpdateDownloader
{
    /// <summary>
    /// Writes the payload to <paramref name="targetPath"/>.
    /// </summary>
    Task<UpdateDownloadResult> DownloadAsync(
        UpdateManifest manifest, string targetPath, CancellationToken cancellationToken);
}

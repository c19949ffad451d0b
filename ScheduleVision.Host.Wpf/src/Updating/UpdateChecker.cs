namespace ScheduleVision.Host.Wpf.Updating;

// 检查远端：取清单、比版本。只有远端版本更新时才带回清单。
internal sealed class UpdateChecker
{
    private IUpdateFeed feed;

    public UpdateChecker(IUpdateFeed feed)
    {
        this.feed = feed;
    }

    internal async Task<UpdateCheckResult> CheckAsync(string localVersion, CancellationToken cancellationToken)
    {
        var manifest = await feed.GetLatestAsync(cancellationToken);
        if (manifest is null) return new UpdateCheckResult(null, false, null);
        return new UpdateCheckResult(
            UpdateVersion.IsNewer(localVersion, manifest.Version) ? manifest : null, true, manifest.Version);
    }
}

// 一次检查的结果：Manifest 仅在远端更新时非空；ManifestReachable 区分「已是最新」与「清单不可达」。
internal sealed record UpdateCheckResult(UpdateManifest? Manifest, bool ManifestReachable, string? RemoteVersion);

namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// Where one update check left off.
/// </summary>
internal enum UpdateCheckOutcome
{
    /// <summary>No manifest could be obtained.</summary>
    ManifestUnavailable,

    /// <summary>The manifest does not differ from the running build.</summary>
    UpToDate,

    /// <summary>The payload would not arrive.</summary>
    DownloadFailed,

    /// <summary>The payload could not be written locally.</summary>
    DownloadWriteFailed,

    /// <summary>The payload arrived but did not match its manifest.</summary>
    DownloadHashMismatch,

    /// <summary>The hand-off to the installer failed.</summary>
    HandOffFailed,

    /// <summary>The hand-off to the installer succeeded.</summary>
    HandOffSucceeded,

    /// <summary>An unexpected exception escaped the check.</summary>
    UnexpectedError
}

/// <summary>
/// Reports where the update check leaves off.
/// </summary>
internal interface IUpdateTrace
{
    /// <summary>
    /// Records <paramref name="outcome"/> with the local and remote versions, which may be
    /// null or empty when the check failed before a version could be read.
    /// </summary>
    void Record(UpdateCheckOutcome outcome, string? localVersion, string? remoteVersion);
}

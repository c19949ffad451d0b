/*
 * Connects the host to the update types. TryRunUpdaterMode turns command-line arguments into a
 * request and applies it when this process runs as the updater. MarkStartupSucceeded writes the
 * marker and a start event after startup, and TryUpdateInBackgroundAsync checks the manifest,
 * downloads an update and launches it. All of them keep markers, traces and event logs under the
 * same user data root and report the same local version.
 */
using System.Net.Http;
using ScheduleVision.Host.Wpf.Updating;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 最薄的更新接线:把宿主入口翻译成更新程序子命令、确认启动成功、后台检查更新。
/// 更新链实现见 Updating 命名空间。
/// </summary>
internal static class UpdateStartup
{
    private const string ExeExtension = ".exe";

    private static readonly Uri ManifestUri = new("https://www.vendor.example/download/schedulevision/latest.json");
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>可执行文件名 = 程序集名 + .exe。</summary>
    private static string TargetFileName =>
        (typeof(UpdateStartup).Assembly.GetName().Name ?? "ScheduleVision") + ExeExtension;

    internal static bool TryRunUpdaterMode(string[] args, string userDataRoot)
    {
        UpdateRequest request = UpdateCommandLine.Parse(args);
        // A null request means these arguments are not an updater command; returning false tells
        // the caller so.
        if (request is null)
        {
            return false;
        }

        UpdateApplier applier = new(
            replacer: new AtomicFileReplacer(),
            processes: new SystemProcessController(),
            signal: new PollingUpdateSignal(PollInterval),
            userDataRoot: userDataRoot,
            targetFileName: TargetFileName,
            eventLog: new FileUpdateEventLog(userDataRoot));
        applier.Apply(request);
        return true;
    }

    /// <summary>
    /// 确认本次启动顺利(主窗口已构造):写更新标记,并记一条启动事件。
    /// </summary>
    internal static void MarkStartupSucceeded(string userDataRoot)
    {
        UpdateMarker.Write(userDataRoot);
        new FileUpdateEventLog(userDataRoot).Append("启动", $"本机 {LocalVersion}");
    }

    /// <summary>未处理异常钩子用:记一条意外错误。</summary>
    internal static void RecordUnexpectedFailure(string userDataRoot) =>
        new FileUpdateTrace(userDataRoot, ManifestUri.ToString()).Record(
            UpdateCheckOutcome.UnexpectedError,
            LocalVersion,
            remoteVersion: null);

    /// <summary>
    /// One HttpClient with a 15-second timeout serves both the manifest feed and the downloader. It
    /// is disposed when this method returns, so all of its use happens inside the awaited call.
    /// </summary>
    internal static async Task<bool> TryUpdateInBackgroundAsync(string userDataRoot)
    {
        using HttpClient http = new()
        {
            Timeout = HttpTimeout
        };
        UpdateCoordinator coordinator = new(
            checker: new UpdateChecker(new HttpUpdateFeed(http, ManifestUri)),
            downloader: new HttpUpdateDownloader(http),
            launcher: new UpdateLauncher(new AtomicFileReplacer(), new SystemProcessController(), userDataRoot),
            userDataRoot: userDataRoot,
            trace: new FileUpdateTrace(userDataRoot, ManifestUri.ToString()),
            eventLog: new FileUpdateEventLog(userDataRoot));
        // Passes the current executable path, or an empty string when it is unknown, together with
        // the process id.
        return await coordinator.TryUpdateAsync(LocalVersion, Environment.ProcessPath ?? string.Empty, Environment.ProcessId);
    }

    private static string LocalVersion =>
        typeof(UpdateStartup).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
}

/*
 * Runs one background update attempt in a fixed order. It asks the checker for a newer manifest,
 * downloads the package to the versioned updates path, then has the launcher copy the current exe
 * and start the copy as the updater. Each attempt records one summary outcome through trace and
 * per-step lines through eventLog. A failure at any stage stops there and returns false, so the
 * host starts normally.
 */
namespace ScheduleVision.Host.Wpf.Updating;

// 更新总闸（后台一条龙）：检查远端 → 下载安装包 → 落盘到 updates 目录 → 交临时更新器接手。
// 成功交棒返回 true（调用方即退出宿主）；任何环节失败返回 false，宿主这一次就照常启动，不打扰主流程。
// localVersion 与 currentExePath 必须来自同一个运行实例。
internal sealed class UpdateCoordinator
{
    private const string StepCheck = "检查";
    private const string StepDownload = "下载";
    private const string StepHandoff = "交棒";

    private UpdateChecker checker;
    private IUpdateDownloader downloader;
    private UpdateLauncher launcher;
    private string userDataRoot;
    private IUpdateTrace trace;
    // 结构化逐步事件：检查 / 下载 / 交棒 各节点的转折（与汇总的 trace 行互补）。
    private IUpdateEventLog eventLog;

    public UpdateCoordinator(UpdateChecker checker, IUpdateDownloader downloader, UpdateLauncher launcher, string userDataRoot, IUpdateTrace trace, IUpdateEventLog eventLog)
    {
        this.checker = checker;
        this.downloader = downloader;
        this.launcher = launcher;
        this.userDataRoot = userDataRoot;
        this.trace = trace;
        this.eventLog = eventLog;
    }

    internal async Task<bool> TryUpdateAsync(string localVersion, string currentExePath, int currentProcessId, CancellationToken cancellationToken = default)
    {
        // 1. 检查远端清单；分类结果落 trace。
        var check = await checker.CheckAsync(localVersion, cancellationToken);
        // A null manifest means either nothing newer exists or the manifest could not be used;
        // ManifestReachable tells the two apart for the trace outcome.
        if (check.Manifest is null)
        {
            var checkOutcome = check.ManifestReachable ? UpdateCheckOutcome.UpToDate : UpdateCheckOutcome.ManifestUnavailable;
            trace.Record(checkOutcome, localVersion, check.RemoteVersion);
            eventLog.Append(StepCheck, UpdateTraceLine.Describe(checkOutcome) + "（本机 " + localVersion + "）");
            return false;
        }

        var remoteVersion = check.Manifest.Version;
        eventLog.Append(StepCheck, "发现新版本 " + remoteVersion + "（本机 " + localVersion + "）");
        var stagingPath = UpdatePaths.DownloadedExe(userDataRoot, remoteVersion);
        eventLog.Append(StepDownload, "开始 → " + stagingPath);
        var download = await downloader.DownloadAsync(check.Manifest, stagingPath, cancellationToken);
        var downloadedPath = download.Path;
        // A null path is the download-failure signal, and the Failure value then selects the
        // specific trace outcome.
        if (downloadedPath is null)
        {
            var downloadOutcome = OutcomeOf(download.Failure);
            trace.Record(downloadOutcome, localVersion, remoteVersion);
            eventLog.Append(StepDownload, "失败：" + UpdateTraceLine.Describe(downloadOutcome));
            return false;
        }

        eventLog.Append(StepDownload, "完成 → " + downloadedPath);

        // 2. 交棒：复制本机 exe 去当更新器、拉起它、宿主退。复制失败即放弃本次更新。
        var handedOff = launcher.HandOff(currentExePath, new UpdateRequest(currentExePath, downloadedPath, localVersion, currentProcessId));
        trace.Record(handedOff ? UpdateCheckOutcome.HandOffSucceeded : UpdateCheckOutcome.HandOffFailed, localVersion, remoteVersion);
        eventLog.Append(StepHandoff, handedOff ? "成功（宿主退出，临时更新器接手）" : "失败");
        return handedOff;
    }

    // 下载失败原因 → trace 结果枚举（其余一律退回“下载失败”笼统项）。
    private static UpdateCheckOutcome OutcomeOf(UpdateDownloadFailure failure)
    {
        // Network, and also None if it ever arrives here, both map to the generic DownloadFailed.
        return failure switch
        {
            UpdateDownloadFailure.Write => UpdateCheckOutcome.DownloadWriteFailed,
            UpdateDownloadFailure.HashMismatch => UpdateCheckOutcome.DownloadHashMismatch,
            _ => UpdateCheckOutcome.DownloadFailed,
        };
    }
}

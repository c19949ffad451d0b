/*
 * Derives every update-related location from one user data root with Path.Combine, so all callers
 * share one layout. Versioned installers go under updates, versioned backups under backup, and a
 * fixed-name updater exe under updater. The marker, last-check and history files sit directly in
 * the root.
 */
using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 更新体系的路径语言：按用户数据根派生各子路径。
//
// 持久位约定：
// <用户数据根>\updates\ScheduleVision-<版本>.exe、<用户数据根>\backup\、<用户数据根>\updater\、
// 标记 update-applied.marker、<用户数据根>\update-last-check.txt（自动检查的结局记录）。
internal static class UpdatePaths
{
    private const string UpdatesFolderName = "updates";
    private const string BackupFolderName = "backup";
    private const string UpdaterFolderName = "updater";
    private const string UpdaterFileName = "ScheduleVision-updater.exe";
    private const string SuccessMarkerFileName = "update-applied.marker";
    private const string LastCheckFileName = "update-last-check.txt";
    // 逐步事件日志。
    private const string HistoryFileName = "update-history.log";
    // 安装件与备份的文件名都以 "ScheduleVision-" 开头且以 ".exe" 结尾。
    private const string ExeNamePrefix = "ScheduleVision-";
    private const string ExeExtension = ".exe";

    internal static string UpdatesRoot(string userDataRoot)
    {
        return Path.Combine(userDataRoot, UpdatesFolderName);
    }

    internal static string BackupRoot(string userDataRoot)
    {
        return Path.Combine(userDataRoot, BackupFolderName);
    }

    internal static string UpdaterRoot(string userDataRoot)
    {
        return Path.Combine(userDataRoot, UpdaterFolderName);
    }

    internal static string DownloadedExe(string userDataRoot, string version)
    {
        return Path.Combine(UpdatesRoot(userDataRoot), ExeNamePrefix + version + ExeExtension);
    }

    internal static string BackupExe(string userDataRoot, string version)
    {
        // Uses the same naming as DownloadedExe, so a backup and a downloaded installer of one
        // version differ only by folder.
        return Path.Combine(BackupRoot(userDataRoot), ExeNamePrefix + version + ExeExtension);
    }

    internal static string UpdaterExe(string userDataRoot)
    {
        // The file name is fixed, so every hand-off targets the same single updater path.
        return Path.Combine(UpdaterRoot(userDataRoot), UpdaterFileName);
    }

    internal static string SuccessMarker(string userDataRoot)
    {
        return Path.Combine(userDataRoot, SuccessMarkerFileName);
    }

    internal static string LastCheckFile(string userDataRoot)
    {
        return Path.Combine(userDataRoot, LastCheckFileName);
    }

    internal static string HistoryFile(string userDataRoot)
    {
        return Path.Combine(userDataRoot, HistoryFileName);
    }

    // 写入文件前建好父目录。
    internal static void EnsureParentFolder(string filePath)
    {
        // GetDirectoryName yields null or empty for a root or a bare file name, and then nothing
        // is created; CreateDirectory does nothing if the folder already exists.
        var folder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }
}

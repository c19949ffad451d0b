using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 上一次自动检查的结局：覆盖写 update-last-check.txt 一行；写不出不致命，静默跳过。
internal sealed class FileUpdateTrace : IUpdateTrace
{
    private string userDataRoot;
    private string manifestUrl;

    public FileUpdateTrace(string userDataRoot, string manifestUrl)
    {
        this.userDataRoot = userDataRoot;
        this.manifestUrl = manifestUrl;
    }

    public void Record(UpdateCheckOutcome outcome, string? localVersion, string? remoteVersion)
    {
        var path = UpdatePaths.LastCheckFile(userDataRoot);
        try
        {
            UpdatePaths.EnsureParentFolder(path);
            // WriteAllText replaces the file, so only the latest outcome survives. A null local
            // version is written as empty; remoteVersion is passed on as it is, null included.
            File.WriteAllText(path, UpdateTraceLine.Format(outcome, localVersion ?? string.Empty, remoteVersion, DateTimeOffset.Now, manifestUrl) + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 记录写不出不影响启动。
        }
    }
}

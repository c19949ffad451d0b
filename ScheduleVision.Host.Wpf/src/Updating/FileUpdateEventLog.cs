using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 逐步事件日志：每步一行追加到 update-history.log；写不出不致命，静默跳过。
internal sealed class FileUpdateEventLog : IUpdateEventLog
{
    private string userDataRoot;

    public FileUpdateEventLog(string userDataRoot)
    {
        this.userDataRoot = userDataRoot;
    }

    public void Append(string step, string detail)
    {
        var path = UpdatePaths.HistoryFile(userDataRoot);
        try
        {
            UpdatePaths.EnsureParentFolder(path);
            // The file is appended to, never truncated, so history grows across runs, one line per
            // step with a local timestamp.
            File.AppendAllText(path, UpdateEventLine.Format(step, detail, DateTimeOffset.Now) + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 日志写不出不影响启动与更新。
        }
    }
}

using System.IO;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 把进程工作目录收到指定根目录,使按相对路径写盘的内容都落在该根下。
/// </summary>
internal static class HostWorkingDirectory
{
    /// <summary>建目录(可重入)& 把进程 CWD 锚到 <paramref name="root"/>。</summary>
    internal static void RedirectTo(string root)
    {
        // SetCurrentDirectory throws if the directory is missing, so it must be created first.
        Directory.CreateDirectory(root);
        Directory.SetCurrentDirectory(root);
    }
}

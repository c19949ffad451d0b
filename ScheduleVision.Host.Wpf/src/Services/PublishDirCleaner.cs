using System.IO;
using System.Linq;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 清发布目录里空的 log 文件夹。
/// <para>语义:<c>log</c> 目录存在且为空 → 删;不存在或有内容 → 不动。</para>
/// </summary>
internal static class PublishDirCleaner
{
    /// <summary>删 <paramref name="baseDirectory"/> 下的空 log 目录(存在 + 无文件无子目录)。返回是否真删了。</summary>
    internal static bool TryRemoveEmptyLogDirectory(string baseDirectory)
    {
        string logDir = Path.Combine(baseDirectory, "log");
        if (!Directory.Exists(logDir))
        {
            return false;
        }
        // Directory.Delete without recursion throws on a non-empty directory; this check avoids
        // that for the common case.
        if (Directory.EnumerateFileSystemEntries(logDir).Any())
        {
            return false;
        }
        Directory.Delete(logDir);
        return true;
    }
}

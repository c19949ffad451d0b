/*
 * Writes HTML strings to uniquely named files in a temp folder and deletes those older than 24
 * hours; the folder path is resolved, and created if absent, on every access.
 */
using System.Text;

namespace ScheduleVisualization.Infrastructure;

// 暫存 PDM 頁面 temp HTML 管理(保留 24 小時後清除)。
internal static class TempHtmlStore
{
    internal static string? DirectoryPathOverride { get; set; }

    public static string DirectoryPath
    {
        get
        {
            var p = DirectoryPathOverride
                ?? Path.Combine(Path.GetTempPath(), "ScheduleVision");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    public static string Save(string html)
    {
        // The timestamp plus GUID keeps names unique even within one millisecond; the "sv-" prefix
        // and ".html" suffix must stay in line with the pattern ClearExpired scans.
        var name = $"sv-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.html";
        var path = Path.Combine(DirectoryPath, name);
        // UTF-8 無 BOM
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return path;
    }

    public static int ClearExpired()
    {
        var cutoff = DateTime.Now - Retention;
        int deleted = 0;
        foreach (var f in Directory.EnumerateFiles(DirectoryPath, "sv-*.html"))
        {
            // Locked or denied files are skipped and not counted, so the result can be lower than
            // the number of expired files.
            try
            {
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    File.Delete(f);
                    deleted++;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return deleted;
    }
}

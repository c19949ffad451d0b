/*
 * Writes the text "ok" to update-applied.marker in the user data root, creating the folder if
 * needed. Returns true on success and false on an IO or access error; any other exception
 * propagates.
 */
using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 成功落点：把 update-applied.marker 写进用户数据根。
internal static class UpdateMarker
{
    private const string Content = "ok";

    internal static bool Write(string userDataRoot)
    {
        var path = UpdatePaths.SuccessMarker(userDataRoot);
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // WriteAllText replaces any marker that already exists.
            File.WriteAllText(path, Content);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 写不出也不致命，报告失败即可。
            return false;
        }
    }
}

using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 文件替换件：先把新文件写到目标旁边，再一步移到目标上，目标不会出现写了一半的状态。
// IO 与权限错误一律回报 false，不抛出。
internal sealed class AtomicFileReplacer : IFileReplacer
{
    private const string StagedSuffix = ".staged";

    public bool Replace(string sourcePath, string targetPath)
    {
        var stagedPath = targetPath + StagedSuffix;
        if (Try(() =>
            {
                // Copying rather than moving keeps sourcePath intact for a later retry.
                File.Copy(sourcePath, stagedPath, overwrite: true);
                // The staged file sits beside the target, so this move is a rename and never
                // leaves a half-written target.
                File.Move(stagedPath, targetPath, overwrite: true);
            }))
        {
            return true;
        }

        // Reached only on failure; a failed cleanup is ignored.
        Try(() => File.Delete(stagedPath));
        return false;
    }

    public bool TryCopy(string sourcePath, string targetPath)
    {
        return Try(() =>
        {
            UpdatePaths.EnsureParentFolder(targetPath);
            File.Copy(sourcePath, targetPath, overwrite: true);
        });
    }

    public bool Exists(string path)
    {
        return File.Exists(path);
    }

    public bool Delete(string path)
    {
        return Try(() => File.Delete(path));
    }

    /// <summary>
    /// Any other exception type still propagates.
    /// </summary>
    private static bool Try(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

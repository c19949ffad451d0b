namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// Writes a payload over the installation. The live implementation is
/// <see cref="AtomicFileReplacer"/>.
/// </summary>
internal interface IFileReplacer
{
    /// <summary>
    /// Replaces <paramref name="targetPath"/> with <paramref name="sourcePath"/>.
    /// False means the replacement did not happen.
    /// </summary>
    bool Replace(string sourcePath, string targetPath);

    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="targetPath"/>; false when the copy failed.
    /// </summary>
    bool TryCopy(string sourcePath, string targetPath);

    /// <summary>True when <paramref name="path"/> exists.</summary>
    bool Exists(string path);

    /// <summary>Deletes <paramref name="path"/>; false when it could not be deleted.</summary>
    bool Delete(string path);
}

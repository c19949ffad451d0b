namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// Compile-time switches selected by the build configuration.
/// </summary>
internal static class HostBuildFlags
{
    /// <summary>Whether the automatic updater is enabled in this build.</summary>
    internal const bool AutoUpdateEnabled = true;
}

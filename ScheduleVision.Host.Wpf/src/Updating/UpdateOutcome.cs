namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// The user-visible result of an update.
/// </summary>
internal enum UpdateOutcome
{
    /// <summary>The update was applied.</summary>
    Applied,

    /// <summary>The update was rolled back to the previous release.</summary>
    RolledBack,

    /// <summary>The update failed and nothing was applied.</summary>
    Failed
}

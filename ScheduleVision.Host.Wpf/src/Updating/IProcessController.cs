namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// The narrow slice of <c>System.Diagnostics.Process</c> that the install orchestration
/// relies on. The production implementation is <see cref="SystemProcessController"/>.
/// </summary>
internal interface IProcessController
{
    /// <summary>
    /// Blocks until the process with the given id has exited or the timeout elapses.
    /// False means the process did not exit in time (or could not be observed).
    /// </summary>
    bool WaitForExit(int processId, TimeSpan timeout);

    /// <summary>Starts a process; false when it could not be started.</summary>
    bool Start(string fileName, string arguments);
}

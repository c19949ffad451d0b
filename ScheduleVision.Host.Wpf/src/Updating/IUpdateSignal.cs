namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>
/// A signal pulsed after a successful install.
/// </summary>
internal interface IUpdateSignal
{
    /// <summary>
    /// Waits until <paramref name="condition"/> holds or the timeout elapses. False means the
    /// timeout elapsed first.
    /// </summary>
    bool WaitUntil(Func<bool> condition, TimeSpan timeout);
}

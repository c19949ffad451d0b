namespace ScheduleVision.Host.Wpf.Updating;

/// <summary>The log of update steps.</summary>
internal interface IUpdateEventLog
{
    /// <summary>Appends one step with its detail.</summary>
    void Append(string step, string detail);
}

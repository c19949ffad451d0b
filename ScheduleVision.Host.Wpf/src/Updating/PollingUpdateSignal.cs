using System.Diagnostics;

namespace ScheduleVision.Host.Wpf.Updating;

// 轮询式信号：按固定间隔检查条件，直到成立或超时。
internal sealed class PollingUpdateSignal : IUpdateSignal
{
    private TimeSpan interval;

    public PollingUpdateSignal(TimeSpan interval)
    {
        this.interval = interval;
    }

    public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed >= timeout) return false;
            Thread.Sleep(interval);
        }
        return true;
    }
}

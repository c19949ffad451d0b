using System.ComponentModel;
using System.Diagnostics;

namespace ScheduleVision.Host.Wpf.Updating;

// 进程控制件：等指定进程退出（已不在运行即视为已退出）、按参数拉起程序。
internal sealed class SystemProcessController : IProcessController
{
    public bool WaitForExit(int processId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            // 进程号已不在运行。
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    public bool Start(string fileName, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}

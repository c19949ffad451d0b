/*
 * Hands an update off by copying the running exe to the fixed updater path under userDataRoot and
 * starting that copy with the command line from UpdateCommandLine.Build.
 */
namespace ScheduleVision.Host.Wpf.Updating;

// 交棒：把本机 exe 复制为 updater\ScheduleVision-updater.exe，带上更新命令拉起它，随即让位（宿主退出）。
internal sealed class UpdateLauncher
{
    private IFileReplacer replacer;
    private IProcessController processes;
    private string userDataRoot;

    public UpdateLauncher(IFileReplacer replacer, IProcessController processes, string userDataRoot)
    {
        this.replacer = replacer;
        this.processes = processes;
        this.userDataRoot = userDataRoot;
    }

    internal bool HandOff(string currentExePath, UpdateRequest request)
    {
        var updaterPath = UpdatePaths.UpdaterExe(userDataRoot);
        // The copy must succeed first; if it fails, no process is started and false is returned.
        if (!replacer.TryCopy(currentExePath, updaterPath)) return false;
        return processes.Start(updaterPath, UpdateCommandLine.Build(request));
    }
}

using System.IO;

namespace ScheduleVision.Host.Wpf.Updating;

// 临时更新器的一次替换：等宿主退出 → 核对目标文件名 → 备份目标 → 清成功标记 → 新 exe 覆盖目标 →
// 拉起新版 → 等新版写出成功标记。没等到（或没拉起）就把备份换回去再拉起旧版。
// 目标被改动之前停下的一律算失败，目标原样不动。每一步都记入事件日志。
internal sealed class UpdateApplier
{
    private const string StepWait = "等待";
    private const string StepBackup = "备份";
    private const string StepReplace = "替换";
    private const string StepConfirm = "确认";
    private const string StepRollback = "回滚";

    private IFileReplacer replacer;
    private IProcessController processes;
    private IUpdateSignal signal;
    private string userDataRoot;
    private string targetFileName;
    private IUpdateEventLog eventLog;

    // 等宿主进程退出的上限。
    internal TimeSpan ExitTimeout { get; set; } = TimeSpan.FromSeconds(30);

    // 等新版写出成功标记的上限。
    internal TimeSpan ConfirmTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public UpdateApplier(IFileReplacer replacer, IProcessController processes, IUpdateSignal signal, string userDataRoot, string targetFileName, IUpdateEventLog eventLog)
    {
        this.replacer = replacer;
        this.processes = processes;
        this.signal = signal;
        this.userDataRoot = userDataRoot;
        this.targetFileName = targetFileName;
        this.eventLog = eventLog;
    }

    internal UpdateOutcome Apply(UpdateRequest request)
    {
        var target = request.TargetExePath;
        if (!processes.WaitForExit(request.WaitingProcessId, ExitTimeout))
            return Failed(StepWait, "宿主进程 " + request.WaitingProcessId + " 未在时限内退出");
        eventLog.Append(StepWait, "宿主进程 " + request.WaitingProcessId + " 已退出");

        // 只替换本产品自己的 exe：命令行给的目标若不是它，一律拒绝。
        if (!string.Equals(Path.GetFileName(target), targetFileName, StringComparison.OrdinalIgnoreCase))
            return Failed(StepReplace, "目标不是 " + targetFileName + "：" + target);

        var backup = UpdatePaths.BackupExe(userDataRoot, request.OldVersion);
        if (!replacer.TryCopy(target, backup))
            return Failed(StepBackup, "无法备份 " + target);
        eventLog.Append(StepBackup, "完成 → " + backup);

        var marker = UpdatePaths.SuccessMarker(userDataRoot);
        if (!replacer.Delete(marker))
            return Failed(StepConfirm, "无法清除旧的成功标记 " + marker);
        if (!replacer.Replace(request.NewExePath, target))
            return Failed(StepReplace, "无法覆盖 " + target);
        eventLog.Append(StepReplace, "完成 → " + target);

        if (processes.Start(target, string.Empty) && signal.WaitUntil(() => replacer.Exists(marker), ConfirmTimeout))
        {
            eventLog.Append(StepConfirm, "新版本已启动并写出成功标记");
            return UpdateOutcome.Applied;
        }

        eventLog.Append(StepConfirm, "新版本未启动或未写出成功标记");
        return RollBack(target, backup);
    }

    // 备份换回目标并拉起旧版；换不回则如实记为失败。
    private UpdateOutcome RollBack(string target, string backup)
    {
        if (!replacer.Replace(backup, target))
            return Failed(StepRollback, "无法以备份恢复 " + target);
        var restarted = processes.Start(target, string.Empty);
        eventLog.Append(StepRollback, restarted ? "已恢复旧版本并启动" : "已恢复旧版本，启动失败");
        return UpdateOutcome.RolledBack;
    }

    private UpdateOutcome Failed(string step, string detail)
    {
        eventLog.Append(step, "失败：" + detail);
        return UpdateOutcome.Failed;
    }
}

namespace ScheduleVision.Host.Wpf.Updating;

// 交给临时更新器的一次更新命令：要替换的目标 exe、新 exe、当前版本、需等待退出的宿主进程号。
internal sealed record UpdateRequest(string TargetExePath, string NewExePath, string OldVersion, int WaitingProcessId);

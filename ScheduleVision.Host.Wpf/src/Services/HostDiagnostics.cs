/*
 * Takes a case-insensitive set of module file paths loaded in the current process, leaving out
 * paths containing \Windows\. Diff returns the paths in a later snapshot that are absent from an
 * earlier one, which shows the modules loaded between the two calls.
 */
using System.Diagnostics;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 启动期的开发诊断,抽成可测试形态:
/// 已加载的非系统进程模块快照 + 两份快照之间新增的模块(定位谁把未预期的模块拽进了进程)。
/// 路径含 <c>\Windows\</c> 的系统模块不计入。
/// </summary>
internal static class HostDiagnostics
{
    internal static IReadOnlyCollection<string> SnapshotThirdPartyModules() =>
        Process.GetCurrentProcess().Modules
            .Cast<ProcessModule>()
            .Select(m => m.FileName)
            .Where(IsThirdParty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyCollection<string> Diff(
        IReadOnlyCollection<string> before, IReadOnlyCollection<string> after) =>
        after.Where(m => !before.Contains(m, StringComparer.OrdinalIgnoreCase)).ToArray();

    private static bool IsThirdParty(string path) =>
        !path.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase);
}

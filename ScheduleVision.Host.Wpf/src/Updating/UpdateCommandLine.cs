/*
 * Converts an UpdateRequest into the updater's command-line string and back. Build writes the
 * switch, then three quoted text fields, then the unquoted host process id. Parse accepts only
 * that exact five-element argument array and returns null for any deviation instead of throwing.
 */
using System.Globalization;
using System.Text;

namespace ScheduleVision.Host.Wpf.Updating;

// 更新器的命令行编解码。一个启动参数的含义只有一处：宿主构造命令、更新器解析命令，
// 两边调的是同一对方法，开关名与字段顺序都只出现在这里。
internal static class UpdateCommandLine
{
    // 更新器模式的启动开关。
    internal const string Switch = "--sv-apply-update";

    // 固定字段个数：开关之后的四个命令值（目标 exe / 新 exe / 当前版本 / 宿主进程号）。
    private const int FieldCount = 4;

    internal static string Build(UpdateRequest request)
    {
        // The switch comes first because HasExpectedFields requires it at index 0, and the field
        // order here must match the args[1]..args[4] indices that Parse reads.
        var builder = new StringBuilder(Switch);
        // Quoting keeps a path that contains spaces as a single argument when the updater's
        // command line is split into args.
        builder.Append(' ').Append(Quote(request.TargetExePath));
        builder.Append(' ').Append(Quote(request.NewExePath));
        builder.Append(' ').Append(Quote(request.OldVersion));
        builder.Append(' ').Append(request.WaitingProcessId.ToString(CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    internal static UpdateRequest? Parse(string[] args)
    {
        if (!HasExpectedFields(args)) return null;
        var processId = ParseProcessId(args[4]);
        // Field 4 needs no blank check, because ParseProcessId already rejects empty or whitespace
        // input.
        if (processId is null || HasBlankField(args)) return null;
        return new UpdateRequest(args[1], args[2], args[3], processId.Value);
    }

    // 开关必须恰好在第一位、字段个数必须对得上；开关大小写必须精确一致（参数来源是受控的宿主构造）。
    private static bool HasExpectedFields(string[] args)
    {
        return args is not null
            && args.Length == FieldCount + 1
            && string.Equals(args[0], Switch, StringComparison.Ordinal);
    }

    private static bool HasBlankField(string[] args)
    {
        return string.IsNullOrWhiteSpace(args[1]) || string.IsNullOrWhiteSpace(args[2]) || string.IsNullOrWhiteSpace(args[3]);
    }

    // 进程号固定按 InvariantCulture 解析（机器无关）。
    // 进程号只接受纯十进制数字：不许负号、不许空白、不许其它样式。
    private static int? ParseProcessId(string value)
    {
        // "4321" yields 4321, while "-1", " 42", "4,321" or anything above int.MaxValue yields
        // null.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var processId) ? processId : null;
    }

    private static string Quote(string value)
    {
        return "\"" + value + "\"";
    }
}

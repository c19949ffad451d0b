/*
 * Formats one event-log line from an invariant-culture 24-hour timestamp, the step and the detail,
 * joined by " | ".
 */
using System.Globalization;

namespace ScheduleVision.Host.Wpf.Updating;

// 结构化更新事件日志的一行格式：时间戳 | 步骤 | 详情。
internal static class UpdateEventLine
{
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";
    private const string Separator = " | ";

    internal static string Format(string step, string detail, DateTimeOffset now)
    {
        return string.Join(Separator, now.ToString(TimestampFormat, CultureInfo.InvariantCulture), step, detail);
    }
}

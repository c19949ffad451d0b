/*
 * Formats the one-line summary of an automatic check and maps each UpdateCheckOutcome to its
 * display text. Describe is also used by the coordinator's event log, so both logs use the same
 * wording.
 */
using System.Globalization;

namespace ScheduleVision.Host.Wpf.Updating;

// “上一次自动检查做了什么”行的格式化：时间戳 | 本机版本 | 远端版本 | 结果 | 清单地址。
// 结果码 → 结果文的映射集中在 ResultTexts 一处。
internal static class UpdateTraceLine
{
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";
    private const string UnknownVersion = "-";
    private const string UnknownOutcomeText = "未知结果";

    internal static string Format(UpdateCheckOutcome outcome, string localVersion, string? remoteVersion, DateTimeOffset now, string manifestUrl)
    {
        const string separator = " | ";
        var line = new[]
        {
            now.ToString(TimestampFormat, CultureInfo.InvariantCulture),
            "本机 " + localVersion,
            "远端 " + (remoteVersion ?? UnknownVersion),
            "结果：" + Describe(outcome),
            manifestUrl,
        };
        return string.Join(separator, line);
    }

    internal static string Describe(UpdateCheckOutcome outcome)
    {
        // An outcome missing from the table yields 未知结果 instead of throwing.
        return ResultTexts.TryGetValue(outcome, out var text) ? text : UnknownOutcomeText;
    }

    // 结果码 → 结果文映射表。
    private static readonly Dictionary<UpdateCheckOutcome, string> ResultTexts = new()
    {
        [UpdateCheckOutcome.ManifestUnavailable] = "清单不可达",
        [UpdateCheckOutcome.UpToDate] = "已是最新",
        [UpdateCheckOutcome.DownloadFailed] = "下载失败",
        [UpdateCheckOutcome.DownloadWriteFailed] = "下载落盘失败",
        [UpdateCheckOutcome.DownloadHashMismatch] = "下载校验不符",
        [UpdateCheckOutcome.HandOffFailed] = "交棒失败",
        [UpdateCheckOutcome.HandOffSucceeded] = "已交棒更新",
        [UpdateCheckOutcome.UnexpectedError] = "检查异常",
    };
}

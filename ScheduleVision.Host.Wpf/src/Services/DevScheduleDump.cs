/*
 * Renders a parsed schedule, its issues and an optional network analysis into one HTML page,
 * writes it under artifacts/preview below a base directory, and removes earlier pages through
 * PurgeLegacy. BuildHtml emits header, issue list, analysis section, task table and dependency
 * table in that order, and all data text passes through Html escaping. SaveTo derives one stable
 * file name per source path, so a re-export overwrites the same file. WriteOverwrite serializes
 * writes in the process and retries briefly while the file is busy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SchedulePlan.Contracts;
using ScheduleAnalysis.Contracts;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 计划解析结果的开发期检查页:写一份解析快照
/// (任务清单 / 依赖清单 / 检查 / 关键路径时差),用于肉眼核验字段读取。
/// <para>文件名带分类前缀 <c>schedule-dump-</c>,统一落在 <c>artifacts/preview</c>。</para>
/// <para>按当前计划覆盖写:每个源计划对应一份稳定文件名(文件名 + 路径哈希),重导即覆盖。
/// 文件保存在预览目录,可随时删除。</para>
/// </summary>
public static class DevScheduleDump
{
    /// <summary>
    /// The same prefix builds every generated name and the purge pattern, so PurgeLegacy deletes
    /// only pages that SaveTo could have produced.
    /// </summary>
    private const string FileNamePrefix = "schedule-dump-";
    private const string PurgePattern = FileNamePrefix + "*.html";
    private const string ManualFileName = FileNamePrefix + "manual.html";
    private const int MaxSourceStemLength = 40;
    private const string EmptyStemFallback = "source";
    /// <summary>
    /// Four digest bytes become eight hex characters in the file name.
    /// </summary>
    private const int HashByteCount = 4;

    /// <summary>
    /// With 3 attempts and 50 ms between them, a busy file costs about 100 ms of waiting before the
    /// third failure is thrown.
    /// </summary>
    private const int WriteAttempts = 3;
    private const int WriteRetryDelayMs = 50;

    // 全局串行化写入:后台构建可能并发写同一份检查页,
    // 并发写会以"文件占用"异常告终。加锁让并发写依次进行。
    private static readonly object WriteGate = new();

    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// The order must match the cell order in AppendTasksTable: 16 headers for 16 cells per row.
    /// </summary>
    private static readonly string[] HeaderRow =
    {
        "UID", "ID", "名称", "WBS", "大纲号", "层级", "计划开始", "计划完成", "计划工期",
        "实际开始", "实际完成", "实际工期", "里程碑", "摘要", "关键", "进度%",
    };

    /// <summary>
    /// Builds the page in memory with no file access. The 64 KB capacity is only a preallocation.
    /// </summary>
    public static string BuildHtml(
        ParsedSchedule schedule,
        IReadOnlyList<ScheduleIssue> issues,
        NetworkAnalysisResult? analysis = null)
    {
        var sb = new StringBuilder(capacity: 64 * 1024);
        sb.AppendLine("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">")
            .AppendLine("<title>计划视界 · 解析检查页</title>")
            .AppendLine("<style>body{font-family:'Microsoft YaHei',sans-serif;margin:16px;color:#1f2937}")
            .AppendLine("table{border-collapse:collapse;font-size:12px}td,th{border:1px solid #cbd5e1;padding:2px 6px;white-space:nowrap}")
            .AppendLine("th{background:#eef2f7;position:sticky;top:0}.issue{color:#b91c1c}.meta{margin:6px 0}")
            .AppendLine(".critical{background:#fee2e2;font-weight:600}</style></head><body>");

        sb.Append("<h2>").Append(Html(schedule.Project.Name ?? "(未命名项目)")).Append("</h2>");
        sb.Append("<div class=\"meta\">公司：").Append(Html(schedule.Project.Company ?? "-"))
            .Append(" ｜ 任务数：").Append(schedule.Tasks.Count)
            .Append(" ｜ 依赖数：").Append(schedule.Dependencies.Count)
            .Append(" ｜ 源文件关键标记：").Append(schedule.HasSourceCriticalFlag ? "有" : "无")
            .Append("</div>");

        // The issue block appears only when there is at least one issue.
        if (issues.Count > 0)
        {
            sb.Append("<div class=\"meta issue\">容错提示：");
            foreach (var issue in issues)
            {
                sb.Append("<div>· ").Append(Html(issue.ChineseMessage)).Append("</div>");
            }
            sb.Append("</div>");
        }

        // A null analysis leaves out the whole analysis section.
        if (analysis is not null)
        {
            AppendAnalysisSection(sb, schedule, analysis);
        }

        AppendTasksTable(sb, schedule.Tasks);
        AppendDependenciesTable(sb, schedule.Dependencies);

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// 用 BOM-less UTF-8 按计划覆盖写检查页(重导即覆盖同一份文件);返回完整路径。
    /// 文件保存在预览目录(<c>artifacts/preview/schedule-dump-&lt;文件名-哈希&gt;.html</c>)。
    /// </summary>
    public static string SaveTo(
        ParsedSchedule schedule,
        IReadOnlyList<ScheduleIssue> issues,
        string baseDirectory,
        NetworkAnalysisResult? analysis = null,
        string? sourceFilePath = null)
    {
        string previewDir = PreviewDirectory(baseDirectory);
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(previewDir);

        // The same source path always yields the same name, which is what makes a re-export
        // overwrite instead of add a file.
        string path = Path.Combine(previewDir, BuildFileName(sourceFilePath));
        WriteOverwrite(path, BuildHtml(schedule, issues, analysis));
        return path;
    }

    /// <summary>
    /// 清预览目录里的检查页 <c>schedule-dump-*.html</c>。
    /// <para><paramref name="keepFilesWrittenAfterUtc"/> 给定时跳过上次写入在该时刻及之后的文件
    /// —— 即本次会话的产物不被清;跨会话的旧残留照常被清。</para>
    /// </summary>
    public static int PurgeLegacy(string baseDirectory, DateTime? keepFilesWrittenAfterUtc = null)
    {
        // Returns the number of files deleted; a missing preview folder gives 0 and is not
        // created.
        string previewDir = PreviewDirectory(baseDirectory);
        if (!Directory.Exists(previewDir))
        {
            return 0;
        }

        int deleted = 0;
        foreach (string file in Directory.EnumerateFiles(previewDir, PurgePattern))
        {
            // Files whose last write is at or after the cutoff are kept.
            if (IsWrittenAfter(file, keepFilesWrittenAfterUtc))
            {
                continue;
            }

            // Files that cannot be deleted are skipped and not counted.
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 文件被占用或无权限 — 跳过,不因清理失败影响后续流程。
            }
        }

        return deleted;
    }

    private static string PreviewDirectory(string baseDirectory) =>
        Path.Combine(baseDirectory, "artifacts", "preview");

    /// <summary>
    /// Returns true when the file should be kept. A null cutoff keeps nothing, so every matching
    /// file is deleted.
    /// </summary>
    private static bool IsWrittenAfter(string file, DateTime? cutoffUtc)
    {
        if (cutoffUtc is null)
        {
            return false;
        }

        try
        {
            return File.GetLastWriteTimeUtc(file) >= cutoffUtc.Value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 拿不到时间戳时按"本次会话写的"处理:宁可不清,也不误删活跃的检查页。
            return true;
        }
    }

    /// <summary>
    /// 有来源路径时 = <c>schedule-dump-&lt;sanitize(文件名)&gt;-&lt;hash8&gt;.html</c>
    /// (非法文件名字符换 _,截 <see cref="MaxSourceStemLength"/>;hash = 大写完整路径的 UTF-8
    /// SHA256 前 4 字节,小写 hex 8 位),同名文件在不同目录下生成各自独立的检查页。
    /// 无来源路径 → 固定名 schedule-dump-manual.html。
    /// </summary>
    private static string BuildFileName(string? sourceFilePath)
    {
        // Without a source path every save shares the manual page and overwrites it.
        if (string.IsNullOrWhiteSpace(sourceFilePath))
        {
            return ManualFileName;
        }

        // For example, "D:\plans\Site <B>.xml" gives the stem "Site _B_" and the name
        // "schedule-dump-Site _B_-" plus 8 hex characters plus ".html".
        string stem = SanitizeStem(Path.GetFileNameWithoutExtension(sourceFilePath));
        return $"{FileNamePrefix}{stem}-{PathHash8(sourceFilePath)}.html";
    }

    /// <summary>
    /// Invalid file name characters become '_'. Surrounding whitespace and trailing dots and spaces
    /// are removed. An empty result becomes "source", so "..." yields "source". A stem longer than
    /// 40 characters is cut to 40 and trailing dots and spaces are trimmed again, which can shorten
    /// it further.
    /// </summary>
    private static string SanitizeStem(string stem)
    {
        var sb = new StringBuilder(stem.Length);
        foreach (char ch in stem)
        {
            sb.Append(Array.IndexOf(InvalidFileNameChars, ch) >= 0 ? '_' : ch);
        }

        string cleaned = sb.ToString().Trim().TrimEnd('.', ' ');
        if (cleaned.Length == 0)
        {
            return EmptyStemFallback;
        }

        return cleaned.Length > MaxSourceStemLength
            ? cleaned[..MaxSourceStemLength].TrimEnd('.', ' ')
            : cleaned;
    }

    private static string PathHash8(string sourceFilePath)
    {
        // The full path is resolved against the current directory and upper-cased. With the
        // working directory at C:\work, ".\a.xml" and "C:\WORK\A.XML" therefore hash the same.
        string normalized = Path.GetFullPath(sourceFilePath).ToUpperInvariant();
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(digest, 0, HashByteCount).ToLowerInvariant();
    }

    /// <summary>
    /// 覆盖写检查页:全局加锁;遇文件占用(IOException)按固定间隔重试,
    /// 最多 <see cref="WriteAttempts"/> 次,最后一次仍失败则抛出。
    /// </summary>
    private static void WriteOverwrite(string path, string html)
    {
        // One lock covers all writes in the process, even to different paths.
        lock (WriteGate)
        {
            // On attempts 1 and 2 an IOException is caught and followed by a sleep. On attempt 3
            // the filter fails and the exception propagates; other exception types propagate at
            // once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // UTF8Encoding(false) writes no byte order mark.
                    File.WriteAllText(path, html, new UTF8Encoding(false));
                    return;
                }
                catch (IOException) when (attempt < WriteAttempts)
                {
                    Thread.Sleep(WriteRetryDelayMs);
                }
            }
        }
    }

    /// <summary>
    /// The heading says whether timings were computed here or taken from source flags. The timing
    /// table appears only in the computed case, and cycle warnings appear in both.
    /// </summary>
    private static void AppendAnalysisSection(StringBuilder sb, ParsedSchedule schedule, NetworkAnalysisResult analysis)
    {
        sb.Append("<h3>关键路径与时差分析")
            .Append(analysis.ComputedByFallback ? "（自算）" : "（源标记）")
            .Append("</h3>");

        if (analysis.ComputedByFallback)
        {
            AppendFallbackTimingTable(sb, schedule, analysis);
        }
        else
        {
            sb.Append("<div class=\"meta\">已采用源文件关键标记，关键任务 ")
                .Append(analysis.CriticalUidSet.Count)
                .Append(" 个。</div>");
        }

        AppendCycleWarnings(sb, analysis);
    }

    private static void AppendFallbackTimingTable(StringBuilder sb, ParsedSchedule schedule, NetworkAnalysisResult analysis)
    {
        sb.Append("<div class=\"meta\">参与时序任务：").Append(analysis.Timings.Count)
            .Append(" ｜ 关键任务：").Append(analysis.CriticalUidSet.Count)
            .Append("</div>");

        sb.Append("<table><thead><tr><th>UID</th><th>名称</th><th>最早开始</th><th>最早完成</th>")
            .Append("<th>最迟开始</th><th>最迟完成</th><th>总浮时</th><th>自由浮时</th><th>关键</th></tr></thead><tbody>");

        // Task UIDs must be unique, because ToDictionary throws on a duplicate key.
        var names = schedule.Tasks.ToDictionary(t => t.Uid, t => t.Name ?? "(未命名)");
        foreach (var timing in analysis.Timings)
        {
            AppendTimingRow(sb, names, timing, analysis.CriticalUidSet);
        }
        sb.Append("</tbody></table>");
    }

    private static void AppendTimingRow(
        StringBuilder sb,
        IReadOnlyDictionary<int, string> names,
        TaskTiming timing,
        IReadOnlySet<int> criticalUidSet)
    {
        // One lookup drives both the highlighted row class and the check mark cell.
        bool critical = criticalUidSet.Contains(timing.Uid);
        sb.Append("<tr").Append(critical ? " class=\"critical\"" : string.Empty).Append(">")
            .Append(Cell(timing.Uid))
            .Append(Cell(names.GetValueOrDefault(timing.Uid)))
            .Append(Cell(timing.Es)).Append(Cell(timing.Ef))
            .Append(Cell(timing.Ls)).Append(Cell(timing.Lf))
            .Append(Cell(timing.TotalFloat))
            .Append(Cell(timing.FreeFloat))
            .Append(Cell(critical ? "✔" : ""))
            .Append("</tr>");
    }

    private static void AppendCycleWarnings(StringBuilder sb, NetworkAnalysisResult analysis)
    {
        if (analysis.CycleWarnings.Count == 0)
        {
            return;
        }

        sb.Append("<div class=\"meta issue\">循环依赖警告：");
        foreach (var warning in analysis.CycleWarnings)
        {
            sb.Append("<div>· ").Append(Html(warning.ChineseMessage)).Append("</div>");
        }
        sb.Append("</div>");
    }

    private static void AppendTasksTable(StringBuilder sb, IReadOnlyList<TaskDto> tasks)
    {
        // Header texts are constants and are written without escaping.
        sb.Append("<h3>任务清单（").Append(tasks.Count).Append("）</h3><table><thead><tr>");
        foreach (string header in HeaderRow)
        {
            sb.Append("<th>").Append(header).Append("</th>");
        }
        sb.Append("</tr></thead><tbody>");

        foreach (var task in tasks)
        {
            sb.Append("<tr>")
                .Append(Cell(task.Uid)).Append(Cell(task.Id)).Append(Cell(task.Name ?? "(未命名)"))
                .Append(Cell(task.Wbs)).Append(Cell(task.OutlineNumber)).Append(Cell(task.OutlineLevel))
                .Append(Cell(task.Start)).Append(Cell(task.Finish)).Append(Cell(task.PlannedDuration))
                .Append(Cell(task.ActualStart)).Append(Cell(task.ActualFinish)).Append(Cell(task.ActualDuration))
                .Append(Cell(task.IsMilestone ? "里程碑" : ""))
                .Append(Cell(task.IsSummary ? "摘要" : ""))
                .Append(Cell(task.IsCritical ? "✔" : ""))
                .Append(Cell($"{task.PercentComplete}%"))
                .Append("</tr>");
        }

        sb.Append("</tbody></table>");
    }

    private static void AppendDependenciesTable(StringBuilder sb, IReadOnlyList<DependencyDto> dependencies)
    {
        sb.Append("<h3>依赖清单（").Append(dependencies.Count).Append("）</h3><table><thead><tr>")
            .Append("<th>前置 UID</th><th>后置 UID</th><th>类型</th><th>滞后量</th>")
            .Append("</tr></thead><tbody>");

        foreach (var dependency in dependencies)
        {
            sb.Append("<tr>")
                .Append(Cell(dependency.PredecessorUid))
                .Append(Cell(dependency.SuccessorUid))
                .Append(Cell(Describe(dependency.Kind)))
                .Append(Cell(dependency.Lag))
                .Append("</tr>");
        }

        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// Kinds not listed here fall back to the enum's own ToString text.
    /// </summary>
    private static string Describe(DependencyKind kind) => kind switch
    {
        DependencyKind.FinishToStart => "FS 完成-开始",
        DependencyKind.StartToStart => "SS 开始-开始",
        DependencyKind.FinishToFinish => "FF 完成-完成",
        DependencyKind.StartToFinish => "SF 开始-完成",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Null becomes "-", and any other value uses ToString and is then escaped, so "a&lt;b" becomes
    /// "a&amp;lt;b".
    /// </summary>
    private static string Cell(object? value) => "<td>" + Html(value?.ToString() ?? "-") + "</td>";

    /// <summary>
    /// &amp; is replaced first so the entities added afterwards are not escaped twice. Quotes stay
    /// as they are, since the output only goes into element text here. Null gives an empty string.
    /// </summary>
    private static string Html(string text) =>
        text?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") ?? "";
}

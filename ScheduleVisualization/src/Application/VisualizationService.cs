/*
 * Turns a parsed schedule, its network analysis and the display options into chart HTML by picking
 * the Gantt or PDM renderer from the active view. Generate saves that HTML to a temporary store
 * and returns the saved path. ExportPreview writes the same HTML to a caller-chosen directory and
 * returns the full file path.
 */
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Gantt;
using ScheduleVisualization.Infrastructure;
using ScheduleVisualization.Pdm;
using SchedulePlan.Contracts;
using System.Text;

namespace ScheduleVisualization.Application;

// 应用层图表服务。GUI 只依赖它(契约在 Contracts/IVisualizationService.cs),
// 保证界面层不直接接触 DOM 生成。AoA 视图尚未提供。
public sealed class VisualizationService : IVisualizationService
{
    public int MaxGroupLevel(ParsedSchedule schedule) => schedule.Wbs.MaxDepth;

    public string PageBackgroundColor(ThemeKind kind) => Shell.ThemeCatalog.For(kind).PageBackground;

    public GeneratedChart Generate(ParsedSchedule schedule, NetworkAnalysisResult analysis, ChartOptions options)
    {
        // Expired entries are cleared before each save, so every Generate call also prunes the
        // temporary store.
        TempHtmlStore.ClearExpired();
        var path = TempHtmlStore.Save(BuildHtml(schedule, analysis, options));
        return new GeneratedChart(path);
    }

    public string ExportPreview(
        ParsedSchedule schedule,
        NetworkAnalysisResult analysis,
        ChartOptions options,
        string targetDirectory)
    {
        var html = BuildHtml(schedule, analysis, options);
        Directory.CreateDirectory(targetDirectory);
        // The name uses local time to the second, and File.WriteAllText replaces an existing file,
        // so two exports to one directory within the same second keep only the later one.
        var name = $"schedule-preview-{DateTime.Now:yyyyMMdd-HHmmss}.html";
        var target = Path.Combine(targetDirectory, name);
        // The HTML is written as UTF-8 without a byte-order mark.
        File.WriteAllText(target, html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return target;
    }

    /// <summary>
    /// Both Generate and ExportPreview go through this switch, so the Aoa view, or any undefined
    /// enum value, throws before any file is written.
    /// </summary>
    private static string BuildHtml(ParsedSchedule schedule, NetworkAnalysisResult analysis, ChartOptions options)
        => options.ActiveView switch
        {
            ChartViewKind.Gantt => GanttHtmlRenderer.BuildHtml(schedule, analysis, options),
            ChartViewKind.Pdm => PdmHtmlRenderer.BuildHtml(schedule, analysis, options),
            ChartViewKind.Aoa => throw new NotSupportedException("AOA 视图自 M6 里程碑提供"),
            _ => throw new ArgumentOutOfRangeException(nameof(options))
        };
}

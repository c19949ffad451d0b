using ScheduleAnalysis.Contracts;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Contracts;

// 应用层图表服务:GUI 只依赖这些方法,其背后的图表 HTML 生成
// 不应以其他形式再出现在界面层。导出只接收同一份解析结果加当前显示选项。
public interface IVisualizationService
{
    // 当前 WBS 层数,驱动 WBS 汇总分组下拉的目标区间
    int MaxGroupLevel(ParsedSchedule schedule);

    // 主题对应的页面背景色
    string PageBackgroundColor(ThemeKind kind);

    /// <summary>
    /// Writes a temporary HTML file and returns its path; older temp files may be purged on each
    /// call.
    /// </summary>
    GeneratedChart Generate(
        ParsedSchedule schedule,
        NetworkAnalysisResult analysis,
        ChartOptions options);

    // 将当前显示状态渲染为独立 HTML 文件,返回写入后的路径
    string ExportPreview(
        ParsedSchedule schedule,
        NetworkAnalysisResult analysis,
        ChartOptions options,
        string targetDirectory);
}

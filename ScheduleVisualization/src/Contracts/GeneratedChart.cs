namespace ScheduleVisualization.Contracts;

// 生成结果:写入文件后由嵌入式窗口导航打开。
public sealed record GeneratedChart(string HtmlFilePath);

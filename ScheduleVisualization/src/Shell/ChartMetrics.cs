/*
 * Fixed chart sizes: pixels per day, the allowed zoom percent range, gutter widths, and the year,
 * month and day time-scale layers.
 */
namespace ScheduleVisualization.Shell;

// 图表的尺寸与缩放常量。
internal static class ChartMetrics
{
    public const double PxPerDay = 10d;
    public const double MinZoomPercent = 10d;
    public const double MaxZoomPercent = 300d;
    public const double LeftGutterPx = 130d;
    public const double RightGutterPx = 200d;
}

// 时间刻度的层级。
internal enum TimeScaleLayer
{
    Year,
    Month,
    Day
}

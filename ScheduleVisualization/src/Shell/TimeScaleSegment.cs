namespace ScheduleVisualization.Shell;

/// <summary>时间梯度尺的一个颜色分段（落在某年 / 某月之内）。<see cref="Layer"/> 区分年层 / 月层。</summary>
/// <param name="Layer">所属层（年 / 月）。</param>
/// <param name="Year">所属年份。</param>
/// <param name="Month">所属月份。</param>
/// <param name="Start">分段起点（含）。</param>
/// <param name="EndExclusive">分段终点（不含）。</param>
internal sealed record TimeScaleSegment(
    TimeScaleLayer Layer,
    int Year,
    int Month,
    DateTime Start,
    DateTime EndExclusive);

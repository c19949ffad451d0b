/*
 * Two chart themes, each mapped to a page background colour.
 */
namespace ScheduleVisualization.Contracts;

// 图表主题。
public enum ThemeKind
{
    Dashboard,
    Work
}

/*
 * Renders a standalone calibration page with year, month and day-block scale rows above a single
 * canvas spanning the whole schedule. The canvas carries month and day-anchor grid lines and demo
 * bars for checking alignment by eye. Render widens the dated tasks' range to whole years, then
 * builds one ChartCoordinateMapper and all scale lists from the same bounds. BuildCss and
 * BuildBody both read that mapper, so every CSS variable and position expression shares one
 * coordinate system.
 */
using System.Text;

using SchedulePlan.Contracts;

using ScheduleVisualization.Contracts;

namespace ScheduleVisualization.Shell
{
    /// <summary>
    /// 标尺校准页渲染器：年行、月行与日刻度行上下排列、共用一组坐标表达式同框对齐的时间标尺
    /// 与一个覆盖全程的内容画布，画布上铺满月界与日刻度锚点网格线，用演示条视觉核对标尺对齐。
    /// 复用 ScaleMarkup 统一标尺 DOM 与 CSS，复用 ChartCoordinateMapper，确保与真实图表绝对坐标同构。
    /// </summary>
    internal static class CalibrationPageRenderer
    {
        /// <summary>画布总宽（基准像素）。</summary>
        private const double ContentWidthPx = 4000d;

        /// <summary>渲染完整的标尺校准页 HTML。</summary>
        /// <param name="schedule">解析好的 P6 计划。</param>
        /// <param name="themeKind">主题。</param>
        public static string Render(ParsedSchedule schedule, ThemeKind themeKind = ThemeKind.Dashboard)
        {
            // Only tasks with both Start and Finish set count, and a task missing either is
            // dropped, so the axis comes solely from fully dated tasks.
            List<(DateTime Start, DateTime Finish)> datedTasks = schedule.Tasks
                .Where(t => t.Start.HasValue && t.Finish.HasValue)
                .Select(t => (Start: t.Start!.Value, Finish: t.Finish!.Value))
                .ToList();

            // Min and Max below throw on an empty list, so an empty result returns a short message
            // page with theme variables but no scale or script.
            if (datedTasks.Count == 0)
            {
                return HtmlShellBuilder.Build(
                    "标尺校准页（无数据）",
                    ThemeCatalog.ToCssVariables(ThemeCatalog.For(themeKind)),
                    "<h2>标尺校准页</h2><p>计划中没有任何带日期的任务，无法渲染时间标尺。</p>",
                    string.Empty);
            }

            DateTime rawStart = datedTasks.Min(d => d.Start);
            DateTime rawEnd = datedTasks.Max(d => d.Finish);
            // The axis covers whole years, from January 1 of the earliest start year to the day
            // after December 31 of the latest finish year, so axisEnd is exclusive. Tasks from
            // 2023-03-15 to 2024-06-10 give 2023-01-01 to 2025-01-01, which is 731 days.
            DateTime axisStart = new(rawStart.Year, 1, 1);
            DateTime axisEndInclusive = new(rawEnd.Year, 12, 31);
            DateTime axisEnd = axisEndInclusive.AddDays(1);

            // 整张画布为图区：左缘 0 即时间起点、无左右边距。
            ChartCoordinateMapper mapper = new(axisStart, axisEnd, contentWidthPx: ContentWidthPx);
            // Over those 731 days the 4000 px canvas gets about 5.472 px per day, and every list
            // below uses the same bounds as the mapper so lines and cells land together.
            IReadOnlyList<TimeScaleSegment> yearSegments = TimeScaleCalculator.BuildYearSegments(axisStart, axisEnd);
            IReadOnlyList<TimeScaleSegment> monthSegments = TimeScaleCalculator.BuildMonthSegments(axisStart, axisEnd);
            IReadOnlyList<DateTime> monthBoundaries = TimeScaleCalculator.BuildMonthBoundaries(axisStart, axisEnd);
            IReadOnlyList<DateTime> dayAnchors = TimeScaleCalculator.BuildDayAnchors(axisStart, axisEnd);
            // Block borders are built from the month boundaries and day anchors, so this call has
            // to follow them.
            IReadOnlyList<DateTime> blockBorders = ScaleMarkup.BuildBlockBorders(axisStart, axisEnd, monthBoundaries, dayAnchors);

            ThemeTokens theme = ThemeCatalog.For(themeKind);
            string css = BuildCss(theme, mapper);
            string body = BuildBody(theme, axisStart, axisEnd, mapper,
                yearSegments, monthSegments, monthBoundaries, dayAnchors, blockBorders);
            string script = "function toggleTheme(){document.body.classList.toggle('work');}";
            return HtmlShellBuilder.Build("时间标尺校准页", css, body, script);
        }

        /// <summary>
        /// The CSS order is theme tokens and the work-body selector, then the mapper's :root
        /// per-day variables that every scale and grid expression reads, then page rules, the
        /// shared scale CSS and the canvas layers.
        /// </summary>
        private static string BuildCss(ThemeTokens theme, ChartCoordinateMapper mapper)
        {
            string tokens = ThemeCatalog.ToCssVariables(theme);
            // 统一标尺 CSS（year-row/month-row/day-row/scale-cell）与画布。
            return tokens + ThemeCatalog.WorkBodySelector() + "\n"
                + mapper.CssVariables()
                + "body{margin:0;background:var(--sv-bg);color:var(--sv-text);font-family:'Microsoft YaHei',sans-serif;overflow-x:auto}"
                + "h1,h3{color:var(--sv-text)}"
                + ".meta{color:var(--sv-muted);font-size:12px;margin:4px 0}"
                + ScaleMarkup.Css()
                + ".content{position:relative;height:64px;border-bottom:1px solid var(--sv-month)}"
                + ".grid-layer{position:absolute;inset:0 0 0 0;pointer-events:none}"
                + ".month-line{position:absolute;top:0;bottom:0;width:2px;background:var(--sv-month)}"
                + ".day-anchor{position:absolute;top:0;bottom:0;width:1px;background:var(--sv-grid)}"
                + ".demo-bars{position:absolute;top:34px;height:10px}"
                + ".demo-bars .bar{position:absolute;top:0;height:10px;background:var(--sv-task);opacity:.85}"
                + ".demo-bars .bar.critical{background:var(--sv-critical)}"
                + "button{position:fixed;top:8px;right:8px;z-index:50;cursor:pointer}";
        }

        private static string BuildBody(
            ThemeTokens theme,
            DateTime axisStart,
            DateTime axisEnd,
            ChartCoordinateMapper mapper,
            IReadOnlyList<TimeScaleSegment> years,
            IReadOnlyList<TimeScaleSegment> months,
            IReadOnlyList<DateTime> boundaries,
            IReadOnlyList<DateTime> anchors,
            IReadOnlyList<DateTime> blockBorders)
        {
            StringBuilder sb = new StringBuilder(8192);
            // The meta line prints the inclusive last day by stepping back from the exclusive
            // axisEnd. It counts one block fewer than borders, since each block sits between two
            // consecutive borders.
            sb.Append("<button onclick=\"toggleTheme()\">切换主题</button>")
              .Append($"<h1>时间标尺校准页（{theme.Name}）</h1>")
              .Append($"<div class=\"meta\">时间轴 {axisStart:yyyy-MM-dd} ~ {axisEnd.AddDays(-1):yyyy-MM-dd}")
              .Append($" ｜ 日刻度锚点 {anchors.Count} ｜ 日区块 {blockBorders.Count - 1} 个</div>")
              .Append("<div class=\"chart\">")
              .Append(ScaleMarkup.ScaleRowsHtml(mapper, years, months, blockBorders));

            // 图区：单一内容画布铺满全程，内含网格线层（月界 2px、锚点 1px）与演示条。
            sb.Append("<div class=\"content\">")
              .Append(ScaleMarkup.GridLayerHtml(mapper, boundaries, anchors))
              .Append(ScaleMarkup.DemoBarsHtml(mapper, axisStart, axisEnd))
              .Append("</div></div>");

            // This legend is fixed text describing the intended grid, and nothing here checks it
            // against the lists.
            sb.Append("<div class=\"meta\">图区网格线：粗线=月界（每月 1 日）、细线=日刻度锚点（5/10/15/20/25）；")
              .Append("日区块数字=区块结束日且仅显示数字，每月 6 区，末区自 26 日封口至月末；")
              .Append("年行只显年界、月行只显月界、日区块线仅日行——各层分隔互不穿透；")
              .Append("三视图月份分隔线必须与此图区网格同源对齐。</div>");

            return sb.ToString();
        }
    }
}

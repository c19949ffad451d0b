/*
 * Checks the generated HTML chart pages and the helpers behind them on the sample plan. Compose
 * overrides the critical set to tasks 2 and 3, so link and node classes are predictable. The page
 * tests count classes with regular expressions, and every page must keep the hooks listed in
 * AssertHostTargets. The remaining tests call renderer pieces directly: exit-lane offsets for
 * network links, WBS grouping, month and year segments, and tooltip rows with their escaped
 * serialization.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ScheduleAnalysis.Contracts;
using SchedulePlan.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Pdm;
using ScheduleVisualization.Shell;

namespace ScheduleVision.Tests;

public class VisualizationTests
{
    private static readonly DateTime DataDate = new(2026, 3, 5, 8, 0, 0);

    /// <summary>
    /// Only the view varies between tests; the Dashboard theme and the data date of 2026-03-05 stay
    /// fixed.
    /// </summary>
    private static ChartOptions Options(ChartViewKind view) =>
        new(ThemeKind.Dashboard, 2, true, 100, true, true, true, DataDate, view);

    /// <summary>The plan as imported and analysed, with 2 and 3 as the only critical tasks.</summary>
    private static (ParsedSchedule Schedule, NetworkAnalysisResult Analysis, IVisualizationService Charts) Compose()
    {
        var services = TestData.Services();
        var schedule = services.GetRequiredService<IScheduleImportService>().Import(TestData.Plan).Schedule!;
        var analysis = services.GetRequiredService<IScheduleAnalysisService>().Analyze(schedule, DataDate);
        // The computed critical set is replaced, so the expected classes no longer depend on the
        // analysis.
        return (schedule, analysis with { CriticalUidSet = new HashSet<int> { 2, 3 } }, services.GetRequiredService<IVisualizationService>());
    }

    private static int Count(string html, string pattern) => Regex.Matches(html, pattern).Count;

    /// <summary>What the host looks up in every chart page.</summary>
    private static void AssertHostTargets(string html)
    {
        // Class names, CSS variables, script functions and the legend id must all be present, or
        // the host's lookups fail.
        foreach (var target in new[] { "class=\"svg-host\"", "class=\"app\"", "class=\"wcell", "--sv-pd", "window.svSetZoom", "window.svLegend", "id=\"sv-legend\"" })
        {
            Assert.Contains(target, html);
        }
        Assert.StartsWith("<!DOCTYPE html>", html);
    }

    [Fact]
    public void Gantt_page_shows_tasks_links_and_lines_as_the_options_say()
    {
        var (schedule, analysis, charts) = Compose();

        var html = File.ReadAllText(charts.Generate(schedule, analysis, Options(ChartViewKind.Gantt)).HtmlFilePath);
        var bare = File.ReadAllText(charts.Generate(schedule, analysis,
            Options(ChartViewKind.Gantt) with { ShowLogicLinks = false, ShowProgressLine = false }).HtmlFilePath);
        var exported = charts.ExportPreview(schedule, analysis, Options(ChartViewKind.Gantt), TestData.TempFolder());

        AssertHostTargets(html);
        Assert.All(schedule.Tasks, t => Assert.Contains(t.Name, html));
        // Of the four dependencies, the three leaving critical task 2 or 3 are drawn critical. The
        // link from 4 to 5 is ordinary and keeps a trailing space in its class attribute.
        Assert.Equal(3, Count(html, "class=\"link critical\""));
        Assert.Equal(1, Count(html, "class=\"link \""));
        Assert.Contains(".svg-host path.link.critical{stroke:var(--sv-critical)", html);
        Assert.Contains("class=\"progress-front\"", html);
        Assert.Contains("class=\"dd-line\"", html);
        // With links and the progress line turned off, none of the three elements appears; the
        // data-date line goes together with the progress line.
        Assert.Equal(0, Count(bare, "class=\"(link|progress-front|dd-line)"));
        // For the same inputs, ExportPreview writes the same page as Generate.
        Assert.Equal(html, File.ReadAllText(exported));
    }

    [Fact]
    public void Pdm_page_draws_each_node_once_and_one_orthogonal_link_group_per_dependency()
    {
        var (schedule, analysis, charts) = Compose();

        var html = File.ReadAllText(charts.Generate(schedule, analysis, Options(ChartViewKind.Pdm)).HtmlFilePath);

        AssertHostTargets(html);
        // Summary task 1 gets no node, and the others appear once each, in uid order.
        Assert.Equal(new[] { 2, 3, 4, 5 }, Regex.Matches(html, "<g class=\"pdm-node[^\"]*\" data-uid=\"(\\d+)\"").Select(m => int.Parse(m.Groups[1].Value)));
        Assert.Contains("class=\"pdm-node st-doing critical\" data-uid=\"2\"", html);
        Assert.Contains("class=\"pdm-node st-late\" data-uid=\"4\"", html);
        Assert.Contains("class=\"pdm-node milestone\" data-uid=\"5\"", html);
        // The lazy .*? stops each match at the first </g>, so link groups are matched one by one,
        // in dependency order.
        var groups = Regex.Matches(html, "<g class=\"pdm-link\" data-from=\"(\\d+)\" data-to=\"(\\d+)\">(.*?)</g>");
        Assert.Equal(schedule.Dependencies.Select(d => $"{d.PredecessorUid}>{d.SuccessorUid}"),
            groups.Select(m => $"{m.Groups[1].Value}>{m.Groups[2].Value}"));
        foreach (Match group in groups)
        {
            // A link is critical unless it leaves task 4, the only non-critical predecessor.
            var critical = group.Groups[1].Value != "4";
            var segments = Regex.Matches(group.Groups[3].Value, "<rect class=\"pdm-seg ([a-z]*)\" style=\"[^\"]*width:([^;]*);height:([^\"]*)\"/>");
            Assert.NotEmpty(segments);
            Assert.All(segments, s =>
            {
                Assert.Equal(critical ? "critical" : "", s.Groups[1].Value);
                // Every segment is 1.2px wide or 1.2px high, so links are built only from
                // horizontal and vertical pieces.
                Assert.True(s.Groups[2].Value == "1.2px" || s.Groups[3].Value == "1.2px", s.Value);
            });
        }
        Assert.Contains("--sv-fill-doing:", html);
    }

    [Theory]
    [InlineData(ChartViewKind.Gantt)]
    [InlineData(ChartViewKind.Pdm)]
    public void A_plan_without_dated_tasks_gets_a_placeholder_page(ChartViewKind view)
    {
        using var services = TestData.Services();
        // With no tasks at all, either view must fall back to the placeholder message.
        var schedule = new ParsedSchedule(new ProjectInfoDto("空计划", ""), [], [], HasSourceCriticalFlag: false);
        var analysis = services.GetRequiredService<IScheduleAnalysisService>().Analyze(schedule, null);

        var path = services.GetRequiredService<IVisualizationService>().Generate(schedule, analysis, Options(view)).HtmlFilePath;

        Assert.Contains("没有任何带日期的任务", File.ReadAllText(path));
    }

    /// <summary>
    /// Only the y values of the two nodes and the successor's x vary; the other anchor values are
    /// fixed.
    /// </summary>
    private static PdmHtmlRenderer.LinkPlan Link(int pred, double predY, int succ, double succY, double succX = 300) =>
        new(new DependencyDto(pred, succ, DependencyKind.FinishToStart, TimeSpan.Zero),
            new PdmHtmlRenderer.NodeAnchor(0, 100, predY, predY - 36, 72, false, 0),
            new PdmHtmlRenderer.NodeAnchor(succX, 100, succY, succY - 36, 72, false, 1), false, 0);

    [Fact]
    public void Exit_lanes_fan_out_12px_apart_toward_the_successors_and_stay_within_24px()
    {
        // Lanes sit 12 apart in successor-row order: the successor at 100 gets -4, the one at 200
        // gets 8 and the one at 300 gets 20, while the lone link from 5 stays at 0.
        var small = PdmHtmlRenderer.AssignExitOffsets([Link(1, 100, 2, 300), Link(1, 100, 3, 100), Link(1, 100, 4, 200), Link(5, 100, 6, 100)]);
        // Seven successors at y 200 to 800 would need 72 at 12 apart, which is more than the 48
        // between -24 and 24.
        var large = PdmHtmlRenderer.AssignExitOffsets(Enumerable.Range(2, 7).Select(s => Link(1, 100, s, 100 * s)).ToList());

        // Two successors below and one level: the fan leans down, lanes ordered by successor row.
        Assert.Equal(new[] { 20d, -4d, 8d, 0d }, small);
        Assert.All(large, dy => Assert.InRange(dy, -24d, 24d));
        // The gap shrinks to 8, so six gaps span exactly the 48 available.
        Assert.Equal(8d, large[1] - large[0], 6);
    }

    [Fact]
    public void Wbs_grouping_uses_stages_then_the_tree_then_flat_buckets()
    {
        static TaskDto Task(int uid, int level, string wbs, bool summary = false) =>
            new(uid, uid.ToString(), "任务" + uid, wbs, wbs, level, null, null, null, null, null, null, false, summary, false, 0);
        var staged = new[] { Task(1, 0, "", true), Task(2, 1, "1", true), Task(3, 2, "1.1"), Task(4, 1, "2", true), Task(5, 2, "2.1") };
        var flat = Enumerable.Range(1, 12).Select(uid => Task(uid, 1, "")).ToList();

        // Each level-1 summary forms a group of itself and its child, giving 2:3 and 4:5.
        Assert.Equal(new[] { "2:3", "4:5" }, WbsGrouper.TryGroupByStages(staged)!.Select(g => string.Join(":", g.TaskUids)));
        // Tasks without summaries have no stages, so the result is null.
        Assert.Null(WbsGrouper.TryGroupByStages(flat));
        // Twelve flat tasks in 3 buckets split as 5, 5 and 2.
        Assert.Equal(new[] { 5, 5, 2 }, WbsGrouper.Group(flat, WbsNormalizer.Build(flat), 3).Select(g => g.TaskUids.Count));
        // Without the root task, grouping at level 1 keys the groups by the WBS codes 1 and 2.
        Assert.Equal(new[] { "1", "2" }, WbsGrouper.Group(staged[1..], WbsNormalizer.Build(staged[1..]), 1).Select(g => g.Key));
    }

    [Fact]
    public void Time_scale_segments_are_clipped_to_the_range()
    {
        // From 2025-11-20 to 2026-02-03, the first month is clipped to start on the 20th and the
        // last one ends on 2 February, so the range end is exclusive.
        var months = TimeScaleCalculator.BuildMonthSegments(new DateTime(2025, 11, 20), new DateTime(2026, 2, 3));
        var years = TimeScaleCalculator.BuildYearSegments(new DateTime(2025, 11, 20), new DateTime(2026, 2, 3));

        Assert.Equal(new[] { (11, 20, 30), (12, 1, 31), (1, 1, 31), (2, 1, 2) },
            months.Select(m => (m.Month, m.Start.Day, m.EndExclusive.AddDays(-1).Day)));
        Assert.Equal(new[] { 2025, 2026 }, years.Select(y => y.Year));
        // Equal start and end give no segments.
        Assert.Empty(TimeScaleCalculator.BuildMonthSegments(new DateTime(2026, 2, 3), new DateTime(2026, 2, 3)));
    }

    [Fact]
    public void Tooltip_rows_follow_the_kind_and_serialize_escaped()
    {
        var (schedule, analysis, _) = Compose();
        // The name gets markup characters, so the serialized text must escape them.
        var task = schedule.Tasks.Single(t => t.Uid == 4) with { Name = "采购<\"钢材\">" };
        var input = new TaskTipInput(task, task.Start!.Value, task.Finish!.Value, false, false, true,
            analysis.Timings.Single(t => t.Uid == 4), DataDate, 480);

        var detail = TaskTipBuilder.Build(TaskTooltipKind.Detail, input)!.Value;

        Assert.Null(TaskTipBuilder.Build(TaskTooltipKind.None, input));
        Assert.Equal(new[] { "计划" }, TaskTipBuilder.Build(TaskTooltipKind.Simple, input)!.Value.Rows.Select(r => r.Label));
        Assert.Equal(new[] { "计划", "实际", "工期", "最早", "最迟", "完成率", "浮时", "关键路径" }, detail.Rows.Select(r => r.Label));
        // Total and free float each show as 1d, separated by a full-width space.
        Assert.Equal("总 1d　自由 1d", detail.Rows.Single(r => r.Label == "浮时").Value);
        Assert.StartsWith("[1.3]采购&lt;&quot;钢材&quot;&gt;\u001F计划\u001E2026-03-04 ~ 2026-03-04", TaskTipBuilder.Serialize(detail));
    }
}

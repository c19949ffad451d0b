/*
 * Feeds the registered import service the sample plan and a range of broken inputs. A clean import
 * must yield the project, tasks, links, progress and WBS. Unreadable files must fail with exactly
 * one issue and no schedule. A GBK-encoded file must be decoded correctly. Soft problems must
 * become issues while the rest of the plan is kept. Import builds a fresh service provider on each
 * call and disposes it afterwards.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SchedulePlan.Contracts;

namespace ScheduleVision.Tests;

public class ScheduleImportTests
{
    private static ScheduleParseResult Import(string path)
    {
        using var services = TestData.Services();
        return services.GetRequiredService<IScheduleImportService>().Import(path);
    }

    [Fact]
    public void Import_reads_tasks_wbs_links_and_progress()
    {
        var result = Import(TestData.Plan);

        Assert.Equal(ScheduleParseStatus.Success, result.Status);
        var schedule = result.Schedule!;
        Assert.Equal("示例工程", schedule.Project.Name);
        // The project's current date is read from the file, and the view model later shows it as
        // the data date.
        Assert.Equal(new DateTime(2026, 3, 5, 8, 0, 0), schedule.Project.CurrentDate);
        Assert.False(schedule.HasSourceCriticalFlag);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, schedule.Tasks.Select(t => t.Uid));
        var design = schedule.Tasks.Single(t => t.Uid == 2);
        // Task 2 carries its name, a percent complete of 50, and a planned duration held as a
        // TimeSpan of 16 hours.
        Assert.Equal(("基础设计", 50, TimeSpan.FromHours(16)), (design.Name, design.PercentComplete, design.PlannedDuration!.Value));
        Assert.True(schedule.Tasks.Single(t => t.Uid == 1).IsSummary);
        Assert.True(schedule.Tasks.Single(t => t.Uid == 5).IsMilestone);
        // Links keep their file order, type and lag; the 8-hour lag from task 3 to task 5 is the
        // only nonzero one.
        Assert.Equal(
            new[]
            {
                new DependencyDto(2, 3, DependencyKind.FinishToStart, TimeSpan.Zero),
                new DependencyDto(2, 4, DependencyKind.StartToStart, TimeSpan.Zero),
                new DependencyDto(3, 5, DependencyKind.FinishToStart, TimeSpan.FromHours(8)),
                new DependencyDto(4, 5, DependencyKind.FinishToFinish, TimeSpan.Zero),
            },
            schedule.Dependencies);
        // The WBS is anchored on summary tasks, and task 3 sits two levels deep.
        Assert.Equal(WbsSource.SummaryAnchored, schedule.Wbs.Source);
        Assert.Equal(2, schedule.Wbs.Nodes.Single(n => n.Uid == 3).Depth);
    }

    [Theory]
    [InlineData(null, ScheduleIssueKind.FileNotFound, "文件不存在")]
    [InlineData("这不是 XML", ScheduleIssueKind.NotXmlContent, "不是有效的 XML")]
    [InlineData("<Plan><Tasks/></Plan>", ScheduleIssueKind.MissingProjectRoot, "<Project> 根节点")]
    public void Unreadable_files_fail_with_one_chinese_issue(string? content, ScheduleIssueKind kind, string message)
    {
        // A null content means a missing file inside a fresh, empty folder.
        var path = content is null ? Path.Combine(TestData.TempFolder(), "missing.xml") : TestData.WriteTemp(content);

        var result = Import(path);

        Assert.Equal(ScheduleParseStatus.Failed, result.Status);
        Assert.Null(result.Schedule);
        var issue = Assert.Single(result.Issues);
        // Each failure has its own kind and message: a missing file, text that is not XML, and XML
        // whose root is not Project.
        Assert.Equal(kind, issue.Kind);
        Assert.Contains(message, issue.ChineseMessage);
    }

    [Fact]
    public void Gbk_encoded_plan_is_decoded()
    {
        // GBK is only available through GetEncoding once the code-pages provider has been
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = Path.Combine(TestData.TempFolder(), "gbk.xml");
        // The declaration is changed to name GBK and the bytes are GBK-encoded, so the Chinese
        // names only survive if the file's own encoding is honoured.
        File.WriteAllBytes(path, Encoding.GetEncoding("GBK").GetBytes(File.ReadAllText(TestData.Plan).Replace("UTF-8", "GBK")));

        var result = Import(path);

        Assert.Equal("GBK", result.Source);
        Assert.Equal("基础设计", result.Schedule!.Tasks.Single(t => t.Uid == 2).Name);
    }

    [Fact]
    public void Soft_problems_become_issues_and_the_rest_is_kept()
    {
        // Three edits each break one element: a task name is removed, a duration is made
        // unparsable, and a link type is set to 7.
        var xml = File.ReadAllText(TestData.Plan)
            .Replace("<Name>主体施工</Name>", "")
            .Replace("<Duration>PT8H0M0S</Duration>", "<Duration>八小时</Duration>")
            .Replace("<Type>0</Type>", "<Type>7</Type>");

        var result = Import(TestData.WriteTemp(xml));

        Assert.Equal(ScheduleParseStatus.SuccessWithIssues, result.Status);
        // The issues are expected in exactly this order, one of each kind.
        Assert.Equal(
            new[] { ScheduleIssueKind.MissingTaskName, ScheduleIssueKind.InvalidDuration, ScheduleIssueKind.InvalidDependency },
            result.Issues.Select(i => i.Kind));
        // All five tasks remain. Task 4's bad duration becomes null, and its bad link is dropped
        // instead of failing the import.
        Assert.Equal(5, result.Schedule!.Tasks.Count);
        Assert.Null(result.Schedule.Tasks.Single(t => t.Uid == 4).PlannedDuration);
        Assert.DoesNotContain(result.Schedule.Dependencies, d => d.PredecessorUid == 4);
    }

    [Fact]
    public void Project_without_tasks_is_kept_with_an_empty_project_issue()
    {
        // A Project root with a title but no tasks still yields a schedule, carrying a single
        // EmptyProject issue.
        var result = Import(TestData.WriteTemp("<Project xmlns=\"http://schemas.microsoft.com/project\"><Title>空</Title></Project>"));

        Assert.Equal(ScheduleParseStatus.SuccessWithIssues, result.Status);
        Assert.Equal(ScheduleIssueKind.EmptyProject, Assert.Single(result.Issues).Kind);
        Assert.Empty(result.Schedule!.Tasks);
    }
}

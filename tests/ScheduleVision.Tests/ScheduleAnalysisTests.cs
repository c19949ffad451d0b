/*
 * Runs the registered analysis service on the imported sample plan and on small hand-built
 * schedules. It checks computed late dates and floats, the critical set, reuse of critical flags
 * already present in the source, and cycle reporting. Task varies only the uid, start, duration
 * and critical flag. Monday is 2026-03-02 at 08:00, so an 8-hour task starting there ends at 16:00
 * the same day.
 */
using Microsoft.Extensions.DependencyInjection;
using ScheduleAnalysis.Contracts;
using SchedulePlan.Contracts;

namespace ScheduleVision.Tests;

public class ScheduleAnalysisTests
{
    private static NetworkAnalysisResult Analyze(ParsedSchedule schedule)
    {
        using var services = TestData.Services();
        return services.GetRequiredService<IScheduleAnalysisService>().Analyze(schedule, reportDate: null);
    }

    private static TaskDto Task(int uid, DateTime start, double hours, bool critical = false) =>
        new(uid, uid.ToString(), "任务" + uid, "", "", 1, start, null, TimeSpan.FromHours(hours),
            null, null, null, false, false, critical, 0);

    private static readonly DateTime Monday = new(2026, 3, 2, 8, 0, 0);

    [Fact]
    public void Computed_floats_and_critical_set_follow_the_working_calendar()
    {
        using var services = TestData.Services();
        var schedule = services.GetRequiredService<IScheduleImportService>().Import(TestData.Plan).Schedule!;

        var result = Analyze(schedule);

        // The sample plan carries no source critical flags, so the service computes its own and
        // marks the result ComputedByFallback.
        Assert.True(result.ComputedByFallback);
        Assert.Equal(new[] { 2, 3, 5 }, result.CriticalUidSet.Order());
        var purchase = result.Timings.Single(t => t.Uid == 4);
        // Task 4 has 24 hours of total float, which the tooltip shows as 1d. Its late start and
        // late finish both fall on 2026-03-09, from 08:00 to 16:00.
        Assert.Equal(TimeSpan.FromHours(24), purchase.TotalFloat);
        Assert.Equal(new DateTime(2026, 3, 9, 8, 0, 0), purchase.Ls);
        Assert.Equal(new DateTime(2026, 3, 9, 16, 0, 0), purchase.Lf);
        // Summary task 1 gets no timing row.
        Assert.DoesNotContain(result.Timings, t => t.Uid == 1);
    }

    [Fact]
    public void A_lead_lets_the_predecessor_finish_after_the_successor_starts()
    {
        var schedule = new ParsedSchedule(new ProjectInfoDto("计划", ""),
            [Task(1, Monday, 8), Task(2, Monday.AddHours(4), 8)],
            [new DependencyDto(1, 2, DependencyKind.FinishToStart, TimeSpan.FromHours(-4))],
            HasSourceCriticalFlag: false);

        var first = Analyze(schedule).Timings.Single(t => t.Uid == 1);

        // Task 1's late finish is Monday 16:00, so its late start equals its own start of Monday
        // 08:00.
        Assert.Equal(Monday.AddHours(8), first.Lf);
        Assert.Equal(Monday, first.Ls);
    }

    [Fact]
    public void Source_critical_flags_are_used_as_given()
    {
        var schedule = new ParsedSchedule(new ProjectInfoDto("计划", ""),
            [Task(1, Monday, 8, critical: true), Task(2, Monday, 40)], [], HasSourceCriticalFlag: true);

        var result = Analyze(schedule);

        Assert.False(result.ComputedByFallback);
        // Only the flagged task is critical, even though task 2 is longer, and no timings are
        // computed when the flags come from the source.
        Assert.Equal(new[] { 1 }, result.CriticalUidSet);
        Assert.Empty(result.Timings);
    }

    [Fact]
    public void A_cycle_gives_the_chinese_warning_and_no_timings()
    {
        var schedule = new ParsedSchedule(new ProjectInfoDto("计划", ""),
            [Task(1, Monday, 8), Task(2, Monday, 8), Task(3, Monday, 8)],
            [new DependencyDto(1, 2, DependencyKind.FinishToStart, TimeSpan.Zero),
             new DependencyDto(2, 1, DependencyKind.FinishToStart, TimeSpan.Zero)],
            HasSourceCriticalFlag: false);

        var result = Analyze(schedule);

        var warning = Assert.Single(result.CycleWarnings);
        // Only the two tasks in the loop are reported, in ascending order; task 3 stays outside
        // it.
        Assert.Equal(new[] { 1, 2 }, warning.TaskUidsInCycle);
        Assert.Contains("循环依赖", warning.ChineseMessage);
        Assert.False(result.ComputedByFallback);
        // A cycle yields no timings, and the fallback flag stays false.
        Assert.Empty(result.Timings);
    }
}

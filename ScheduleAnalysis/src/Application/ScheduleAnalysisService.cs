/*
 * Produces the critical task set for a parsed schedule, either by taking the tasks the source
 * already flagged as critical or by running the local solver over the network. In the solver path,
 * per-task timings and any cycle warning are carried into the result, and the critical set is
 * derived from each task's total float.
 */
using SchedulePlan.Contracts;
using ScheduleAnalysis.Contracts;
using ScheduleAnalysis.Domain;

namespace ScheduleAnalysis.Application;

public sealed class ScheduleAnalysisService : IScheduleAnalysisService
{
    public NetworkAnalysisResult Analyze(ParsedSchedule schedule, DateTime? reportDate)
    {
        // 源文件提供关键任务标记时，直接采用源文件的关键任务集合；
        // 否则由本地关键路径求解器按工作日历正推/逆推计算。
        if (schedule.HasSourceCriticalFlag)
        {
            var criticalSet = schedule.Tasks
                .Where(t => t.IsCritical)
                .Select(t => t.Uid)
                .ToHashSet();

            // The source-flag path returns only the set, with no timings and no warnings.
            return new NetworkAnalysisResult(
                criticalSet,
                Array.Empty<TaskTiming>(),
                Array.Empty<CycleWarning>(),
                ComputedByFallback: false);
        }

        // Summary tasks and tasks without a start are left out of the network. A missing duration
        // counts as zero, so a task with no finish and no duration gets its start as its finish.
        var participants = schedule.Tasks
            .Where(t => !t.IsSummary && t.Start.HasValue)
            .Select(t => new CriticalPathSolver.Participant(
                t.Uid,
                t.Start!.Value,
                // 任务完成时间缺失时按开工时间和计划工期在工作日历上推算完工时间。
                t.Finish ?? WorkingCalendar.Advance(t.Start!.Value, t.PlannedDuration ?? TimeSpan.Zero),
                t.PlannedDuration ?? TimeSpan.Zero))
            .ToList();

        var outcome = CriticalPathSolver.Solve(participants, schedule.Dependencies);

        var warnings = new List<CycleWarning>();
        if (outcome.CycleWarning is not null)
        {
            warnings.Add(new CycleWarning(outcome.CycleUids, outcome.CycleWarning));
        }

        // 关键任务集取总时差不大于零的任务。
        var timings = outcome.Timings
            .Select(t => new TaskTiming(t.Uid, t.Es, t.Ef, t.Ls, t.Lf, t.TotalFloat, t.FreeFloat))
            .ToList();

        var computedCriticalSet = timings.Where(t => t.TotalFloat <= TimeSpan.Zero).Select(t => t.Uid).ToHashSet();
        return new NetworkAnalysisResult(computedCriticalSet, timings, warnings, ComputedByFallback: outcome.CycleWarning is null);
    }
}

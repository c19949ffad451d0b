/*
 * Contract for turning a parsed schedule into a network analysis result.
 */
using SchedulePlan.Contracts;

namespace ScheduleAnalysis.Contracts;

public interface IScheduleAnalysisService
{
    NetworkAnalysisResult Analyze(ParsedSchedule schedule, DateTime? reportDate);
}

/*
 * Names four task link types, each pairing a finish or start end.
 */
namespace SchedulePlan.Contracts;

public enum DependencyKind
{
    FinishToFinish,
    FinishToStart,
    StartToFinish,
    StartToStart,
}

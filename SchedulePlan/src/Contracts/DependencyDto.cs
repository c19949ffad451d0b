/*
 * Immutable link between a predecessor and a successor task, identified by their integer UIDs,
 * with a kind and a lag.
 */
namespace SchedulePlan.Contracts;

public sealed record DependencyDto(int PredecessorUid, int SuccessorUid, DependencyKind Kind, TimeSpan Lag);

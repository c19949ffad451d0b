/*
 * Internal enums for a PDM node's timing tone and progress state.
 */
namespace ScheduleVisualization.Pdm;

internal enum PdmTone
{
    None,
    Early,
    Late
}

internal enum PdmTaskState
{
    NotStarted,
    Ongoing,
    Finished,
    ShouldHaveStarted
}

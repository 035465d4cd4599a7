/*
 * Run state shared by sync sessions, batches and checkpoints; Pending is zero.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallySyncStatus
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    PartiallyCompleted = 3,
    Cancelled = 4,
    Failed = 5
}

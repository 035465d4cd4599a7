/*
 * Stages of a sync job, including a pause while an OTP is awaited.
 */
namespace GSTCompliance.Domain.Enums;

public enum GstSyncJobStatus
{
    Queued = 1,
    Running = 2,
    WaitingOtp = 3,
    Completed = 4,
    Failed = 5,
    Cancelled = 6
}

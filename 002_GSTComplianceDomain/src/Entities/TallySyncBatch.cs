/*
 * Records one batch of a Tally sync session: the date window it covered, its status, and its
 * record counts by outcome. It also holds the retry count, response size, and time spent in the
 * request, parse, normalize and database-write stages.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallySyncBatch : AuditableEntity
{
    public Guid TallySyncSessionId { get; set; }
    public int BatchNumber { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public TallySyncStatus Status { get; set; }
    public int TransactionCount { get; set; }
    public int InsertedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public int RetryCount { get; set; }
    /// <summary>
    /// Sizes and durations are long, matching the session's TotalResponseBytes and
    /// TotalDurationMilliseconds fields.
    /// </summary>
    public long ResponseBytes { get; set; }
    public long RequestDurationMilliseconds { get; set; }
    public long ParseDurationMilliseconds { get; set; }
    public long NormalizeDurationMilliseconds { get; set; }
    public long DatabaseWriteDurationMilliseconds { get; set; }
    public string? Error { get; set; }

    public virtual TallySyncSession? TallySyncSession { get; set; }
}

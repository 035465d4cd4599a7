/*
 * Describes one Tally sync run over a date range for a connection profile, source company, GST
 * registration, company and financial year. It holds the run's mode, status, UTC start and end
 * times, and the batches the run was split into.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallySyncSession : AuditableEntity
{
    public Guid TallyConnectionProfileId { get; set; }
    public Guid TallySourceCompanyId { get; set; }
    public Guid TallyGSTRegistrationId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid FinancialYearId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public TallySyncMode SyncMode { get; set; }
    public TallySyncStatus Status { get; set; }
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a session with no completion time yet can still be stored.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Together these two fields give progress. For example, 3 completed out of 10 total batches is
    /// 30 percent.
    /// </summary>
    public int TotalBatches { get; set; }
    public int CompletedBatches { get; set; }
    /// <summary>
    /// These record counters cover the whole session, alongside the per-batch counts held on each
    /// TallySyncBatch.
    /// </summary>
    public int RecordsDiscovered { get; set; }
    public int RecordsInserted { get; set; }
    public int RecordsUpdated { get; set; }
    public int RecordsSkipped { get; set; }
    public int RecordsFailed { get; set; }
    public string? ErrorSummary { get; set; }
    public long TotalResponseBytes { get; set; }
    public long TotalDurationMilliseconds { get; set; }

    public virtual TallyConnectionProfile? TallyConnectionProfile { get; set; }
    public virtual TallySourceCompany? TallySourceCompany { get; set; }
    public virtual TallyGSTRegistration? TallyGSTRegistration { get; set; }
    public virtual Company? Company { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }
    public virtual ICollection<TallySyncBatch> Batches { get; set; } = [];
}

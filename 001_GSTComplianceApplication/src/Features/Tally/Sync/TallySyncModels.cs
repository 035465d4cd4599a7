/*
 * Immutable records for one sync run. The request names the connection, the source company, the
 * registration, the company and the financial year to sync over a date range. The result reports
 * the session's status, its batch progress and its per-record counts.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallySyncRequest
{
    public Guid TallyConnectionProfileId { get; init; }
    public Guid TallySourceCompanyId { get; init; }
    public Guid TallyGSTRegistrationId { get; init; }
    public Guid CompanyId { get; init; }
    public Guid FinancialYearId { get; init; }
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public TallySyncMode SyncMode { get; init; }
    public bool ForceRefresh { get; init; }
    public bool IncludeCancelled { get; init; }
}

/// <summary>
/// Batches lists each batch's own result next to these run totals, and Message may be null.
/// </summary>
public sealed record TallySyncResult(
    Guid SessionId,
    TallySyncStatus Status,
    int TotalBatches,
    int CompletedBatches,
    int RecordsDiscovered,
    int RecordsInserted,
    int RecordsUpdated,
    int RecordsSkipped,
    int RecordsFailed,
    IReadOnlyList<TallySyncBatchResult> Batches,
    string? Message);

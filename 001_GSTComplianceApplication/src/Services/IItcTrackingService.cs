/*
 * Declares the contract for ITC ledger work. The ledger is built from reconciliation results and
 * read back as ledger rows, dashboard tiles, aging, vendor and expiry views. Single ledger
 * entries, each identified by a Guid, take claim, reverse and reclaim movements. Most reads take a
 * ReconciliationScope, while filed GSTR-3B allocation takes explicit company, financial year and
 * return period values. The movement methods return a bare Task with no result value.
 */
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;

namespace GSTCompliance.Application.Services;

public interface IItcTrackingService
{
    /// <summary>
    /// Progress is optional and receives plain string messages. The int result's meaning is set by
    /// the implementation.
    /// </summary>
    Task<int> GenerateLedgerFromReconciliationAsync(
        ReconciliationScope scope,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ItcLedgerDto>> GetLedgerAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default);

    Task<ItcDashboardSummaryDto> GetDashboardSummaryAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// tileKey is a free-form string selecting a tile, and this signature does not constrain which
    /// keys are valid.
    /// </summary>
    Task<ItcDashboardKpiDetailDto> GetDashboardKpiDetailsAsync(
        ReconciliationScope scope,
        string tileKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// amount is a plain decimal and returnPeriod a plain string, so any range or format checks sit
    /// in the implementation. remarks may be omitted.
    /// </summary>
    Task ClaimItcAsync(
        Guid ledgerEntryId,
        decimal amount,
        string returnPeriod,
        string? remarks = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the scope-based reads, this takes explicit ids and a period string and returns an
    /// allocation result.
    /// </summary>
    Task<ItcFiledClaimAllocationResult> AllocateFiledGstr3bClaimsAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FiledItcClaimDetailDto>> GetFiledClaimDetailsAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike claim and reclaim, a reason string is required here, while remarks stay optional.
    /// </summary>
    Task ReverseItcAsync(
        Guid ledgerEntryId,
        decimal amount,
        string returnPeriod,
        string reason,
        string? remarks = null,
        CancellationToken cancellationToken = default);

    Task ReclaimItcAsync(
        Guid ledgerEntryId,
        decimal amount,
        string returnPeriod,
        string? remarks = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ItcClaimHistoryDto>> GetClaimHistoryAsync(
        Guid ledgerEntryId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ItcAgingBucketDto>> GetAgingAnalysisAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ItcVendorAnalysisDto>> GetVendorAnalysisAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// daysThreshold defaults to 30 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<ItcExpiryAlertDto>> GetExpiryAlertsAsync(
        ReconciliationScope scope,
        int daysThreshold = 30,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scoped by company alone, with no financial year or return period.
    /// </summary>
    Task<int> RunExpiryCheckAsync(
        Guid companyId,
        CancellationToken cancellationToken = default);
}

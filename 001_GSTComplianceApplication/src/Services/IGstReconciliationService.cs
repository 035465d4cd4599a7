/*
 * Reconciles GST data within a scope. Purchases, sales and e-invoice sales each have a summary
 * call and a row-level call, and GSTR-3B has a single call of its own. A manual import can be
 * processed by its history id. Individual matches are accepted or rejected by company, optional
 * year, return period and source key.
 */
using GSTCompliance.Application.Features.Reconciliation.DTOs;

namespace GSTCompliance.Application.Services;

public interface IGstReconciliationService
{
    /// <summary>
    /// amountTolerance defaults to 1.0 on every summary and row call. ReconcileGstr3bAsync takes no
    /// tolerance at all.
    /// </summary>
    Task<ReconciliationSummaryDto> GetSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ReconciliationRowDto>> ReconcileAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<SalesReconciliationSummaryDto> GetSalesSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SalesReconciliationRowDto>> ReconcileSalesAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<SalesReconciliationSummaryDto> GetEinvoiceSalesSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SalesReconciliationRowDto>> ReconcileEinvoiceSalesAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default);

    Task<Gstr3bReconciliationDto> ReconcileGstr3bAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default);

    Task ProcessManualImportAsync(
        Guid importHistoryId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accept and reject share one signature. financialYearId and remarks may be null, while the
    /// return period and source key identify the match.
    /// </summary>
    Task AcceptMatchAsync(
        Guid companyId,
        Guid? financialYearId,
        string returnPeriod,
        string sourceKey,
        string? remarks,
        CancellationToken cancellationToken = default);

    Task RejectMatchAsync(
        Guid companyId,
        Guid? financialYearId,
        string returnPeriod,
        string sourceKey,
        string? remarks,
        CancellationToken cancellationToken = default);
}

/*
 * Builds the GSTR-3B filing center view for a company, financial year and return period under a
 * date interpretation, tolerance and cross-year choice. On that view it records reviewer notes,
 * approval decisions, filing completion, reclaim confirmations and current-period temporary
 * reversals. Each write names the same company, year and return period. Exports take the loaded
 * DTO and go to Excel or PDF.
 */
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IGstr3bFilingCenterService
{
    Task<Gstr3bFilingCenterDto> GetFilingCenterDataAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        ScopeType dateInterpretation,
        decimal toleranceAmount,
        bool includeCrossFinancialYear,
        CancellationToken cancellationToken = default);

    Task AddReviewerNoteAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        string noteType,
        string remarks,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// remarks may be null here but is required in AddReviewerNoteAsync.
    /// </summary>
    Task SubmitApprovalAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        string role,
        string status,
        string? remarks,
        string userName,
        CancellationToken cancellationToken = default);

    Task MarkFilingCompletedAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reclaim is confirmed from explicit ledger ids rather than from scope options.
    /// </summary>
    Task ConfirmReclaimAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        IReadOnlyList<Guid> reclaimLedgerIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same date interpretation, tolerance and cross-year flag as
    /// GetFilingCenterDataAsync. Passing the values used to build the view keeps both calls on the
    /// same scope.
    /// </summary>
    Task ConfirmCurrentPeriodTemporaryReversalAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        ScopeType dateInterpretation,
        decimal toleranceAmount,
        bool includeCrossFinancialYear,
        CancellationToken cancellationToken = default);

    Task<string> ExportFilingCenterExcelAsync(
        Gstr3bFilingCenterDto data,
        CancellationToken cancellationToken = default);

    Task<string> ExportFilingCenterPdfAsync(
        Gstr3bFilingCenterDto data,
        CancellationToken cancellationToken = default);
}

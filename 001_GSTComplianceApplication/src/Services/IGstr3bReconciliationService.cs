/*
 * Runs GSTR-3B reconciliation for one period, with optional progress text, and returns a run
 * result. It then reads data back: a dashboard plus liability, period, variance and vendor
 * analyses for the whole financial year. It also returns filtered results for one period and
 * exports a named report for a period.
 */
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IGstr3bReconciliationService
{
    Task<Gstr3bRunResultDto> RunReconciliationAsync(
        Guid companyId,
        Guid financialYearId,
        string period,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<Gstr3bDashboardDto> GetDashboardAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// searchText and status are both nullable, so either filter can be left unset.
    /// </summary>
    Task<IReadOnlyList<Gstr3bReconciliationResultDto>> GetResultsAsync(
        Guid companyId,
        Guid financialYearId,
        string period,
        string? searchText,
        Gstr3bMatchStatus? status,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Gstr3bLiabilityDto>> GetLiabilityAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Gstr3bPeriodAnalysisDto>> GetPeriodAnalysisAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Gstr3bVarianceAnalysisDto>> GetVarianceAnalysisAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Gstr3bVendorAnalysisDto>> GetVendorAnalysisAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// reportName selects the report, and status is an optional filter applied alongside the
    /// period.
    /// </summary>
    Task<string> ExportReportAsync(
        Guid companyId,
        Guid financialYearId,
        string reportName,
        string period,
        Gstr3bMatchStatus? status,
        CancellationToken cancellationToken = default);
}

/*
 * Writes an ITC ledger, its dashboard summary and header text for company, year, filters and
 * author to the file at the given path.
 */
using GSTCompliance.Application.Features.Itc.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IItcExcelExportService
{
    /// <summary>
    /// Only the path, header strings, summary and entries are required. Filed claims, aging,
    /// vendor, expiry and exception lists, the selected KPI title and its entries all default to
    /// null.
    /// </summary>
    Task ExportLedgerAsync(
        string filePath,
        string companyName,
        string companyGstin,
        string financialYearName,
        string filterMode,
        string periodType,
        string appliedFilters,
        string generatedBy,
        ItcDashboardSummaryDto summary,
        IReadOnlyList<ItcLedgerDto> entries,
        IReadOnlyList<FiledItcClaimDetailDto>? filedClaims = null,
        IReadOnlyList<ItcAgingBucketDto>? agingBuckets = null,
        IReadOnlyList<ItcVendorAnalysisDto>? vendorAnalysis = null,
        IReadOnlyList<ItcExpiryAlertDto>? expiryAlerts = null,
        IReadOnlyList<ItcLedgerDto>? exceptionEntries = null,
        string? selectedKpiTitle = null,
        IReadOnlyList<ItcLedgerDto>? selectedKpiEntries = null);
}

/*
 * Loads annual compliance data for one company and financial year. It records adjustments and
 * approval decisions tagged with the acting user's name, marks filing completed, and lists
 * drill-down invoices for a category. It also exports a loaded DTO to Excel or PDF. Every write
 * call is keyed by the same company and year pair as the load.
 */
using GSTCompliance.Application.Features.AnnualCompliance.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>Service for annual compliance and E-Commerce (TDS/Sec 52) tracking.</summary>
public interface IAnnualComplianceService
{
    Task<AnnualComplianceDto> GetAnnualComplianceDataAsync(
        Guid companyId, 
        Guid financialYearId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Section, adjustment type, tax type, reason and remarks are plain strings, so this signature
    /// places no limit on their values.
    /// </summary>
    Task AddAdjustmentAsync(
        Guid companyId,
        Guid financialYearId,
        string section,
        string adjustmentType,
        string taxType,
        decimal amount,
        string reason,
        string remarks,
        string userName,
        CancellationToken cancellationToken = default);

    Task SubmitApprovalAsync(
        Guid companyId,
        Guid financialYearId,
        string role,
        string status,
        string remarks,
        string userName,
        CancellationToken cancellationToken = default);

    Task MarkFilingCompletedAsync(
        Guid companyId,
        Guid financialYearId,
        string userName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DrillDownInvoiceDto>> GetDrillDownInvoicesAsync(
        Guid companyId,
        Guid financialYearId,
        string category,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The export methods take a DTO instead of ids, so they export whatever state the caller
    /// holds, such as the result of GetAnnualComplianceDataAsync.
    /// </summary>
    Task<string> ExportExcelAsync(
        AnnualComplianceDto data, 
        CancellationToken cancellationToken = default);

    Task<string> ExportPdfAsync(
        AnnualComplianceDto data, 
        CancellationToken cancellationToken = default);
}

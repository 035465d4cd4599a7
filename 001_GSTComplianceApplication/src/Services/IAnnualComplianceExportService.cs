/*
 * Exports annual compliance data to Excel or PDF, each call returning a string asynchronously.
 */
using GSTCompliance.Application.Features.AnnualCompliance.DTOs;

namespace GSTCompliance.Application.Services;

public interface IAnnualComplianceExportService
{
    Task<string> ExportExcelAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default);
    Task<string> ExportPdfAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default);
}

using GSTCompliance.Application.Features.Gstr3b.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>
/// GSTR-3B working paper and filing center exports to Excel and PDF.
/// </summary>
public interface IGstr3bWorkingPaperExportService
{
    /// <summary>
    /// Working paper exports take a generated working DTO. Filing center exports take the filing
    /// center DTO.
    /// </summary>
    Task<string> ExportExcelAsync(Gstr3bWorkingDto working, CancellationToken cancellationToken = default);
    Task<string> ExportPdfAsync(Gstr3bWorkingDto working, CancellationToken cancellationToken = default);
    Task<string> ExportFilingCenterExcelAsync(Gstr3bFilingCenterDto data, CancellationToken cancellationToken = default);
    Task<string> ExportFilingCenterPdfAsync(Gstr3bFilingCenterDto data, CancellationToken cancellationToken = default);
}

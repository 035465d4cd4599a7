/*
 * Declares one export call. It takes a ProfessionalExportRequest, an optional string progress sink
 * and a cancellation token, and returns a ProfessionalExportResult.
 */
using GSTCompliance.Application.Features.Reporting;

namespace GSTCompliance.Application.Services;

public interface IProfessionalExportService
{
    Task<ProfessionalExportResult> ExportAsync(
        ProfessionalExportRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}

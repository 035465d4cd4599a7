/*
 * Immutable record holding an export's outcome, file path, record count and message.
 */
namespace GSTCompliance.Application.Features.Reporting;

public sealed record ProfessionalExportResult(
    bool Success,
    string FilePath,
    int RecordCount,
    string Message);

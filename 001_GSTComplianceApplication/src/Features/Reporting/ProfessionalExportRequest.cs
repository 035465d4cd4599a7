/*
 * Immutable record bundling an export's format, destination, metadata, columns and rows.
 */
namespace GSTCompliance.Application.Features.Reporting;

/// <summary>
/// Rows map string keys to nullable values; Summary defaults to null, each Include flag to true.
/// </summary>
public sealed record ProfessionalExportRequest(
    ProfessionalExportFormat Format,
    string FileName,
    string SaveDirectory,
    ProfessionalReportMetadata Metadata,
    IReadOnlyList<ProfessionalReportColumn> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows,
    IReadOnlyDictionary<string, object?>? Summary = null,
    bool IncludeFilters = true,
    bool IncludeSummary = true,
    bool IncludeCompanyDetails = true,
    bool IncludeGeneratedDate = true,
    bool IncludeUserName = true);

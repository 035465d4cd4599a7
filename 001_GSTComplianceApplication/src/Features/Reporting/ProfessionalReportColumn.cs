/*
 * Defines a report column by key, header, optional number format and width.
 */
namespace GSTCompliance.Application.Features.Reporting;

public sealed record ProfessionalReportColumn(
    string Key,
    string Header,
    string? NumberFormat = null,
    double? Width = null
);

/*
 * Lists the three file formats a professional export can take: Excel, PDF and CSV.
 */
namespace GSTCompliance.Application.Features.Reporting;

public enum ProfessionalExportFormat
{
    Excel,
    Pdf,
    Csv
}

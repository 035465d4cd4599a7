/*
 * Immutable record of report header details: company, GSTIN, period, preparer and generation time.
 */
namespace GSTCompliance.Application.Features.Reporting;

/// <summary>
/// CompanyLogoPath is optional and defaults to null.
/// </summary>
public sealed record ProfessionalReportMetadata(
    string ReportName,
    string ModuleName,
    string CompanyName,
    string Gstin,
    string FinancialYear,
    string ReturnPeriod,
    string PreparedBy,
    DateTime GeneratedOn,
    string AppliedFilters,
    string SoftwareVersion,
    string? CompanyLogoPath = null);

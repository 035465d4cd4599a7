/*
 * Immutable records carry a GSTR-3B working request with defaulted options, one row of ITC
 * analysis per vendor, and an exported report's name and file path.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Callers that omit options get invoice-date scope, a tolerance of 1, and no cross-financial-year
/// inclusion.
/// </summary>
public sealed record Gstr3bWorkingRequest(
    Guid CompanyId,
    Guid FinancialYearId,
    string ReturnPeriod,
    ScopeType DateInterpretation = ScopeType.InvoiceDate,
    decimal ToleranceAmount = 1m,
    bool IncludeCrossFinancialYear = false);

public record Gstr3bVendorAnalysisDto(
    string Vendor,
    string GSTIN,
    decimal AvailableITC,
    decimal ClaimedITC,
    decimal PendingITC,
    decimal Variance,
    int RiskScore);

public record Gstr3bReportExportDto(
    string ReportName,
    string FilePath);

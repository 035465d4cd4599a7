/*
 * Holds one company's annual GST compliance picture for a financial year as a single immutable
 * value: turnover and credit totals, tax paid, scores, and the row collections behind each working
 * table, with notice scrutiny data optional.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

/// <summary>
/// Record equality compares each member, but the list members compare by reference, not by
/// contents. NoticeScrutiny is null when omitted, so readers must check it.
/// </summary>
public sealed record AnnualComplianceDto(
    string CompanyName,
    string Gstin,
    string FinancialYear,
    decimal GrossTurnover,
    decimal TaxableTurnover,
    decimal ZeroRated,
    decimal Exports,
    decimal RcmLiability,
    decimal BooksItc,
    decimal ClaimedItc,
    decimal ReversedItc,
    decimal ReclaimedItc,
    decimal ExpiredItc,
    decimal NetItc,
    decimal AnnualTaxLiability,
    decimal CashPaid,
    decimal CreditUtilized,
    decimal ComplianceScore,
    decimal RiskScore,
    decimal FilingReadiness,
    IReadOnlyList<ChecklistItemDto> Checklist,
    IReadOnlyList<TurnoverSummaryRowDto> TurnoverSummary,
    IReadOnlyList<Gstr9RowDto> Gstr9Working,
    IReadOnlyList<ComparisonRowDto> ComparisonSummary,
    ItcWorkingDto ItcWorking,
    IReadOnlyList<ReversalRowDto> Reversals,
    IReadOnlyList<ReclaimRowDto> Reclaims,
    VendorComplianceSummaryDto VendorCompliance,
    IReadOnlyList<ExceptionRowDto> Exceptions,
    IReadOnlyList<AdjustmentDto> Adjustments,
    IReadOnlyList<FilingHistoryDto> History,
    IReadOnlyList<AuditTrailDto> AuditTrail,
    NoticeScrutinyDto? NoticeScrutiny = null);

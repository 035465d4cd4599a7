/*
 * Declares two immutable records for GSTR-3B results: one describes a single variance, the other a
 * recommended set of table amounts, liabilities, readiness status and score.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

public sealed record VarianceDto(
    string Reason,
    GSTCompliance.Domain.Enums.Gstr3bVarianceClass Classification,
    string Severity,
    decimal Amount,
    int InvoiceCount,
    string SuggestedAction,
    string ResponsibleModule,
    string DrillDownKey);

/// <summary>
/// Only holds values; nothing here derives CashLiability, NetItc or ComplianceScore from the other
/// amounts.
/// </summary>
public sealed record RecommendationDto(
    decimal Table31,
    decimal Table4A,
    decimal Table4B,
    decimal Table4D,
    decimal NetItc,
    decimal OutputTax,
    decimal CashLiability,
    decimal Interest,
    decimal LateFee,
    FilingReadiness Status,
    decimal ComplianceScore);

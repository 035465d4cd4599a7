/*
 * Three immutable records hold the results of a monthly compliance closure: input tax credit
 * amounts, output tax and liability amounts, and a filing summary with a list of recommendations.
 * They only carry values and run no calculations or checks of their own.
 */
using System.Collections.Generic;

namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyItcReviewDto(
    decimal AvailableItc,
    decimal EligibleItc,
    decimal BlockedItc,
    decimal TemporaryReversal,
    decimal PermanentReversal,
    decimal PendingClaim,
    decimal Reclaim,
    decimal Expired,
    decimal RcmCredit,
    decimal ImportCredit,
    decimal IsdCredit,
    decimal VendorNotFiled,
    decimal TimeBarred);

public sealed record MonthlyTaxLiabilityReviewDto(
    decimal BooksOutputTax,
    decimal PortalOutputTax,
    decimal RecommendedOutputTax,
    decimal ManualAdjustment,
    decimal FinalOutputTax,
    decimal NetLiability,
    decimal Interest,
    decimal LateFee,
    decimal RcmLiability,
    decimal CashRequired,
    decimal CreditUtilized,
    decimal Variance);

/// <summary>
/// ComplianceScore is a decimal, but RiskScore and ReadinessScore are strings, so they can't be
/// compared as numbers without parsing.
/// </summary>
public sealed record MonthlyFilingReviewDto(
    decimal ComplianceScore,
    string RiskScore,
    string ReadinessScore,
    int Warnings,
    int CriticalIssues,
    IReadOnlyList<MonthlyRecommendationDto> Recommendations);

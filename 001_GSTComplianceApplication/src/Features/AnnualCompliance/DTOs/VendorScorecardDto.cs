/*
 * Immutable per-GSTIN scorecard row: legal name, invoice count, total ITC, compliance percent,
 * risk status.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record VendorScorecardDto(
    string Gstin,
    string LegalName,
    int InvoicesCount,
    decimal TotalItc,
    decimal CompliancePercent,
    string RiskStatus);

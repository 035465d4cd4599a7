/*
 * Immutable annual vendor summary holding a score, invoice counts by filing state, a risk level
 * and a compliance percent.
 */
using System.Collections.Generic;

namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

/// <summary>
/// Both lists hold VendorScorecardDto entries, and the record sets no order or size for them.
/// </summary>
public sealed record VendorComplianceSummaryDto(
    decimal AnnualVendorScore,
    int TotalInvoices,
    int FiledInvoices,
    int LateFiledInvoices,
    int CancelledInvoices,
    int PendingInvoices,
    string RiskLevel,
    decimal CompliancePercent,
    IReadOnlyList<VendorScorecardDto> TopVendors,
    IReadOnlyList<VendorScorecardDto> HighRiskVendors);

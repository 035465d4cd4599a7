/*
 * Defines four immutable positional records carrying GSTR-3B reconciliation rows, output-tax
 * liability comparisons, per-period ITC totals and grouped variance summaries; none contains
 * logic.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Invoice and vendor references are nullable, so a result row need not link to a purchase invoice
/// or vendor.
/// </summary>
public record Gstr3bReconciliationResultDto(
    Guid Id, Guid RunId, Guid? PurchaseInvoiceId, Guid? VendorId,
    string? Vendor, string? GSTIN, string? InvoiceNumber,
    DateTime InvoiceDate, decimal AvailableITC, decimal ClaimedITC,
    decimal Variance, Gstr3bMatchStatus MatchStatus, string? Remarks);

/// <summary>
/// Status is the file's only non-nullable string.
/// </summary>
public record Gstr3bLiabilityDto(
    string? Period, decimal BooksOutputTax,
    decimal Gstr3bOutputTax, decimal Variance, string Status);

public record Gstr3bPeriodAnalysisDto(
    string? Period, decimal AvailableITC, decimal ClaimedITC,
    decimal Variance, decimal Reversals, decimal Reclaims);

public record Gstr3bVarianceAnalysisDto(
    string? Group, decimal AvailableITC, decimal ClaimedITC,
    decimal Variance, int InvoiceCount, string? RiskLevel);

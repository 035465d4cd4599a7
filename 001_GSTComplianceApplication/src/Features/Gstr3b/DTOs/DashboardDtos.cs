/*
 * Immutable positional records for GSTR-3B dashboard rows, compared by value rather than by
 * reference.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// PurchaseInvoiceId is nullable, so a row can exist without a linked purchase invoice; the
/// statuses and eligibility are plain strings rather than enums.
/// </summary>
public sealed record Gstr3bDrillDownDto(
    Guid? PurchaseInvoiceId,
    string Supplier,
    string Gstin,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string ClaimPeriod,
    string ClaimStatus,
    string LedgerStatus,
    string MatchedStatus,
    decimal TaxableValue,
    decimal ItcAmount,
    decimal ClaimedAmount,
    decimal ReversedAmount,
    decimal ReclaimedAmount,
    string PortalStatus,
    string DocumentType,
    bool IsRcm,
    string Eligibility,
    string Reason);

/// <summary>
/// Books, Portal, Adjustment and Final are independent decimals; the record does not derive any of
/// them from the others.
/// </summary>
public sealed record Gstr3bManualAdjustmentDto(
    Guid Id,
    DateTime Date,
    string Section,
    decimal Books,
    decimal Portal,
    decimal Adjustment,
    decimal Final,
    string Reason,
    string Remarks,
    string User,
    string SupportingFile,
    string Status,
    string AuditTrail);

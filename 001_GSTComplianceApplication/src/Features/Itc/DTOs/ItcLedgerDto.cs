/*
 * Immutable record carrying one input tax credit ledger entry: init-only amounts, periods, status
 * enums and their display strings, with two text properties computed from enums on each read.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Itc.DTOs;

/// <summary>
/// Input tax credit ledger entry.
/// </summary>
public record ItcLedgerDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Non-nullable strings start as empty, so an unset field reads as empty rather than null,
    /// while the nullable ones below stay null when unset.
    /// </summary>
    public string SupplierGSTIN { get; init; } = string.Empty;
    public string SupplierName { get; init; } = string.Empty;
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateTime InvoiceDate { get; init; }
    public decimal InvoiceValue { get; init; }
    public decimal TaxableValue { get; init; }
    public decimal CGST { get; init; }
    public decimal SGST { get; init; }
    public decimal IGST { get; init; }
    public decimal Cess { get; init; }
    public decimal TotalItc { get; init; }
    public decimal ClaimedAmount { get; init; }
    public decimal ReversedAmount { get; init; }
    public decimal ReclaimedAmount { get; init; }
    public decimal BalanceItc { get; init; }
    public ItcStatus Status { get; init; }
    /// <summary>
    /// Stored separately from Status and not derived from it, so whoever builds the record must
    /// keep the two consistent.
    /// </summary>
    public string StatusDisplay { get; init; } = string.Empty;
    public ItcEligibility Eligibility { get; init; }
    public string EligibilityDisplay { get; init; } = string.Empty;
    public string ReconciliationStatus { get; init; } = string.Empty;
    public string Gstr2bReturnPeriod { get; init; } = string.Empty;
    public string? ClaimPeriod { get; init; }
    public string? ReversalPeriod { get; init; }
    public string? ReclaimPeriod { get; init; }
    public DateTime? ExpiryDate { get; init; }
    /// <summary>
    /// IsExpired and DaysToExpiry are fixed at construction rather than computed from ExpiryDate,
    /// so they go stale as time passes.
    /// </summary>
    public bool IsExpired { get; init; }
    public int? DaysToExpiry { get; init; }
    public string? Remarks { get; init; }
    public DocumentCategory DocumentCategory { get; init; }
    /// <summary>
    /// Has no setter; it returns the enum member name, or the number for an undefined value.
    /// </summary>
    public string DocumentType => DocumentCategory.ToString();
    public SupplyCategory SupplyCategory { get; init; }
    public string SupplyType => SupplyCategory.ToString();
    public ReconciliationExceptionType ExceptionType { get; init; }
    public string? ReasonCode { get; init; }
    public string? ReasonDescription { get; init; }
    public string VendorFilingStatus { get; init; } = string.Empty;
}

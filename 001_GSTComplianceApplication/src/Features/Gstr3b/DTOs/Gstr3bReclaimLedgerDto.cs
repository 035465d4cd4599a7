/*
 * Immutable record holding one reversal entry's amounts, optional eligibility and reclaim dates,
 * status and invoice supplier details.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Record equality compares all twelve positional values, and only the three nullable members may
/// be null.
/// </summary>
public sealed record Gstr3bReclaimLedgerDto(
    Guid Id,
    DateTime OriginalReversalDate,
    string OriginalReturnPeriod,
    string Reason,
    decimal Amount,
    decimal RemainingBalance,
    DateTime? EligibleDate,
    DateTime? ReclaimDate,
    string? ClaimedReturnPeriod,
    string Status,
    string InvoiceNumber,
    string SupplierName
);

/*
 * Carries one filed ITC claim row as an immutable record, pairing claimed and allocated amounts
 * with match, reconciliation and software ledger figures.
 */
namespace GSTCompliance.Application.Features.Itc.DTOs;

public sealed record FiledItcClaimDetailDto(
    Guid Id,
    string ReturnPeriod,
    string SupplierGstin,
    string SupplierName,
    string InvoiceNumber,
    DateTime? InvoiceDate,
    decimal ClaimedTotal,
    decimal AllocatedAmount,
    string ClaimMatchStatus,
    string BookReconciliationStatus,
    string Reason,
    string SoftwareLedgerStatus,
    decimal SoftwareLedgerItc,
    decimal DifferenceAmount);

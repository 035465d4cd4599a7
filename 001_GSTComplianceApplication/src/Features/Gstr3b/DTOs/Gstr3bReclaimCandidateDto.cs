/*
 * Immutable record describing one candidate: identifier, return period, reason, two amounts,
 * status and invoice details.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

public record Gstr3bReclaimCandidateDto(
    Guid Id,
    string OriginalReturnPeriod,
    string Reason,
    decimal OriginalAmount,
    decimal AvailableAmount,
    string Status,
    string SupplierName,
    string InvoiceNumber);

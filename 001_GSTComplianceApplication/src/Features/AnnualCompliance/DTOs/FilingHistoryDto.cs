/*
 * Immutable record of one filing: date, preparer, reviewer, approver and status.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record FilingHistoryDto(
    Guid Id,
    DateTime FilingDate,
    string PreparedBy,
    string ReviewedBy,
    string ApprovedBy,
    string Status);

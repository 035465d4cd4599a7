/*
 * Immutable record holding an adjustment's section, types, amount, reason, remarks, creator and
 * creation time.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record AdjustmentDto(
    Guid Id,
    string Section,
    string AdjustmentType,
    string TaxType,
    decimal Amount,
    string Reason,
    string Remarks,
    string CreatedBy,
    DateTime CreatedDate);

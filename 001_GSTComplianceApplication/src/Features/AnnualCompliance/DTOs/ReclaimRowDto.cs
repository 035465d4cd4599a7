/*
 * Immutable row of reclaim amounts for one description, alongside an invoice count.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record ReclaimRowDto(
    string Description,
    decimal EligibleForReclaim,
    decimal AlreadyReclaimed,
    decimal PendingReclaim,
    decimal Expired,
    int InvoiceCount);

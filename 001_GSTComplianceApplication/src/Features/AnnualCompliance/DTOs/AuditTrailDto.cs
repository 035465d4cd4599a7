/*
 * Immutable record of one action: user, time, old and new values, reason.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record AuditTrailDto(
    Guid Id,
    string User,
    string Action,
    DateTime Timestamp,
    string OldValue,
    string NewValue,
    string Reason);

/*
 * Immutable record describing one audit entry: when, by whom, from which machine, which action on
 * which entity, and an optional reason.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Security.DTOs;

public sealed record AuditTrailDto(
    DateTime OccurredOn,

    string UserName,

    string MachineName,

    ComplianceAuditAction Action,

    string EntityType,

    Guid? EntityId,

    string? Reason);

/*
 * Reads the most recent compliance audit events, newest first, and maps each one to a flat trail
 * record. The query runs to completion synchronously, and its list is wrapped in an
 * already-finished task.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public sealed class AuditTrailService : IAuditTrailService
{
    private readonly IRepository<ComplianceAuditEvent> _auditEvents;

    public AuditTrailService(IRepository<ComplianceAuditEvent> auditEvents)
    {
        _auditEvents = auditEvents;
    }

    public Task<IReadOnlyList<AuditTrailDto>> GetRecentAsync(
        int take = 200,
        CancellationToken cancellationToken = default)
    {
        var trails = _auditEvents.Query()
            .OrderByDescending(x => x.OccurredOn)
            .Take(Math.Clamp(take, 1, 1000))
            .Select(x => new AuditTrailDto(
                x.OccurredOn,
                x.UserName,
                x.MachineName ?? string.Empty,
                x.Action,
                x.EntityType,
                x.EntityId,
                x.Reason ?? string.Empty))
            .ToList();

        return Task.FromResult<IReadOnlyList<AuditTrailDto>>(trails);
    }
}

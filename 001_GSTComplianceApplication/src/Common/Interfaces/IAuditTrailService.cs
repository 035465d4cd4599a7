/*
 * Returns recent audit-trail entries, and the take argument defaults to 200.
 */
using GSTCompliance.Application.Features.Security.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IAuditTrailService
{
    Task<IReadOnlyList<AuditTrailDto>> GetRecentAsync(int take = 200, CancellationToken cancellationToken = default);
}

/*
 * Declares a single call that turns a MonthlyComplianceRequest into a
 * MonthlyComplianceWorkspaceDto, with cancellation optional.
 */
using GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

namespace GSTCompliance.Application.Services;

public interface IMonthlyComplianceWorkspaceService
{
    Task<MonthlyComplianceWorkspaceDto> BuildWorkspaceAsync(MonthlyComplianceRequest request, CancellationToken cancellationToken = default);
}

/*
 * Tracks license status and usage sessions. Activation, refresh and clearing each return the
 * resulting status, which is also offered through a change event. Starting a session takes an
 * optional user name and yields a check result.
 */
using GSTCompliance.Application.Features.Licensing.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface ILicenseService
{
    event EventHandler<LicenseStatusDto>? LicenseStatusChanged;
    Task<LicenseStatusDto> GetCurrentStatusAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatusDto> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<LicenseStatusDto> RefreshValidationAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatusDto> ClearLicenseAsync(CancellationToken cancellationToken = default);
    Task<LicenseCheckResult> StartSessionAsync(string? userName, CancellationToken cancellationToken = default);
    Task EndSessionAsync(CancellationToken cancellationToken = default);
    Task SaveAuthenticatedCloudSessionAsync(LicenseStatusDto status, string sessionToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Module, company and user checks are synchronous and return a check result rather than a
    /// status DTO, so they can sit in ordinary guard code.
    /// </summary>
    LicenseCheckResult CanAccessModule(string moduleKey);
    LicenseCheckResult CanCreateCompany(int existingCompanyCount);
    LicenseCheckResult CanCreateUser(int existingUserCount);
}

/*
 * Manages application users and roles. It covers first-run administrator setup, listing users and
 * roles, creating users and roles, login, password change and reset, switching a user's active
 * flag, and deleting users and roles. Users and roles are addressed by Guid once created, and
 * every call is asynchronous and cancellable.
 */
using GSTCompliance.Application.Features.Security.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IUserManagementService
{
    /// <summary>
    /// Returns a flag rather than throwing, so a caller can test it before choosing between
    /// CreateInitialAdminAsync and the normal login path.
    /// </summary>
    Task<bool> IsInitialSetupRequiredAsync(CancellationToken cancellationToken = default);
    Task<AppUserDto> CreateInitialAdminAsync(CreateInitialAdminRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppUserDto>> GetUsersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppRoleDto>> GetRolesAsync(CancellationToken cancellationToken = default);
    Task<AppUserDto> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// A failed login throws InvalidOperationException; a successful one returns the user, the
    /// role and the role's permissions.
    /// </summary>
    Task<LoginResultDto> AuthenticateAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default);
    Task ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default);
    Task ToggleUserActiveAsync(Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alongside the target id, it takes the acting user's email, so the implementation gets both
    /// the deleted account and the caller in one call.
    /// </summary>
    Task DeleteUserAsync(Guid userId, string currentUserEmail, CancellationToken cancellationToken = default);
    Task<AppRoleDto> CreateRoleAsync(CreateRoleRequest request, CancellationToken cancellationToken = default);
    Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default);
}

/*
 * Session identity contract: SignIn supplies the id, username, email, optional role, permission
 * strings and optional API session token. Permissions.Has and Demand build on IsAuthenticated and
 * HasPermission.
 */
namespace GSTCompliance.Application.Common.Interfaces;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    string? Username { get; }
    string? Email { get; }
    string? Role { get; }
    IReadOnlyCollection<string> Permissions { get; }
    string? ApiSessionToken { get; }
    bool IsAuthenticated { get; }
    void SignIn(Guid userId, string username, string email, string? role, IReadOnlyCollection<string> permissions, string? apiSessionToken = null);
    void SignOut();
    bool HasPermission(string permission);
}

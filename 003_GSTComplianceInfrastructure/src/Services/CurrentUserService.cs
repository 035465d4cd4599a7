/*
 * Keeps the signed-in user's identity, optional API session token and permission list in memory.
 * SignIn overwrites all of it, SignOut clears it, and IsAuthenticated depends only on UserId.
 */
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Infrastructure.Services;

public sealed class CurrentUserService : ICurrentUserService
{
    private readonly List<string> _permissions = new();

    public Guid? UserId { get; private set; }
    public string? Username { get; private set; }
    public string? Email { get; private set; }
    public string? Role { get; private set; }
    public string? ApiSessionToken { get; private set; }

    public IReadOnlyCollection<string> Permissions => _permissions.AsReadOnly();

    public bool IsAuthenticated => UserId.HasValue;

    public void SignIn(Guid userId, string username, string email, string role, IReadOnlyCollection<string> permissions, string? apiSessionToken = null)
    {
        UserId = userId;
        Username = username;
        Email = email;
        Role = role;
        // A blank token is stored as null.
        ApiSessionToken = string.IsNullOrWhiteSpace(apiSessionToken) ? null : apiSessionToken.Trim();
        _permissions.Clear();
        // Blank permissions are dropped, and entries differing only in case are kept once.
        _permissions.AddRange(permissions.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public void SignOut()
    {
        UserId = null;
        Username = null;
        Email = null;
        Role = null;
        ApiSessionToken = null;
        _permissions.Clear();
    }

    public bool HasPermission(string permission)
    {
        if (string.IsNullOrWhiteSpace(permission)) return false;
        // A lone * grants every non-blank permission.
        if (_permissions.Contains("*", StringComparer.OrdinalIgnoreCase)) return true;
        if (_permissions.Contains(permission, StringComparer.OrdinalIgnoreCase)) return true;

        var separatorIndex = permission.IndexOf(':');
        if (separatorIndex <= 0) return false;

        // Only the text before the first colon is used, so invoices:edit:all also matches
        // invoices:*; a permission with no colon or a leading colon returned false above.
        var wildcard = permission[..separatorIndex] + ":*";
        return _permissions.Contains(wildcard, StringComparer.OrdinalIgnoreCase);
    }
}

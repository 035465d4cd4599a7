namespace GSTCompliance.Application.Features.Security.DTOs;

/// <summary>
/// A user as stored in security-users-roles.json. PasswordHash and PasswordSalt are Base64 text;
/// both stay empty for users that come from the online licence server.
/// </summary>
public sealed class AppUserDto
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public DateTime? LastLogin { get; set; }
}

/// <summary>
/// A role as stored in security-users-roles.json. Permissions hold codes such as "Module:Action",
/// "Module:*" or "*".
/// </summary>
public sealed class AppRoleDto
{
    public Guid Id { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsSystemRole { get; set; }
    public List<string> Permissions { get; set; } = new();
}

public sealed class CreateInitialAdminRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Role is a role name, matched ignoring case against the existing roles.
/// </summary>
public sealed class CreateUserRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool MustChangePassword { get; set; }
}

/// <summary>
/// UserOrEmail matches either the user name or the email. ForceCloseOtherSessions is sent only on
/// online logins.
/// </summary>
public sealed class LoginRequest
{
    public string UserOrEmail { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool ForceCloseOtherSessions { get; set; }
}

/// <summary>
/// Permissions is a copy of the role's permission list at login time.
/// </summary>
public sealed class LoginResultDto
{
    public AppUserDto User { get; set; } = new();
    public AppRoleDto Role { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
}

public sealed class ChangePasswordRequest
{
    public Guid UserId { get; set; }
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class ResetPasswordRequest
{
    public Guid UserId { get; set; }
    public string NewPassword { get; set; } = string.Empty;
    public bool MustChangePassword { get; set; }
}

public sealed class CreateRoleRequest
{
    public string RoleName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Permissions { get; set; } = new();
}

/*
 * Manages application users and roles and authenticates logins in one of two modes, chosen on each
 * call. When the settings hold a license API base URL, the user operations go to the license
 * server over HTTP; role listing, creation and deletion always use local state. Otherwise users
 * and roles live in a JSON state file. That state is loaded lazily into a cached SecurityState,
 * reloaded only when the resolved file path changes, topped up and repaired by EnsureDefaults, and
 * rewritten in full after every change. Passwords are stored as a random salt plus a PBKDF2-SHA256
 * hash and verified in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Shared.Constants;

namespace GSTCompliance.Infrastructure.Services;

/// <summary>
/// The loaded state and its path are instance fields, so changes made through one instance are seen
/// by later calls on the same instance without rereading the file.
/// </summary>
public sealed class UserManagementService : IUserManagementService
{
    /// <summary>
    /// Salt length in random bytes; 16 bytes become a 24-character Base64 string in CreateSalt.
    /// </summary>
    private const int SaltSize = 16;
    /// <summary>
    /// Length in bytes of the PBKDF2 output; 32 bytes are stored as a 44-character Base64 string.
    /// </summary>
    private const int HashSize = 32;
    /// <summary>
    /// PBKDF2 iteration count used both when hashing and when verifying, so changing it makes every
    /// stored hash fail VerifyPassword until that password is set again.
    /// </summary>
    private const int Iterations = 210_000;
    private readonly ILicenseService _licenseService;
    private readonly ICurrentUserService _currentUser;
    private readonly IApplicationSettingsService _settingsService;
    /// <summary>
    /// Fallback state file under the per-user local application data folder, used whenever
    /// ResolveStatePath does not pick the database directory.
    /// </summary>
    private readonly string _localStatePath;
    /// <summary>
    /// Cached state, null until the first LoadAsync; methods mutate this object in place and then
    /// pass it to SaveAsync.
    /// </summary>
    private SecurityState? _state;
    /// <summary>
    /// Path the cached state came from or was last written to; LoadAsync compares it with the
    /// freshly resolved path to decide whether the cache is still valid.
    /// </summary>
    private string _loadedStatePath = string.Empty;

    public UserManagementService(ILicenseService licenseService, ICurrentUserService currentUser, IApplicationSettingsService settingsService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        // The config folder is created at construction time, even if this instance never touches
        // local state.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var configDirectory = Path.Combine(localAppData, "GSTCompliance", "Config");
        Directory.CreateDirectory(configDirectory);
        _localStatePath = Path.Combine(configDirectory, "security-users-roles.json");
    }

    public async Task<bool> IsInitialSetupRequiredAsync(CancellationToken cancellationToken = default)
    {
        // In cloud mode the answer comes from the server; without an active license that has an
        // ID, setup is reported as not required.
        if (IsCloudIdentityEnabled())
        {
            var license = await _licenseService.GetCurrentStatusAsync(cancellationToken).ConfigureAwait(false);
            if (!license.IsActive || string.IsNullOrWhiteSpace(license.LicenseId))
            {
                return false;
            }

            return await GetCloudSetupRequiredAsync(license.LicenseId, cancellationToken).ConfigureAwait(false);
        }

        // Locally, setup is required when no user is active, which includes a file whose users
        // EnsureDefaults deactivated for lacking a password hash.
        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return !state.Users.Any(x => x.IsActive);
    }

    public async Task<AppUserDto> CreateInitialAdminAsync(CreateInitialAdminRequest request, CancellationToken cancellationToken = default)
    {
        // The license check comes before the mode switch, so both cloud and local setup require an
        // active, writable license with a key.
        var license = await _licenseService.GetCurrentStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!license.IsActive || license.IsReadOnly || string.IsNullOrWhiteSpace(license.LicenseKey))
        {
            throw new InvalidOperationException("Activate a valid subscription before creating the first administrator account.");
        }

        if (IsCloudIdentityEnabled())
        {
            return await CreateCloudInitialAdminAsync(request, license, cancellationToken).ConfigureAwait(false);
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Any active user means setup is done; inactive leftovers do not block creating the first
        // admin, but their emails still count as duplicates below.
        if (state.Users.Any(x => x.IsActive))
        {
            throw new InvalidOperationException("Initial setup has already been completed.");
        }

        var email = request.Email.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException("Admin name and email are required.");
        }
        ValidatePassword(request.Password);

        if (state.Users.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("User email already exists.");
        }

        // The new user gets the role name 'Admin', and AuthenticateAsync rejects users whose role
        // name matches no role, so the role is taken from the defaults if it is absent.
        if (!state.Roles.Any(x => x.RoleName.Equals("Admin", StringComparison.OrdinalIgnoreCase)))
        {
            state.Roles.Add(DefaultRoles().First(x => x.RoleName.Equals("Admin", StringComparison.OrdinalIgnoreCase)));
        }

        // The salt is generated with the user so the hash on the next step can be derived from it;
        // MustChangePassword is false because the admin chose this password.
        var admin = new AppUserDto
        {
            Id = Guid.NewGuid(),
            UserName = request.UserName.Trim(),
            Email = email,
            Mobile = request.Mobile.Trim(),
            Role = "Admin",
            PasswordSalt = CreateSalt(),
            MustChangePassword = false,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        admin.PasswordHash = HashPassword(request.Password, admin.PasswordSalt);
        state.Users.Add(admin);
        // SaveAsync writes the whole state, so the new user and any re-added Admin role are
        // persisted together.
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
        return admin;
    }

    public async Task<IReadOnlyList<AppUserDto>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        // Permissions.Demand runs before the mode check, so both modes require Security:Manage;
        // local mode returns the cached user objects in a new list sorted by user name.
        Permissions.Demand(_currentUser, "Security:Manage");
        if (IsCloudIdentityEnabled())
        {
            return await GetCloudUsersAsync(cancellationToken).ConfigureAwait(false);
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return state.Users.OrderBy(x => x.UserName).ToList();
    }

    public async Task<IReadOnlyList<AppRoleDto>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        // Roles have no cloud branch: they always come from the local state file, even when users
        // are managed by the server.
        Permissions.Demand(_currentUser, "Security:Manage");
        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return state.Roles.OrderBy(x => x.RoleName).ToList();
    }

    public async Task<AppUserDto> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        if (IsCloudIdentityEnabled())
        {
            return await CreateCloudUserAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);

        var email = request.Email.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException("User name and email are required.");
        }
        ValidatePassword(request.Password);

        if (state.Users.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("User email already exists.");
        }

        // The current count of active users is passed to the license service, which decides
        // whether one more user is allowed.
        var activeUsers = state.Users.Count(x => x.IsActive);
        var licenseCheck = _licenseService.CanCreateUser(activeUsers);
        if (!licenseCheck.IsAllowed)
        {
            throw new InvalidOperationException(licenseCheck.Message);
        }

        // The role must already exist, compared ignoring case, but the user stores the trimmed
        // request text, so its casing may differ from the role's own name.
        if (!state.Roles.Any(x => x.RoleName.Equals(request.Role, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Selected role does not exist.");
        }

        var user = new AppUserDto
        {
            Id = Guid.NewGuid(),
            UserName = request.UserName.Trim(),
            Email = email,
            Mobile = request.Mobile.Trim(),
            Role = request.Role.Trim(),
            PasswordSalt = CreateSalt(),
            MustChangePassword = request.MustChangePassword,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        user.PasswordHash = HashPassword(request.Password, user.PasswordSalt);
        state.Users.Add(user);
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
        return user;
    }

    public async Task<LoginResultDto> AuthenticateAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        if (IsCloudIdentityEnabled())
        {
            return await AuthenticateCloudAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // The identity may be either an email or a user name; the first user matching either,
        // ignoring case, is used.
        var identity = request.UserOrEmail.Trim();
        if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(request.Password))
        {
            throw new InvalidOperationException("User/email and password are required.");
        }

        var user = state.Users.FirstOrDefault(x =>
            x.Email.Equals(identity, StringComparison.OrdinalIgnoreCase) ||
            x.UserName.Equals(identity, StringComparison.OrdinalIgnoreCase));
        // A missing user, a missing hash or salt and a wrong password all give the same message,
        // so the caller cannot tell these cases apart.
        if (user is null || string.IsNullOrWhiteSpace(user.PasswordHash) || string.IsNullOrWhiteSpace(user.PasswordSalt) ||
            !VerifyPassword(request.Password, user.PasswordSalt, user.PasswordHash))
        {
            throw new InvalidOperationException("Invalid user or password.");
        }

        // The active check runs only after the password is verified, so the inactive message is
        // shown only to someone who supplied the right password.
        if (!user.IsActive)
        {
            throw new InvalidOperationException("This user is inactive. Contact an administrator.");
        }

        // Permissions come from the role looked up by name, not from the user record; a user whose
        // role name matches no role cannot log in.
        var role = state.Roles.FirstOrDefault(x => x.RoleName.Equals(user.Role, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("User role is missing or invalid.");
        // Every successful login rewrites the whole state file to record LastLogin in UTC.
        user.LastLogin = DateTime.UtcNow;
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);

        return new LoginResultDto
        {
            User = user,
            Role = role,
            Permissions = role.Permissions.ToList()
        };
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        if (IsCloudIdentityEnabled())
        {
            await ChangeCloudPasswordAsync(request, cancellationToken).ConfigureAwait(false);
            return;
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var user = state.Users.FirstOrDefault(x => x.Id == request.UserId)
            ?? throw new InvalidOperationException("User not found.");

        // Users may change their own password; changing another user's requires Security:Manage,
        // and even then that user's current password must be supplied.
        if (_currentUser.UserId != request.UserId && !Permissions.Has(_currentUser, "Security:Manage"))
        {
            throw new UnauthorizedAccessException("You can change only your own password.");
        }

        // VerifyPassword returns false for an empty hash, so users repaired by EnsureDefaults
        // cannot use this path and need ResetPasswordAsync.
        if (!VerifyPassword(request.CurrentPassword, user.PasswordSalt, user.PasswordHash))
        {
            throw new InvalidOperationException("Current password is incorrect.");
        }
        ValidatePassword(request.NewPassword);

        // A fresh salt is drawn on each change, so reusing an old password still gives a different
        // stored hash.
        user.PasswordSalt = CreateSalt();
        user.PasswordHash = HashPassword(request.NewPassword, user.PasswordSalt);
        user.MustChangePassword = false;
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a new password without the current one, for holders of Security:Manage only; IsActive
    /// is left unchanged, so a user deactivated for lacking a hash stays inactive until toggled.
    /// </summary>
    public async Task ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        if (IsCloudIdentityEnabled())
        {
            await ResetCloudPasswordAsync(request, cancellationToken).ConfigureAwait(false);
            return;
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var user = state.Users.FirstOrDefault(x => x.Id == request.UserId)
            ?? throw new InvalidOperationException("User not found.");

        ValidatePassword(request.NewPassword);
        user.PasswordSalt = CreateSalt();
        user.PasswordHash = HashPassword(request.NewPassword, user.PasswordSalt);
        user.MustChangePassword = request.MustChangePassword;
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    public async Task ToggleUserActiveAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        if (IsCloudIdentityEnabled())
        {
            await ToggleCloudUserAsync(userId, cancellationToken).ConfigureAwait(false);
            return;
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var user = state.Users.FirstOrDefault(x => x.Id == userId)
            ?? throw new InvalidOperationException("User not found.");

        // Reactivating a user counts as adding one against the license limit, checked with the
        // current active count; deactivating is never limited by the license.
        if (!user.IsActive)
        {
            var activeUsers = state.Users.Count(x => x.IsActive);
            var licenseCheck = _licenseService.CanCreateUser(activeUsers);
            if (!licenseCheck.IsAllowed)
            {
                throw new InvalidOperationException(licenseCheck.Message);
            }
        }

        // Deactivating the last active Admin is refused. The count includes this user, so with
        // exactly one active Admin it is 1 and the toggle fails. Only the role name 'Admin'
        // counts, not 'Super Admin'.
        if (user.IsActive && user.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase) &&
            state.Users.Count(x => x.IsActive && x.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase)) <= 1)
        {
            throw new InvalidOperationException("At least one active Admin user is required.");
        }

        user.IsActive = !user.IsActive;
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteUserAsync(Guid userId, string currentUserEmail, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        if (IsCloudIdentityEnabled())
        {
            await DeleteCloudUserAsync(userId, cancellationToken).ConfigureAwait(false);
            return;
        }

        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var user = state.Users.FirstOrDefault(x => x.Id == userId)
            ?? throw new InvalidOperationException("User not found.");

        // Self-deletion is detected by comparing emails, ignoring case, with the value passed in
        // by the caller rather than with the current user service.
        if (user.Email.Equals(currentUserEmail, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Cannot delete own account.");
        }

        // Same last-active-Admin rule as toggling; an inactive Admin can always be deleted because
        // it is not counted.
        if (user.IsActive && user.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase) &&
            state.Users.Count(x => x.IsActive && x.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase)) <= 1)
        {
            throw new InvalidOperationException("At least one active Admin user is required.");
        }

        state.Users.Remove(user);
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AppRoleDto> CreateRoleAsync(CreateRoleRequest request, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(request.RoleName))
        {
            throw new InvalidOperationException("Role name is required.");
        }

        // Duplicate names are compared after trimming and ignoring case, so ' viewer ' clashes
        // with 'Viewer'.
        if (state.Roles.Any(x => x.RoleName.Equals(request.RoleName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Role already exists.");
        }

        var role = new AppRoleDto
        {
            Id = Guid.NewGuid(),
            RoleName = request.RoleName.Trim(),
            Description = request.Description.Trim(),
            Permissions = request.Permissions.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList()
        };
        state.Roles.Add(role);
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
        return role;
    }

    public async Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Security:Manage");
        var state = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var role = state.Roles.FirstOrDefault(x => x.Id == roleId)
            ?? throw new InvalidOperationException("Role not found.");

        // Built-in roles are flagged IsSystemRole, and EnsureDefaults would add any missing one
        // back on the next load anyway.
        if (role.IsSystemRole)
        {
            throw new InvalidOperationException("System roles cannot be deleted.");
        }

        // Users hold their role by name, so a role in use cannot be removed without leaving those
        // users unable to log in.
        if (state.Users.Any(x => x.Role.Equals(role.RoleName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Role is assigned to users and cannot be deleted.");
        }

        state.Roles.Remove(role);
        await SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the cached state unless the resolved path has changed since it was loaded or saved,
    /// in which case the state is read from the new path.
    /// </summary>
    private async Task<SecurityState> LoadAsync(CancellationToken cancellationToken)
    {
        var statePath = ResolveStatePath();
        if (_state is not null && string.Equals(_loadedStatePath, statePath, StringComparison.OrdinalIgnoreCase))
        {
            return _state;
        }

        if (File.Exists(statePath))
        {
            var json = await File.ReadAllTextAsync(statePath, cancellationToken).ConfigureAwait(false);
            // Malformed JSON throws from the deserializer and is not caught here; a file holding a
            // literal null falls back to the default state.
            _state = JsonSerializer.Deserialize<SecurityState>(json) ?? CreateDefaultState();
        }
        else
        {
            // With no file yet, the built-in roles and an empty user list are written out at once,
            // so the file exists after the first load.
            _state = CreateDefaultState();
            await SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }

        // Set after loading so the next call can use the cache; SaveAsync sets it as well.
        _loadedStatePath = statePath;
        // Older or hand-edited files are repaired in memory and saved once if any role, permission
        // or user needed a change.
        if (EnsureDefaults(_state))
        {
            await SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }

        return _state;
    }

    /// <summary>
    /// The mode is decided on every call from the current settings, so changing the license API URL
    /// switches between cloud and local behaviour without recreating the service.
    /// </summary>
    private bool IsCloudIdentityEnabled()
        => !string.IsNullOrWhiteSpace(_settingsService.CurrentSettings.LicenseApiBaseUrl);

    private HttpClient CreateCloudClient()
    {
        // The trailing slash is removed. The request paths below start with '/', and such paths
        // resolve from the host root, so any path segment in the configured URL is not part of the
        // request address.
        var baseUrl = _settingsService.CurrentSettings.LicenseApiBaseUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("License API URL is required for online login.");
        }

        // A new client is created per call and disposed by the caller's using; each request times
        // out after 30 seconds.
        return new HttpClient
        {
            BaseAddress = new Uri(baseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    private async Task<bool> GetCloudSetupRequiredAsync(string licenseId, CancellationToken cancellationToken)
    {
        // The license ID is escaped so it is sent as a single query value.
        using var client = CreateCloudClient();
        using var response = await client.GetAsync(
            $"/api/desktop/auth/setup-status/?licenseId={Uri.EscapeDataString(licenseId)}",
            cancellationToken).ConfigureAwait(false);

        var result = await ReadApiResultAsync<DesktopSetupStatusResponse>(response, cancellationToken).ConfigureAwait(false);
        // Setup is needed only when the server reports no active users for the license.
        return !result.HasActiveUsers;
    }

    private async Task<AppUserDto> CreateCloudInitialAdminAsync(
        CreateInitialAdminRequest request,
        Application.Features.Licensing.DTOs.LicenseStatusDto license,
        CancellationToken cancellationToken)
    {
        // The password length rule is checked locally before any request; the other fields are
        // sent as entered, without the trimming and lower-casing local mode applies.
        ValidatePassword(request.Password);
        using var client = CreateCloudClient();
        var body = new
        {
            customerName = license.CustomerName,
            licenseKey = license.LicenseKey,
            userName = request.UserName,
            email = request.Email,
            mobile = request.Mobile,
            password = request.Password
        };

        // The license key from the current status is sent with the admin details; the reply is
        // mapped with ToAppUser, which fills no password fields.
        using var response = await client.PostAsJsonAsync("/api/desktop/auth/initial-admin/", body, cancellationToken).ConfigureAwait(false);
        var user = await ReadApiResultAsync<DesktopUserResponse>(response, cancellationToken).ConfigureAwait(false);
        return ToAppUser(user);
    }

    private async Task<LoginResultDto> AuthenticateCloudAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.UserOrEmail) || string.IsNullOrWhiteSpace(request.Password))
        {
            throw new InvalidOperationException("User/email and password are required.");
        }

        using var client = CreateCloudClient();
        // A hash of machine name, OS user name and OS version is sent with the login as the device
        // fingerprint.
        var fingerprint = CreateDeviceFingerprint();
        var body = new
        {
            userOrEmail = request.UserOrEmail.Trim(),
            password = request.Password,
            deviceFingerprint = fingerprint,
            forceCloseOtherSessions = request.ForceCloseOtherSessions
        };

        using var response = await client.PostAsJsonAsync("/api/desktop/auth/login/", body, cancellationToken).ConfigureAwait(false);
        var login = await ReadApiResultAsync<CloudLoginResponse>(response, cancellationToken).ConfigureAwait(false);
        // Permissions are mapped locally: the server's role name selects a built-in role. Any name
        // matching none, including custom roles, falls back to Viewer's read-only permissions,
        // while the user record keeps the server's role name.
        var defaults = DefaultRoles();
        var role = defaults.FirstOrDefault(x => x.RoleName.Equals(login.Role, StringComparison.OrdinalIgnoreCase))
            ?? defaults.First(x => x.RoleName.Equals("Viewer", StringComparison.OrdinalIgnoreCase));
        var user = new AppUserDto
        {
            Id = login.UserId,
            UserName = login.UserName,
            Email = login.Email,
            Role = login.Role,
            IsActive = true,
            LastLogin = DateTime.UtcNow
        };

        // A successful login replaces the stored license status with one built from the login
        // reply, marked active and writable with all modules, and passes the session token along
        // with it.
        await _licenseService.SaveAuthenticatedCloudSessionAsync(new Application.Features.Licensing.DTOs.LicenseStatusDto
        {
            CustomerId = login.CustomerId,
            Status = "Active",
            Plan = login.Plan,
            CustomerName = login.CustomerName,
            LicenseId = login.LicenseId,
            LicenseKey = login.LicenseToken,
            ExpiresOnUtc = login.ExpiresOnUtc,
            LastValidatedOnUtc = DateTime.UtcNow,
            ActivatedOnUtc = DateTime.UtcNow,
            MaximumUsers = login.MaximumUsers,
            MaximumCompanies = login.MaximumCompanies,
            MaximumConcurrentSessions = login.MaximumConcurrentSessions,
            IsReadOnly = false,
            EnabledModules = new List<string> { "*" },
            Message = "Online login successful."
        }, login.SessionToken, cancellationToken).ConfigureAwait(false);

        return new LoginResultDto
        {
            User = user,
            Role = role,
            Permissions = role.Permissions.ToList()
        };
    }

    private async Task<IReadOnlyList<AppUserDto>> GetCloudUsersAsync(CancellationToken cancellationToken)
    {
        // The token is read before the client is built, so a missing session fails without a
        // network call.
        var token = ReadCloudSessionToken();
        using var client = CreateCloudClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await client.GetAsync("/api/desktop/auth/users/", cancellationToken).ConfigureAwait(false);
        var users = await ReadApiResultAsync<List<DesktopUserResponse>>(response, cancellationToken).ConfigureAwait(false);
        return users.Select(ToAppUser).OrderBy(x => x.UserName).ToList();
    }

    private async Task<AppUserDto> CreateCloudUserAsync(CreateUserRequest request, CancellationToken cancellationToken)
    {
        ValidatePassword(request.Password);
        // Unlike the other cloud user calls, this one sends the session token in the request body
        // rather than in an Authorization header.
        var token = ReadCloudSessionToken();
        using var client = CreateCloudClient();
        var body = new
        {
            sessionToken = token,
            userName = request.UserName,
            email = request.Email,
            mobile = request.Mobile,
            role = request.Role,
            password = request.Password,
            mustChangePassword = request.MustChangePassword
        };

        using var response = await client.PostAsJsonAsync("/api/desktop/auth/users/", body, cancellationToken).ConfigureAwait(false);
        var created = await ReadApiResultAsync<DesktopUserResponse>(response, cancellationToken).ConfigureAwait(false);
        return ToAppUser(created);
    }

    private async Task ToggleCloudUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        // The toggled user returned by the server is discarded; only a failure raised by
        // ReadApiResultAsync matters to the caller.
        _ = await PostCloudUserActionAsync<DesktopUserResponse>(
            "toggle",
            new { action = "toggle", userId },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCloudUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        // JsonElement is a struct, so the Data null check in ReadApiResultAsync never rejects it,
        // and a successful reply with no data is accepted.
        _ = await PostCloudUserActionAsync<JsonElement>(
            "delete",
            new { action = "delete", userId },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task ResetCloudPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken)
    {
        ValidatePassword(request.NewPassword);
        _ = await PostCloudUserActionAsync<DesktopUserResponse>(
            "resetPassword",
            new
            {
                action = "resetPassword",
                userId = request.UserId,
                newPassword = request.NewPassword,
                mustChangePassword = request.MustChangePassword
            },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task ChangeCloudPasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken)
    {
        // The current password is sent to the server along with the new one rather than being
        // verified locally.
        ValidatePassword(request.NewPassword);
        _ = await PostCloudUserActionAsync<DesktopUserResponse>(
            "changePassword",
            new
            {
                action = "changePassword",
                userId = request.UserId,
                currentPassword = request.CurrentPassword,
                newPassword = request.NewPassword
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared helper for the action-based user endpoint: the action name goes in the query string
    /// and again in the body each caller builds, with the session token as a bearer header.
    /// </summary>
    private async Task<T> PostCloudUserActionAsync<T>(string action, object body, CancellationToken cancellationToken)
    {
        var token = ReadCloudSessionToken();
        using var client = CreateCloudClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await client.PostAsJsonAsync($"/api/desktop/auth/users/?action={Uri.EscapeDataString(action)}", body, cancellationToken).ConfigureAwait(false);
        return await ReadApiResultAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the token from the session file on each call; a missing file, a missing SessionToken
    /// property or a blank value all ask the user to log in again.
    /// </summary>
    private string ReadCloudSessionToken()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var sessionPath = Path.Combine(roaming, "GSTCompliance", "Config", "cloud-session.json");
        if (!File.Exists(sessionPath))
        {
            throw new InvalidOperationException("Please login again before managing cloud users.");
        }

        using var doc = JsonDocument.Parse(File.ReadAllText(sessionPath));
        var token = doc.RootElement.TryGetProperty("SessionToken", out var tokenElement)
            ? tokenElement.GetString()
            : string.Empty;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Please login again before managing cloud users.");
        }

        return token;
    }

    /// <summary>
    /// The body is read before the status is checked, so an error reply's message can be shown. For
    /// example, a 500 reply with success false and message 'Locked' throws 'Locked', while a
    /// non-JSON or empty body throws the invalid-response error.
    /// </summary>
    private static async Task<T> ReadApiResultAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ApiResult<T>? result;
        try
        {
            // Property names match ignoring case, so camelCase 'success' and 'data' from the
            // server fill Success and Data.
            result = JsonSerializer.Deserialize<ApiResult<T>>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("License server returned an invalid response.", ex);
        }

        // An HTTP failure, a null envelope, Success false or missing Data all throw. The server's
        // message is preferred, otherwise the status code is used, e.g. 'License server request
        // failed (503).'
        if (!response.IsSuccessStatusCode || result is null || !result.Success || result.Data is null)
        {
            throw new InvalidOperationException(result?.Message ?? $"License server request failed ({(int)response.StatusCode}).");
        }

        return result.Data;
    }

    /// <summary>
    /// Maps a server user onto the local DTO; DesktopUserResponse has no password fields, so hash
    /// and salt stay at their defaults.
    /// </summary>
    private static AppUserDto ToAppUser(DesktopUserResponse user)
        => new()
        {
            Id = user.Id,
            UserName = user.UserName,
            Email = user.Email,
            Mobile = user.Mobile,
            Role = user.Role,
            MustChangePassword = user.MustChangePassword,
            IsActive = user.IsActive,
            CreatedDate = user.CreatedAtUtc,
            LastLogin = user.LastLoginAtUtc
        };

    /// <summary>
    /// The same machine, user and OS version always give the same 64-character uppercase hex
    /// string: SHA-256 yields 32 bytes and Convert.ToHexString writes two uppercase digits per
    /// byte.
    /// </summary>
    private static string CreateDeviceFingerprint()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Re-resolves the path at write time, so state is written to wherever settings point now, and
    /// records that path as the loaded one.
    /// </summary>
    private async Task SaveAsync(SecurityState state, CancellationToken cancellationToken)
    {
        var statePath = ResolveStatePath();
        var directory = Path.GetDirectoryName(statePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The whole state is rewritten each time as indented JSON, replacing the previous file
        // contents.
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(statePath, json, cancellationToken).ConfigureAwait(false);
        _loadedStatePath = statePath;
    }

    private string ResolveStatePath()
    {
        try
        {
            // Any exception from the mode check or from the directory lookup is swallowed and the
            // local path is used.
            if (IsLocalOfficeServerMode())
            {
                return Path.Combine(DatabaseConstants.GetDatabaseDirectory(), "security-users-roles.json");
            }
        }
        catch
        {
            // Before setup/settings are complete, keep auth state local.
        }

        return _localStatePath;
    }

    /// <summary>
    /// Reads settings.json directly rather than through the settings service; a missing file,
    /// unreadable JSON, a missing DataStorageMode or any other exception means local mode.
    /// </summary>
    private static bool IsLocalOfficeServerMode()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var settingsPath = Path.Combine(localAppData, "GSTCompliance", "Config", "settings.json");
            if (!File.Exists(settingsPath))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            return doc.RootElement.TryGetProperty("DataStorageMode", out var mode) &&
                   string.Equals(mode.GetString(), "LocalOfficeServer", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Built-in roles and no users, which makes IsInitialSetupRequiredAsync report true in local
    /// mode.
    /// </summary>
    private static SecurityState CreateDefaultState()
        => new()
        {
            Roles = DefaultRoles(),
            Users = []
        };

    /// <summary>
    /// Returns true when anything changed, so LoadAsync saves only when a repair was made.
    /// </summary>
    private static bool EnsureDefaults(SecurityState state)
    {
        var changed = false;
        foreach (var role in DefaultRoles())
        {
            var existing = state.Roles.FirstOrDefault(x => x.RoleName.Equals(role.RoleName, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                state.Roles.Add(role);
                changed = true;
            }
            else if (existing.IsSystemRole)
            {
                // Built-in roles that are already present get any missing default permissions
                // appended, and extra permissions are kept. A role with a default's name but not
                // flagged IsSystemRole is left untouched.
                foreach (var permission in role.Permissions)
                {
                    if (!existing.Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
                    {
                        existing.Permissions.Add(permission);
                        changed = true;
                    }
                }
            }
        }

        foreach (var user in state.Users)
        {
            // Users with an empty Id get a new one, so the ID-based lookups in change, reset,
            // toggle and delete can find them.
            if (user.Id == Guid.Empty)
            {
                user.Id = Guid.NewGuid();
                changed = true;
            }

            // A user lacking hash or salt cannot log in; they get a fresh salt, are deactivated
            // and flagged to change password, and need a reset plus reactivation by an
            // administrator.
            if (string.IsNullOrWhiteSpace(user.PasswordHash) || string.IsNullOrWhiteSpace(user.PasswordSalt))
            {
                user.PasswordSalt = CreateSalt();
                user.PasswordHash = string.Empty;
                user.IsActive = false;
                user.MustChangePassword = true;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Returns new objects on every call, so callers can add them to a state without sharing lists;
    /// all of them are flagged IsSystemRole, which blocks deletion and lets EnsureDefaults top up
    /// their permissions.
    /// </summary>
    private static List<AppRoleDto> DefaultRoles()
    {
        return
        [
            new() { RoleName = "Super Admin", Description = "Full system and settings access.", IsSystemRole = true, Permissions = ["*"] },
            new() { RoleName = "Admin", Description = "Operational administration access.", IsSystemRole = true, Permissions = ["*"] },
            new()
            {
                RoleName = "Compliance Executive",
                Description = "Return filing and reconciliation operations.",
                IsSystemRole = true,
                Permissions =
                [
                    "Dashboard:View",
                    "Import:*",
                    "Purchase:View","Purchase:Export",
                    "Sales:View","Sales:Export",
                    "Vendor:View","Customer:View",
                    "Portal:*",
                    "Reconciliation:*",
                    "ITC:*",
                    "Compliance:*",
                    "GSTR1:*",
                    "GSTR3B:*",
                    "Annual:View","Annual:Export",
                    "Reports:Export",
                    "Settings:View"
                ]
            },
            new()
            {
                RoleName = "Viewer",
                Description = "Read-only access.",
                IsSystemRole = true,
                Permissions =
                [
                    "Dashboard:View",
                    "Company:View",
                    "Import:View",
                    "Purchase:View",
                    "Sales:View",
                    "Vendor:View",
                    "Customer:View",
                    "Portal:View",
                    "Reconciliation:View",
                    "ITC:View",
                    "Compliance:View",
                    "GSTR1:View",
                    "GSTR3B:View",
                    "Annual:View",
                    "Settings:View"
                ]
            }
        ];
    }

    private static void ValidatePassword(string password)
    {
        // Only length is checked: 'abcdefgh' passes, while 'abc' and a string of eight spaces
        // fail.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            throw new InvalidOperationException("Password must be at least 8 characters.");
        }
    }

    private static string CreateSalt()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltSize));

    private static string HashPassword(string password, string salt)
    {
        // The salt is stored as Base64, so a corrupted salt string throws FormatException here,
        // during verification as well as hashing.
        var saltBytes = Convert.FromBase64String(salt);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            saltBytes,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);
        return Convert.ToBase64String(hash);
    }

    private static bool VerifyPassword(string password, string salt, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        // The hash is recomputed from the supplied password and stored salt with the same
        // iteration count and size, then compared as raw bytes.
        var actual = Convert.FromBase64String(HashPassword(password, salt));
        var expected = Convert.FromBase64String(expectedHash);
        // FixedTimeEquals takes the same time however many bytes differ; the length check before
        // it makes a stored hash of another size simply fail.
        return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Shape of the state file; it is serialised with default options, so the properties are
    /// written as Users and Roles.
    /// </summary>
    private sealed class SecurityState
    {
        public List<AppUserDto> Users { get; set; } = [];
        public List<AppRoleDto> Roles { get; set; } = [];
    }

    /// <summary>
    /// Envelope expected around every server reply; Data is read as the endpoint-specific type T.
    /// </summary>
    private sealed class ApiResult<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Message { get; set; }
    }

    private sealed class DesktopSetupStatusResponse
    {
        public Guid CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public bool HasActiveUsers { get; set; }
    }

    /// <summary>
    /// Role defaults to Viewer when the server omits it.
    /// </summary>
    private sealed class DesktopUserResponse
    {
        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string Role { get; set; } = "Viewer";
        public bool IsActive { get; set; }
        public bool MustChangePassword { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? LastLoginAtUtc { get; set; }
    }

    /// <summary>
    /// Login reply carrying both the user and the license details that AuthenticateCloudAsync turns
    /// into a license status.
    /// </summary>
    private sealed class CloudLoginResponse
    {
        public Guid UserId { get; set; }
        public Guid CustomerId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = "Viewer";
        public string SessionToken { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Plan { get; set; } = string.Empty;
        public string LicenseToken { get; set; } = string.Empty;
        public int MaximumUsers { get; set; }
        public int MaximumCompanies { get; set; }
        public int MaximumConcurrentSessions { get; set; }
        public DateTime ExpiresOnUtc { get; set; }
    }
}

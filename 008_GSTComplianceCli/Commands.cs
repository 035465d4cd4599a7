/*
 * Gathers the shell's jobs into a list of Command records, each holding a name, a usage line,
 * whether a signed-in user is needed, and a handler. A handler resolves one service from the
 * provider Main gives it, fills a request from the parsed CliArgs and returns what that service
 * returns. Main prints a string as it stands and anything else as JSON. Commands with NeedsUser
 * false, such as licence, setup, login, settings and update commands, run without a user; for the
 * rest, Main signs in before the handler runs. Handlers that have no data to return give back a
 * short confirmation string instead.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Companies.Commands;
using GSTCompliance.Application.Features.Companies.Queries;
using GSTCompliance.Application.Features.Licensing.DTOs;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Cli;

/// <summary>One thin command per job of the shell; each calls that job's service and returns its result.</summary>
public static partial class Commands
{
    /// <summary>
    /// Names must be unique ignoring case, because Main turns this sequence into a case-insensitive
    /// dictionary and ToDictionary throws on a repeated key before any command runs.
    /// </summary>
    public static IEnumerable<Command> All =>
        Licence().Concat(Users()).Concat(Settings()).Concat(Companies()).Concat(Imports()).Concat(Registers())
            .Concat(Portal()).Concat(Tally()).Concat(Reconciliation()).Concat(Gstr3b()).Concat(Compliance()).Concat(Backups());

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered, and Main
    /// reports that as an error with exit code 1.
    /// </summary>
    private static T S<T>(IServiceProvider sp) where T : notnull => sp.GetRequiredService<T>();

    private const string PeriodUsage = "--company ID --fy ID --period MMYYYY";

    /// <summary>The signed-in user's name, as the shell stamped it on notes, approvals and filings.</summary>
    private static string UserName(IServiceProvider sp) => S<ICurrentUserService>(sp).Username ?? "System";

    /// <summary>
    /// Get has no fallback here, so a command that uses this needs --format and fails with
    /// ArgumentException without it; only the value pdf, in any letter case, gives true.
    /// </summary>
    private static bool IsPdf(CliArgs a) => a.Get("format").Equals("pdf", StringComparison.OrdinalIgnoreCase);

    // Licence
    private static IEnumerable<Command> Licence() =>
    [
        new("licence-status", "", false, async (a, sp) => await S<ILicenseService>(sp).GetCurrentStatusAsync()),
        new("licence-activate", "--key KEY [--customer NAME] [--api URL]", false, async (a, sp) =>
            await S<ILicenseService>(sp).ActivateAsync(new LicenseActivationRequest
            {
                LicenseKey = a.Get("key"),
                CustomerName = a.Get("customer", ""),
                ApiBaseUrl = a.Get("api", S<IApplicationSettingsService>(sp).CurrentSettings.LicenseApiBaseUrl)
            })),
        new("licence-clear", "", false, async (a, sp) => await S<ILicenseService>(sp).ClearLicenseAsync()),
    ];

    // Users and roles
    private static IEnumerable<Command> Users() =>
    [
        new("setup-status", "", false, async (a, sp) => await S<IUserManagementService>(sp).IsInitialSetupRequiredAsync()),
        new("setup-admin", "--name N --email E [--mobile M] --new-password P", false, async (a, sp) =>
            await S<IUserManagementService>(sp).CreateInitialAdminAsync(new CreateInitialAdminRequest
            {
                UserName = a.Get("name"), Email = a.Get("email"), Mobile = a.Get("mobile", ""), Password = a.Get("new-password")
            })),
        new("login", "--user U --password P", false, async (a, sp) => await Program.SignInAsync(sp, a)),
        new("logout", "", true, async (a, sp) =>
        {
            // NeedsUser is true, so Main has already signed in from --user and --password, or from
            // GSTC_USER and GSTC_PASSWORD, before this runs; the licence session is ended before
            // that user is cleared.
            await S<ILicenseService>(sp).EndSessionAsync();
            S<ICurrentUserService>(sp).SignOut();
            return "Signed out.";
        }),
        new("users", "", true, async (a, sp) => await S<IUserManagementService>(sp).GetUsersAsync()),
        new("user-create", "--name N --email E --role R --new-password P [--mobile M] [--must-change]", true, async (a, sp) =>
            await S<IUserManagementService>(sp).CreateUserAsync(new CreateUserRequest
            {
                UserName = a.Get("name"), Email = a.Get("email"), Mobile = a.Get("mobile", ""), Role = a.Get("role"),
                Password = a.Get("new-password"), MustChangePassword = a.Flag("must-change")
            })),
        new("user-password", "--id ID --current P --new-password P", true, async (a, sp) =>
        {
            await S<IUserManagementService>(sp).ChangePasswordAsync(new ChangePasswordRequest
            {
                UserId = a.Id("id"), CurrentPassword = a.Get("current"), NewPassword = a.Get("new-password")
            });
            return "Password changed.";
        }),
        new("user-reset", "--id ID --new-password P [--must-change]", true, async (a, sp) =>
        {
            // Unlike user-password, no current password is sent. --must-change is false when
            // absent and true when given without a value; any value other than true or false makes
            // bool.Parse throw.
            await S<IUserManagementService>(sp).ResetPasswordAsync(new ResetPasswordRequest
            {
                UserId = a.Id("id"), NewPassword = a.Get("new-password"), MustChangePassword = a.Flag("must-change")
            });
            return "Password reset.";
        }),
        new("user-toggle", "--id ID", true, async (a, sp) =>
        {
            await S<IUserManagementService>(sp).ToggleUserActiveAsync(a.Id("id"));
            return "User toggled.";
        }),
        new("user-delete", "--id ID", true, async (a, sp) =>
        {
            // The second argument is the signed-in user's email, or an empty string when
            // ICurrentUserService holds none.
            await S<IUserManagementService>(sp).DeleteUserAsync(a.Id("id"), S<ICurrentUserService>(sp).Email ?? string.Empty);
            return "User deleted.";
        }),
        new("roles", "", true, async (a, sp) => await S<IUserManagementService>(sp).GetRolesAsync()),
        new("role-create", "--name N --description D --permissions P1,P2", true, async (a, sp) =>
            await S<IUserManagementService>(sp).CreateRoleAsync(new CreateRoleRequest
            {
                RoleName = a.Get("name"), Description = a.Get("description", ""),
                Permissions = a.Get("permissions").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
            })),
        new("role-delete", "--id ID", true, async (a, sp) =>
        {
            await S<IUserManagementService>(sp).DeleteRoleAsync(a.Id("id"));
            return "Role deleted.";
        }),
    ];

    // Settings and update check
    private static IEnumerable<Command> Settings() =>
    [
        new("settings", "", false, async (a, sp) =>
        {
            var settings = S<IApplicationSettingsService>(sp);
            // CurrentSettings is read only after the load has finished, so the object returned is
            // the one the load left in place.
            await settings.LoadSettingsAsync();
            return settings.CurrentSettings;
        }),
        new("settings-set", "[--licence-api URL] [--update-url URL] [--update-checks true|false] [--theme T]", false, async (a, sp) =>
        {
            var service = S<IApplicationSettingsService>(sp);
            // Loading comes first because every option left out is filled from CurrentSettings, so
            // the save writes those loaded values back unchanged; the same settings object is
            // changed in place and then saved.
            await service.LoadSettingsAsync();
            var settings = service.CurrentSettings;
            settings.LicenseApiBaseUrl = a.Opt("licence-api") ?? settings.LicenseApiBaseUrl;
            settings.UpdateManifestUrl = a.Opt("update-url") ?? settings.UpdateManifestUrl;
            // --update-checks goes through bool.Parse, so only true or false in any letter case is
            // accepted, and a bare --update-checks reads as true. Any other value throws before
            // SaveSettingsAsync runs, so nothing is saved.
            settings.EnableUpdateChecks = a.Opt("update-checks") is { } checks ? bool.Parse(checks) : settings.EnableUpdateChecks;
            settings.Theme = a.Opt("theme") ?? settings.Theme;
            await service.SaveSettingsAsync(settings);
            return settings;
        }),
        new("update-check", "", false, async (a, sp) => await S<IApplicationUpdateService>(sp).CheckForUpdatesAsync()),
        new("update-download", "", false, async (a, sp) =>
        {
            var updates = S<IApplicationUpdateService>(sp);
            var check = await updates.CheckForUpdatesAsync();
            // With no update available or no manifest, the check result itself is returned and
            // printed, so a download is only attempted when there is a manifest.
            if (!check.IsUpdateAvailable || check.Manifest is null) return check;
            // This Progress has no handler attached, so the progress reports it receives are
            // dropped.
            return await updates.DownloadUpdateAsync(check.Manifest, new Progress<double>());
        }),
    ];
}

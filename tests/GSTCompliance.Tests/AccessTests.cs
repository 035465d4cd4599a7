/*
 * Runs licensing, user and role management, settings and the update check end to end, mostly by
 * running named commands through TestHost against one shared set of services and files. Local HTTP
 * servers on free ports answer for the licence service and for update manifests and installers.
 * Any test that points settings at one of these servers clears the setting again in a finally
 * block, because later tests expect an empty licence address and an unlicensed product. The
 * users-and-roles cases swap in a seeded users file and a private current-user service through
 * WithUsersAsync, then put the shared file back.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Licensing.DTOs;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Application.Features.Updates.DTOs;
using GSTCompliance.Infrastructure.Services;
using GSTCompliance.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using LicenceServer = GSTCompliance.Stubs.LicenceServer.LicenceServerStandIn;
using UpdateServer = GSTCompliance.Stubs.UpdateServer.UpdateServerStandIn;

namespace GSTCompliance.Tests;

/// <summary>Licence, users and roles, settings and the update check.</summary>
public class AccessTests
{
    [Fact]
    public async Task Licence_is_unlicensed_activation_is_refused_by_the_licence_server_and_clear_keeps_it_unlicensed()
    {
        // The using declaration disposes the server at the end of the test, and nothing reaches it
        // until its address is saved through settings-set below.
        using var server = LicenceServer.Start(TestHost.FreePort());
        Assert.Equal("Unlicensed", (await TestHost.Run<LicenseStatusDto>("licence-status")).Status);
        await TestHost.Run("settings-set", "--licence-api", server.BaseAddress.ToString());
        try
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                TestHost.Run("licence-activate", "--key", "KEY-FROM-THE-CUSTOMER", "--customer", "Test Traders"));
            Assert.Equal("Licence server stand-in: activation refused.", refused.Message);
        }
        finally
        {
            // Clearing the address in finally keeps later tests offline even when the assertion
            // fails; the settings test expects LicenseApiBaseUrl to be empty.
            await TestHost.Run("settings-set", "--licence-api", "");
        }

        // With no licence in force, clearing must still succeed and leave the zero-seat, read-only
        // state rather than throw.
        var cleared = await TestHost.Run<LicenseStatusDto>("licence-clear");
        Assert.Equal(("Unlicensed", true, 0, 0), (cleared.Status, cleared.IsReadOnly, cleared.MaximumUsers, cleared.MaximumCompanies));
    }

    [Fact]
    public async Task Users_and_roles_are_managed_in_the_local_file_and_user_creation_waits_for_a_licence()
    {
        Assert.False(await TestHost.Run<bool>("setup-status"));
        // Assert.Single also proves that exactly one user carries TestHost.AdminName.
        var admin = Assert.Single(await TestHost.Run<IReadOnlyList<AppUserDto>>("users"), x => x.UserName == TestHost.AdminName);
        Assert.Equal("Admin", admin.Role);

        // Both creation paths are refused while unlicensed: first-admin setup asks for a
        // subscription, and a normal user hits the seat limit, which is 0 for Unlicensed.
        var firstAdmin = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("setup-admin",
            "--name", "owner", "--email", "owner@example.test", "--new-password", "Owner@12345"));
        Assert.Equal("Activate a valid subscription before creating the first administrator account.", firstAdmin.Message);
        var newUser = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("user-create",
            "--name", "clerk", "--email", "clerk@example.test", "--role", "Viewer", "--new-password", "Clerk@12345"));
        Assert.Equal("User limit exceeded for Unlicensed. Allowed: 0.", newUser.Message);

        // Permissions arrive as one comma-separated string; the result shows each entry trimmed of
        // the space after the comma and kept in input order.
        var role = await TestHost.Run<AppRoleDto>("role-create", "--name", "Auditor", "--permissions", "Reports:Export, Purchase:View");
        Assert.Equal(["Reports:Export", "Purchase:View"], role.Permissions);
        Assert.Contains(await TestHost.Run<IReadOnlyList<AppRoleDto>>("roles"), x => x.RoleName == "Auditor" && !x.IsSystemRole);
        // The custom role is deleted again so other tests see the role list unchanged.
        await TestHost.Run("role-delete", "--id", role.Id.ToString());
        Assert.DoesNotContain(await TestHost.Run<IReadOnlyList<AppRoleDto>>("roles"), x => x.RoleName == "Auditor");

        // The password change is undone in finally so later tests can still sign in with
        // TestHost.AdminPassword; the login below uses the admin's email instead of the user name.
        await TestHost.Run("user-password", "--id", admin.Id.ToString(), "--current", TestHost.AdminPassword, "--new-password", "Changed@12345");
        try
        {
            var login = await TestHost.Run<LoginResultDto>("login", "--user", "admin@example.test", "--password", "Changed@12345");
            // An Admin login carries the single wildcard permission "*" instead of a list of named
            // permissions.
            Assert.Equal((admin.Id, "Admin", "*"), (login.User.Id, login.Role.RoleName, Assert.Single(login.Permissions)));
        }
        finally
        {
            await TestHost.Run("user-password", "--id", admin.Id.ToString(), "--current", "Changed@12345", "--new-password", TestHost.AdminPassword);
        }

        await TestHost.Run("logout");
        // The check resolves the current-user service from the shared provider, which the logout
        // command must have cleared.
        Assert.False(TestHost.Services.GetRequiredService<ICurrentUserService>().IsAuthenticated);
    }

    [Fact]
    public async Task Settings_are_saved_and_the_update_check_downloads_a_newer_version_with_its_hash_checked()
    {
        // A random 4096-byte installer means only a real download can reproduce the bytes compared
        // at the end; Convert.ToHexString writes its SHA-256 as upper-case hex.
        var installer = RandomNumberGenerator.GetBytes(4096);
        using var server = ServeUpdate("1.0.14", installer, Convert.ToHexString(SHA256.HashData(installer)));
        var manifestUrl = server.BaseAddress + "update.json";

        // Saving the update URL and the theme together also shows that the licence API address is
        // still empty after the other tests.
        await TestHost.Run("settings-set", "--update-url", manifestUrl, "--theme", "Light");
        var settings = await TestHost.Run<AppSettings>("settings");
        Assert.Equal((manifestUrl, "Light", ""), (settings.UpdateManifestUrl, settings.Theme, settings.LicenseApiBaseUrl));

        var check = await TestHost.Run<UpdateCheckResultDto>("update-check");
        // The running version is 1.0.13, so the manifest's 1.0.14 counts as newer.
        Assert.Equal((true, "1.0.13", "1.0.14"), (check.IsUpdateAvailable, check.CurrentVersion, check.LatestVersion));
        var download = await TestHost.Run<UpdateDownloadResultDto>("update-download");
        Assert.True(download.HashVerified);
        // The installer is read back from the reported path, which proves it was saved there and
        // not only hashed.
        Assert.Equal(installer, await File.ReadAllBytesAsync(download.InstallerPath));
    }

    [Fact]
    public async Task Update_check_says_up_to_date_for_the_same_version_and_a_download_with_a_wrong_hash_is_refused()
    {
        var installer = RandomNumberGenerator.GetBytes(1024);
        // A manifest naming the running version 1.0.13 yields no update; this server is disposed
        // before the second one starts.
        using (var same = ServeUpdate("1.0.13", installer, Convert.ToHexString(SHA256.HashData(installer))))
        {
            await TestHost.Run("settings-set", "--update-url", same.BaseAddress + "update.json");
            var check = await TestHost.Run<UpdateCheckResultDto>("update-check");
            Assert.Equal((false, "You are using the latest version (1.0.13)."), (check.IsUpdateAvailable, check.Message));
        }

        // Version 1.0.20 is newer, but the manifest carries the hash of the bytes 1, 2, 3 instead
        // of the installer, so verification must fail.
        using var wrong = ServeUpdate("1.0.20", installer, Convert.ToHexString(SHA256.HashData([1, 2, 3])));
        await TestHost.Run("settings-set", "--update-url", wrong.BaseAddress + "update.json");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("update-download"));
        Assert.Equal("The downloaded update failed SHA-256 verification and was deleted.", refused.Message);
        // The refused installer must not remain in the Updates folder under the test root; the
        // name follows ServeUpdate's pattern for version 1.0.20.
        Assert.False(File.Exists(Path.Combine(TestHost.Root, "GSTCompliance", "Updates", "GSTCompliance-Setup-1.0.20.exe")));
    }

    [Fact]
    public async Task Offline_activation_refuses_a_token_without_the_licence_signature()
    {
        // The key has two dot-separated parts, neither of them a valid signature, and no customer
        // is given; activation must fail on the signature and leave the status unchanged.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TestHost.Run("licence-activate", "--key", "not-a-licence.not-its-signature"));
        Assert.Equal("Invalid license signature.", refused.Message);
        Assert.Equal("Unlicensed", (await TestHost.Run<LicenseStatusDto>("licence-status")).Status);
    }

    /// <summary>
    /// Columns are input status, plan and days to expiry, then the expected status, users,
    /// companies, sessions and read-only flag; Enterprise gives -1 for every limit.
    /// </summary>
    [Theory]
    [InlineData("Active", "Professional", 30, "Active", 2, 3, 2, false)]
    [InlineData("Active", "Enterprise", 30, "Active", -1, -1, -1, false)]
    [InlineData("Trial", "Starter", 30, "Unlicensed", 0, 0, 0, true)]   // trial is never a licence
    [InlineData("Active", "Starter", -1, "Expired", 1, 1, 1, true)]     // expired: read-only
    public void Plan_limits_follow_the_plan_and_trial_or_expiry_make_it_read_only(
        string status, string plan, int daysLeft, string expectedStatus, int users, int companies, int sessions, bool readOnly)
    {
        var licence = TestHost.Services.GetRequiredService<ILicenseService>();
        // NormalizeStatus is private, so it is invoked through reflection on the registered
        // ILicenseService, which must therefore be a LicenseService.
        var normalize = typeof(LicenseService).GetMethod("NormalizeStatus", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The input asks for 99 users and 99 companies, so each expected limit shows the plan's
        // own value replacing it. Example: Professional with 30 days left stays Active with 2
        // users, 3 companies and 2 sessions, while Starter one day past expiry becomes Expired,
        // keeps its limits of 1 and turns read-only.
        var result = (LicenseStatusDto)normalize.Invoke(licence, [new LicenseStatusDto
        {
            Status = status, Plan = plan, ExpiresOnUtc = DateTime.UtcNow.AddDays(daysLeft), MaximumUsers = 99, MaximumCompanies = 99
        }])!;
        Assert.Equal((expectedStatus, users, companies, sessions, readOnly),
            (result.Status, result.MaximumUsers, result.MaximumCompanies, result.MaximumConcurrentSessions, result.IsReadOnly));
    }

    /// <summary>
    /// ADMIN is swapped at run time for the admin's id, because attribute arguments must be
    /// compile-time constants; Short1! has seven characters, one under the minimum.
    /// </summary>
    [Theory]
    [InlineData("user-create", "--name", "clerk", "--email", "clerk@example.test", "--role", "Viewer", "--new-password", "Short1!")]
    [InlineData("user-reset", "--id", "ADMIN", "--new-password", "Short1!")]
    [InlineData("user-password", "--id", "ADMIN", "--current", TestHost.AdminPassword, "--new-password", "Short1!")]
    public async Task A_password_under_eight_characters_is_refused(string command, params string[] args)
    {
        var admin = (await TestHost.Run<IReadOnlyList<AppUserDto>>("users")).Single(x => x.UserName == TestHost.AdminName);
        // For user-create the expected message shows that password length is checked before the
        // seat limit that refuses the same command in the users test.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TestHost.Run(command, args.Select(x => x == "ADMIN" ? admin.Id.ToString() : x).ToArray()));
        Assert.Equal("Password must be at least 8 characters.", refused.Message);
    }

    [Fact]
    public async Task Sign_in_refuses_an_inactive_user_and_a_viewer_cannot_manage_users()
    {
        await WithUsersAsync(async (users, current) =>
        {
            // deputy is seeded inactive, so its correct password is still refused.
            var inactive = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                users.AuthenticateAsync(new LoginRequest { UserOrEmail = "deputy", Password = "Deputy@12345" }));
            Assert.Equal("This user is inactive. Contact an administrator.", inactive.Message);

            var viewer = await users.AuthenticateAsync(new LoginRequest { UserOrEmail = "viewer@example.test", Password = "Viewer@12345" });
            // Signing the viewer in on the private current-user service makes the next call run as
            // a Viewer, and a Viewer lacks Security:Manage, so even listing users is denied.
            current.SignIn(viewer.User.Id, viewer.User.UserName, viewer.User.Email, viewer.Role.RoleName, viewer.Permissions);
            var denied = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => users.GetUsersAsync());
            Assert.Equal("Access denied. Required permission: Security:Manage.", denied.Message);
        });
    }

    [Fact]
    public async Task The_last_active_admin_and_the_own_account_are_kept_and_reactivation_needs_a_seat()
    {
        await WithUsersAsync(async (users, current) =>
        {
            // chief is the only active Admin because deputy is seeded inactive, and that drives
            // the first two refusals.
            var admin = await users.AuthenticateAsync(new LoginRequest { UserOrEmail = "chief", Password = "Chief@12345" });
            current.SignIn(admin.User.Id, admin.User.UserName, admin.User.Email, admin.Role.RoleName, admin.Permissions);
            var all = await users.GetUsersAsync();
            var deputy = all.Single(x => x.UserName == "deputy");

            // Deactivating chief would leave no active Admin, and so would deleting chief with
            // viewer's email as the second argument; with chief's own email the delete is refused
            // as self-deletion instead. Reactivating deputy would take a seat, and Unlicensed
            // allows 0.
            var toggle = await Assert.ThrowsAsync<InvalidOperationException>(() => users.ToggleUserActiveAsync(admin.User.Id));
            var delete = await Assert.ThrowsAsync<InvalidOperationException>(() => users.DeleteUserAsync(admin.User.Id, "viewer@example.test"));
            var own = await Assert.ThrowsAsync<InvalidOperationException>(() => users.DeleteUserAsync(admin.User.Id, "chief@example.test"));
            var seat = await Assert.ThrowsAsync<InvalidOperationException>(() => users.ToggleUserActiveAsync(deputy.Id));
            Assert.Equal(
                ["At least one active Admin user is required.", "At least one active Admin user is required.", "Cannot delete own account.", "User limit exceeded for Unlicensed. Allowed: 0."],
                new[] { toggle.Message, delete.Message, own.Message, seat.Message });

            // Deleting the inactive deputy needs no seat and leaves chief and viewer, listed in
            // that order.
            await users.DeleteUserAsync(deputy.Id, admin.User.Email);
            Assert.Equal(["chief", "viewer"], (await users.GetUsersAsync()).Select(x => x.UserName));
        });
    }

    [Fact]
    public async Task Sign_in_in_cloud_mode_goes_to_the_licence_server_and_is_refused()
    {
        using var server = LicenceServer.Start(TestHost.FreePort());
        var settings = TestHost.Services.GetRequiredService<IApplicationSettingsService>();
        // The address is set directly on CurrentSettings rather than through settings-set, and it
        // is cleared in finally so later tests run offline again.
        settings.CurrentSettings.LicenseApiBaseUrl = server.BaseAddress.ToString();
        try
        {
            // Once a licence address is set, login goes to that server even for the known local
            // admin password, and the server refuses it.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                TestHost.Run("login", "--user", TestHost.AdminName, "--password", TestHost.AdminPassword));
            Assert.Equal("Licence server stand-in: login refused.", refused.Message);
        }
        finally
        {
            settings.CurrentSettings.LicenseApiBaseUrl = string.Empty;
        }
    }

    /// <summary>
    /// Runs a users-and-roles case on its own service over a users file of chief (Admin), deputy
    /// (Admin, inactive) and viewer (Viewer), hashed by the service's own routine; the shared
    /// file is put back afterwards.
    /// </summary>
    private static async Task WithUsersAsync(Func<UserManagementService, CurrentUserService, Task> test)
    {
        // The shared users file is kept as raw bytes so it can be restored exactly, even when the
        // test throws.
        var original = await File.ReadAllBytesAsync(TestHost.UsersFile);
        try
        {
            // TestHost.WithPassword hashes these passwords, so the plain values here are the ones
            // the tests sign in with.
            TestHost.WriteUsersFile(TestHost.UsersFile, User("chief", "Admin", "Chief@12345", true), User("deputy", "Admin", "Deputy@12345", false),
                User("viewer", "Viewer", "Viewer@12345", true));
            // A fresh CurrentUserService keeps sign-ins in these tests off the host's shared one;
            // the service is built by hand so it uses this instance together with the shared
            // licence and settings services.
            var current = new CurrentUserService();
            var services = TestHost.Services;
            await test(new UserManagementService(services.GetRequiredService<ILicenseService>(), current,
                services.GetRequiredService<IApplicationSettingsService>()), current);
        }
        finally
        {
            await File.WriteAllBytesAsync(TestHost.UsersFile, original);
        }
    }

    private static AppUserDto User(string name, string role, string password, bool active) =>
        TestHost.WithPassword(new AppUserDto { Id = Guid.NewGuid(), UserName = name, Email = name + "@example.test", Role = role, IsActive = active }, password);

    /// <summary>Serves update.json for the version and the installer it names from a fresh folder.</summary>
    private static UpdateServer ServeUpdate(string version, byte[] installer, string sha256)
    {
        // A fresh temp folder for each call keeps the installers of different versions and tests
        // apart.
        var folder = Directory.CreateTempSubdirectory("gstc-update-").FullName;
        // The port is taken before the server starts because the manifest's downloadUrl must
        // already name it.
        var port = TestHost.FreePort();
        // The wrong-hash test looks for a file of this name under the Updates folder.
        var name = $"GSTCompliance-Setup-{version}.exe";
        File.WriteAllBytes(Path.Combine(folder, name), installer);
        File.WriteAllText(Path.Combine(folder, "update.json"), JsonSerializer.Serialize(new
        {
            version, releaseDate = "2026-01-01", downloadUrl = $"http://127.0.0.1:{port}/{name}", sha256
        }));
        return UpdateServer.Start(folder, port);
    }
}

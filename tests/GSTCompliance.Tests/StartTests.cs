/*
 * Checks that the app starts up end to end. Every service type registered by Composition must
 * resolve from the test host's container. The built gstc.dll is run as a child process on an empty
 * data folder, and its stdout must stay pure JSON while logs go to stderr. Sign-in must also
 * refuse a wrong password.
 */
using System.Diagnostics;
using System.Text.Json;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Cli;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

public class StartTests
{
    [Fact]
    public void Composition_resolves_every_registered_service()
    {
        // Register is called on a throwaway collection only to list the service types, which are
        // then resolved from TestHost's container. Open generic definitions are skipped because
        // they cannot be resolved on their own.
        var registrations = Composition.Register(new ServiceCollection());
        using var scope = TestHost.Services.CreateScope();
        foreach (var type in registrations.Select(x => x.ServiceType).Where(x => !x.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(scope.ServiceProvider.GetService(type));
    }

    [Fact]
    public async Task Start_on_a_fresh_folder_creates_the_database_reports_unlicensed_and_prints_only_json_results()
    {
        // A new temporary folder gives each run a database that has never been created.
        var data = Directory.CreateTempSubdirectory("gstc-fresh-").FullName;
        var (status, log) = await Gstc(data, "licence-status");
        Assert.Equal("Unlicensed", JsonDocument.Parse(status).RootElement.GetProperty("Status").GetString());
        Assert.Contains("Licence: Unlicensed", log);
        Assert.True(File.Exists(Path.Combine(data, "GSTCompliance", "Database", "GSTCompliance.db")));

        // The users file is written straight to the Config folder, so the CLI calls that follow
        // can sign in as this admin.
        await Gstc(data, "settings-set", "--licence-api", "");
        TestHost.WriteUsersFile(Path.Combine(data, "GSTCompliance", "Config", "security-users-roles.json"),
            TestHost.WithPassword(new AppUserDto { Id = Guid.NewGuid(), UserName = "owner", Email = "owner@example.test", Role = "Admin", IsActive = true }, "Owner@12345"));
        string[] signIn = ["--user", "owner", "--password", "Owner@12345"];
        var user = JsonDocument.Parse((await Gstc(data, ["users", .. signIn])).Out).RootElement.EnumerateArray().Single();
        Assert.Equal("owner", user.GetProperty("UserName").GetString());
        // The users listing must never expose the password hash or salt.
        Assert.False(user.TryGetProperty("PasswordHash", out _) || user.TryGetProperty("PasswordSalt", out _));
        // The history query logs a warning: it goes to stderr, so stdout stays JSON.
        var (history, warnings) = await Gstc(data, ["import-history", "--company", Guid.NewGuid().ToString(), .. signIn]);
        Assert.Empty(JsonDocument.Parse(history).RootElement.EnumerateArray());
        Assert.Contains("WRN", warnings);
    }

    /// <summary>Runs gstc.dll as a process on the data folder; returns its stdout and stderr apart.</summary>
    private static async Task<(string Out, string Error)> Gstc(string data, params string[] args)
    {
        // XDG_DATA_HOME and HOME both point at the test folder, so the app's data directory lands
        // inside it whichever variable the runtime consults.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "gstc.dll"), .. args])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["XDG_DATA_HOME"] = data, ["HOME"] = data }
        };
        using var process = Process.Start(start)!;
        // Both pipes are read before waiting for exit, so a child that fills one pipe's buffer
        // cannot block the wait.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // A nonzero exit fails the test and shows the child's stderr as the message.
        Assert.True(process.ExitCode == 0, await error);
        return (await output, await error);
    }

    [Fact]
    public async Task Sign_in_with_a_wrong_password_is_refused()
    {
        // Sign-in is called in-process on the shared test host, and the message checked is the
        // exact text users see.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Program.SignInAsync(TestHost.Services, CliArgs.Parse(["login", "--user", TestHost.AdminName, "--password", "not-the-password"])));
        Assert.Equal("Invalid user or password.", error.Message);
    }
}

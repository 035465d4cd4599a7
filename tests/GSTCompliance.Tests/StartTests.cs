using System.Diagnostics;
using GSTCompliance.Cli;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

public class StartTests
{
    [Fact]
    public void Composition_resolves_every_registered_service()
    {
        var registrations = Composition.Register(new ServiceCollection());
        using var scope = TestHost.Services.CreateScope();
        foreach (var type in registrations.Select(x => x.ServiceType).Where(x => !x.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(scope.ServiceProvider.GetService(type));
    }

    [Fact]
    public async Task Start_on_a_fresh_folder_creates_the_database_and_reports_unlicensed()
    {
        var data = Directory.CreateTempSubdirectory("gstc-fresh-").FullName;
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "gstc.dll"), "licence-status"])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["XDG_DATA_HOME"] = data, ["HOME"] = data }
        };
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Licence: Unlicensed", output);
        Assert.True(File.Exists(Path.Combine(data, "GSTCompliance", "Database", "GSTCompliance.db")));
    }

    [Fact]
    public async Task Sign_in_with_a_wrong_password_is_refused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Program.SignInAsync(TestHost.Services, CliArgs.Parse(["login", "--user", TestHost.AdminName, "--password", "not-the-password"])));
        Assert.Equal("Invalid user or password.", error.Message);
    }
}

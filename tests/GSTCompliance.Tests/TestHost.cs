using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Security.DTOs;
using GSTCompliance.Cli;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Infrastructure.Services;
using GSTCompliance.Persistence.Context;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSTCompliance.Tests;

/// <summary>
/// One composition of the start for the whole test run, on a temporary data folder (settings,
/// users file, licence cache and the encrypted SQLite file all live under it). The licence stays
/// unlicensed: setup seeds what the licence would otherwise gate (a user, companies) itself.
/// </summary>
public static class TestHost
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin@12345";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gstc-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string UsersFile = Path.Combine(Root, "GSTCompliance", "Config", "security-users-roles.json");
    private static readonly Lazy<ServiceProvider> LazyServices = new(Start);

    [ModuleInitializer]
    internal static void PointDataFoldersAtTemp()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    public static ServiceProvider Services => LazyServices.Value;

    private static ServiceProvider Start()
    {
        SeedUsersFile(new AppUserDto { UserName = AdminName, Email = "admin@example.test", Role = "Admin" }, AdminPassword);
        var services = Composition.Build();
        Composition.PrepareDatabase(services);
        var settings = services.GetRequiredService<IApplicationSettingsService>();
        settings.CurrentSettings.LicenseApiBaseUrl = string.Empty; // local users, no licence server
        settings.SaveSettingsAsync(settings.CurrentSettings).GetAwaiter().GetResult();
        return services;
    }

    /// <summary>Writes the local users file with the user's password hashed by the service's own PBKDF2 routine.</summary>
    public static void SeedUsersFile(AppUserDto user, string password)
    {
        user.Id = user.Id == Guid.Empty ? Guid.NewGuid() : user.Id;
        user.IsActive = true;
        WriteUsersFile(UsersFile, WithPassword(user, password));
    }

    /// <summary>Gives the user a fresh salt and the password's hash by the service's own PBKDF2 routine.</summary>
    public static AppUserDto WithPassword(AppUserDto user, string password)
    {
        var hash = typeof(UserManagementService).GetMethod("HashPassword", BindingFlags.NonPublic | BindingFlags.Static)!;
        user.PasswordSalt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        user.PasswordHash = (string)hash.Invoke(null, [password, user.PasswordSalt])!;
        return user;
    }

    /// <summary>Writes a local users file with these users and no custom roles.</summary>
    public static void WriteUsersFile(string path, params AppUserDto[] users)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { Users = users, Roles = Array.Empty<object>() }));
    }

    /// <summary>Signs the seeded admin in through the start, as the shell did.</summary>
    public static Task<LoginResultDto> SignInAdminAsync() =>
        Program.SignInAsync(Services, CliArgs.Parse(["login", "--user", AdminName, "--password", AdminPassword]));

    /// <summary>Runs an action signed in as another user, by default an admin with every permission, then signs the admin back in.</summary>
    public static async Task AsUser(string userName, Func<Task> action, string role = "Admin", params string[] permissions)
    {
        Services.GetRequiredService<ICurrentUserService>().SignIn(Guid.NewGuid(), userName, userName + "@example.test", role, permissions.Length > 0 ? permissions : ["*"]);
        try { await action(); }
        finally { await SignInAdminAsync(); }
    }

    /// <summary>Runs one command of the start in its own scope, signed in as the admin, and returns its result.</summary>
    public static async Task<object?> Run(string command, params string[] args)
    {
        var parsed = CliArgs.Parse([command, .. args]);
        var entry = Commands.All.Single(x => x.Name == command);
        if (entry.NeedsUser && !Services.GetRequiredService<ICurrentUserService>().IsAuthenticated)
            await SignInAdminAsync();
        using var scope = Services.CreateScope();
        return await entry.Run(parsed, scope.ServiceProvider);
    }

    public static async Task<T> Run<T>(string command, params string[] args) => (T)(await Run(command, args))!;

    /// <summary>
    /// Seeds a company with its financial year 2025-26 straight into the database: creating one
    /// through the service needs a licence, which tests do not have.
    /// </summary>
    public static (Guid CompanyId, Guid FinancialYearId) SeedCompany(string gstin = "27AAPFU0939F1ZV")
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        var company = new Company
        {
            Id = Guid.NewGuid(), CompanyCode = "C" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(), CompanyName = "Test Traders",
            GSTIN = gstin, PAN = gstin.Substring(2, 10), StateCode = gstin[..2], State = "Maharashtra",
            CompanyType = CompanyType.Trading, ConstitutionType = ConstitutionType.PrivateLimited, Status = CompanyStatus.Active
        };
        db.Add(company);
        db.SaveChanges();
        return (company.Id, SeedFinancialYear(company.Id, new DateTime(2025, 4, 1)));
    }

    /// <summary>Seeds the company's April-March financial year that holds the day and returns its id.</summary>
    public static Guid SeedFinancialYear(Guid companyId, DateTime day)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        var start = new DateTime(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);
        var year = new FinancialYear
        {
            Id = Guid.NewGuid(), CompanyId = companyId, FYName = $"{start.Year}-{(start.Year + 1) % 100:00}",
            StartDate = start, EndDate = start.AddYears(1).AddDays(-1)
        };
        db.Add(year);
        db.SaveChanges();
        return year.Id;
    }

    /// <summary>A loopback port nothing listens on: bound on 0 to learn it, then released.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}

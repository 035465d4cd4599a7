using GSTCompliance.Application.Extensions;
using GSTCompliance.Application.Services;
using GSTCompliance.Infrastructure.Extensions;
using GSTCompliance.Infrastructure.Logging;
using GSTCompliance.Persistence.Context;
using GSTCompliance.Persistence.Extensions;
using GSTCompliance.Persistence.Services;
using GSTCompliance.Reporting.Extensions;
using GSTCompliance.Sync.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace GSTCompliance.Cli;

/// <summary>
/// The composition root that the absent desktop shell used to own: every layer's registrations,
/// the logger, and the shell's own parts that the jobs call (the OTP prompt).
/// </summary>
public static class Composition
{
    public static ServiceProvider Build() => Register(new ServiceCollection()).BuildServiceProvider();

    public static IServiceCollection Register(IServiceCollection services)
    {
        Log.Logger = SerilogConfiguration.CreateLogger();
        services.AddLogging(builder => builder.AddSerilog(dispose: false));
        services.AddApplicationServices();
        services.AddInfrastructureServices();
        services.AddPersistenceServices();
        services.AddReportingServices();
        services.AddSyncServices();
        services.AddSingleton<IOtpPromptService, ConsoleOtpPromptService>();
        return services;
    }

    /// <summary>
    /// Start-up duties of the shell: apply a staged restore before the database is opened, then
    /// create the schema from the model (the migration chain of the first commit cannot build it).
    /// </summary>
    public static void PrepareDatabase(IServiceProvider services)
    {
        var safetyCopy = DatabaseRestoreCoordinator.ApplyPendingRestore();
        if (safetyCopy is not null)
            Log.Information("Staged restore applied; previous database kept at {SafetyCopy}", safetyCopy);

        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>().Database.EnsureCreated();
    }
}

/// <summary>Asks for the GST portal OTP on the console, as the shell's OTP dialog did.</summary>
public sealed class ConsoleOtpPromptService : IOtpPromptService
{
    public Task<string> RequestOtpAsync(string gstin, string username, CancellationToken cancellationToken = default)
    {
        Console.Error.Write($"OTP for {username} ({gstin}): ");
        return Task.FromResult(Console.ReadLine()?.Trim() ?? string.Empty);
    }
}

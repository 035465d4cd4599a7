/*
 * Builds the application's Serilog logger, which writes to rolling files under the user's local
 * application data folder and to the console. GetLogsDirectory runs first so the folder exists
 * before the file sink is set up.
 */
using Serilog;
using Serilog.Events;

namespace GSTCompliance.Infrastructure.Logging;

public static class SerilogConfiguration
{
    public static ILogger CreateLogger()
    {
        var logsDir = GetLogsDirectory();

        // Information is the floor, and Microsoft and EF Core sources are raised to Warning. Files
        // roll daily and at 1 GiB, with the date added to the gcrs- name, and 31 files are kept.
        // All console output goes to standard error.
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(logsDir, "gcrs-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1073741824,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Console(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                standardErrorFromLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    private static string GetLogsDirectory()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var logsDir = Path.Combine(appData, "GSTCompliance", "Logs");
        // Returns without error when the folder already exists, so repeated calls are harmless.
        Directory.CreateDirectory(logsDir);
        return logsDir;
    }
}

using GSTCompliance.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GSTCompliance.Persistence.Context;

/// <summary>
/// Design-time factory for EF Core migration commands.
/// Uses the database location from DatabaseConstants.
/// The folder is created if it doesn't exist.
/// Run: dotnet ef migrations add MigrationName -p GSTCompliance.Persistence -s GSTCompliance.WPF
/// </summary>
public class GSTComplianceDbContextFactory : IDesignTimeDbContextFactory<GSTComplianceDbContext>
{
    /// <summary>
    /// Used only by dotnet ef tooling. It calls the options-only constructor, so saves made through
    /// it are stamped "System" with DateTime.UtcNow.
    /// </summary>
    public GSTComplianceDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<GSTComplianceDbContext>();

        // Ensure the database directory exists
        var dbPath = DatabaseConstants.GetDatabasePath();
        var dbDirectory = Path.GetDirectoryName(dbPath);
        // GetDirectoryName returns null or empty for a bare file name, and creation is then
        // skipped.
        if (!string.IsNullOrEmpty(dbDirectory) && !Directory.Exists(dbDirectory))
        {
            Directory.CreateDirectory(dbDirectory);
        }

        optionsBuilder.UseSqlite($"Data Source={dbPath}");

        return new GSTComplianceDbContext(optionsBuilder.Options);
    }
}

using GSTCompliance.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using GSTCompliance.Persistence.Repositories;
using GSTCompliance.Application.Services;
using GSTCompliance.Persistence.Services;

namespace GSTCompliance.Persistence.Extensions;

/// <summary>
/// Extension methods for registering persistence layer services.
/// Called from App.xaml.cs via AddPersistenceServices().
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers:
    /// - DbContext with SQLite
    /// - UnitOfWork (Scoped)
    /// - RepositoryBase<T> (Scoped)
    /// 
    /// Usage in App.xaml.cs:
    ///   services.AddPersistenceServices();
    /// </summary>
    public static IServiceCollection AddPersistenceServices(
        this IServiceCollection services,
        string? connectionString = null)
    {
        // Ensure the database directory exists
        string dbDirectory = DatabaseConstants.GetDatabaseDirectory();
        // SQLite creates the database file on first open but does not create missing parent
        // folders, so the folder must exist before any context connects.
        if (!Directory.Exists(dbDirectory))
        {
            Directory.CreateDirectory(dbDirectory);
        }

        // Register DbContext — SQLite file
        services.AddDbContext<GSTComplianceDbContext>(options =>
        {
            // A caller-supplied connection string replaces the default entirely; null falls back
            // to the configured database file.
            options.UseSqlite(
                connectionString ?? DatabaseConstants.GetConnectionString());
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Register core services
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        // Open generic registration: any IRepository<T> resolves to RepositoryBase<T> without a
        // registration per entity. Because these are scoped like the context, services resolved in
        // one scope that take the context share a single instance.
        services.AddScoped(typeof(IRepository<>), typeof(RepositoryBase<>));
        services.AddScoped<IDatabaseBackupService, DatabaseBackupService>();
        services.AddScoped<Application.Services.IDatabaseMaintenanceService, DatabaseMaintenanceService>();

        // Register specialized repositories
        services.AddScoped<ICompanyRepository, CompanyRepository>();
        services.AddScoped<IImportProfileRepository, ImportProfileRepository>();
        services.AddScoped<IImportHistoryRepository, ImportHistoryRepository>();
        services.AddScoped<IPurchaseRepository, PurchaseRepository>();
        services.AddScoped<ISalesRepository, SalesRepository>();
        services.AddScoped<IGstSyncRepository, GstSyncRepository>();
        services.AddScoped<IItcLedgerRepository, ItcLedgerRepository>();

        // Register Tally GST sync
        services.AddScoped<ITallyGSTSyncService, TallyGSTSyncService>();

        return services;
    }
}

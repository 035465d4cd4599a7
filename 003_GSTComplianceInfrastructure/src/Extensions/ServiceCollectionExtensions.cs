/*
 * Wires the infrastructure layer into the dependency injection container and returns the same
 * collection so startup code can chain further registrations. Context, settings, licensing, user,
 * update and central data services are singletons, so one instance is shared by every consumer for
 * the container's lifetime. Import, export, encryption, chart and Tally voucher services are
 * scoped, so each scope gets its own instance.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Services;
using GSTCompliance.Infrastructure.Services;
using GSTCompliance.Infrastructure.Tally;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services)
    {
        // Register services
        services.AddSingleton<IDateTimeService, DateTimeService>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<ICompanyContextService, CompanyContextService>();
        services.AddSingleton<IFinancialYearContextService, FinancialYearContextService>();
        services.AddSingleton<IReturnPeriodContextService, ReturnPeriodContextService>();
        services.AddSingleton<IApplicationSettingsService, ApplicationSettingsService>();
        services.AddScoped<IDashboardChartService, DashboardChartService>();
        services.AddScoped<IExcelImportService, ExcelImportService>();
        services.AddScoped<ICsvImportService, CsvImportService>();
        // Both import services are also exposed as IImportFileReader through forwarding lambdas,
        // so within a scope the reader and the typed service are the same object. Resolving
        // IEnumerable<IImportFileReader> yields both, Excel first, while resolving a single
        // IImportFileReader yields the last registration, the CSV service.
        services.AddScoped<IImportFileReader>(provider => provider.GetRequiredService<IExcelImportService>());
        services.AddScoped<IImportFileReader>(provider => provider.GetRequiredService<ICsvImportService>());
        services.AddScoped<IImportFileReaderFactory, ImportFileReaderFactory>();
        services.AddScoped<IImportErrorReportService, ImportErrorReportService>();
        services.AddScoped<IImportDataExportService, ImportDataExportService>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IItcExcelExportService, ItcExcelExportService>();

        // Licensing services
        services.AddSingleton<ILicenseService, LicenseService>();

        // User management services
        services.AddSingleton<IUserManagementService, UserManagementService>();
        services.AddSingleton<IApplicationUpdateService, ApplicationUpdateService>();
        services.AddSingleton<ICentralDataApiClient, CentralDataApiClient>();
        services.AddScoped<ITallyGSTVoucherSource, LiveTallyGSTVoucherSource>();

        return services;
    }
}

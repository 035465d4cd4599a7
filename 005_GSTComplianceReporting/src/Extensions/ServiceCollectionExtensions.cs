/*
 * Registers the three reporting export services with dependency injection as scoped services, one
 * instance per scope, and returns the same collection so calls can be chained during startup.
 */
using GSTCompliance.Application.Services;
using GSTCompliance.Reporting.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Reporting.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddReportingServices(this IServiceCollection services)
    {
        services.AddScoped<IGstr3bWorkingPaperExportService, Gstr3bWorkingPaperExportService>();
        services.AddScoped<IProfessionalExportService, ProfessionalExportService>();
        services.AddScoped<IAnnualComplianceExportService, AnnualComplianceExportService>();
        return services;
    }
}

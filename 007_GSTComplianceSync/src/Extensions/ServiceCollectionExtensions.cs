/*
 * Registers the sync services as scoped: one Playwright portal provider serves two portal
 * interfaces, and the GSP interface gets a stub.
 */
using GSTCompliance.Application.Services;
using GSTCompliance.Sync.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Sync.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSyncServices(this IServiceCollection services)
    {
        services.AddScoped<IPortalAutomationService, PortalAutomationService>();
        services.AddScoped<GstPortalPlaywrightProvider>();
        // Both portal interfaces resolve the one concrete registration, so a scope shares a single
        // provider instance.
        services.AddScoped<IGstPortalProvider>(sp => sp.GetRequiredService<GstPortalPlaywrightProvider>());
        services.AddScoped<IGstPortalAutomationProvider>(sp => sp.GetRequiredService<GstPortalPlaywrightProvider>());
        // This provider never connects and never downloads.
        services.AddScoped<IGspProvider, UnavailableGspProvider>();
        return services;
    }
}

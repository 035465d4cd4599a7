/*
 * Registers the application layer with Microsoft dependency injection. It scans this assembly for
 * FluentValidation validators, then maps each service interface to its concrete class with a
 * scoped lifetime. The host calls AddApplicationServices once at startup. Because every mapping is
 * scoped, services that depend on one another share one instance within a scope, such as a single
 * web request, and get fresh instances in the next scope.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Services;

namespace GSTCompliance.Application.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Extension method on IServiceCollection, so the host can write
    /// services.AddApplicationServices(). It only adds registrations and resolves nothing, so it
    /// must run before the service provider is built.
    /// </summary>
    public static IServiceCollection AddApplicationServices(
        this IServiceCollection services)
    {
        // ✅ Validators
        services.AddValidatorsFromAssembly(
            typeof(ServiceCollectionExtensions).Assembly);

        // ✅ Core Services
        services.AddScoped<ICompanyService, CompanyService>();
        services.AddScoped<IImportService, ImportService>();

        // ✅ GST Control Layer
        services.AddScoped<IReturnPeriodLockService, ReturnPeriodLockService>();
        services.AddScoped<IReturnPeriodReopenService, ReturnPeriodReopenService>();

        // ✅ Evidence / Ledger Rules
        services.AddScoped<IPaymentLedgerEvidenceService, PaymentLedgerEvidenceService>();
        services.AddScoped<IComplianceExceptionService, ComplianceExceptionService>();

        // ✅ Import Mapping Platform
        services.AddScoped<IImportProfileService, ImportProfileService>();
        services.AddScoped<IImportMappingService, ImportMappingService>();
        services.AddScoped<IImportTemplateService, ImportTemplateService>();
        services.AddScoped<IImportValidationService, ImportValidationService>();
        services.AddScoped<IImportHistoryService, ImportHistoryService>();
        services.AddScoped<IPurchaseRegisterService, PurchaseRegisterService>();
        services.AddScoped<ISalesRegisterService, SalesRegisterService>();
        services.AddScoped<IGstPortalSyncService, GstPortalSyncService>();
        // Each interface appears only once in this method, so the order of the registrations does
        // not change which class is resolved. If an interface were registered a second time,
        // resolving a single instance would return the class from the later registration.
        services.AddScoped<IGstAutoImportPipeline, GstAutoImportPipeline>();

        // ✅ Reconciliation
        services.AddScoped<IGstReconciliationService, GstReconciliationService>();
        services.AddScoped<IItcTrackingService, ItcTrackingService>();

        // ✅ GSTR-3B
        services.AddScoped<IGstr3bReconciliationService, Gstr3bReconciliationService>();
        services.AddScoped<IGstr3bRecommendationService, Gstr3bRecommendationService>();
        services.AddScoped<IGstr3bAdjustmentService, Gstr3bAdjustmentService>();
        services.AddScoped<IGstr3bFilingCenterService, Gstr3bFilingCenterService>();
        services.AddScoped<IGstr1FilingCenterService, Gstr1FilingCenterService>();
        services.AddScoped<IMonthlyComplianceWorkspaceService, MonthlyComplianceWorkspaceService>();

        // ✅ Annual Compliance
        services.AddScoped<IAnnualComplianceService, AnnualComplianceService>();

        // ✅ Audit Trail
        services.AddScoped<IAuditTrailService, AuditTrailService>();

        // ✅ Normalizer
        services.AddScoped<ITallyGSTTransactionNormalizer, TallyGSTTransactionNormalizer>();

        // Returns the same collection so that more registrations can be chained onto this call.
        return services;
    }
}

/*
 * Declares the purchase register contract for one company. It covers processing an import by its
 * import history id, dashboard and vendor or invoice searches, invoice save and delete, export,
 * and listing of processing runs. Most reads take a nullable financialYearId, so callers may query
 * without a year. Single invoice, vendor and run lookups take one Guid each.
 */
using GSTCompliance.Application.Features.Purchases.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IPurchaseRegisterService
{
    Task<PurchaseImportProcessResultDto> ProcessImportAsync(Guid importHistoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// startDate and endDate are both optional nullable dates, defaulting to null.
    /// </summary>
    Task<PurchaseDashboardDto> GetDashboardAsync(Guid companyId, Guid? financialYearId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VendorListDto>> SearchVendorsAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default);
    Task<VendorDetailDto> GetVendorAsync(Guid vendorId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The status filter is nullable and defaults to null.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoiceListDto>> SearchInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, PurchaseInvoiceStatus? status = null, CancellationToken cancellationToken = default);
    Task<PurchaseInvoiceDetailDto> GetInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default);
    Task<PurchaseInvoiceListDto> SaveInvoiceAsync(SavePurchaseInvoiceRequest request, CancellationToken cancellationToken = default);
    Task DeleteInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Export takes the same filters as SearchInvoicesAsync but returns a string.
    /// </summary>
    Task<string> ExportInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, PurchaseInvoiceStatus? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 50 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<PurchaseProcessingRunDto>> GetProcessingRunsAsync(
        Guid companyId,
        Guid? financialYearId,
        int take = 50,
        CancellationToken cancellationToken = default);
    Task<PurchaseProcessingRunDetailsDto> GetProcessingRunDetailsAsync(Guid processingRunId, CancellationToken cancellationToken = default);
}

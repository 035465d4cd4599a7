/*
 * Gathers the storage calls that purchase processing needs for vendors, purchase invoices and
 * processing runs. It does not extend IRepository, so it declares its own add, update and delete
 * methods. Vendor lookup by GSTIN is scoped to one company.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Interfaces.Repositories;

public interface IPurchaseRepository
{
    Task<Vendor?> GetVendorByGstinAsync(Guid companyId, string gstin, CancellationToken cancellationToken = default);
    Task<Vendor?> GetVendorAsync(Guid id, CancellationToken cancellationToken = default);
    Task<PurchaseInvoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only companyId is required; financial year, search text and status default to null.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoice>> SearchInvoicesAsync(Guid companyId, Guid? financialYearId = null, string? searchText = null, PurchaseInvoiceStatus? status = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Vendor>> SearchVendorsAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default);
    /// <summary>
    /// Asks whether an invoice exists for the given company, supplier GSTIN, invoice number and
    /// invoice date taken together.
    /// </summary>
    Task<bool> InvoiceExistsAsync(Guid companyId, string supplierGstin, string invoiceNumber, DateTime invoiceDate, CancellationToken cancellationToken = default);
    Task AddVendorAsync(Vendor vendor, CancellationToken cancellationToken = default);
    Task AddInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default);
    Task UpdateInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default);
    Task DeleteInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default);
    Task AddProcessingRunAsync(PurchaseProcessingRun run, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 50. financialYearId is nullable but has no default, so callers must pass
    /// it, even if only as null.
    /// </summary>
    Task<IReadOnlyList<PurchaseProcessingRun>> GetProcessingRunsAsync(Guid companyId, Guid? financialYearId, int take = 50, CancellationToken cancellationToken = default);
    Task<PurchaseProcessingRun?> GetProcessingRunAsync(Guid id, CancellationToken cancellationToken = default);
}

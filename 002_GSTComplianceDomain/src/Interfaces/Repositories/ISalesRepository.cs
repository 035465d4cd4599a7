/*
 * Declares the asynchronous storage contract for customers and sales invoices: lookups by id or by
 * company-scoped GSTIN, company-scoped searches, a duplicate-invoice check, and add, update and
 * delete calls.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Interfaces.Repositories;

public interface ISalesRepository
{
    /// <summary>
    /// Takes companyId together with the GSTIN, so the lookup is made within one company; the
    /// nullable result allows for no match.
    /// </summary>
    Task<Customer?> GetCustomerByGstinAsync(Guid companyId, string gstin, CancellationToken cancellationToken = default);
    Task<Customer?> GetCustomerAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Customer>> SearchCustomersAsync(Guid companyId, string searchText, CancellationToken cancellationToken = default);
    Task<SalesInvoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every parameter after companyId defaults to null, so callers may pass just the company.
    /// </summary>
    Task<IReadOnlyList<SalesInvoice>> SearchInvoicesAsync(
        Guid companyId,
        Guid? financialYearId = null,
        string? searchText = null,
        SalesInvoiceStatus? status = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// customerGstin is nullable, so the check can also be made for an invoice whose customer has
    /// no GSTIN.
    /// </summary>
    Task<bool> InvoiceExistsAsync(
        Guid companyId,
        string? customerGstin,
        string invoiceNumber,
        DateTime invoiceDate,
        CancellationToken cancellationToken = default);
    Task AddCustomerAsync(Customer customer, CancellationToken cancellationToken = default);
    Task AddInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default);
    Task UpdateInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the invoice entity rather than an id, so callers obtain it first, for example through
    /// GetInvoiceAsync.
    /// </summary>
    Task DeleteInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default);
}

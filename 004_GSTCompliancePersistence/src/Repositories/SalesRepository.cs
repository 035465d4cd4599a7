using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

/// <summary>
/// Customers and sales invoices; the sales-side twin of PurchaseRepository.
/// </summary>
public class SalesRepository : ISalesRepository
{
    private readonly GSTComplianceDbContext _context;

    public SalesRepository(GSTComplianceDbContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public async Task<Customer?> GetCustomerByGstinAsync(
        Guid companyId,
        string gstin,
        CancellationToken cancellationToken = default)
    {
        // A null or blank GSTIN becomes an empty string, so the lookup below only matches customers
        // stored with an empty GSTIN.
        var rawGstin = gstin?.Trim() ?? string.Empty;
        var normalizedGstin = NormalizeGstin(rawGstin);
        // Checks entities already tracked by the context first, so a customer added but not yet
        // saved is still found and not added twice.
        var tracked = _context.Customers.Local.FirstOrDefault(x =>
            x.CompanyId == companyId &&
            string.Equals(NormalizeGstin(x.GSTIN), normalizedGstin, StringComparison.Ordinal));

        if (tracked is not null)
        {
            return tracked;
        }

        // IgnoreQueryFilters lets soft-deleted customers match too, so callers can get back a
        // customer flagged as deleted.
        return await _context.Customers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x =>
                    x.CompanyId == companyId &&
                    (x.GSTIN == normalizedGstin || x.GSTIN == rawGstin),
                cancellationToken);
    }

    /// <summary>
    /// Blank input, including a customer without a GSTIN, gives an empty string rather than null,
    /// so the ordinal comparison above never sees null.
    /// </summary>
    private static string NormalizeGstin(string? gstin)
        => !string.IsNullOrWhiteSpace(gstin)
            ? gstin.Trim().ToUpperInvariant()
            : string.Empty;

    public async Task<Customer?> GetCustomerAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Customers
            .Include(x => x.SalesInvoices)
                .ThenInclude(x => x.ImportHistory)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<Customer>> SearchCustomersAsync(
        Guid companyId,
        string searchText,
        CancellationToken cancellationToken = default)
    {
        // Invoices are loaded because the customer list shows each customer's invoice count and
        // total sales.
        var query = _context.Customers
            .Include(x => x.SalesInvoices)
            .Where(x => x.CompanyId == companyId);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim().ToLower();
            query = query.Where(x =>
                (x.GSTIN != null && x.GSTIN.ToLower().Contains(term)) ||
                (x.PAN != null && x.PAN.ToLower().Contains(term)) ||
                x.CustomerName.ToLower().Contains(term) ||
                (x.TradeName != null && x.TradeName.ToLower().Contains(term)));
        }

        return await query
            .OrderBy(x => x.CustomerName)
            .ToListAsync(cancellationToken);
    }

    public async Task<SalesInvoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.SalesInvoices
            .Include(x => x.Customer)
            .Include(x => x.FinancialYear)
            .Include(x => x.ImportHistory)
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<SalesInvoice>> SearchInvoicesAsync(
        Guid companyId,
        Guid? financialYearId = null,
        string? searchText = null,
        SalesInvoiceStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        var query = _context.SalesInvoices
            .Include(x => x.Customer)
            .Include(x => x.FinancialYear)
            .Include(x => x.ImportHistory)
            .Where(x => x.CompanyId == companyId);

        if (financialYearId.HasValue)
        {
            query = query.Where(x => x.FinancialYearId == financialYearId.Value);
        }

        if (status.HasValue)
        {
            query = query.Where(x => x.Status == status.Value);
        }

        // Matching is lowercase on both sides, so the search is case-insensitive; a blank term
        // adds no filter and returns every invoice for the company.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim().ToLower();
            query = query.Where(x =>
                x.InvoiceNumber.ToLower().Contains(term) ||
                x.CustomerGSTIN.ToLower().Contains(term) ||
                x.CustomerName.ToLower().Contains(term));
        }

        // Newest invoices come first; invoice number breaks ties between invoices on the same
        // date.
        return await query
            .OrderByDescending(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<bool> InvoiceExistsAsync(
        Guid companyId,
        string? customerGstin,
        string invoiceNumber,
        DateTime invoiceDate,
        CancellationToken cancellationToken = default)
    {
        // Invoices to customers without a GSTIN are stored with an empty GSTIN, so a null GSTIN
        // matches those. Compares dates only, so the time of day never decides whether an invoice
        // is a duplicate.
        var gstin = customerGstin ?? string.Empty;
        return await _context.SalesInvoices.AnyAsync(x =>
                x.CompanyId == companyId &&
                x.CustomerGSTIN == gstin &&
                x.InvoiceNumber == invoiceNumber &&
                x.InvoiceDate.Date == invoiceDate.Date,
            cancellationToken);
    }

    /// <summary>
    /// Adding only marks the entity for insert; nothing is written until the context saves.
    /// </summary>
    public async Task AddCustomerAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        await _context.Customers.AddAsync(customer, cancellationToken);
    }

    public async Task AddInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default)
    {
        await _context.SalesInvoices.AddAsync(invoice, cancellationToken);
    }

    public Task UpdateInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default)
    {
        // Update marks the whole invoice and any reachable tracked entities as modified, so every
        // column is written on save.
        _context.SalesInvoices.Update(invoice);
        return Task.CompletedTask;
    }

    public Task DeleteInvoiceAsync(SalesInvoice invoice, CancellationToken cancellationToken = default)
    {
        // Soft delete: the row stays and is only flagged with a UTC timestamp; the change is kept
        // only once the context saves.
        invoice.IsDeleted = true;
        invoice.DeletedDate = DateTime.UtcNow;
        _context.SalesInvoices.Update(invoice);
        return Task.CompletedTask;
    }
}

/*
 * Reads and stages vendors, purchase invoices and processing runs through one EF Core context,
 * scoped by company id. The search methods add optional financial-year, status and text filters
 * before running the query. The add, update and delete methods only change change-tracker state,
 * so nothing is written until the caller saves the context. Vendor lookup by GSTIN checks entities
 * already tracked by the context before querying the database, so a vendor added earlier in the
 * same unit of work is found before it is saved.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class PurchaseRepository : IPurchaseRepository
{
    private readonly GSTComplianceDbContext _context;

    public PurchaseRepository(GSTComplianceDbContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public async Task<Vendor?> GetVendorByGstinAsync(
        Guid companyId,
        string gstin,
        CancellationToken cancellationToken = default)
    {
        // A null GSTIN becomes empty. The trimmed raw form is kept beside the upper-cased form so
        // the database query matches rows stored either way: " 27abc " gives raw "27abc" and
        // normalized "27ABC".
        var rawGstin = gstin?.Trim() ?? string.Empty;
        var normalizedGstin = NormalizeGstin(rawGstin);
        // Local holds entities this context already tracks, including added but unsaved ones.
        // Normalizing both sides makes this in-memory match case-insensitive, while the database
        // query below matches only the two exact forms.
        var tracked = _context.Vendors.Local.FirstOrDefault(x =>
            x.CompanyId == companyId &&
            string.Equals(NormalizeGstin(x.GSTIN), normalizedGstin, StringComparison.Ordinal));

        if (tracked is not null)
        {
            return tracked;
        }

        // IgnoreQueryFilters lets this query return rows that any global query filters on Vendors
        // would otherwise hide.
        return await _context.Vendors
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x =>
                    x.CompanyId == companyId &&
                    (x.GSTIN == normalizedGstin || x.GSTIN == rawGstin),
                cancellationToken);
    }

    /// <summary>
    /// Null or whitespace input maps to empty, so the Local lookup can normalize stored GSTINs
    /// without calling Trim on null.
    /// </summary>
    private static string NormalizeGstin(string gstin)
        => !string.IsNullOrWhiteSpace(gstin)
            ? gstin.Trim().ToUpperInvariant()
            : string.Empty;

    /// <summary>
    /// Loads the vendor with its invoices and each invoice's import history. There is no company
    /// check, so the id alone selects the row.
    /// </summary>
    public async Task<Vendor?> GetVendorAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Vendors
            .Include(x => x.PurchaseInvoices)
                .ThenInclude(x => x.ImportHistory)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<PurchaseInvoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.PurchaseInvoices
            .Include(x => x.Vendor)
            .Include(x => x.FinancialYear)
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<PurchaseInvoice>> SearchInvoicesAsync(
        Guid companyId,
        Guid? financialYearId,
        string? searchText,
        PurchaseInvoiceStatus? status,
        CancellationToken cancellationToken = default)
    {
        // The company filter is always applied, and vendor, financial year and import history are
        // loaded eagerly for each result.
        var query = _context.PurchaseInvoices
            .Include(x => x.Vendor)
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

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Lower-casing both the term and the columns makes Contains match case-insensitively.
            // The filter applies only when the search text has non-whitespace characters.
            var term = searchText.Trim().ToLower();
            query = query.Where(x =>
                x.InvoiceNumber.ToLower().Contains(term) ||
                x.SupplierGSTIN.ToLower().Contains(term) ||
                x.SupplierName.ToLower().Contains(term));
        }

        // Sorts newest invoice date first, with ties ordered by invoice number ascending.
        return await query
            .OrderByDescending(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Vendor>> SearchVendorsAsync(
        Guid companyId,
        string? searchText,
        CancellationToken cancellationToken = default)
    {
        var query = _context.Vendors.Where(x => x.CompanyId == companyId);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim().ToLower();
            // TradeName is nullable, so it is checked for null before it is lower-cased.
            query = query.Where(x =>
                x.GSTIN.ToLower().Contains(term) ||
                x.PAN.ToLower().Contains(term) ||
                x.VendorName.ToLower().Contains(term) ||
                (x.TradeName != null && x.TradeName.ToLower().Contains(term)));
        }

        return await query
            .OrderBy(x => x.VendorName)
            .ToListAsync(cancellationToken);
    }

    public async Task<bool> InvoiceExistsAsync(
        Guid companyId,
        string supplierGstin,
        string invoiceNumber,
        DateTime invoiceDate,
        CancellationToken cancellationToken = default)
    {
        // The duplicate check compares only the date part, so invoices dated 10:00 and 15:30 on
        // the same day match. GSTIN and invoice number are compared exactly as passed, with no
        // trimming or case change.
        return await _context.PurchaseInvoices.AnyAsync(x =>
                x.CompanyId == companyId &&
                x.SupplierGSTIN == supplierGstin &&
                x.InvoiceNumber == invoiceNumber &&
                x.InvoiceDate.Date == invoiceDate.Date,
            cancellationToken);
    }

    public async Task AddVendorAsync(Vendor vendor, CancellationToken cancellationToken = default)
    {
        await _context.Vendors.AddAsync(vendor, cancellationToken);
    }

    public async Task AddInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default)
    {
        await _context.PurchaseInvoices.AddAsync(invoice, cancellationToken);
    }

    public Task UpdateInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default)
    {
        // Update marks the invoice as modified, attaching it if it is untracked, so its columns
        // are written on the next save.
        _context.PurchaseInvoices.Update(invoice);
        return Task.CompletedTask;
    }

    public Task DeleteInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default)
    {
        // Soft delete: the row stays in the table with the flag set and a UTC deletion time, and
        // is persisted as an update.
        invoice.IsDeleted = true;
        invoice.DeletedDate = DateTime.UtcNow;
        _context.PurchaseInvoices.Update(invoice);
        return Task.CompletedTask;
    }

    public async Task AddProcessingRunAsync(PurchaseProcessingRun run, CancellationToken cancellationToken = default)
    {
        await _context.PurchaseProcessingRuns.AddAsync(run, cancellationToken);
    }

    public async Task<IReadOnlyList<PurchaseProcessingRun>> GetProcessingRunsAsync(
        Guid companyId,
        Guid? financialYearId,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var query = _context.PurchaseProcessingRuns
            .Include(x => x.ImportHistory)
            .Where(x => x.CompanyId == companyId);

        if (financialYearId.HasValue)
        {
            query = query.Where(x => x.FinancialYearId == financialYearId.Value);
        }

        // Returns the most recent runs first, capped at take rows (50 by default).
        return await query
            .OrderByDescending(x => x.StartedAt)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    public async Task<PurchaseProcessingRun?> GetProcessingRunAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Only this single-run load includes the run's errors, alongside its import history.
        return await _context.PurchaseProcessingRuns
            .Include(x => x.ImportHistory)
            .Include(x => x.Errors)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }
}

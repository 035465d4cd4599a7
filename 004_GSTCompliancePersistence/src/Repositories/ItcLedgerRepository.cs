/*
 * Queries a company's ITC ledger entries: all of them (optionally for one financial year), those
 * from one supplier, those nearing expiry, or one invoice. Each method builds an EF Core query on
 * RepositoryBase's DbSet and runs it asynchronously. ClaimHistory is eager-loaded only for the
 * company and vendor lists, which are ordered newest invoice date first.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class ItcLedgerRepository : RepositoryBase<ItcLedgerEntry>, IItcLedgerRepository
{
    public ItcLedgerRepository(GSTComplianceDbContext context) : base(context) { }

    public async Task<IReadOnlyList<ItcLedgerEntry>> GetByCompanyAsync(Guid companyId, Guid? financialYearId, CancellationToken cancellationToken = default)
    {
        var query = DbSet
            .Include(e => e.ClaimHistory)
            .Where(e => e.CompanyId == companyId);

        // A null financialYearId leaves this filter off, so entries from every year are returned.
        if (financialYearId.HasValue)
        {
            query = query.Where(e => e.FinancialYearId == financialYearId.Value);
        }

        return await query
            .OrderByDescending(e => e.InvoiceDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ItcLedgerEntry>> GetByVendorAsync(Guid companyId, string supplierGstin, CancellationToken cancellationToken = default)
    {
        // The input is trimmed and upper-cased and compared with the upper-cased stored GSTIN,
        // making the match case-insensitive; a null supplierGstin throws on Trim before any query
        // runs.
        var normalizedGstin = supplierGstin.Trim().ToUpperInvariant();
        return await DbSet
            .Include(e => e.ClaimHistory)
            .Where(e => e.CompanyId == companyId && e.SupplierGSTIN.ToUpper() == normalizedGstin)
            .OrderByDescending(e => e.InvoiceDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ItcLedgerEntry>> GetExpiringAsync(Guid companyId, int daysThreshold, CancellationToken cancellationToken = default)
    {
        // The cutoff is now plus daysThreshold in UTC, with no lower bound, so non-flagged entries
        // already past expiry are included too; e.g. 30 keeps any expiry up to 30 days ahead,
        // soonest first.
        var thresholdDate = DateTime.UtcNow.AddDays(daysThreshold);
        return await DbSet
            .Where(e => e.CompanyId == companyId
                && !e.IsExpired
                && e.ExpiryDate.HasValue
                && e.ExpiryDate.Value <= thresholdDate
                && (e.Status == ItcStatus.Available || e.Status == ItcStatus.PartiallyClaimed))
            .OrderBy(e => e.ExpiryDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<ItcLedgerEntry?> GetByInvoiceAsync(Guid companyId, string invoiceNumber, string supplierGstin, CancellationToken cancellationToken = default)
    {
        var normalizedGstin = supplierGstin.Trim().ToUpperInvariant();
        var normalizedInvoice = invoiceNumber.Trim().ToUpperInvariant();

        // Invoice number and GSTIN are normalized the same way, and the result is the first match
        // or null.
        return await DbSet
            .FirstOrDefaultAsync(e => e.CompanyId == companyId
                && e.InvoiceNumber.ToUpper() == normalizedInvoice
                && e.SupplierGSTIN.ToUpper() == normalizedGstin,
                cancellationToken);
    }
}

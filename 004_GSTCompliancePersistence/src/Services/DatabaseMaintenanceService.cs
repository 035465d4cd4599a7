/*
 * Runs maintenance SQL directly on the EF Core context's database connection. Deduplication
 * hard-deletes older duplicate rows from four raw download tables and the ITC ledger, then removes
 * claim-history rows whose ledger entry no longer exists. VACUUM rebuilds the database file. Both
 * methods log start and finish, and they log and then rethrow any failure.
 */
using GSTCompliance.Application.Services;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GSTCompliance.Persistence.Services;

public sealed class DatabaseMaintenanceService : IDatabaseMaintenanceService
{
    private readonly GSTComplianceDbContext _context;

    public DatabaseMaintenanceService(GSTComplianceDbContext context)
    {
        // A null context fails at construction, so later calls never reach a null reference.
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// For each raw table, only rows with IsDeleted = 0 are compared, and one row is kept per
    /// (CompanyId, FinancialYearId, Period): the highest DownloadedAt, with ties broken by
    /// CreatedDate and then Id. For example, three live GSTR1 rows for one company, year and period
    /// downloaded at 09:00, 10:00 and 11:00 leave only the 11:00 row. Soft-deleted rows are neither
    /// ranked nor deleted. ItcLedger is grouped by (CompanyId, SupplierGSTIN, InvoiceNumber) and
    /// ranked by CreatedDate and then Id.
    /// </summary>
    public async Task DeduplicateAsync(CancellationToken cancellationToken = default)
    {
        Log.Information("Starting database deduplication maintenance task...");
        // The statements run one after another with no explicit transaction opened here, so a
        // failure midway leaves earlier deletions in place. The orphan cleanup must stay after the
        // ItcLedger step, because it catches the history rows whose ledger entries that step just
        // removed. It checks against all ledger rows, soft-deleted ones included.
        try
        {
            // Deduplicate GSTR2B raw downloads
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM Gstr2bRawData
                WHERE Id NOT IN (
                    SELECT Id FROM (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY CompanyId, FinancialYearId, Period 
                            ORDER BY DownloadedAt DESC, CreatedDate DESC, Id DESC
                        ) as rn
                        FROM Gstr2bRawData
                        WHERE IsDeleted = 0
                    ) WHERE rn = 1
                ) AND IsDeleted = 0;
            ", cancellationToken);

            // Deduplicate GSTR1 raw downloads
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM Gstr1RawData
                WHERE Id NOT IN (
                    SELECT Id FROM (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY CompanyId, FinancialYearId, Period 
                            ORDER BY DownloadedAt DESC, CreatedDate DESC, Id DESC
                        ) as rn
                        FROM Gstr1RawData
                        WHERE IsDeleted = 0
                    ) WHERE rn = 1
                ) AND IsDeleted = 0;
            ", cancellationToken);

            // Deduplicate GSTR3B raw downloads
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM Gstr3bRawData
                WHERE Id NOT IN (
                    SELECT Id FROM (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY CompanyId, FinancialYearId, Period 
                            ORDER BY DownloadedAt DESC, CreatedDate DESC, Id DESC
                        ) as rn
                        FROM Gstr3bRawData
                        WHERE IsDeleted = 0
                    ) WHERE rn = 1
                ) AND IsDeleted = 0;
            ", cancellationToken);

            // Deduplicate E-Invoice raw downloads
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM EinvoiceRawData
                WHERE Id NOT IN (
                    SELECT Id FROM (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY CompanyId, FinancialYearId, Period 
                            ORDER BY DownloadedAt DESC, CreatedDate DESC, Id DESC
                        ) as rn
                        FROM EinvoiceRawData
                        WHERE IsDeleted = 0
                    ) WHERE rn = 1
                ) AND IsDeleted = 0;
            ", cancellationToken);

            // Deduplicate ItcLedger entries by (CompanyId, SupplierGSTIN, InvoiceNumber)
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM ItcLedger
                WHERE Id NOT IN (
                    SELECT Id FROM (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY CompanyId, SupplierGSTIN, InvoiceNumber 
                            ORDER BY CreatedDate DESC, Id DESC
                        ) as rn
                        FROM ItcLedger
                        WHERE IsDeleted = 0
                    ) WHERE rn = 1
                ) AND IsDeleted = 0;
            ", cancellationToken);

            // Delete orphaned ItcClaimHistory rows
            await _context.Database.ExecuteSqlRawAsync(@"
                DELETE FROM ItcClaimHistory 
                WHERE ItcLedgerEntryId NOT IN (SELECT Id FROM ItcLedger);
            ", cancellationToken);

            Log.Information("Database deduplication maintenance completed successfully.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error occurred during database deduplication maintenance.");
            // A bare throw keeps the original stack trace and lets the caller see the failure
            // after it has been logged.
            throw;
        }
    }

    /// <summary>
    /// Reclaims the pages freed by deletions by rebuilding the database file. SQLite refuses VACUUM
    /// inside an open transaction, so this fails if the context has one active.
    /// </summary>
    public async Task VacuumAsync(CancellationToken cancellationToken = default)
    {
        Log.Information("Starting database VACUUM maintenance task...");
        try
        {
            await _context.Database.ExecuteSqlRawAsync("VACUUM;", cancellationToken);
            Log.Information("Database VACUUM maintenance completed successfully.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error occurred during database VACUUM maintenance.");
            throw;
        }
    }
}

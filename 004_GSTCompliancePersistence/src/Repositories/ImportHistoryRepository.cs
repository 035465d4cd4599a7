/*
 * Loads a company's import histories together with their profile, financial year, batches and each
 * batch's staging rows. It also finds the section versions flagged as current for a given import
 * key. All queries are tracked and load whole object graphs.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class ImportHistoryRepository : RepositoryBase<ImportHistory>, IImportHistoryRepository
{
    public ImportHistoryRepository(GSTComplianceDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns at most take histories, newest ImportDate first.
    /// </summary>
    public async Task<IReadOnlyList<ImportHistory>> GetRecentAsync(
        Guid companyId,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(x => x.ImportProfile)
            .Include(x => x.FinancialYear)
                .Include(x => x.Batches)
                    .ThenInclude(x => x.StagingRows)
            .Where(x => x.CompanyId == companyId)
            .OrderByDescending(x => x.ImportDate)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

        /// <summary>
        /// Loads the same graph as GetRecentAsync plus the history's Errors. The Include after
        /// ThenInclude starts again from ImportHistory, not from the staging rows.
        /// </summary>
        public async Task<ImportHistory?> GetDetailsAsync(
            Guid id,
            CancellationToken cancellationToken = default)
        {
            return await DbSet
                .Include(x => x.ImportProfile)
                .Include(x => x.FinancialYear)
                .Include(x => x.Batches)
                    .ThenInclude(x => x.StagingRows)
                    .Include(x => x.Errors)
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        }


    /// <summary>
    /// Requires an exact match on every key and keeps only rows flagged IsCurrentSectionVersion,
    /// highest SectionVersion first. Every flagged match is returned in the list. Under EF Core's
    /// default null handling, a null financialYearId matches rows that have no financial year.
    /// </summary>
    public async Task<IReadOnlyList<ImportHistory>> GetCurrentSectionVersionsAsync(Guid companyId, Guid? financialYearId, ImportType importType, string returnPeriod, string sectionCode, string worksheetName, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Where(x => x.CompanyId == companyId
                        && x.FinancialYearId == financialYearId
                        && x.ImportType == importType
                        && x.ReturnPeriod == returnPeriod
                        && x.SectionCode == sectionCode
                        && x.WorksheetName == worksheetName
                        && x.IsCurrentSectionVersion)
            .OrderByDescending(x => x.SectionVersion)
            .ToListAsync(cancellationToken);
    }
}

/*
 * Reads a company's import profiles for a given import type and source type, and always loads each
 * profile's Mappings collection. Every query runs against the DbSet from RepositoryBase and is
 * executed asynchronously with the caller's cancellation token.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class ImportProfileRepository : RepositoryBase<ImportProfile>, IImportProfileRepository
{
    public ImportProfileRepository(GSTComplianceDbContext context) : base(context) { }

    public async Task<IReadOnlyList<ImportProfile>> GetProfilesAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(x => x.Mappings)
            .Where(x => x.CompanyId == companyId && x.ImportType == importType && x.SourceType == sourceType)
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.ProfileName)
            .ToListAsync(cancellationToken);
    }

    public async Task<ImportProfile?> GetDefaultProfileAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default)
    {
        // With no ordering, if several matching profiles are flagged default, which one is
        // returned is not fixed; null when none is.
        return await DbSet
            .Include(x => x.Mappings)
            .FirstOrDefaultAsync(x => x.CompanyId == companyId && x.ImportType == importType && x.SourceType == sourceType && x.IsDefault, cancellationToken);
    }

    public async Task<ImportProfile?> GetWithMappingsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await DbSet
            .Include(x => x.Mappings)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }
}

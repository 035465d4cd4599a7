/*
 * Adds profile lookups to the generic repository, keyed by company, import type and source file
 * type, plus a way to load one profile with its mappings.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Interfaces.Repositories;

public interface IImportProfileRepository : IRepository<ImportProfile>
{
    Task<IReadOnlyList<ImportProfile>> GetProfilesAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable profile, so callers must handle the case where no default exists for the
    /// given combination.
    /// </summary>
    Task<ImportProfile?> GetDefaultProfileAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default);
    Task<ImportProfile?> GetWithMappingsAsync(Guid id, CancellationToken cancellationToken = default);
}

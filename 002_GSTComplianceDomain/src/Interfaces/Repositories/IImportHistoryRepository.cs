/*
 * Extends the generic repository with import-history reads: recent entries per company, full
 * details by id, and current versions of one section.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Interfaces.Repositories;

public interface IImportHistoryRepository : IRepository<ImportHistory>
{
    /// <summary>
    /// take defaults to 50 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<ImportHistory>> GetRecentAsync(Guid companyId, int take = 50, CancellationToken cancellationToken = default);
    Task<ImportHistory?> GetDetailsAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Narrows by company, optional financial year, import type, return period, section code and
    /// worksheet name.
    /// </summary>
    Task<IReadOnlyList<ImportHistory>> GetCurrentSectionVersionsAsync(
        Guid companyId,
        Guid? financialYearId,
        ImportType importType,
        string returnPeriod,
        string sectionCode,
        string worksheetName,
        CancellationToken cancellationToken = default);
}

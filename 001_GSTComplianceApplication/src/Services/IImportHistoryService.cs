/*
 * Lists a company's recent imports, 50 by default. It loads error details or a data review for one
 * import, either of which may be null. It deletes a single import or clears all imported data for
 * a company and returns a result DTO.
 */
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Application.Services;

public interface IImportHistoryService
{
    Task<IReadOnlyList<ImportHistoryDto>> GetRecentAsync(
        Guid companyId,
        int take = 50,
        CancellationToken cancellationToken = default);

    Task<ImportErrorDetailsDto?> GetErrorDetailsAsync(
        Guid importHistoryId,
        CancellationToken cancellationToken = default);

    Task<ImportDataReviewDto?> GetDataReviewAsync(
        Guid importHistoryId,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid importHistoryId, CancellationToken cancellationToken = default);

    Task<ImportClearResultDto> ClearCompanyImportedDataAsync(
        Guid companyId,
        CancellationToken cancellationToken = default);
}

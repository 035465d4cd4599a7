/*
 * Exports staged import rows tied to one import-history id and returns a string result
 * asynchronously.
 */
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IImportDataExportService
{
    Task<string> ExportAsync(
        Guid importHistoryId,
        IReadOnlyList<ImportStagingRowDto> rows,
        CancellationToken cancellationToken = default);
}

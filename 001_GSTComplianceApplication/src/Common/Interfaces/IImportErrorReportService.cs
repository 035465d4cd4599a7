/*
 * Builds a report from the error list of one import history record and returns a string
 * asynchronously.
 */
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IImportErrorReportService
{
    Task<string> GenerateAsync(
        Guid importHistoryId,
        IReadOnlyList<ImportErrorDto> errors,
        CancellationToken cancellationToken = default);
}

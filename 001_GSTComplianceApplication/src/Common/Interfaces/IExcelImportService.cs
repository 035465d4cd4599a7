/*
 * Excel import reader that adds to IImportFileReader an async listing of a workbook file's
 * worksheets.
 */
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IExcelImportService : IImportFileReader
{
    Task<IReadOnlyList<ImportWorksheetDto>> GetWorksheetsAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}

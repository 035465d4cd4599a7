/*
 * Reads an import source file into a preview DTO, up to 100 rows by default. Each reader names the
 * source type it serves, and one overload targets a named worksheet.
 */
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IImportFileReader
{
    ImportSourceType SourceType { get; }

    Task<ImportPreviewDto> ReadAsync(
        string filePath,
        int previewRows = 100,
        CancellationToken cancellationToken = default);

    Task<ImportPreviewDto> ReadAsync(
        string filePath,
        string worksheetName,
        int previewRows = 100,
        CancellationToken cancellationToken = default);
}

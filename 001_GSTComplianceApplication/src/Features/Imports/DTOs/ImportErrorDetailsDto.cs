using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>
/// Detailed information about import errors
/// </summary>
public record ImportErrorDetailsDto
(
    Guid ImportHistoryId,
    string FileName,
    ImportType ImportType,
    ImportSourceType SourceType,
    DateTime ImportDate,
    int TotalRecords,
    int RecordsImported,
    int RecordsFailed,
    int RecordsSkipped,
    int DuplicateRecords,
    ImportStatus Status,
    IReadOnlyList<ImportErrorDto> Errors
);

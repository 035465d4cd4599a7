using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>DTO for import batch information.</summary>
public record ImportBatchDto(
    Guid Id,
    int BatchNumber,
    int StartRowNumber,
    int EndRowNumber,
    int TotalRecords,
    int RecordsImported,
    int RecordsFailed,
    ImportStatus Status);

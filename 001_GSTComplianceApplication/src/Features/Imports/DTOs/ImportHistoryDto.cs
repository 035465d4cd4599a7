/*
 * Immutable record describing one past import for listing: its file, type, source, importer,
 * record counts and status, plus optional return details.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

public record ImportHistoryDto(
    Guid Id,
    Guid? FinancialYearId,
    string? FinancialYearName,
    string? FileName,
    ImportType ImportType,
    ImportSourceType SourceType,
    DateTime ImportDate,
    string? ImportedBy,
    int TotalRecords,
    int RecordsImported,
    int RecordsFailed,
    int RecordsSkipped,
    int DuplicateRecords,
    ImportStatus Status,
    string? ReturnPeriod = null,
    string? SectionCode = null,
    ReturnMovementType ReturnMovementType = ReturnMovementType.Outward,
    int SectionVersion = 1,
    bool IsCurrentSectionVersion = true,
    ReturnPostingStatus PostingStatus = ReturnPostingStatus.Posted);

/*
 * Immutable records for reviewing an import, holding staged rows with their raw and mapped JSON, a
 * review that groups batches and rows under one import history, and a request to save an import
 * profile.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

public record ImportStagingRowDto(
    Guid Id,
    Guid BatchId,
    int BatchNumber,
    int RowNumber,
    ImportRowStatus Status,
    string RawDataJson,
    string MappedDataJson,
    string ValidationSummary
);

public record ImportDataReviewDto(
    Guid ImportHistoryId,
    string FileName,
    IReadOnlyList<ImportBatchDto> Batches,
    IReadOnlyList<ImportStagingRowDto> Rows
);

/// <summary>
/// Record equality compares Mappings by list reference, so two requests whose mappings have equal
/// contents but sit in different lists are not equal.
/// </summary>
public record SaveImportProfileRequest(
    Guid CompanyId,
    string ProfileName,
    ImportType ImportType,
    ImportSourceType SourceType,
    DuplicateHandlingMode DuplicateHandlingMode,
    bool IsDefault,
    IReadOnlyList<ImportMappingDto> Mappings
);

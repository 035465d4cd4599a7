/*
 * Immutable record reporting an executed import's outcome: its history id, status, row counts and
 * errors.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

public record ImportExecutionResultDto(
    Guid ImportHistoryId,
    ImportStatus Status,
    int TotalRows,
    int RecordsImported,
    int RecordsFailed,
    IReadOnlyList<ImportErrorDto> Errors);

/*
 * Immutable record summarising a validation pass: validity, row counts and errors.
 */
namespace GSTCompliance.Application.Features.Imports.DTOs;

public record ImportValidationResultDto(
    bool IsValid,
    int TotalRows,
    int ValidRows,
    int InvalidRows,
    IReadOnlyList<ImportErrorDto> Errors);

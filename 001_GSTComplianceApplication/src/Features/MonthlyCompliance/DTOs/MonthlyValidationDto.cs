/*
 * Monthly validation summary; the three counts are stored as given, not derived from Issues.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyValidationDto(
    int Passed,
    int Warnings,
    int Errors,
    IReadOnlyList<MonthlyValidationIssueDto> Issues);

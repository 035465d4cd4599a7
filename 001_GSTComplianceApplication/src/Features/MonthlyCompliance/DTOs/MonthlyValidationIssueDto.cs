/*
 * One validation finding as five strings, including a suggested fix and a record reference.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyValidationIssueDto(
    string Area,
    string Reason,
    string Severity,
    string SuggestedFix,
    string GoToRecord);

/*
 * Immutable record holding one monthly compliance task as five strings.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyComplianceTaskDto(string Title, string Detail, string Severity, string RelatedStep, string Action);

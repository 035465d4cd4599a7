/*
 * Identifies one company's return period; amount tolerance defaults to 1.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyComplianceRequest(
    Guid CompanyId,
    Guid FinancialYearId,
    string ReturnPeriod,
    decimal AmountTolerance = 1m);

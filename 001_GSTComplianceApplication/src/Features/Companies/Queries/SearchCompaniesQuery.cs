using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Companies.Queries;

/// <summary>
/// Company search filters. Each filter left null or blank is skipped.
/// </summary>
/// <param name="SearchText">Text matched against name, trade name, GSTIN, code or PAN.</param>
/// <param name="StatusFilter">The company status to keep.</param>
/// <param name="TypeFilter">The company type to keep.</param>
public record SearchCompaniesQuery(
    string? SearchText = null,
    CompanyStatus? StatusFilter = null,
    CompanyType? TypeFilter = null);

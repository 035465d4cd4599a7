/*
 * Immutable record holding a discovered company's name, stable identifier and financial-year text.
 */
namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallyDiscoveredCompanyDto(
    string Name,
    string StableIdentifier,
    string FinancialYearText);

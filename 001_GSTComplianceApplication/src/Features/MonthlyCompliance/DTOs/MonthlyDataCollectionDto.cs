/*
 * Bundles the status of each monthly data source into one read-only list.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyDataCollectionDto(IReadOnlyList<MonthlyDataSourceStatusDto> Sources);

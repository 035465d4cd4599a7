/*
 * Generates a GSTR-3B working from a request with optional progress text. It then pages drill-down
 * rows for a key using skip and take.
 */
using GSTCompliance.Application.Features.Gstr3b.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>
/// GSTR-3B working paper generation and drill-down.
/// </summary>
public interface IGstr3bRecommendationService
{
    Task<Gstr3bWorkingDto> GenerateAsync(Gstr3bWorkingRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Gstr3bDrillDownDto>> GetDrillDownAsync(Gstr3bWorkingRequest request, string drillDownKey, int skip, int take, CancellationToken cancellationToken = default);
}

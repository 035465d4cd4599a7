using GSTCompliance.Application.Features.GstSync.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>
/// GSP-ready abstraction for routing GST API calls through a certified GSP.
/// </summary>
public interface IGspProvider : IGstSyncProvider
{
    /// <summary>Verifies GSP API credentials and connectivity.</summary>
    Task<bool> TestApiConnectionAsync(CancellationToken cancellationToken = default);
}

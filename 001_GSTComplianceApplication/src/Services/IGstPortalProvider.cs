using GSTCompliance.Application.Features.GstSync.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>
/// GST portal provider abstraction. The concrete implementation owns the host configuration,
/// which is kept out of the user interface entirely.
/// </summary>
public interface IGstPortalProvider : IGstSyncProvider
{
    /// <summary>
    /// Same connection-test signature as IGstPortalAutomationProvider.
    /// </summary>
    Task<GstPortalConnectionTestResult> TestConnectionAsync(
        string gstin,
        string username,
        string password,
        CancellationToken cancellationToken = default);
}

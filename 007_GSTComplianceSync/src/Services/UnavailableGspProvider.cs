using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Services;

namespace GSTCompliance.Sync.Services;

/// <summary>
/// Implements IGstSyncProvider too, but AddSyncServices registers it only as IGspProvider.
/// </summary>
public sealed class UnavailableGspProvider : IGspProvider, IGstSyncProvider
{
    public string ProviderName => "GSP API (Not Configured)";

    public Task<bool> TestApiConnectionAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Never downloads or throws; the result always has Success false, zero records, no raw JSON
    /// and a message pointing to portal automation.
    /// </summary>
    public Task<GstSyncDownloadResult> DownloadAsync(CreateGstSyncJobRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new GstSyncDownloadResult(
            Success: false,
            RecordsDownloaded: 0,
            RawJson: null,
            Message: "No licensed GSP API provider is configured. Use GST Portal automation or configure a production GSP integration.",
            Errors: Array.Empty<GstSyncErrorDto>()));
    }
}

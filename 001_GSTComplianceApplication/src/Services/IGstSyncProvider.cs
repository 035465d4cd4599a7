/*
 * Names a provider and downloads GST data for a sync job request.
 */
using GSTCompliance.Application.Features.GstSync.DTOs;

namespace GSTCompliance.Application.Services;

public interface IGstSyncProvider
{
    string ProviderName { get; }

    Task<GstSyncDownloadResult> DownloadAsync(
        CreateGstSyncJobRequest request,
        CancellationToken cancellationToken = default);
}

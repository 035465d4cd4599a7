/*
 * Tally sync runs in three calls: test a host and port, preview a TallySyncRequest, then run it
 * with optional typed progress. No cancellation token has a default here, so every caller must
 * pass one.
 */
using GSTCompliance.Application.Features.Tally.Sync;

namespace GSTCompliance.Application.Services;

public interface ITallyGSTSyncService
{
    Task<TallyConnectionTestResult> TestConnectionAsync(
        string host,
        int port,
        CancellationToken cancellationToken);

    Task<TallySyncPreviewResult> PreviewAsync(
        TallySyncRequest request,
        CancellationToken cancellationToken);

    Task<TallySyncResult> SyncAsync(
        TallySyncRequest request,
        IProgress<TallySyncProgress>? progress,
        CancellationToken cancellationToken);
}

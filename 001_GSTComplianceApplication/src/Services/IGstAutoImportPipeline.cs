using GSTCompliance.Application.Features.GstSync.DTOs;

namespace GSTCompliance.Application.Services;

/// <summary>
/// The single path every return-data source takes: stores the data in raw storage first and
/// only then runs the downstream reconciliation chain.
/// </summary>
public interface IGstAutoImportPipeline
{
    /// <summary>
    /// Persists the downloaded <paramref name="files"/> and runs the downstream chain.
    /// </summary>
    Task<GstAutoImportPipelineResult> ExecuteAsync(
        Guid companyId,
        Guid? financialYearId,
        IReadOnlyList<GstPortalDownloadedFile> files,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reprocesses already-staged GSTR-2B raw batches for the period range without
    /// re-importing.
    /// </summary>
    Task<GstAutoImportPipelineResult> ReprocessLocalGstr2bAsync(
        Guid companyId,
        Guid? financialYearId,
        string fromPeriod,
        string toPeriod,
        CancellationToken cancellationToken = default);
}

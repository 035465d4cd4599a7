/*
 * Manages a company's GST portal credentials and download jobs. Credentials can be saved, deleted,
 * switched on or off and tested, and a test returns the updated credential DTO. A download request
 * is queued into a job, and that job is run by id. Job history can then be searched or exported
 * with optional text, return-type and status filters.
 */
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>
/// GST portal integration service.
/// </summary>
public interface IGstPortalSyncService
{
    Task<GstPortalDashboardDto> GetDashboardAsync(Guid companyId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GstPortalCredentialDto>> GetCredentialsAsync(Guid companyId, CancellationToken cancellationToken = default);
    Task<Guid> SaveCredentialAsync(SaveGstPortalCredentialRequest request, CancellationToken cancellationToken = default);
    Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken = default);
    Task ActivateCredentialAsync(Guid id, bool isActive, CancellationToken cancellationToken = default);
    Task<GstPortalCredentialDto> TestCredentialAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queueing returns the job Guid that RunJobAsync takes, so a job is queued first and run
    /// afterwards by id.
    /// </summary>
    Task<Guid> QueueDownloadAsync(CreateGstSyncJobRequest request, CancellationToken cancellationToken = default);
    Task<GstSyncJobDto> RunJobAsync(
        Guid jobId,
        IProgress<string>? progress = null,
        bool directDownloadOnly = false,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GstSyncJobDto>> GetJobsAsync(Guid companyId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GstSyncHistoryDto>> SearchHistoryAsync(
        Guid companyId,
        string? searchText,
        GstReturnType? returnType,
        GstSyncJobStatus? status,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same optional filters as SearchHistoryAsync, so one filter set can drive both the
    /// on-screen history and the exported string.
    /// </summary>
    Task<string> ExportHistoryAsync(Guid companyId, string? searchText, GstReturnType? returnType, GstSyncJobStatus? status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears downloaded portal sync data for the company.
    /// </summary>
    Task<GstPortalClearResultDto> ClearPortalSyncDataAsync(Guid companyId, CancellationToken cancellationToken = default);
}

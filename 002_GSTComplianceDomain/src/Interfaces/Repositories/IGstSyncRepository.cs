/*
 * Defines storage for GST portal sync: per-company credentials, sync jobs, searchable history,
 * errors and raw return data. Each return type's raw data has its own AddRawDataAsync overload, so
 * the compiler picks the target from the argument type. Lookups by id return a nullable result.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Interfaces.Repositories;

public interface IGstSyncRepository
{
    Task<IReadOnlyList<GstPortalCredential>> GetCredentialsAsync(Guid companyId, CancellationToken cancellationToken = default);
    Task<GstPortalCredential?> GetCredentialAsync(Guid id, CancellationToken cancellationToken = default);
    Task AddCredentialAsync(GstPortalCredential credential, CancellationToken cancellationToken = default);
    Task DeleteCredentialAsync(GstPortalCredential credential, CancellationToken cancellationToken = default);

    Task<GstSyncJob?> GetJobAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GstSyncJob>> GetJobsAsync(Guid companyId, CancellationToken cancellationToken = default);
    Task AddJobAsync(GstSyncJob job, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only companyId is required. searchText, returnType and status are nullable, so callers may
    /// pass null for any of them.
    /// </summary>
    Task<IReadOnlyList<GstSyncHistory>> SearchHistoryAsync(Guid companyId, string? searchText, GstReturnType? returnType, GstSyncJobStatus? status, CancellationToken cancellationToken = default);

    Task AddHistoryAsync(GstSyncHistory history, CancellationToken cancellationToken = default);

    Task AddErrorAsync(GstSyncError error, CancellationToken cancellationToken = default);

    /// <summary>
    /// Four overloads share this name, and overload resolution on the raw-data type chooses which
    /// one runs. Each new raw-data type therefore needs its own overload.
    /// </summary>
    Task AddRawDataAsync(Gstr2bRawData rawData, CancellationToken cancellationToken = default);
    Task AddRawDataAsync(Gstr1RawData rawData, CancellationToken cancellationToken = default);
    Task AddRawDataAsync(Gstr3bRawData rawData, CancellationToken cancellationToken = default);
    Task AddRawDataAsync(EinvoiceRawData rawData, CancellationToken cancellationToken = default);
}

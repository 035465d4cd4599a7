/*
 * Reads and stages GST portal credentials, sync jobs, sync history, sync errors and raw return
 * data, working directly against the injected context rather than through a base repository. The
 * add and delete methods only change the context's change tracker, and no method here saves.
 * Changes therefore reach the database only when the context is saved by other code. Queries are
 * tracked, so loaded credentials and jobs can be edited and saved through the same context.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class GstSyncRepository : IGstSyncRepository
{
    private readonly GSTComplianceDbContext _context;

    public GstSyncRepository(GSTComplianceDbContext context)
    {
        // A null context fails at construction rather than at the first query.
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public async Task<IReadOnlyList<GstPortalCredential>> GetCredentialsAsync(
        Guid companyId, CancellationToken cancellationToken = default)
    {
        // Lists a company's credentials with active ones first, because true sorts above false in
        // descending order, then by GSTIN.
        return await _context.GstPortalCredentials.Where(x => x.CompanyId == companyId).OrderByDescending(x => x.IsActive).ThenBy(x => x.Gstin).ToListAsync(cancellationToken);
    }
    public Task<GstPortalCredential?> GetCredentialAsync(Guid id, CancellationToken cancellationToken = default) =>
        _context.GstPortalCredentials.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    public async Task AddCredentialAsync(GstPortalCredential credential, CancellationToken cancellationToken = default) =>
        await _context.GstPortalCredentials.AddAsync(credential, cancellationToken);
    /// <summary>
    /// Remove is synchronous, so the method returns a completed task. The row is deleted only on
    /// the next save.
    /// </summary>
    public Task DeleteCredentialAsync(GstPortalCredential credential, CancellationToken cancellationToken = default)
    {
        _context.GstPortalCredentials.Remove(credential); return Task.CompletedTask;
    }
    /// <summary>
    /// Loads a job with its Credential and Errors, or returns null for an unknown id.
    /// </summary>
    public Task<GstSyncJob?> GetJobAsync(Guid id, CancellationToken cancellationToken = default) =>
        _context.GstSyncJobs.Include(x => x.Credential).Include(x => x.Errors).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    public async Task<IReadOnlyList<GstSyncJob>> GetJobsAsync(Guid companyId, CancellationToken cancellationToken = default) =>
        await _context.GstSyncJobs.Where(x => x.CompanyId == companyId).OrderByDescending(x => x.QueuedAt).ToListAsync(cancellationToken);
    public async Task AddJobAsync(GstSyncJob job, CancellationToken cancellationToken = default) =>
        await _context.GstSyncJobs.AddAsync(job, cancellationToken);

    /// <summary>
    /// Builds a single query. It filters by company first, then by return type and status only when
    /// those are given. Non-blank text is trimmed and lower-cased, so " Jan " becomes "jan", and it
    /// must appear as a substring in at least one field. Results come newest StartedAt first.
    /// </summary>
    public async Task<IReadOnlyList<GstSyncHistory>> SearchHistoryAsync(
        Guid companyId,
        string? searchText,
        GstReturnType? returnType,
        GstSyncJobStatus? status,
        CancellationToken cancellationToken = default)
    {
        var query = _context.GstSyncHistories.Where(x => x.CompanyId == companyId);

        if (returnType.HasValue) query = query.Where(x => x.ReturnType == returnType.Value);
        if (status.HasValue) query = query.Where(x => x.Status == status.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            string term = searchText.Trim().ToLower();
            query = query.Where(x =>
                x.Gstin.ToLower().Contains(term) ||
                x.FromPeriod.ToLower().Contains(term) ||
                x.ToPeriod.ToLower().Contains(term) ||
                x.Period.ToLower().Contains(term) ||
                (x.FileName != null && x.FileName.ToLower().Contains(term)) ||
                (x.ErrorMessage != null && x.ErrorMessage.ToLower().Contains(term)) ||
                (x.Message != null && x.Message.ToLower().Contains(term)));
        }

        return await query.OrderByDescending(x => x.StartedAt).ToListAsync(cancellationToken);
    }

    public async Task AddHistoryAsync(GstSyncHistory history, CancellationToken cancellationToken = default) =>
        await _context.GstSyncHistories.AddAsync(history, cancellationToken);
    public async Task AddErrorAsync(GstSyncError error, CancellationToken cancellationToken = default) =>
        await _context.GstSyncErrors.AddAsync(error, cancellationToken);
    /// <summary>
    /// These overloads choose the raw-data table from the argument's type, and each one only stages
    /// the add.
    /// </summary>
    public async Task AddRawDataAsync(Gstr2bRawData rawData, CancellationToken cancellationToken = default) => await _context.Gstr2bRawData.AddAsync(rawData, cancellationToken);

    public async Task AddRawDataAsync(Gstr1RawData rawData, CancellationToken cancellationToken = default) => await _context.Gstr1RawData.AddAsync(rawData, cancellationToken);
    public async Task AddRawDataAsync(Gstr3bRawData rawData, CancellationToken cancellationToken = default) => await _context.Gstr3bRawData.AddAsync(rawData, cancellationToken);
    public async Task AddRawDataAsync(EinvoiceRawData rawData, CancellationToken cancellationToken = default) => await _context.EinvoiceRawData.AddAsync(rawData, cancellationToken);
}

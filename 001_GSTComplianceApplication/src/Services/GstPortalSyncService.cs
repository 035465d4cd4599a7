/*
 * Manages GST portal credentials and download jobs for a company, runs those jobs through the
 * portal automation provider, and records each run as history, error rows and raw return data. The
 * credential methods and QueueDownloadAsync only write rows. RunJobAsync takes a queued job,
 * decrypts its credential, downloads, stores one raw row per returned file, and can hand the files
 * to the auto-import pipeline and refresh the ITC ledger. Each write step is committed through the
 * shared UnitOfWork. ClearPortalSyncDataAsync reverses all of this for one company inside a single
 * transaction, removing dependent rows before the rows they point to.
 */
using System.Globalization;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Application service behind the GST sync screens. The base class supplies UnitOfWork and
/// RequirePermission, and every mutating entry point checks a permission before it touches data.
/// </summary>
public class GstPortalSyncService : ServiceBase, IGstPortalSyncService
{
    /// <summary>
    /// Aggregate repository used for credentials, jobs, history, errors and raw rows in the normal
    /// sync flow. The typed IRepository fields below are used only by the bulk clear.
    /// </summary>
    private readonly IGstSyncRepository _repository;
    private readonly IEncryptionService _encryptionService;
    private readonly IGstPortalProvider _portalProvider;
    private readonly IGstPortalAutomationProvider _portalAutomationProvider;
    private readonly IGspProvider _gspProvider;
    private readonly IGstAutoImportPipeline _autoImportPipeline;
    private readonly IItcTrackingService _itcTrackingService;
    private readonly IRepository<GstSyncJob> _gstSyncJobRepository;
    private readonly IRepository<GstSyncHistory> _gstSyncHistoryRepository;
    private readonly IRepository<GstSyncError> _gstSyncErrorRepository;
    private readonly IRepository<Gstr1RawData> _gstr1RawRepository;
    private readonly IRepository<Gstr2bRawData> _gstr2bRawRepository;
    private readonly IRepository<Gstr3bRawData> _gstr3bRawRepository;
    private readonly IRepository<EinvoiceRawData> _einvoiceRawRepository;
    private readonly IRepository<ItcLedgerEntry> _itcLedgerRepository;
    private readonly IRepository<ItcClaimHistory> _itcClaimHistoryRepository;
    private readonly IRepository<Gstr3bClaimDetail> _gstr3bClaimDetailRepository;
    private readonly IRepository<Gstr3bReclaimLedger> _reclaimLedgerRepository;

    public GstPortalSyncService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IGstSyncRepository repository,
        IEncryptionService encryptionService,
        IGstPortalProvider portalProvider,
        IGstPortalAutomationProvider portalAutomationProvider,
        IGspProvider gspProvider,
        IGstAutoImportPipeline autoImportPipeline,
        IItcTrackingService itcTrackingService,
        IRepository<GstSyncJob> gstSyncJobRepository,
        IRepository<GstSyncHistory> gstSyncHistoryRepository,
        IRepository<GstSyncError> gstSyncErrorRepository,
        IRepository<Gstr1RawData> gstr1RawRepository,
        IRepository<Gstr2bRawData> gstr2bRawRepository,
        IRepository<Gstr3bRawData> gstr3bRawRepository,
        IRepository<EinvoiceRawData> einvoiceRawRepository,
        IRepository<ItcLedgerEntry> itcLedgerRepository,
        IRepository<ItcClaimHistory> itcClaimHistoryRepository,
        IRepository<Gstr3bClaimDetail> gstr3bClaimDetailRepository,
        IRepository<Gstr3bReclaimLedger> reclaimLedgerRepository)
        : base(unitOfWork, currentUser, dateTime)
    {
        // Every dependency is mandatory, so a missing registration fails here at construction
        // instead of later inside a sync run.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
        _portalProvider = portalProvider ?? throw new ArgumentNullException(nameof(portalProvider));
        _portalAutomationProvider = portalAutomationProvider ?? throw new ArgumentNullException(nameof(portalAutomationProvider));
        _gspProvider = gspProvider ?? throw new ArgumentNullException(nameof(gspProvider));
        _autoImportPipeline = autoImportPipeline ?? throw new ArgumentNullException(nameof(autoImportPipeline));
        _itcTrackingService = itcTrackingService ?? throw new ArgumentNullException(nameof(itcTrackingService));
        _gstSyncJobRepository = gstSyncJobRepository ?? throw new ArgumentNullException(nameof(gstSyncJobRepository));
        _gstSyncHistoryRepository = gstSyncHistoryRepository ?? throw new ArgumentNullException(nameof(gstSyncHistoryRepository));
        _gstSyncErrorRepository = gstSyncErrorRepository ?? throw new ArgumentNullException(nameof(gstSyncErrorRepository));
        _gstr1RawRepository = gstr1RawRepository ?? throw new ArgumentNullException(nameof(gstr1RawRepository));
        _gstr2bRawRepository = gstr2bRawRepository ?? throw new ArgumentNullException(nameof(gstr2bRawRepository));
        _gstr3bRawRepository = gstr3bRawRepository ?? throw new ArgumentNullException(nameof(gstr3bRawRepository));
        _einvoiceRawRepository = einvoiceRawRepository ?? throw new ArgumentNullException(nameof(einvoiceRawRepository));
        _itcLedgerRepository = itcLedgerRepository ?? throw new ArgumentNullException(nameof(itcLedgerRepository));
        _itcClaimHistoryRepository = itcClaimHistoryRepository ?? throw new ArgumentNullException(nameof(itcClaimHistoryRepository));
        _gstr3bClaimDetailRepository = gstr3bClaimDetailRepository ?? throw new ArgumentNullException(nameof(gstr3bClaimDetailRepository));
        _reclaimLedgerRepository = reclaimLedgerRepository ?? throw new ArgumentNullException(nameof(reclaimLedgerRepository));
    }

    /// <summary>
    /// Builds the dashboard in memory from two full per-company lists. The last argument is the
    /// newest CompletedAt over all jobs. RunJobAsync stamps CompletedAt on failed and OTP-waiting
    /// runs too, so this is the latest finished attempt of any outcome, or null when no job has
    /// finished.
    /// </summary>
    public async Task<GstPortalDashboardDto> GetDashboardAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        var credentials = await _repository.GetCredentialsAsync(companyId, cancellationToken);
        var jobs = await _repository.GetJobsAsync(companyId, cancellationToken);

        return new GstPortalDashboardDto(
            credentials.Count(x => x.IsActive),
            jobs.Count(x => x.Status == GstSyncJobStatus.Queued),
            jobs.Count(x => x.Status == GstSyncJobStatus.Completed),
            jobs.Count(x => x.Status == GstSyncJobStatus.Failed),
            jobs.Count(x => x.Status == GstSyncJobStatus.WaitingOtp),
            jobs.Count(x => x.Status == GstSyncJobStatus.Completed),
            jobs.Where(x => x.CompletedAt.HasValue)
                .OrderByDescending(x => x.CompletedAt)
                .Select(x => x.CompletedAt)
                .FirstOrDefault());
    }

    public async Task<IReadOnlyList<GstPortalCredentialDto>> GetCredentialsAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        var credentials = await _repository.GetCredentialsAsync(companyId, cancellationToken);
        // ToCredentialDto leaves out the encrypted password, so no secret material reaches callers
        // of the list.
        return credentials.Select(ToCredentialDto).ToList();
    }

    /// <summary>
    /// Creates a credential when request.Id is null and updates the stored one otherwise. An
    /// unknown Id throws instead of silently creating a new row, and CompanyId is set only on
    /// creation, so an update cannot move a credential to another company.
    /// </summary>
    public async Task<Guid> SaveCredentialAsync(
        SaveGstPortalCredentialRequest request,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Manage");
        var credential = request.Id.HasValue
            ? await _repository.GetCredentialAsync(request.Id.Value, cancellationToken)
                ?? throw new InvalidOperationException("Credential was not found.")
            : new GstPortalCredential { CompanyId = request.CompanyId };

        // Normalises the GSTIN so the same number is stored the same way whatever the user typed,
        // for example " 27abcde1234f1z5 " becomes "27ABCDE1234F1Z5". A null Gstin or Username
        // throws NullReferenceException at Trim.
        credential.Gstin = request.Gstin.Trim().ToUpperInvariant();
        credential.Username = request.Username.Trim();
        // A blank password keeps the existing encrypted value, so an edit form can leave the field
        // empty without wiping the saved secret. On a new credential a blank password leaves
        // EncryptedPassword unset.
        if (!string.IsNullOrWhiteSpace(request.Password))
        {
            credential.EncryptedPassword = _encryptionService.Encrypt(request.Password);
        }

        credential.IsActive = request.IsActive;
        // Saving as active stamps ActivatedAt with the current time on every such save. Saving as
        // inactive keeps the previous ActivatedAt. DeactivatedAt holds the time only while the
        // credential is inactive and is cleared when it becomes active.
        credential.ActivatedAt = request.IsActive ? DateTime.UtcNow : credential.ActivatedAt;
        credential.DeactivatedAt = !request.IsActive ? DateTime.UtcNow : null;

        if (!request.Id.HasValue)
        {
            // Only new entities are added. An existing credential is already tracked from
            // GetCredentialAsync, so SaveChangesAsync alone persists its changes.
            await _repository.AddCredentialAsync(credential, cancellationToken);
        }

        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return credential.Id;
    }

    public async Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Manage");
        var credential = await _repository.GetCredentialAsync(id, cancellationToken)
            ?? throw new InvalidOperationException("Credential was not found.");
        await _repository.DeleteCredentialAsync(credential, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Flips only IsActive. Unlike SaveCredentialAsync, it does not touch ActivatedAt or
    /// DeactivatedAt.
    /// </summary>
    public async Task ActivateCredentialAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Manage");
        var credential = await _repository.GetCredentialAsync(id, cancellationToken)
            ?? throw new InvalidOperationException("Credential was not found.");
        credential.IsActive = isActive;
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task<GstPortalCredentialDto> TestCredentialAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Manage");
        var credential = await _repository.GetCredentialAsync(id, cancellationToken)
            ?? throw new InvalidOperationException("Credential was not found.");
        // The stored password is decrypted only for this call and is not kept on the entity or
        // returned.
        var password = _encryptionService.Decrypt(credential.EncryptedPassword);
        var result = await _portalAutomationProvider.TestConnectionAsync(
            credential.Gstin,
            credential.Username,
            password,
            cancellationToken);
        // The test outcome is persisted whether the connection succeeded or not, so the credential
        // list can show the last test time, result and message.
        credential.LastTestedAt = DateTime.UtcNow;
        credential.LastTestSucceeded = result.Success;
        credential.LastTestMessage = result.Message;
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return ToCredentialDto(credential);
    }

    /// <summary>
    /// Only records the job with status Queued at 0 percent. Nothing is downloaded until
    /// RunJobAsync is called with the returned id. ProviderType is always Portal here.
    /// </summary>
    public async Task<Guid> QueueDownloadAsync(
        CreateGstSyncJobRequest request,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Download");
        var job = new GstSyncJob
        {
            CompanyId = request.CompanyId,
            CredentialId = request.CredentialId,
            FinancialYearId = request.FinancialYearId,
            ReturnType = request.ReturnType,
            FromPeriod = request.FromPeriod.Trim(),
            ToPeriod = request.ToPeriod.Trim(),
            ProviderType = GstSyncProviderType.Portal,
            Status = GstSyncJobStatus.Queued,
            QueuedAt = DateTime.UtcNow,
            StatusMessage = "Queued for GST portal automation.",
            CurrentStep = "Queued",
            ProgressPercentage = 0,
            AutoImportRequested = request.AutoImport
        };

        await _repository.AddJobAsync(job, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return job.Id;
    }

    /// <summary>
    /// Runs one job end to end and returns null for an unknown id. directDownloadOnly is passed
    /// through unchanged to the automation request.
    /// </summary>
    public async Task<GstSyncJobDto?> RunJobAsync(
        Guid jobId,
        IProgress<string>? viewModelProgress = null,
        bool directDownloadOnly = false,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Download");
        var job = await _repository.GetJobAsync(jobId, cancellationToken);
        if (job is null) return null;

        job.Status = GstSyncJobStatus.Running;
        job.StartedAt = DateTime.UtcNow;
        job.StatusMessage = "GST portal automation running.";
        job.CurrentStep = "Starting";
        job.ProgressPercentage = 5;
        // The Running state and 5 percent progress are committed before the long download, so
        // other readers of the job list see the run in progress.
        await UnitOfWork.SaveChangesAsync(cancellationToken);

        if (job.Credential is null)
        {
            throw new InvalidOperationException("GST portal credential is required for portal automation.");
        }

        var password = _encryptionService.Decrypt(job.Credential.EncryptedPassword);
        // Progress callbacks update only the in-memory job and forward the step text to the
        // optional UI reporter. These step texts reach the database only at a later
        // SaveChangesAsync, where StatusMessage is then overwritten by the result message.
        var progress = new Progress<string>(step =>
        {
            job.CurrentStep = step;
            job.StatusMessage = step;
            viewModelProgress?.Report(step);
        });
        var result = await _portalAutomationProvider.DownloadAsync(
            new GstPortalAutomationRequest(
                job.Credential.Gstin,
                job.Credential.Username,
                password,
                job.ReturnType,
                job.FromPeriod,
                job.ToPeriod,
                directDownloadOnly),
            progress,
            cancellationToken);

        var completedAt = DateTime.UtcNow;
        // Waiting for OTP wins over the success flag, and any other unsuccessful result is Failed.
        job.Status = result.WaitingForOtp
            ? GstSyncJobStatus.WaitingOtp
            : result.Success
                ? GstSyncJobStatus.Completed
                : GstSyncJobStatus.Failed;
        job.CompletedAt = completedAt;
        job.StatusMessage = result.Message;
        job.CurrentStep = result.Success ? "Completed" : result.WaitingForOtp ? "Waiting for OTP" : "Failed";
        // Only a successful run reaches 100 percent. Otherwise the value stays where the run left
        // it, which is 5 because the progress callback never changes the percentage.
        job.ProgressPercentage = result.Success ? 100 : job.ProgressPercentage;
        // Only the first provider error is kept on the job and the history row. Every error is
        // still written separately in the loop below.
        job.LastError = result.Errors.FirstOrDefault()?.ErrorMessage;

        // Each run adds one history row. Period joins both ends, for example "042024-062024".
        // FileName comes from the first file only, and RecordsDownloaded sums all files.
        var history = new GstSyncHistory
        {
            GstSyncJobId = job.Id,
            CompanyId = job.CompanyId,
            FinancialYearId = job.FinancialYearId,
            ReturnType = job.ReturnType,
            Status = job.Status,
            ProviderType = job.ProviderType,
            Gstin = job.Credential.Gstin,
            FromPeriod = job.FromPeriod,
            ToPeriod = job.ToPeriod,
            Period = $"{job.FromPeriod}-{job.ToPeriod}",
            FileName = result.Files.FirstOrDefault()?.FileName,
            StartedAt = job.StartedAt ?? completedAt,
            CompletedAt = completedAt,
            RecordsDownloaded = result.Files.Sum(x => x.RecordsDownloaded),
            ErrorMessage = result.Errors.FirstOrDefault()?.ErrorMessage,
            Message = result.Message
        };

        await _repository.AddHistoryAsync(history, cancellationToken);

        foreach (var resultError in result.Errors)
        {
            await _repository.AddErrorAsync(
                new GstSyncError
                {
                    GstSyncJobId = job.Id,
                    GstSyncHistoryId = history.Id == Guid.Empty ? null : history.Id,
                    ErrorCode = resultError.ErrorCode,
                    ErrorMessage = resultError.ErrorMessage,
                    Details = resultError.Details
                },
                cancellationToken);
        }

        // Runs without files skip raw storage and auto-import, so a failed or OTP-waiting run only
        // records history and errors.
        if (result.Files.Count > 0)
        {
            foreach (var file in result.Files)
            {
                await StoreRawDataAsync(job, file.RawJson, file.Period, completedAt, cancellationToken);
            }

            // Raw rows, history and errors are committed before the import pipeline runs, so the
            // downloaded data stays stored even if the import throws.
            await UnitOfWork.SaveChangesAsync(cancellationToken);

            if (job.AutoImportRequested)
            {
                var importResult = await _autoImportPipeline.ExecuteAsync(
                    job.CompanyId,
                    job.FinancialYearId,
                    result.Files,
                    cancellationToken);
                // The import message is appended to the provider message rather than replacing it.
                job.StatusMessage = $"{job.StatusMessage} {importResult.Message}";

                // The ITC ledger is refreshed only for GSTR-2B imports, and only when at least one
                // file period parses as MMyyyy. Files with unparseable periods are ignored for the
                // date range.
                if (job.ReturnType == GstReturnType.Gstr2B)
                {
                    var dates = result.Files
                        .Select(x => ParseReturnPeriod(x.Period))
                        .Where(x => x.HasValue)
                        .Select(x => x!.Value)
                        .ToList();
                    if (dates.Count > 0)
                    {
                        var fromDate = dates.Min();
                        var toDate = dates.Max();
                        // Extends the last parsed month to its final day. For periods "042024" and
                        // "062024", fromDate is 1 April 2024 and toDate is 1 June 2024, which
                        // becomes 30 June 2024, so the scope covers the whole quarter.
                        var toMonthDate = new DateTime(toDate.Year, toDate.Month, 1).AddMonths(1).AddDays(-1);
                        await _itcTrackingService.GenerateLedgerFromReconciliationAsync(
                            new ReconciliationScope(
                                job.CompanyId,
                                job.FinancialYearId,
                                fromDate,
                                toMonthDate,
                                ScopeType.ReturnPeriod,
                                IncludeCarryForwardITC: true,
                                IncludeCrossFinancialYearTransactions: true),
                            cancellationToken: cancellationToken);
                        job.StatusMessage = $"{job.StatusMessage} ITC ledger refreshed.";
                    }
                }
            }
        }

        // Commits the final status and any messages added by the import and ledger steps.
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return ToJobDto(job);
    }

    /// <summary>
    /// Turns a period such as "042024" or "042024|extra" into the first day of that month (1 April
    /// 2024). Text after the first "|" is dropped. Null, empty or any other format yields null
    /// rather than throwing.
    /// </summary>
    private static DateTime? ParseReturnPeriod(string value)
    {
        var text = (value ?? string.Empty).Split('|')[0].Trim();
        return System.DateTime.TryParseExact(text, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? new DateTime(parsed.Year, parsed.Month, 1)
            : null;
    }

    public async Task<IReadOnlyList<GstSyncJobDto>> GetJobsAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        var jobs = await _repository.GetJobsAsync(companyId, cancellationToken);
        return jobs.Select(ToJobDto).ToList();
    }

    public async Task<IReadOnlyList<GstSyncHistoryDto>> SearchHistoryAsync(
        Guid companyId,
        string? searchText,
        GstReturnType? returnType,
        GstSyncJobStatus? status,
        CancellationToken cancellationToken = default)
    {
        var history = await _repository.SearchHistoryAsync(companyId, searchText, returnType, status, cancellationToken);
        return history.Select(ToHistoryDto).ToList();
    }

    /// <summary>
    /// Writes the same filtered rows that SearchHistoryAsync returns to a CSV file under the user's
    /// local application data folder and returns the full path. The file name carries a UTC
    /// timestamp down to the second.
    /// </summary>
    public async Task<string> ExportHistoryAsync(
        Guid companyId,
        string? searchText,
        GstReturnType? returnType,
        GstSyncJobStatus? status,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Reports:Export");
        var history = await SearchHistoryAsync(companyId, searchText, returnType, status, cancellationToken);
        var exportDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GSTCompliance",
            "Reports",
            "GstSync");
        Directory.CreateDirectory(exportDir);

        var filePath = Path.Combine(exportDir, $"gst-sync-history-{DateTime.UtcNow:yyyyMMddHHmmss}.csv");
        var lines = new List<string>
        {
            "Date,GSTIN,Return Type,Period,File Name,Status,Records,Error,Message"
        };
        // Text columns go through Escape so commas, quotes and line breaks inside messages cannot
        // break the column layout. RecordsDownloaded is a number and is written unquoted.
        lines.AddRange(history.Select(x => string.Join(",",
            Escape(x.StartedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
            Escape(x.Gstin),
            Escape(x.ReturnType.ToString()),
            Escape(x.Period),
            Escape(x.FileName),
            Escape(x.Status.ToString()),
            x.RecordsDownloaded,
            Escape(x.ErrorMessage),
            Escape(x.Message))));

        await File.WriteAllLinesAsync(filePath, lines, cancellationToken);
        return filePath;
    }

    /// <summary>
    /// Removes all GST sync data for one company inside one transaction. On any exception the whole
    /// removal is rolled back and the exception is rethrown, so either everything is removed or
    /// nothing is.
    /// </summary>
    public async Task<GstPortalClearResultDto> ClearPortalSyncDataAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Portal:Download");
        var counts = new GstPortalClearAccumulator();

        await UnitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            // Every set is loaded into memory with ToList before any delete runs, so the deletes
            // below do not change what the later queries select. Only rows not already flagged
            // IsDeleted are selected.
            var jobs = _gstSyncJobRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            var jobIds = jobs.Select(x => x.Id).ToHashSet();
            var histories = _gstSyncHistoryRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            var historyIds = histories.Select(x => x.Id).ToHashSet();
            // Errors are matched through the company's job ids or history ids, because an error
            // row has no CompanyId filter of its own here.
            var syncErrors = _gstSyncErrorRepository.Query()
                .Where(x =>
                    (jobIds.Contains(x.GstSyncJobId) ||
                     (x.GstSyncHistoryId.HasValue && historyIds.Contains(x.GstSyncHistoryId.Value))) &&
                    !x.IsDeleted)
                .ToList();

            var ledgerEntries = _itcLedgerRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            var ledgerIds = ledgerEntries.Select(x => x.Id).ToHashSet();

            // ITC rows that depend on ledger entries are handled first, and the ledger entries
            // themselves last, so no claim history, claim detail or reclaim row is left pointing
            // at a removed entry.
            if (ledgerIds.Count > 0)
            {
                var claimHistories = _itcClaimHistoryRepository.Query()
                    .Where(x => ledgerIds.Contains(x.ItcLedgerEntryId) && !x.IsDeleted)
                    .ToList();
                foreach (var claimHistory in claimHistories)
                {
                    await _itcClaimHistoryRepository.DeleteAsync(claimHistory, cancellationToken);
                    counts.ItcLifecycleRowsDeleted++;
                }

                var claimDetails = _gstr3bClaimDetailRepository.Query()
                    .Where(x => x.ItcLedgerEntryId.HasValue && ledgerIds.Contains(x.ItcLedgerEntryId.Value)
                                && !x.IsDeleted)
                    .ToList();
                // Claim details are kept and only detached: the ledger link, allocated amount and
                // processed date are cleared. They are still counted in ItcLifecycleRowsDeleted.
                foreach (var detail in claimDetails)
                {
                    detail.ItcLedgerEntryId = null;
                    detail.AllocatedAmount = 0m;
                    detail.ProcessedOn = null;
                    await _gstr3bClaimDetailRepository.UpdateAsync(detail, cancellationToken);
                    counts.ItcLifecycleRowsDeleted++;
                }

                var reclaims = _reclaimLedgerRepository.Query()
                    .Where(x => x.ItcLedgerEntryId.HasValue && ledgerIds.Contains(x.ItcLedgerEntryId.Value)
                                && !x.IsDeleted)
                    .ToList();
                foreach (var reclaim in reclaims)
                {
                    await _reclaimLedgerRepository.DeleteAsync(reclaim, cancellationToken);
                    counts.ItcLifecycleRowsDeleted++;
                }

                foreach (var entry in ledgerEntries)
                {
                    await _itcLedgerRepository.DeleteAsync(entry, cancellationToken);
                    counts.ItcLedgerEntriesDeleted++;
                }
            }

            // Raw rows for all four return types are removed by company, not by job, so rows
            // stored under any job of this company are included.
            var gstr1RawRows = _gstr1RawRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            foreach (var row in gstr1RawRows)
            {
                await _gstr1RawRepository.DeleteAsync(row, cancellationToken);
                counts.RawRecordsDeleted++;
            }

            var gstr2bRawRows = _gstr2bRawRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            foreach (var row in gstr2bRawRows)
            {
                await _gstr2bRawRepository.DeleteAsync(row, cancellationToken);
                counts.RawRecordsDeleted++;
            }

            var gstr3bRawRows = _gstr3bRawRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            foreach (var row in gstr3bRawRows)
            {
                await _gstr3bRawRepository.DeleteAsync(row, cancellationToken);
                counts.RawRecordsDeleted++;
            }

            var einvoiceRawRows = _einvoiceRawRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .ToList();
            foreach (var row in einvoiceRawRows)
            {
                await _einvoiceRawRepository.DeleteAsync(row, cancellationToken);
                counts.RawRecordsDeleted++;
            }

            // Errors go before history and history before jobs, following the links an error holds
            // to both and a history row holds to its job.
            foreach (var error in syncErrors)
            {
                await _gstSyncErrorRepository.DeleteAsync(error, cancellationToken);
                counts.ErrorsDeleted++;
            }

            foreach (var history in histories)
            {
                await _gstSyncHistoryRepository.DeleteAsync(history, cancellationToken);
                counts.HistoryDeleted++;
            }

            foreach (var job in jobs)
            {
                await _gstSyncJobRepository.DeleteAsync(job, cancellationToken);
                counts.JobsDeleted++;
            }

            // Flushes all pending deletes and updates, then commits. The counts returned reflect
            // rows handed to the repositories in this call.
            await UnitOfWork.SaveChangesAsync(cancellationToken);
            await UnitOfWork.CommitTransactionAsync(cancellationToken);
            return counts.ToDto();
        }
        catch
        {
            await UnitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    private IGstSyncProvider GetProvider(GstSyncProviderType providerType)
        => providerType == GstSyncProviderType.Gsp ? _gspProvider : _portalProvider;

    /// <summary>
    /// Running totals for the clear operation, one per category. ItcLifecycleRowsDeleted combines
    /// removed claim histories, detached claim details and removed reclaim rows.
    /// </summary>
    private sealed class GstPortalClearAccumulator
    {
        public int JobsDeleted { get; set; }

        public int HistoryDeleted { get; set; }

        public int ErrorsDeleted { get; set; }

        public int RawRecordsDeleted { get; set; }

        public int ItcLedgerEntriesDeleted { get; set; }

        public int ItcLifecycleRowsDeleted { get; set; }

        public GstPortalClearResultDto ToDto()
            => new(
                JobsDeleted,
                HistoryDeleted,
                ErrorsDeleted,
                RawRecordsDeleted,
                ItcLedgerEntriesDeleted,
                ItcLifecycleRowsDeleted);
    }

    /// <summary>
    /// Stores one raw JSON row for the job's return type, tagged with the job, company, financial
    /// year and file period. Return types without a case store nothing. A job with no loaded
    /// credential gets an empty GSTIN.
    /// </summary>
    private async Task StoreRawDataAsync(
        GstSyncJob job,
        string rawJson,
        string period,
        DateTime downloadedAt,
        CancellationToken cancellationToken)
    {
        var gstin = job.Credential?.Gstin ?? string.Empty;
        switch (job.ReturnType)
        {
            case GstReturnType.Gstr2B:
                // Only adds the row. RunJobAsync commits all files in one SaveChangesAsync after
                // the loop.
                await _repository.AddRawDataAsync(
                    new Gstr2bRawData
                    {
                        CompanyId = job.CompanyId,
                        FinancialYearId = job.FinancialYearId,
                        GstSyncJobId = job.Id,
                        Gstin = gstin,
                        Period = period,
                        RawJson = rawJson,
                        DownloadedAt = downloadedAt
                    },
                    cancellationToken);
                break;
            case GstReturnType.Gstr1:
                await _repository.AddRawDataAsync(
                    new Gstr1RawData
                    {
                        CompanyId = job.CompanyId,
                        FinancialYearId = job.FinancialYearId,
                        GstSyncJobId = job.Id,
                        Gstin = gstin,
                        Period = period,
                        RawJson = rawJson,
                        DownloadedAt = downloadedAt
                    },
                    cancellationToken);
                break;
            case GstReturnType.Gstr3B:
                await _repository.AddRawDataAsync(
                    new Gstr3bRawData
                    {
                        CompanyId = job.CompanyId,
                        FinancialYearId = job.FinancialYearId,
                        GstSyncJobId = job.Id,
                        Gstin = gstin,
                        Period = period,
                        RawJson = rawJson,
                        DownloadedAt = downloadedAt
                    },
                    cancellationToken);
                break;
            case GstReturnType.Einvoice:
                await _repository.AddRawDataAsync(
                    new EinvoiceRawData
                    {
                        CompanyId = job.CompanyId,
                        FinancialYearId = job.FinancialYearId,
                        GstSyncJobId = job.Id,
                        Gstin = gstin,
                        Period = period,
                        RawJson = rawJson,
                        DownloadedAt = downloadedAt
                    },
                    cancellationToken);
                break;
        }
    }

    private static GstPortalCredentialDto ToCredentialDto(GstPortalCredential credential)
        => new(
            credential.Id,
            credential.CompanyId,
            credential.Gstin,
            credential.Username,
            credential.IsActive,
            credential.LastTestedAt,
            credential.LastTestSucceeded,
            credential.LastTestMessage);

    private static GstSyncJobDto ToJobDto(GstSyncJob job)
        => new(
            job.Id,
            job.ReturnType,
            job.FromPeriod,
            job.ToPeriod,
            job.Status,
            job.ProviderType,
            job.QueuedAt,
            job.StartedAt,
            job.CompletedAt,
            job.StatusMessage);

    private static GstSyncHistoryDto ToHistoryDto(GstSyncHistory history)
        => new(
            history.Id,
            history.GstSyncJobId,
            history.ReturnType,
            history.Status,
            history.ProviderType,
            history.Gstin,
            history.FromPeriod,
            history.ToPeriod,
            history.Period,
            history.FileName,
            history.StartedAt,
            history.CompletedAt,
            history.RecordsDownloaded,
            history.ErrorMessage,
            history.Message);

    /// <summary>
    /// Always wraps the value in double quotes and doubles any inner quote, in the usual CSV style.
    /// For example, He said "hi" becomes "He said ""hi""", and null becomes "".
    /// </summary>
    private static string Escape(string? value)
    {
        value ??= string.Empty;
        return $"\"{value.Replace("\"", "\"\"")}\"";
    }
}

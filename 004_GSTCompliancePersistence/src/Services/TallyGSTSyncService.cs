/*
 * Resolves a sync request into a fixed context, then either previews it or runs it as a persisted
 * session of monthly batches. LoadAsync returns an error string instead of throwing when a lookup
 * fails. PreviewAsync makes one unbatched fetch and only counts. SyncAsync saves the session with
 * pending batches first, then hands each batch to RunBatchAsync. RunBatchAsync fetches with
 * retries, inserts or overwrites transactions keyed by MasterId, and saves. After each batch save
 * the change tracker is emptied and only the session graph is reattached, so the session and its
 * batches are the only state carried from batch to batch. The final totals and checkpoint are
 * saved even after cancellation.
 */
using System.Diagnostics;
using System.Globalization;
using GSTCompliance.Application.Features.Tally.DTOs;
using GSTCompliance.Application.Features.Tally.Sync;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GSTCompliance.Persistence.Services;

/// <summary>
/// Pulls GST vouchers of one Tally registration into TallyGSTTransactions, one calendar month per
/// batch, recording each run as a TallySyncSession and advancing the TallySyncCheckpoint.
/// Modes: DateRange syncs the requested range; IncrementalUnverified starts at the checkpoint's last
/// successful date (back-dated edits before it are not seen, hence "unverified"); ResyncPeriod also
/// soft-deletes stored vouchers of the range that Tally no longer returns; FullRefresh does that
/// over the whole financial year and rewrites every voucher.
/// </summary>
public sealed class TallyGSTSyncService : ITallyGSTSyncService
{
    /// <summary>
    /// Retries of a failed fetch per batch, waiting 2 s, then 4 s.
    /// </summary>
    private const int MaxFetchRetries = 2;

    /// <summary>
    /// One context serves lookups, batch writes and session bookkeeping; SaveBatchAsync clears its
    /// tracker after every batch.
    /// </summary>
    private readonly GSTComplianceDbContext _context;
    private readonly ITallyGSTVoucherSource _voucherSource;
    private readonly ITallyGSTTransactionNormalizer _normalizer;

    public TallyGSTSyncService(GSTComplianceDbContext context, ITallyGSTVoucherSource voucherSource, ITallyGSTTransactionNormalizer normalizer)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _voucherSource = voucherSource ?? throw new ArgumentNullException(nameof(voucherSource));
        _normalizer = normalizer ?? throw new ArgumentNullException(nameof(normalizer));
    }

    /// <summary>
    /// Passes straight through to the voucher source; no database access.
    /// </summary>
    public Task<TallyConnectionTestResult> TestConnectionAsync(string host, int port, CancellationToken cancellationToken) =>
        _voucherSource.TestConnectionAsync(host, port, cancellationToken);

    public async Task<TallySyncPreviewResult> PreviewAsync(TallySyncRequest request, CancellationToken cancellationToken)
    {
        // A null context always comes with an error message, which is then shown in the result.
        var (ctx, error) = await LoadAsync(request, cancellationToken);
        if (ctx is null)
            return new TallySyncPreviewResult(false, string.Empty, string.Empty, string.Empty, request.FromDate, request.ToDate, 0, FormatBytes(0), 0, TimeSpan.Zero, error!);

        // This can only follow the incremental adjustment in LoadAsync moving From past To,
        // because LoadAsync rejects to < from before that adjustment.
        if (ctx.From > ctx.To)
            return Preview(ctx, false, 0, 0, TimeSpan.Zero, $"Already synced up to {ctx.From.AddDays(-1):dd-MMM-yyyy}; nothing new in the requested range.");

        var clock = Stopwatch.StartNew();
        try
        {
            // A single fetch over the whole range, with no monthly split and no retries, unlike a
            // real sync.
            var fetched = await _voucherSource.FetchVouchersAsync(BuildFetchRequest(ctx, request, ctx.From, ctx.To), cancellationToken);
            // Uses the same registration and cancelled filters as RunBatchAsync, so the count
            // includes vouchers the sync would later skip as unchanged.
            var count = fetched.Vouchers.Count(v => BelongsTo(v, ctx.Registration) && (request.IncludeCancelled || !v.IsCancelled));
            return Preview(ctx, true, count, fetched.ResponseBytes, clock.Elapsed,
                $"{count} transaction(s) found; the sync runs in {SplitMonthly(ctx.From, ctx.To).Count} monthly batch(es).");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Any failure except cancellation becomes a preview that cannot sync; cancellation
            // propagates to the caller.
            return Preview(ctx, false, 0, 0, clock.Elapsed, $"Tally could not be read: {ex.Message}");
        }
    }

    public async Task<TallySyncResult> SyncAsync(TallySyncRequest request, IProgress<TallySyncProgress>? progress, CancellationToken cancellationToken)
    {
        var (ctx, error) = await LoadAsync(request, cancellationToken);
        if (ctx is null)
            return new TallySyncResult(Guid.Empty, TallySyncStatus.Failed, 0, 0, 0, 0, 0, 0, 0, Array.Empty<TallySyncBatchResult>(), error);

        var clock = Stopwatch.StartNew();
        var session = new TallySyncSession
        {
            Id = Guid.NewGuid(), TallyConnectionProfileId = ctx.Profile.Id, TallySourceCompanyId = ctx.Source.Id, TallyGSTRegistrationId = ctx.Registration.Id,
            CompanyId = ctx.Company.Id, FinancialYearId = ctx.Year.Id, FromDate = ctx.From, ToDate = ctx.To, SyncMode = request.SyncMode,
            Status = TallySyncStatus.Running, StartedAtUtc = DateTime.UtcNow
        };
        // BatchNumber comes from the current count plus one, so batches are numbered from 1 in
        // month order.
        foreach (var (from, to) in SplitMonthly(ctx.From, ctx.To))
            session.Batches.Add(new TallySyncBatch { Id = Guid.NewGuid(), TallySyncSessionId = session.Id, BatchNumber = session.Batches.Count + 1, FromDate = from, ToDate = to, Status = TallySyncStatus.Pending });
        session.TotalBatches = session.Batches.Count;
        _context.TallySyncSessions.Add(session);
        // Cancellation during this first save propagates to the caller, since it happens before
        // the try block that records a cancelled session.
        await _context.SaveChangesAsync(cancellationToken);

        var batches = session.Batches.OrderBy(b => b.BatchNumber).ToList();
        // Only fully completed batches raise this, so the checkpoint never takes an AlterId from a
        // batch with failures.
        string? maxAlterId = null;
        try
        {
            foreach (var batch in batches)
            {
                // The percentage counts finished batches only; batch 3 of 12 reports 2 * 100 / 12
                // = 16.
                progress?.Report(new TallySyncProgress("Fetching", batch.BatchNumber, batches.Count, Percent(batch.BatchNumber - 1, batches.Count), $"Reading {batch.FromDate:dd-MMM-yyyy} to {batch.ToDate:dd-MMM-yyyy} from Tally"));
                var batchAlterId = await RunBatchAsync(ctx, request, session, batch, cancellationToken);
                // A PartiallyCompleted batch saved its successful vouchers, but its AlterIds are
                // left out.
                if (batch.Status == TallySyncStatus.Completed) maxAlterId = MaxAlterId(maxAlterId, batchAlterId);
                progress?.Report(new TallySyncProgress("Saved", batch.BatchNumber, batches.Count, Percent(batch.BatchNumber, batches.Count),
                    $"Batch {batch.BatchNumber}: {batch.InsertedCount} inserted, {batch.UpdatedCount} updated, {batch.SkippedCount} skipped, {batch.FailedCount} failed"));
            }

            // Batch statuses Completed, PartiallyCompleted and Failed give PartiallyCompleted; all
            // Failed gives Failed; a batch with no vouchers counts as Completed.
            session.Status = batches.All(b => b.Status == TallySyncStatus.Completed) ? TallySyncStatus.Completed
                : batches.Any(b => b.Status is TallySyncStatus.Completed or TallySyncStatus.PartiallyCompleted) ? TallySyncStatus.PartiallyCompleted
                : TallySyncStatus.Failed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // What the tracker holds is unsaved work of the interrupted batch; only the session
            // and its batches are written back.
            _context.ChangeTracker.Clear();
            // Completed batches keep their status; only the batch that was interrupted and those
            // never started become Cancelled.
            foreach (var batch in batches.Where(b => b.Status is TallySyncStatus.Pending or TallySyncStatus.Running))
                batch.Status = TallySyncStatus.Cancelled;
            session.Status = TallySyncStatus.Cancelled;
            // Clear detached the session too; Update reattaches it with its batches as modified,
            // so the final save writes the cancelled statuses.
            _context.Update(session);
        }

        // A PartiallyCompleted batch also contributes its first voucher error here.
        var errors = batches.Where(b => !string.IsNullOrWhiteSpace(b.Error)).Select(b => $"Batch {b.BatchNumber}: {b.Error}").ToList();
        session.ErrorSummary = errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
        session.CompletedAtUtc = DateTime.UtcNow;
        session.TotalDurationMilliseconds = clock.ElapsedMilliseconds;
        UpdateTotals(session);
        // Runs for failed and cancelled sessions too: status and notes always change, while the
        // dates move only when at least one leading batch completed.
        await UpdateCheckpointAsync(ctx, session, batches, maxAlterId);
        // CancellationToken.None makes sure the session's final state is recorded even after the
        // caller cancelled.
        await _context.SaveChangesAsync(CancellationToken.None);

        var message = $"{session.Status}: {session.CompletedBatches} of {session.TotalBatches} batch(es), {session.RecordsInserted} inserted, {session.RecordsUpdated} updated, {session.RecordsSkipped} skipped, {session.RecordsFailed} failed.";
        progress?.Report(new TallySyncProgress(session.Status.ToString(), batches.Count, batches.Count, 100, message));
        // Each batch's reported duration is the sum of its request, parse, normalize and
        // database-write times.
        return new TallySyncResult(session.Id, session.Status, session.TotalBatches, session.CompletedBatches, session.RecordsDiscovered,
            session.RecordsInserted, session.RecordsUpdated, session.RecordsSkipped, session.RecordsFailed,
            batches.Select(b => new TallySyncBatchResult(b.BatchNumber, b.FromDate, b.ToDate, b.Status, b.TransactionCount, b.InsertedCount, b.UpdatedCount,
                b.SkippedCount, b.FailedCount, b.RetryCount, b.ResponseBytes,
                TimeSpan.FromMilliseconds(b.RequestDurationMilliseconds + b.ParseDurationMilliseconds + b.NormalizeDurationMilliseconds + b.DatabaseWriteDurationMilliseconds),
                b.Error ?? string.Empty)).ToList(),
            session.ErrorSummary is null ? message : message + Environment.NewLine + session.ErrorSummary);
    }

    /// <summary>
    /// Fetches, normalises and writes one batch, saving it together with the session counters.
    /// Returns the highest AlterId written. A fetch that still fails after the retries, or a failed
    /// save, fails the batch only; cancellation propagates.
    /// </summary>
    private async Task<string?> RunBatchAsync(SyncContext ctx, TallySyncRequest request, TallySyncSession session, TallySyncBatch batch, CancellationToken cancellationToken)
    {
        // Held in memory only; it reaches the database with the batch's save, or with the final
        // save after a cancellation.
        batch.Status = TallySyncStatus.Running;
        TallyGSTVoucherFetchResult? fetched = null;
        // Attempts 0 and 1 fail into the retry clause and wait 2 s and 4 s; a failure on attempt 2
        // matches the first clause, so three fetches in all are tried.
        for (var attempt = 0; fetched is null; attempt++)
        {
            try
            {
                fetched = await _voucherSource.FetchVouchersAsync(BuildFetchRequest(ctx, request, batch.FromDate, batch.ToDate), cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && attempt >= MaxFetchRetries)
            {
                batch.Status = TallySyncStatus.Failed;
                batch.Error = ex.Message;
                // Saves the failed status and clears the tracker; returning null keeps this batch
                // out of the AlterId maximum.
                await SaveBatchAsync(session, cancellationToken);
                return null;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                batch.RetryCount++;
                Log.Warning(ex, "Tally fetch for batch {BatchNumber} failed; retry {Retry} of {MaxRetries}", batch.BatchNumber, attempt + 1, MaxFetchRetries);
                // The delay honours the token, so a cancellation while waiting leaves the loop as
                // an OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)), cancellationToken);
            }
        }

        batch.ResponseBytes = fetched.ResponseBytes;
        batch.RequestDurationMilliseconds = (long)fetched.RequestDuration.TotalMilliseconds;
        batch.ParseDurationMilliseconds = (long)fetched.ParseDuration.TotalMilliseconds;

        // Every voucher of this registration counts as discovered; excluded cancelled ones count
        // as skipped, so inserted + updated + skipped + failed = discovered.
        var vouchers = fetched.Vouchers.Where(v => BelongsTo(v, ctx.Registration)).ToList();
        var wanted = vouchers.Where(v => request.IncludeCancelled || !v.IsCancelled).ToList();
        batch.TransactionCount = vouchers.Count;
        batch.SkippedCount = vouchers.Count - wanted.Count;

        var dbClock = Stopwatch.StartNew();
        // Vouchers without a MasterId are left out of the lookup keys; the loop below counts them
        // as failed.
        var keys = wanted.Select(v => v.MasterId).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        // keys.Contains becomes an IN filter in the query; DistinctBy keeps whichever row comes
        // first for a repeated MasterId, so ToDictionary cannot throw on duplicates.
        var stored = (await _context.TallyGSTTransactions
                .Where(t => t.TallySourceCompanyId == ctx.Source.Id && t.TallyGSTRegistrationId == ctx.Registration.Id && keys.Contains(t.MasterId))
                .ToListAsync(cancellationToken))
            .DistinctBy(t => t.MasterId)
            .ToDictionary(t => t.MasterId!);
        dbClock.Stop();

        // When forced, unchanged vouchers are rewritten instead of skipped.
        var forceRefresh = request.ForceRefresh || request.SyncMode == TallySyncMode.FullRefresh;
        var replaced = new List<Guid>();
        string? maxAlterId = null;
        var normalizeClock = new Stopwatch();
        foreach (var voucher in wanted)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(voucher.MasterId))
                    throw new InvalidOperationException($"Voucher {voucher.VoucherNumber} dated {voucher.VoucherDate:dd-MMM-yyyy} has no MASTERID.");

                stored.TryGetValue(voucher.MasterId, out var existing);
                // AlterIds are compared after trimming, and two null AlterIds count as equal, so
                // such a voucher is skipped as unchanged.
                if (existing is not null && !forceRefresh && string.Equals(existing.AlterId?.Trim(), voucher.AlterId?.Trim(), StringComparison.Ordinal))
                {
                    batch.SkippedCount++;
                    continue;
                }

                normalizeClock.Start();
                // A voucher dated outside every known financial year falls back to the year
                // resolved for the request.
                var year = ctx.Years.FirstOrDefault(f => f.StartDate.Date <= voucher.VoucherDate.Date && voucher.VoucherDate.Date <= f.EndDate.Date) ?? ctx.Year;
                var transaction = _normalizer.Normalize(voucher, ctx.Company, year, ctx.Source, ctx.Registration, ctx.Mappings);
                normalizeClock.Stop();

                if (existing is null)
                {
                    _context.TallyGSTTransactions.Add(transaction);
                    // Recording the new row means a second voucher with the same MasterId in this
                    // batch takes the update path against it and is counted as updated.
                    stored[voucher.MasterId] = transaction;
                    batch.InsertedCount++;
                }
                else
                {
                    // The stored row keeps its id and creation stamp; its old lines are replaced.
                    transaction.Id = existing.Id;
                    transaction.CreatedDate = existing.CreatedDate;
                    transaction.CreatedBy = existing.CreatedBy;
                    // SetValues copies scalar properties onto the tracked row; the new ledger and
                    // tax lines are added separately below.
                    _context.Entry(existing).CurrentValues.SetValues(transaction);
                    foreach (var ledger in transaction.Ledgers) { ledger.TallyGSTTransactionId = existing.Id; _context.TallyGSTTransactionLedgers.Add(ledger); }
                    foreach (var taxLine in transaction.TaxLines) { taxLine.TallyGSTTransactionId = existing.Id; _context.TallyGSTTransactionTaxLines.Add(taxLine); }
                    // The old lines of these transactions are deleted after the loop.
                    replaced.Add(existing.Id);
                    batch.UpdatedCount++;
                }

                // Only vouchers that were written contribute; skipped and failed ones do not move
                // the maximum.
                maxAlterId = MaxAlterId(maxAlterId, voucher.AlterId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Stopping a clock that is not running does nothing, so this is harmless when the
                // failure came before normalization.
                normalizeClock.Stop();
                batch.FailedCount++;
                // Only the first voucher error is kept on the batch; FailedCount gives the total.
                batch.Error ??= ex.Message;
            }
        }

        batch.NormalizeDurationMilliseconds = normalizeClock.ElapsedMilliseconds;
        dbClock.Start();
        if (request.SyncMode is TallySyncMode.ResyncPeriod or TallySyncMode.FullRefresh)
        {
            // Stored vouchers of this period that Tally no longer returns (deleted there, or now
            // cancelled and excluded) are soft-deleted with their lines.
            var until = batch.ToDate.Date.AddDays(1);
            // keys holds the MasterIds of vouchers wanted this run, so rows of failed vouchers are
            // kept, and rows of unchanged ones are not treated as stale.
            var stale = await _context.TallyGSTTransactions
                .Where(t => t.TallySourceCompanyId == ctx.Source.Id && t.TallyGSTRegistrationId == ctx.Registration.Id
                    && t.VoucherDate >= batch.FromDate.Date && t.VoucherDate < until && !keys.Contains(t.MasterId))
                .ToListAsync(cancellationToken);
            _context.TallyGSTTransactions.RemoveRange(stale);
            replaced.AddRange(stale.Select(t => t.Id));
        }

        if (replaced.Count > 0)
        {
            // Queries read the database only, so the lines added above are not among these.
            _context.TallyGSTTransactionLedgers.RemoveRange(await _context.TallyGSTTransactionLedgers.Where(x => replaced.Contains(x.TallyGSTTransactionId)).ToListAsync(cancellationToken));
            _context.TallyGSTTransactionTaxLines.RemoveRange(await _context.TallyGSTTransactionTaxLines.Where(x => replaced.Contains(x.TallyGSTTransactionId)).ToListAsync(cancellationToken));
        }

        // A batch is Completed only when no voucher failed; skipped vouchers do not count against
        // it.
        batch.Status = batch.FailedCount == 0 ? TallySyncStatus.Completed : TallySyncStatus.PartiallyCompleted;
        try
        {
            await SaveBatchAsync(session, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The context has already cleared its tracker, so nothing of this batch was written.
            Log.Error(ex, "Writing Tally batch {BatchNumber} failed", batch.BatchNumber);
            // Counters are reset to show that nothing was written: 10 fetched with 2 cancelled
            // ones excluded gives 8 failed, 0 inserted and updated, and 2 skipped.
            batch.Status = TallySyncStatus.Failed;
            batch.FailedCount = wanted.Count;
            batch.InsertedCount = batch.UpdatedCount = 0;
            batch.SkippedCount = vouchers.Count - wanted.Count;
            batch.Error = ex.GetBaseException().Message;
            // Update reattaches the session graph so the second save writes the failed batch.
            _context.Update(session);
            await SaveBatchAsync(session, cancellationToken);
        }

        // Written with the next save, as the session and its batches stay attached.
        batch.DatabaseWriteDurationMilliseconds = dbClock.ElapsedMilliseconds;
        return maxAlterId;
    }

    /// <summary>
    /// Saves, then starts the next batch with an empty tracker holding only the session and its
    /// batches, so a long sync does not keep every written voucher tracked.
    /// </summary>
    private async Task SaveBatchAsync(TallySyncSession session, CancellationToken cancellationToken)
    {
        // Totals are recomputed before each save so the session row always matches its batches.
        UpdateTotals(session);
        await _context.SaveChangesAsync(cancellationToken);
        // Clear also detaches the session; Attach brings back the session and its batches as
        // unchanged, and later edits to them are picked up by the next save.
        _context.ChangeTracker.Clear();
        _context.Attach(session);
    }

    private static void UpdateTotals(TallySyncSession session)
    {
        // A batch with some failures still counts as a completed batch here.
        session.CompletedBatches = session.Batches.Count(b => b.Status is TallySyncStatus.Completed or TallySyncStatus.PartiallyCompleted);
        session.RecordsDiscovered = session.Batches.Sum(b => b.TransactionCount);
        session.RecordsInserted = session.Batches.Sum(b => b.InsertedCount);
        session.RecordsUpdated = session.Batches.Sum(b => b.UpdatedCount);
        session.RecordsSkipped = session.Batches.Sum(b => b.SkippedCount);
        session.RecordsFailed = session.Batches.Sum(b => b.FailedCount);
        session.TotalResponseBytes = session.Batches.Sum(b => b.ResponseBytes);
    }

    /// <summary>
    /// The checkpoint advances over the leading run of fully completed batches only, so an
    /// incremental sync resumes at the first batch that did not complete.
    /// </summary>
    private async Task UpdateCheckpointAsync(SyncContext ctx, TallySyncSession session, IReadOnlyList<TallySyncBatch> batches, string? maxAlterId)
    {
        // CancellationToken.None, like the final save, so a cancelled sync still records its
        // checkpoint.
        var checkpoint = await FindCheckpointAsync(ctx, CancellationToken.None);
        if (checkpoint is null)
            _context.TallySyncCheckpoints.Add(checkpoint = new TallySyncCheckpoint
            {
                TallyConnectionProfileId = ctx.Profile.Id, TallySourceCompanyId = ctx.Source.Id, TallyGSTRegistrationId = ctx.Registration.Id,
                CompanyId = ctx.Company.Id, FinancialYearId = ctx.Year.Id
            });

        checkpoint.Status = session.Status;
        checkpoint.Notes = $"Session {session.Id} ({session.SyncMode}) {session.Status}.";
        // Batches Apr Completed, May Completed, Jun PartiallyCompleted, Jul Completed give done =
        // Apr and May; the checkpoint stops at the end of May.
        var done = batches.TakeWhile(b => b.Status == TallySyncStatus.Completed).ToList();
        if (done.Count == 0) return;
        // The stored range is only widened: an earlier start or a later end already recorded is
        // kept.
        checkpoint.LastSuccessfulFromDate = checkpoint.LastSuccessfulFromDate is { } oldFrom && oldFrom < done[0].FromDate ? oldFrom : done[0].FromDate;
        checkpoint.LastSuccessfulToDate = checkpoint.LastSuccessfulToDate is { } oldTo && oldTo > done[^1].ToDate ? oldTo : done[^1].ToDate;
        checkpoint.LastSuccessfulAlterId = MaxAlterId(checkpoint.LastSuccessfulAlterId, maxAlterId);
        checkpoint.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
    }

    private Task<TallySyncCheckpoint?> FindCheckpointAsync(SyncContext ctx, CancellationToken cancellationToken) =>
        _context.TallySyncCheckpoints.FirstOrDefaultAsync(c => c.TallyConnectionProfileId == ctx.Profile.Id && c.TallySourceCompanyId == ctx.Source.Id
            && c.TallyGSTRegistrationId == ctx.Registration.Id && c.CompanyId == ctx.Company.Id && c.FinancialYearId == ctx.Year.Id, cancellationToken);

    /// <summary>
    /// Resolves everything a sync needs, or returns why it cannot run. The source company and
    /// profile default to those of the registration; the company to the active
    /// TallySourceGSTMapping; the financial year to the company's year holding FromDate; blank dates
    /// to the year's bounds.
    /// </summary>
    private async Task<(SyncContext? Context, string? Error)> LoadAsync(TallySyncRequest request, CancellationToken cancellationToken)
    {
        // Lookups are not tracked, so clearing the tracker between batches does not detach the
        // entities held in the context.
        var registration = await _context.TallyGSTRegistrations.AsNoTracking().FirstOrDefaultAsync(x => x.Id == request.TallyGSTRegistrationId, cancellationToken);
        if (registration is null || !registration.IsActive) return (null, "The Tally GST registration was not found or is inactive.");
        // Guid.Empty means no source company was chosen and the registration's own is used.
        if (request.TallySourceCompanyId != Guid.Empty && request.TallySourceCompanyId != registration.TallySourceCompanyId)
            return (null, "The GST registration does not belong to the selected Tally company.");
        var source = await _context.TallySourceCompanies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == registration.TallySourceCompanyId, cancellationToken);
        if (source is null || !source.IsActive) return (null, "The Tally company was not found or is inactive.");
        var profileId = request.TallyConnectionProfileId == Guid.Empty ? source.ConnectionProfileId : request.TallyConnectionProfileId;
        var profile = await _context.TallyConnectionProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == profileId, cancellationToken);
        if (profile is null || !profile.IsActive) return (null, "The Tally connection profile was not found or is inactive.");

        // With no active mapping, FirstOrDefault yields Guid.Empty; no company matches it, so the
        // not-mapped error below is returned.
        var companyId = request.CompanyId != Guid.Empty ? request.CompanyId
            : await _context.TallySourceGSTMappings.Where(m => m.TallyGSTRegistrationId == registration.Id && m.IsActive).Select(m => m.TelneRexCompanyId).FirstOrDefaultAsync(cancellationToken);
        var company = await _context.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == companyId, cancellationToken);
        if (company is null) return (null, $"GSTIN {registration.GSTIN} is not mapped to a company.");
        var years = await _context.FinancialYears.AsNoTracking().Where(f => f.CompanyId == company.Id).ToListAsync(cancellationToken);
        // An explicit year id that is not one of the company's years gives null and the no-year
        // error.
        var year = request.FinancialYearId != Guid.Empty ? years.FirstOrDefault(f => f.Id == request.FinancialYearId)
            : years.FirstOrDefault(f => f.StartDate.Date <= request.FromDate.Date && request.FromDate.Date <= f.EndDate.Date);
        if (year is null) return (null, $"No financial year of {company.CompanyName} covers the requested period.");

        var full = request.SyncMode == TallySyncMode.FullRefresh;
        // FullRefresh ignores the requested dates; a default DateTime counts as unset.
        var from = full || request.FromDate == default ? year.StartDate.Date : request.FromDate.Date;
        var to = full || request.ToDate == default ? year.EndDate.Date : request.ToDate.Date;
        if (to < from) return (null, "The end date cannot be before the start date.");

        var mappings = await _context.TallyLedgerMappings.AsNoTracking()
            .Where(m => m.TallySourceCompanyId == source.Id && (m.TallyGSTRegistrationId == null || m.TallyGSTRegistrationId == registration.Id))
            .ToListAsync(cancellationToken);
        var ctx = new SyncContext(profile, source, registration, company, year, years, mappings, from, to);
        // The checkpoint only moves From forward; a last synced day on or before the requested
        // start leaves the range as asked.
        if (request.SyncMode == TallySyncMode.IncrementalUnverified
            && (await FindCheckpointAsync(ctx, cancellationToken))?.LastSuccessfulToDate is { } lastTo && lastTo.Date > from)
        {
            // The last synced day is read again: vouchers entered later that day were not seen.
            ctx = ctx with { From = lastTo.Date };
        }

        return (ctx, null);
    }

    /// <summary>
    /// A blank host falls back to localhost and a non-positive port to 9000.
    /// </summary>
    private static TallyGSTVoucherFetchRequest BuildFetchRequest(SyncContext ctx, TallySyncRequest request, DateTime from, DateTime to) => new()
    {
        Host = string.IsNullOrWhiteSpace(ctx.Profile.Host) ? "localhost" : ctx.Profile.Host, Port = ctx.Profile.Port > 0 ? ctx.Profile.Port : 9000,
        TallyCompanyName = ctx.Source.TallyCompanyName, GSTIN = ctx.Registration.GSTIN, GSTRegistrationName = ctx.Registration.RegistrationName,
        FromDate = from, ToDate = to, IncludeCancelled = request.IncludeCancelled
    };

    /// <summary>
    /// Tally returns the vouchers of every registration of the company; only those carrying this
    /// registration's GSTIN (or none) are kept.
    /// </summary>
    private static bool BelongsTo(TallyVoucherDto voucher, TallyGSTRegistration registration) =>
        string.IsNullOrWhiteSpace(voucher.GSTContext?.CompanyGSTIN) || string.IsNullOrWhiteSpace(registration.GSTIN)
        || string.Equals(voucher.GSTContext.CompanyGSTIN.Trim(), registration.GSTIN.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 15-Jan to 10-Mar gives 15-Jan to 31-Jan, 1-Feb to the end of February, and 1-Mar to 10-Mar;
    /// from after to gives an empty list.
    /// </summary>
    private static List<(DateTime From, DateTime To)> SplitMonthly(DateTime from, DateTime to)
    {
        var batches = new List<(DateTime From, DateTime To)>();
        for (var start = from.Date; start <= to.Date; start = batches[^1].To.AddDays(1))
        {
            // The first of the next month minus one day gives the correct last day for 28-, 29-,
            // 30- and 31-day months.
            var monthEnd = new DateTime(start.Year, start.Month, 1).AddMonths(1).AddDays(-1);
            batches.Add((start, monthEnd < to.Date ? monthEnd : to.Date));
        }

        return batches;
    }

    /// <summary>
    /// AlterIds are numbers held as text, so they are compared as numbers; a blank one loses.
    /// </summary>
    private static string? MaxAlterId(string? left, string? right) =>
        string.IsNullOrWhiteSpace(right) ? left
        : string.IsNullOrWhiteSpace(left) || (long.TryParse(right, out var r) && (!long.TryParse(left, out var l) || r > l)) ? right.Trim()
        : left;

    /// <summary>
    /// Integer division rounds down, and a total of zero reports 100.
    /// </summary>
    private static int Percent(int done, int total) => total == 0 ? 100 : done * 100 / total;

    /// <summary>
    /// 1536 bytes gives "1.5 KB"; 2,097,152 gives "2.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024 * 1024 => (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        >= 1024 => (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB",
        _ => $"{bytes} bytes"
    };

    private static TallySyncPreviewResult Preview(SyncContext ctx, bool canSync, int count, long bytes, TimeSpan duration, string message) =>
        new(canSync, ctx.Source.TallyCompanyName, ctx.Registration.GSTIN, ctx.Company.CompanyName, ctx.From, ctx.To, count, FormatBytes(bytes), bytes, duration, message);

    /// <summary>
    /// A record, so LoadAsync can replace From with a with-expression and keep every other value.
    /// </summary>
    private sealed record SyncContext(
        TallyConnectionProfile Profile, TallySourceCompany Source, TallyGSTRegistration Registration, Company Company, FinancialYear Year,
        IReadOnlyList<FinancialYear> Years, IReadOnlyCollection<TallyLedgerMapping> Mappings, DateTime From, DateTime To);
}

/*
 * Posts invoice-wise ITC reversal, permanent reversal and reclaim movements from GSTR-2B imports
 * onto matching ITC ledger entries. It also serves filed GSTR-3B claim detail rows, each
 * classified against the ledger. Posting writes an ItcClaimHistory row tied to each source staging
 * row; those links tell later runs which rows to skip. Ledger entries are changed in memory,
 * updated through the repository and saved once at the end. Detail reads first materialize claim
 * detail rows for any authoritative import period that has none. Each row is then compared with
 * ledger entries by normalized GSTIN and invoice number.
 */
using ClosedXML.Excel;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Text.Json;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Implementation of ITC tracking service for managing ITC lifecycle
/// </summary>
public partial class ItcTrackingService : IItcTrackingService
{
    /// <summary>
    /// Returns posted totals and row counts for one financial year and period, mutating the passed
    /// ledger entries in place; the caller's entries list is the only pool rows are matched
    /// against.
    /// </summary>
    private async Task<LifecyclePostingResult> PostImportedLifecycleMovementsAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        IReadOnlyList<ItcLedgerEntry> entries,
        CancellationToken cancellationToken)
    {
        // Up to 500 recent imports are reduced to authoritative GSTR-2B versions, then to this
        // year, this exact period and the three lifecycle movement types; ordinary claim imports
        // are ignored here.
        var imports = ReturnImportVersionSelector.SelectAuthoritative(await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken), ImportType.Gstr2B)
            .Where(x => x.FinancialYearId == financialYearId
                && x.ReturnPeriod == returnPeriod
                && (x.ReturnMovementType == ReturnMovementType.Reversal
                    || x.ReturnMovementType == ReturnMovementType.PermanentReversal
                    || x.ReturnMovementType == ReturnMovementType.Reclaim))
            .ToList();

        // Running totals and row counts that become the LifecyclePostingResult.
        var temporaryReversalPosted = 0m;
        var permanentReversalPosted = 0m;
        var reclaimPosted = 0m;
        var openingReversalEvidencePosted = 0m;
        var unmatchedRows = 0;
        var reclaimPendingPriorReversalRows = 0;
        var openingReversalEvidenceRows = 0;
        foreach (var import in imports)
        {
            // Details are loaded per import to reach batches and staging rows; only Valid rows are
            // posted, and a missing import yields an empty row list.
            var fullImport = await _importHistoryRepository.GetDetailsAsync(import.Id, cancellationToken);
            var rows = fullImport?.Batches.SelectMany(x => x.StagingRows).Where(x => x.Status == ImportRowStatus.Valid).ToList() ?? new List<ImportStagingRow>();
            // Staging row ids already recorded in claim history for this import are skipped.
            // postedCount starts from them, so an import fully posted earlier can still reach
            // Posted on a rerun.
            var postedRows = _claimHistoryRepository.Query()
                .Where(x => x.SourceImportHistoryId == import.Id && x.SourceImportStagingRowId != null)
                .Select(x => x.SourceImportStagingRowId!.Value)
                .ToHashSet();
            var postedCount = postedRows.Count;
            foreach (var row in rows.Where(x => !postedRows.Contains(x.Id)))
            {
                // MappedDataJson holds column-to-text pairs; a JSON null becomes an empty
                // dictionary, so every lookup below falls back to blank or zero.
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(row.MappedDataJson) ?? new Dictionary<string, string>();
                var gstin = GetMappedText(values, "GSTIN", "SupplierGSTIN");
                var invoiceNumber = GetMappedText(values, "InvoiceNumber", "Invoice Number");
                // A row without an invoice number cannot be matched and counts as unmatched; a
                // blank GSTIN is still compared after normalization.
                if (string.IsNullOrWhiteSpace(invoiceNumber)) { unmatchedRows++; continue; }

                // Only the first ledger entry whose normalized GSTIN and invoice number both match
                // is used.
                var entry = entries.FirstOrDefault(x => NormalizeClaimKey(x.SupplierGSTIN) == NormalizeClaimKey(gstin)
                    && NormalizeClaimKey(x.InvoiceNumber) == NormalizeClaimKey(invoiceNumber));
                if (entry == null) { unmatchedRows++; continue; }

                var cgst = GetMappedAmount(values, "ItcCGST", "CGST");
                var sgst = GetMappedAmount(values, "ItcSGST", "SGST");
                var igst = GetMappedAmount(values, "ItcIGST", "IGST");
                var cess = GetMappedAmount(values, "ItcCess", "Cess");
                // ClaimedTotal wins when positive; otherwise the four tax heads are summed. A row
                // still at zero is skipped without being counted anywhere, and not counting it as
                // posted leaves the import Failed.
                var requested = GetMappedAmount(values, "ClaimedTotal");
                if (requested <= 0) requested = cgst + sgst + igst + cess;
                if (requested <= 0) continue;

                var actionType = import.ReturnMovementType switch
                {
                    ReturnMovementType.Reclaim => "Reclaim",
                    ReturnMovementType.PermanentReversal => "PermanentReversal",
                    _ => "Reversal"
                };
                // Reclaim may take back what remains reversed, or the total less prior reclaims if
                // nothing was reversed yet. A reversal may take claimed minus net reversed, e.g.
                // claimed 1000, reversed 300, reclaimed 100 gives 800.
                var available = import.ReturnMovementType == ReturnMovementType.Reclaim
                    ? (entry.ReversedAmount > 0 ? entry.ReversedAmount - entry.ReclaimedAmount : entry.TotalItc - entry.ReclaimedAmount)
                    : entry.ClaimedAmount - entry.ReversedAmount + entry.ReclaimedAmount;
                // Negative availability is clamped to zero, and the posted amount never exceeds
                // the requested one.
                var amount = Math.Min(requested, Math.Max(available, 0));
                // With nothing available, reclaim rows are counted as waiting for a prior reversal
                // and reversal rows as unmatched.
                if (amount <= 0) { if (import.ReturnMovementType == ReturnMovementType.Reclaim) reclaimPendingPriorReversalRows++; else unmatchedRows++; continue; }

                // Tax heads are scaled by the posted share, e.g. requested 1000, amount 600, CGST
                // 500 gives 300. Each head is rounded separately, so the heads may not add up
                // exactly to Amount.
                var ratio = requested > 0 ? amount / requested : 0;
                // SourceImportStagingRowId on this record is what marks the row as posted for the
                // skip check above.
                await _claimHistoryRepository.AddAsync(new ItcClaimHistory
                {
                    ItcLedgerEntryId = entry.Id,
                    ActionType = actionType,
                    ActionDate = DateTime.UtcNow,
                    ReturnPeriod = returnPeriod,
                    Amount = amount,
                    CgstAmount = Math.Round(cgst * ratio, 2),
                    SgstAmount = Math.Round(sgst * ratio, 2),
                    IgstAmount = Math.Round(igst * ratio, 2),
                    CessAmount = Math.Round(cess * ratio, 2),
                    Reason = import.ReturnMovementType == ReturnMovementType.Reclaim ? "Invoice-wise reclaim of an earlier temporary reversal." : import.ReturnMovementType == ReturnMovementType.PermanentReversal ? "Invoice-wise non-reclaimable reversal." : "Invoice-wise temporary reclaimable reversal.",
                    Remarks = $"Source import {import.Id}; source row {row.Id}.",
                    SourceImportHistoryId = import.Id,
                    SourceImportStagingRowId = row.Id,
                    SectionCode = import.ReturnMovementType == ReturnMovementType.Reclaim ? "4A(5)/4D(1)" : import.ReturnMovementType == ReturnMovementType.PermanentReversal ? "4B(1)" : "4B(2)"
                }, cancellationToken);

                if (import.ReturnMovementType == ReturnMovementType.Reclaim)
                {
                    // Amount can exceed the remaining reversal only when no reversal was recorded
                    // (ReversedAmount not positive), because otherwise availability already equals
                    // that remainder.
                    var remainingReversal = entry.ReversedAmount - entry.ReclaimedAmount;
                    if (remainingReversal < amount)
                    {
                        // An opening reclaim schedule can itself supply the source-period reversal being reclaimed.
                        var openingEvidenceAmount = amount - Math.Max(remainingReversal, 0m);
                        var openingEvidenceRatio = requested > 0 ? openingEvidenceAmount / requested : 0;
                        // This record has no staging row id, so it never counts toward posted
                        // rows.
                        await _claimHistoryRepository.AddAsync(new ItcClaimHistory
                        {
                            ItcLedgerEntryId = entry.Id,
                            ActionType = "OpeningReversalEvidence",
                            ActionDate = DateTime.UtcNow,
                            ReturnPeriod = GetMappedText(values, "OriginalReversalPeriod", "ReversalPeriod", "OriginalPeriod") is { Length: > 0 } originalPeriod ? originalPeriod : "OPENING",
                            Amount = openingEvidenceAmount,
                            CgstAmount = Math.Round(cgst * openingEvidenceRatio, 2),
                            SgstAmount = Math.Round(sgst * openingEvidenceRatio, 2),
                            IgstAmount = Math.Round(igst * openingEvidenceRatio, 2),
                            CessAmount = Math.Round(cess * openingEvidenceRatio, 2),
                            Reason = "Opening temporary-reversal evidence supplied by an invoice-wise reclaim schedule.",
                            Remarks = $"Reclaim source import {import.Id}; source row {row.Id}. Original reversal period requires review when not supplied.",
                            SourceImportHistoryId = import.Id,
                            SectionCode = "OpeningReversalEvidence"
                        }, cancellationToken);
                        // Raising ReversedAmount first keeps the reclaimed amount from exceeding
                        // the recorded reversal after the next step.
                        entry.ReversedAmount += openingEvidenceAmount;
                        openingReversalEvidencePosted += openingEvidenceAmount;
                        openingReversalEvidenceRows++;
                    }
                    // The reclaim also sets the entry back to Claimed and records the reclaim
                    // period.
                    entry.ReclaimedAmount += amount;
                    entry.ReclaimPeriod = returnPeriod;
                    entry.Status = ItcStatus.Claimed;
                    reclaimPosted += amount;
                }
                else
                {
                    // Temporary and permanent reversals change the entry the same way and differ
                    // only in which total they add to.
                    entry.ReversedAmount += amount;
                    entry.ReversalPeriod = returnPeriod;
                    entry.Status = ItcStatus.Reversed;
                    if (import.ReturnMovementType == ReturnMovementType.PermanentReversal) permanentReversalPosted += amount; else temporaryReversalPosted += amount;
                }
                // Balance is recomputed from the updated amounts before the entry is persisted.
                entry.BalanceItc = CalculateLifecycleBalance(entry);
                await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
                // Only rows that produced a movement count; the import becomes Posted only when
                // this reaches the valid row count, else Failed, including when it has no valid
                // rows.
                postedCount++;
            }

            import.PostingStatus = postedCount == 0
                ? ReturnPostingStatus.Failed
                : postedCount >= rows.Count
                    ? ReturnPostingStatus.Posted
                    : ReturnPostingStatus.Failed;
            await _importHistoryRepository.UpdateAsync(import, cancellationToken);
        }
        // All history rows, ledger updates and import statuses are saved together; nothing is
        // saved when no import qualified.
        if (imports.Count > 0) await _unitOfWork.SaveChangesAsync(cancellationToken);
        return new LifecyclePostingResult(
            temporaryReversalPosted,
            permanentReversalPosted,
            reclaimPosted,
            unmatchedRows,
            reclaimPendingPriorReversalRows,
            openingReversalEvidencePosted,
            openingReversalEvidenceRows);
    }

    /// <summary>
    /// Returns the trimmed value of the first key whose value is not blank, trying keys in the
    /// order given; otherwise an empty string.
    /// </summary>
    private static string GetMappedText(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }

    private static decimal GetMappedAmount(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        var text = GetMappedText(values, keys);
        // Invariant culture is tried first, then the current culture; NumberStyles.Any accepts
        // currency symbols, group separators and parenthesised negatives. Unparseable or blank
        // text yields zero.
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) || decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ? parsed : 0m;
    }

    /// <summary>
    /// Returns filed claim detail rows of the authoritative claim imports, optionally for one
    /// period, each with a match status recomputed against the current ledger.
    /// </summary>
    public async Task<IReadOnlyList<FiledItcClaimDetailDto>> GetFiledClaimDetailsAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var activeClaimImportIds = await GetAuthoritativeFiledClaimImportIdsAsync(companyId, financialYearId, returnPeriod, cancellationToken);

        // Every period of the active imports is checked, not only the requested one, and rows are
        // materialized for any period lacking them.
        if (activeClaimImportIds.Count > 0)
        {
            var materializedPeriods = (await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken))
                .Where(x => activeClaimImportIds.Contains(x.Id))
                .Select(x => x.ReturnPeriod)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var period in materializedPeriods)
            {
                var selectedMaterializedRows = _claimDetailRepository.Query()
                    .Where(x => x.CompanyId == companyId
                        && x.FinancialYearId == financialYearId
                        && x.ReturnPeriod == period
                        && activeClaimImportIds.Contains(x.ImportHistoryId)
                    );
                // Any() runs the query, so materialization happens only when no stored rows link
                // to an active import for that period.
                if (!selectedMaterializedRows.Any()) await MaterializeClaimDetailsFromLatestImportAsync(companyId, financialYearId, period, cancellationToken);
            }
        }

        // Rows must belong to an active import; with no active imports the result is empty.
        var query = _claimDetailRepository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && activeClaimImportIds.Contains(x.ImportHistoryId));

        // A blank period returns rows for the whole financial year.
        if (!string.IsNullOrWhiteSpace(returnPeriod))
        {
            query = query.Where(x => x.ReturnPeriod == returnPeriod);
        }

        var details = query
            .OrderByDescending(x => x.ReturnPeriod)
            .ThenBy(x => x.SupplierGstin)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();

        var ledgerEntries = await _itcLedgerRepository.GetByCompanyAsync(companyId, financialYearId, cancellationToken);
        // Duplicates are found within the returned rows only, so a period filter can hide a
        // duplicate in another period.
        var duplicateKeys = details
            .GroupBy(x => NormalizeClaimKey(x.SupplierGstin) + "|" + NormalizeClaimKey(x.InvoiceNumber))
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return details
            .Select(x => BuildFiledClaimDetailDto(x, ledgerEntries, duplicateKeys))
            .ToList();
    }

    /// <summary>
    /// Builds the display DTO for one claim row; the stored status and reason are the defaults that
    /// the checks below may replace.
    /// </summary>
    private static FiledItcClaimDetailDto BuildFiledClaimDetailDto(
        Gstr3bClaimDetail detail,
        IReadOnlyList<ItcLedgerEntry> ledgerEntries,
        ISet<string> duplicateKeys)
    {
        var key = NormalizeClaimKey(detail.SupplierGstin) + "|" + NormalizeClaimKey(detail.InvoiceNumber);
        var matches = FindFiledClaimLedgerMatches(ledgerEntries, detail);
        var matchStatus = detail.MatchStatus;
        var matchReason = detail.MatchReason ?? string.Empty;
        var reconciliationStatus = "Not in Software";
        var ledgerStatus = "Missing from ITC ledger";
        var softwareTotalItc = 0m;

        // Precedence is duplicate, then no ledger match, then several matches, then one match.
        // Duplicate rows and rows missing in books keep "Not in Software".
        if (duplicateKeys.Contains(key))
        {
            matchStatus = FiledItcClaimMatchStatus.DuplicateClaim;
            matchReason = "Duplicate claim rows exist in the filed GSTR-3B claim sheet for the same GSTIN and invoice number.";
            ledgerStatus = "Duplicate filed claim";
        }
        else if (matches.Count == 0)
        {
            matchStatus = FiledItcClaimMatchStatus.MissingInBooks;
            matchReason = "Claimed in filed GSTR-3B sheet, but the invoice is not available in the software ITC ledger/books. Import the purchase invoice and generate ITC ledger, or review this as an excess/manual claim.";
        }
        else if (matches.Count > 1)
        {
            matchStatus = FiledItcClaimMatchStatus.ManualReview;
            matchReason = "More than one software ITC ledger invoice matches this filed GSTR-3B claim row.";
            reconciliationStatus = "Multiple Matches";
            ledgerStatus = "Manual review";
            softwareTotalItc = matches.Sum(x => x.TotalItc);
        }
        else
        {
            var match = matches[0];
            reconciliationStatus = match.ReconciliationStatus;
            ledgerStatus = match.Status.ToString();
            softwareTotalItc = match.TotalItc;

            // Zero allocation, no balance left and a claim above that balance means manual review.
            if (detail.AllocatedAmount <= 0 && detail.ClaimedTotal > match.BalanceItc && match.BalanceItc <= 0)
            {
                matchStatus = FiledItcClaimMatchStatus.ManualReview;
                matchReason = "Invoice exists in software, but has no available ITC balance for this filed claim.";
            }
            else if (detail.AllocatedAmount > 0 && detail.AllocatedAmount < detail.ClaimedTotal)
            {
                matchStatus = FiledItcClaimMatchStatus.AmountExceeded;
                matchReason = "Filed GSTR-3B claim exceeds the available software ITC balance.";
            }
            else if (detail.AllocatedAmount > 0)
            {
                // Equal amounts are Matched; PartiallyMatched here means allocation exceeds the
                // claim, since smaller allocations were handled above.
                matchStatus = detail.AllocatedAmount == detail.ClaimedTotal ? FiledItcClaimMatchStatus.Matched : FiledItcClaimMatchStatus.PartiallyMatched;
                if (string.IsNullOrWhiteSpace(matchReason)) matchReason = "Filed claim matched and allocated to the software ITC ledger.";
            }
            else if (detail.ClaimedTotal > softwareTotalItc)
            {
                matchStatus = FiledItcClaimMatchStatus.AmountExceeded;
                matchReason = "Filed GSTR-3B claim amount is higher than software ledger ITC for this invoice.";
            }
            else if (string.IsNullOrWhiteSpace(matchReason))
            {
                matchStatus = FiledItcClaimMatchStatus.Pending;
                matchReason = "Invoice exists in software. Run Match Filed 3B Claims to allocate this claim.";
            }
        }

        // The last value is claimed minus allocated and is negative when allocation exceeds the
        // claim.
        return new FiledItcClaimDetailDto(
            detail.Id,
            detail.ReturnPeriod,
            detail.SupplierGstin,
            detail.SupplierName,
            detail.InvoiceNumber,
            detail.InvoiceDate,
            detail.ClaimedTotal,
            detail.AllocatedAmount,
            matchStatus.ToString(),
            reconciliationStatus,
            matchReason,
            ledgerStatus,
            softwareTotalItc,
            detail.ClaimedTotal - detail.AllocatedAmount);
    }
}

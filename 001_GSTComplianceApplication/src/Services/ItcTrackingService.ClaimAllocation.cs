/*
 * Posts input tax credit claims against ledger entries, either one manual claim at a time or in
 * bulk from imported, filed GSTR-3B invoice rows. Both paths check the ITC:Manage permission and
 * the period lock first. They then record an ItcClaimHistory row, raise the entry's ClaimedAmount,
 * recompute its balance and status, and save through the unit of work. The bulk path sorts each
 * imported row into a match status, allocates only rows that map to exactly one ledger entry, and
 * marks the source import batches as posted, all in one transaction. After the commit it posts
 * lifecycle movements and returns the counts from both stages.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using System.Linq;

namespace GSTCompliance.Application.Services
{
    public partial class ItcTrackingService : IItcTrackingService
    {
        /// <summary>
        /// Records a manual claim against one ledger entry. Validation throws before anything is
        /// written, so a rejected claim leaves the entry unchanged.
        /// </summary>
        public async System.Threading.Tasks.Task ClaimItcAsync(System.Guid ledgerEntryId, decimal amount, string returnPeriod, string? remarks = null, System.Threading.CancellationToken cancellationToken = default)
        {
            Permissions.Demand(_currentUser, "ITC:Manage");
            var entry = await _itcLedgerRepository.GetByIdAsync(ledgerEntryId, cancellationToken)
                ?? throw new System.InvalidOperationException($"ITC ledger entry {ledgerEntryId} not found.");
            _periodLock.EnsureUnlocked(entry.CompanyId, entry.FinancialYearId, returnPeriod, "Posting an ITC claim");
            if (amount <= 0) throw new System.ArgumentException("Claim amount must be positive.", nameof(amount));
            // The balance check runs before the expiry check, so an expired entry with too little
            // balance reports the balance error.
            if (amount > entry.BalanceItc)
                throw new System.InvalidOperationException($"Claim amount ₹{amount:N2} exceeds available balance ₹{entry.BalanceItc:N2}.");
            if (entry.IsExpired || entry.Status == ItcStatus.Expired)
                throw new System.InvalidOperationException("Cannot claim expired ITC.");

            // Splits the claim across tax heads in proportion to the entry's total. For example,
            // with TotalItc 1000, CGST 90 and a claim of 500, the proportion is 0.5 and CgstAmount
            // is 45. When TotalItc is 0, every head is 0 while Amount keeps the full claim.
            var proportion = entry.TotalItc > 0 ? amount / entry.TotalItc : 0m;

            var claim = new ItcClaimHistory
            {
                ItcLedgerEntryId = entry.Id,
                ActionType = "Claim",
                ActionDate = System.DateTime.UtcNow,
                ReturnPeriod = returnPeriod,
                Amount = amount,
                CgstAmount = System.Math.Round(entry.CGST * proportion, 2),
                SgstAmount = System.Math.Round(entry.SGST * proportion, 2),
                IgstAmount = System.Math.Round(entry.IGST * proportion, 2),
                CessAmount = System.Math.Round(entry.Cess * proportion, 2),
                Remarks = remarks
            };

            entry.ClaimedAmount += amount;
            entry.BalanceItc = CalculateLifecycleBalance(entry);
            entry.ClaimPeriod = returnPeriod;
            // A balance at or below zero marks the entry fully Claimed. ClaimPeriod is overwritten
            // with the latest period on each claim.
            entry.Status = entry.BalanceItc <= 0 ? ItcStatus.Claimed : ItcStatus.PartiallyClaimed;

            await _claimHistoryRepository.AddAsync(claim, cancellationToken);
            await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
            // One SaveChangesAsync call covers both the new history row and the updated entry.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Allocates filed claim rows for one company, year and MMYYYY period to ledger entries,
        /// and reports filed, previously allocated, newly allocated and unallocated totals along
        /// with the lifecycle results.
        /// </summary>
        public async System.Threading.Tasks.Task<ItcFiledClaimAllocationResult> AllocateFiledGstr3bClaimsAsync(
            System.Guid companyId,
            System.Guid financialYearId,
            string returnPeriod,
            System.Threading.CancellationToken cancellationToken = default)
        {
            Permissions.Demand(_currentUser, "ITC:Manage");
            _periodLock.EnsureUnlocked(companyId, financialYearId, returnPeriod, "Allocating filed GSTR-3B claims");
            if (string.IsNullOrWhiteSpace(returnPeriod) ||
                !System.DateTime.TryParseExact(returnPeriod, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                throw new System.ArgumentException("Return period must use MMYYYY format.", nameof(returnPeriod));

            var entries = await _itcLedgerRepository.GetByCompanyAsync(companyId, financialYearId, cancellationToken);
            var activeClaimImportIds = await GetAuthoritativeFiledClaimImportIdsAsync(companyId, financialYearId, returnPeriod, cancellationToken);
            var claimDetails = _claimDetailRepository.Query()
                .Where(x => x.CompanyId == companyId
                    && x.FinancialYearId == financialYearId
                    && x.ReturnPeriod == returnPeriod
                    && activeClaimImportIds.Contains(x.ImportHistoryId))
                .ToList();
            // If the authoritative imports yield no rows, it falls back to rows produced by
            // MaterializeClaimDetailsFromLatestImportAsync. Only when both are empty does the call
            // fail.
            if (claimDetails.Count == 0)
            {
                claimDetails = await MaterializeClaimDetailsFromLatestImportAsync(
                    companyId,
                    financialYearId,
                    returnPeriod,
                    cancellationToken);
            }

            if (claimDetails.Count == 0)
                throw new System.InvalidOperationException("No invoice-wise GSTR-3B claim rows exist for " + returnPeriod + ".");

            var allocated = 0m;
            var invoiceCount = 0;
            var missingInBooks = 0;
            var duplicateCount = 0;
            var manualReviewCount = 0;
            // Both sums cover all rows, including ones allocated in earlier runs. The loop below
            // only touches rows whose AllocatedAmount is still 0, so a rerun skips rows that were
            // already allocated.
            var previouslyAllocated = claimDetails.Sum(x => x.AllocatedAmount);
            var filedItc = claimDetails.Sum(x => x.ClaimedTotal);

            // Rows are grouped by supplier GSTIN and invoice number, trimmed and upper-cased. "
            // x1" with "inv-7 " and "X1" with "INV-7" give the same key "X1|INV-7", so every row
            // in such a group is flagged as a duplicate and none of them is allocated.
            var duplicateKeys = claimDetails
                .GroupBy(x => x.SupplierGstin.Trim().ToUpperInvariant() + "|" + x.InvoiceNumber.Trim().ToUpperInvariant())
                .Where(x => x.Count() > 1)
                .Select(x => x.Key)
                .ToHashSet();

            // Row updates, history inserts, ledger updates and batch status changes commit
            // together. Any exception rolls all of them back and rethrows.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var detail in claimDetails.Where(x => x.AllocatedAmount == 0m))
                {
                    var key = detail.SupplierGstin.Trim().ToUpperInvariant() + "|" + detail.InvoiceNumber.Trim().ToUpperInvariant();
                    if (duplicateKeys.Contains(key))
                    {
                        detail.MatchStatus = FiledItcClaimMatchStatus.DuplicateClaim;
                        detail.MatchReason = "Duplicate invoice claim rows exist in the imported filed claim register.";
                        detail.ProcessedOn = System.DateTime.UtcNow;
                        await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                        duplicateCount++;
                        continue;
                    }

                    // Rows with zero matches or several matches are only flagged. Allocation needs
                    // exactly one ledger entry.
                    var matches = FindFiledClaimLedgerMatches(entries, detail);
                    if (matches.Count == 0)
                    {
                        detail.MatchStatus = FiledItcClaimMatchStatus.MissingInBooks;
                        detail.MatchReason = "Claimed invoice was not found in the ITC ledger/books.";
                        detail.ProcessedOn = System.DateTime.UtcNow;
                        await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                        missingInBooks++;
                        continue;
                    }

                    if (matches.Count > 1)
                    {
                        detail.MatchStatus = FiledItcClaimMatchStatus.ManualReview;
                        detail.MatchReason = "More than one book invoice matched this filed claim row.";
                        detail.ProcessedOn = System.DateTime.UtcNow;
                        await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                        manualReviewCount++;
                        continue;
                    }

                    var entry = matches[0];
                    var warningSuffix = "";
                    // Blocked, restricted or expired entries are still allocated. Their state is
                    // only appended to the reason text as a warning.
                    if (entry.Eligibility == ItcEligibility.Blocked || entry.Eligibility == ItcEligibility.Restricted || entry.IsExpired || entry.Status == ItcStatus.Expired)
                    {
                        warningSuffix = $" (Warning: Ledger eligibility/status is {entry.Eligibility}/{entry.Status})";
                    }

                    // Caps the allocation at the entry's remaining balance. Because the same
                    // entries list is used for every row, a balance lowered by one row is what
                    // later rows matching that entry will see.
                    var amount = System.Math.Min(detail.ClaimedTotal, entry.BalanceItc);
                    if (amount <= 0m)
                    {
                        detail.MatchStatus = FiledItcClaimMatchStatus.ManualReview;
                        detail.MatchReason = "Invoice has no available ITC balance for this imported claim." + warningSuffix;
                        detail.ItcLedgerEntryId = entry.Id;
                        detail.PurchaseInvoiceId = entry.PurchaseInvoiceId;
                        detail.ProcessedOn = System.DateTime.UtcNow;
                        await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                        manualReviewCount++;
                        continue;
                    }

                    var proportion = entry.TotalItc > 0 ? amount / entry.TotalItc : 0m;
                    // When the filed row gives a tax-head amount, it is scaled by claimedShare and
                    // capped at the ledger's amount for that head. Otherwise the ledger head is
                    // scaled by proportion. For example, with ClaimedTotal 1200, a balance of 800
                    // and ClaimedCgst 108, the share is 2/3, so CgstAmount is 72 unless entry.CGST
                    // is lower.
                    var claimedShare = detail.ClaimedTotal > 0 ? amount / detail.ClaimedTotal : 0m;
                    await _claimHistoryRepository.AddAsync(new ItcClaimHistory
                    {
                        ItcLedgerEntryId = entry.Id,
                        ActionType = "Claim",
                        ActionDate = System.DateTime.UtcNow,
                        ReturnPeriod = returnPeriod,
                        Amount = amount,
                        CgstAmount = detail.ClaimedCgst > 0 ? System.Math.Min(System.Math.Round(detail.ClaimedCgst * claimedShare, 2), entry.CGST) : System.Math.Round(entry.CGST * proportion, 2),
                        SgstAmount = detail.ClaimedSgst > 0 ? System.Math.Min(System.Math.Round(detail.ClaimedSgst * claimedShare, 2), entry.SGST) : System.Math.Round(entry.SGST * proportion, 2),
                        IgstAmount = detail.ClaimedIgst > 0 ? System.Math.Min(System.Math.Round(detail.ClaimedIgst * claimedShare, 2), entry.IGST) : System.Math.Round(entry.IGST * proportion, 2),
                        CessAmount = detail.ClaimedCess > 0 ? System.Math.Min(System.Math.Round(detail.ClaimedCess * claimedShare, 2), entry.Cess) : System.Math.Round(entry.Cess * proportion, 2),
                        Reason = "Invoice matched to imported filed GSTR-3B claim register" + warningSuffix,
                        Remarks = $"Source import {detail.ImportHistoryId}; source row {detail.ImportStagingRowId}.",
                        SourceImportHistoryId = detail.ImportHistoryId,
                        SourceImportStagingRowId = detail.ImportStagingRowId,
                        SectionCode = "4A"
                    }, cancellationToken);

                    entry.ClaimedAmount += amount;
                    entry.BalanceItc = CalculateLifecycleBalance(entry);
                    entry.ClaimPeriod = returnPeriod;
                    entry.Status = entry.BalanceItc <= 0 ? ItcStatus.Claimed : ItcStatus.PartiallyClaimed;
                    await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
                    detail.PurchaseInvoiceId = entry.PurchaseInvoiceId;
                    detail.ItcLedgerEntryId = entry.Id;
                    detail.AllocatedAmount = amount;
                    // A capped allocation gives PartiallyMatched. A full allocation gives
                    // ExcessInBooks when the entry's reconciliation status contains "Partial",
                    // ignoring case, and Matched otherwise.
                    detail.MatchStatus = amount < detail.ClaimedTotal
                        ? FiledItcClaimMatchStatus.PartiallyMatched
                        : entry.ReconciliationStatus.Contains("Partial", System.StringComparison.OrdinalIgnoreCase)
                            ? FiledItcClaimMatchStatus.ExcessInBooks
                            : FiledItcClaimMatchStatus.Matched;
                    detail.MatchReason = (amount < detail.ClaimedTotal ? "Filed claim exceeds the available invoice ITC balance."
                                                                       : "Matched to books. Reconciliation status: " + entry.ReconciliationStatus + ".") + warningSuffix;
                    detail.ProcessedOn = System.DateTime.UtcNow;
                    await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                    allocated += amount;
                    invoiceCount++;
                }

                // Calls GetRecentAsync with a limit of 500. It then keeps the authoritative claim
                // imports, plus claim-register imports for this year and period that have no
                // failed records and are Posted or PartialSuccess.
                var importBatches = (await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken))
                    .Where(x => activeClaimImportIds.Contains(x.Id) || (
                        x.ImportType == GSTCompliance.Domain.Enums.ImportType.Gstr3BItcClaimRegister &&
                        x.FinancialYearId == financialYearId &&
                        x.ReturnPeriod == returnPeriod &&
                        x.RecordsFailed == 0 &&
                        (x.Status == GSTCompliance.Domain.Enums.ImportStatus.Posted || x.Status == GSTCompliance.Domain.Enums.ImportStatus.PartialSuccess)))
                    .ToList();
                foreach (var importBatch in importBatches)
                {
                    // Every selected batch gets PostingStatus Posted. Completed and PartialSuccess
                    // statuses are raised to Posted, and CompletedAt is set only when it is still
                    // empty.
                    importBatch.PostingStatus = ReturnPostingStatus.Posted;
                    if (importBatch.Status == GSTCompliance.Domain.Enums.ImportStatus.Completed ||
                        importBatch.Status == GSTCompliance.Domain.Enums.ImportStatus.PartialSuccess)
                    {
                        importBatch.Status = GSTCompliance.Domain.Enums.ImportStatus.Posted;
                    }
                    importBatch.CompletedAt ??= System.DateTime.UtcNow;
                    await _importHistoryRepository.UpdateAsync(importBatch, cancellationToken);
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }

            // Lifecycle movements run after the commit and outside the try block, so a failure
            // here does not undo the allocation just saved. They receive the entries as updated by
            // the loop.
            var lifecycle = await PostImportedLifecycleMovementsAsync(
                companyId,
                financialYearId,
                returnPeriod,
                entries,
                cancellationToken);

            return new ItcFiledClaimAllocationResult(
                filedItc,
                previouslyAllocated,
                allocated,
                System.Math.Max(filedItc - previouslyAllocated - allocated, 0m),
                invoiceCount,
                missingInBooks,
                duplicateCount,
                manualReviewCount,
                lifecycle.TemporaryReversalPosted,
                lifecycle.PermanentReversalPosted,
                lifecycle.ReclaimPosted,
                lifecycle.UnmatchedRows,
                lifecycle.ReclaimPendingPriorReversalRows,
                lifecycle.OpeningReversalEvidencePosted,
                lifecycle.OpeningReversalEvidenceRows);
        }
    }
}

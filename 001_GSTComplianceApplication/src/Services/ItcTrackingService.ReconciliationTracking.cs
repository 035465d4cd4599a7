/*
 * Turns reconciliation results for one company into ITC ledger entries. The public method checks
 * the "ITC:Manage" permission, runs reconciliation with the default amount tolerance and hands the
 * rows to a private step. That step looks up existing non-deleted ledger entries by a canonical
 * ledger key and purchase invoices by a canonical purchase key. A row whose key matches an entry
 * overwrites it; otherwise a new entry is created and registered under its key, so a later row
 * with the same key updates it instead of adding another. All writes, the duplicate merge and the
 * save run in one unit-of-work transaction, which is rolled back and rethrown on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GSTCompliance.Application.Common.Exceptions;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Shared.Constants;
using GSTCompliance.Domain.Interfaces;

namespace GSTCompliance.Application.Services
{
    public partial class ItcTrackingService : IItcTrackingService
    {
        public async Task<int> ReconcileAndTrackItcByCompanyAsync(
            ReconciliationScope scope,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Checked before any reconciliation or ledger work starts.
            Permissions.Demand(_currentUser, "ITC:Manage");

            progress?.Report("Running reconciliation to generate ITC ledger...");
            var reconciliationRows = await _reconciliationService.ReconcileAsync(
                scope,
                DomainConstants.DefaultAmountTolerance,
                cancellationToken);

            // The result is the number of entries created; updated entries are not counted in it.
            return await TrackReconciliationRowsAsync(scope, reconciliationRows, progress, cancellationToken);
        }

        /// <summary>
        /// Creates or updates one ledger entry per reconciliation row, then merges duplicates, all
        /// in one transaction. Returns the number of entries created. Updated and created entries
        /// are also added to the optional collections.
        /// </summary>
        private async Task<int> TrackReconciliationRowsAsync(
            ReconciliationScope scope,
            IReadOnlyList<ReconciliationRowDto> reconciliationRows,
            IProgress<string>? progress,
            CancellationToken cancellationToken,
            ICollection<ItcLedgerEntry>? updatedEntries = null,
            ICollection<ItcLedgerEntry>? createdEntries = null)
        {
            progress?.Report($"Processing {reconciliationRows.Count} reconciliation rows...");
            progress?.Report("Loading existing ledger entries to prevent duplicates...");

            // Soft-deleted entries are filtered out here, so a row can never match them and a new
            // entry is created instead.
            var existingLedgerEntries = (await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken))
                .Where(e => !e.IsDeleted)
                .ToList();

            // Keys compare case-insensitively. When several existing entries share a key, only the
            // first one read is kept, and blank keys are skipped entirely.
            var existingLedgerByCanonicalKey = new Dictionary<string, ItcLedgerEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var existingEntry in existingLedgerEntries)
            {
                var canonicalKey = BuildLedgerCanonicalKey(existingEntry);
                if (!string.IsNullOrWhiteSpace(canonicalKey) && !existingLedgerByCanonicalKey.ContainsKey(canonicalKey))
                {
                    existingLedgerByCanonicalKey[canonicalKey] = existingEntry;
                }
            }

            // All purchase invoices of the company are loaded, with the three filter arguments
            // left null.
            var purchaseInvoices = await _purchaseRepository.SearchInvoicesAsync(
                scope.CompanyId,
                null,
                null,
                null,
                cancellationToken);
            // Invoices are grouped by canonical key, blank keys are dropped, and each key keeps
            // its latest invoice. For example, two invoices with one key dated 1 April and 5 April
            // map to the 5 April one.
            var invoicesByCanonicalKey = purchaseInvoices
                .Where(x => !x.IsDeleted)
                .GroupBy(BuildPurchaseCanonicalKey)
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .ToDictionary(
                    x => x.Key,
                    x => x.OrderByDescending(i => i.InvoiceDate).First());

            var createdCount = 0;
            var updatedCount = 0;

            // The transaction starts only after both lookups are built, so it covers just the
            // writes, the merge and the save.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var row in reconciliationRows)
                {
                    // For each text field the books value wins and the GST value is the fallback
                    // when the books value is blank.
                    var supplierGstin = !string.IsNullOrWhiteSpace(row.BookSupplierGSTIN)
                        ? row.BookSupplierGSTIN
                        : row.GstSupplierGSTIN;
                    var invoiceNumber = !string.IsNullOrWhiteSpace(row.BookInvoiceNumber)
                        ? row.BookInvoiceNumber
                        : row.GstInvoiceNumber;
                    var supplierName = !string.IsNullOrWhiteSpace(row.BookSupplierName)
                        ? row.BookSupplierName
                        : row.GstSupplierName;
                    // DateTime.MinValue marks a row with neither a books nor a GST invoice date.
                    var invoiceDate = row.BookInvoiceDate ?? row.GstInvoiceDate ?? DateTime.MinValue;

                    // Rows with no invoice number or no date are skipped and counted neither as
                    // created nor as updated.
                    if (string.IsNullOrWhiteSpace(invoiceNumber) || invoiceDate == DateTime.MinValue)
                    {
                        continue;
                    }

                    var canonicalKey = BuildReconciliationBookCanonicalKey(row);
                    // A purchase invoice is matched only when the row has a books date and its
                    // books key is found in the invoice lookup.
                    var matchedInvoice = row.BookInvoiceDate.HasValue &&
                                         !string.IsNullOrWhiteSpace(canonicalKey) &&
                                         invoicesByCanonicalKey.TryGetValue(canonicalKey, out var foundInvoice)
                        ? foundInvoice
                        : null;

                    // The entry is treated as reverse charge if any source flags RCM, or if any
                    // source has supply category SEZ or ImportGoods.
                    var isRcmForEntry = row.GstIsRcm || row.BookIsRcm || matchedInvoice?.IsRcm == true ||
                                        row.GstSupplyCategory == SupplyCategory.SEZ ||
                                        row.BookSupplyCategory == SupplyCategory.SEZ ||
                                        matchedInvoice?.SupplyCategory == SupplyCategory.SEZ ||
                                        row.GstSupplyCategory == SupplyCategory.ImportGoods ||
                                        row.BookSupplyCategory == SupplyCategory.ImportGoods ||
                                        matchedInvoice?.SupplyCategory == SupplyCategory.ImportGoods;
                    var resolvedSupplyCategory = ResolveSupplyCategory(row, matchedInvoice, isRcmForEntry);
                    // When the row has a GST date, GST values are used as they stand, even when
                    // null. Otherwise the matched invoice is used, then the books value.
                    var documentCategory = row.GstInvoiceDate.HasValue
                        ? row.GstDocumentCategory
                        : matchedInvoice?.DocumentCategory ?? row.BookDocumentCategory;
                    var portCode = row.GstInvoiceDate.HasValue ? row.GstPortCode : matchedInvoice?.PortCode ?? row.BookPortCode;
                    var billOfEntryNumber = row.GstInvoiceDate.HasValue ? row.GstBillOfEntryNumber : matchedInvoice?.BillOfEntryNumber ?? row.BookBillOfEntryNumber;
                    var billOfEntryDate = row.GstInvoiceDate.HasValue ? row.GstBillOfEntryDate : matchedInvoice?.BillOfEntryDate ?? row.BookBillOfEntryDate;
                    var parentInvoiceNumber = row.GstInvoiceDate.HasValue ? row.GstParentInvoiceNumber : matchedInvoice?.ParentInvoiceNumber ?? row.BookParentInvoiceNumber;
                    var parentInvoiceDate = row.GstInvoiceDate.HasValue ? row.GstParentInvoiceDate : matchedInvoice?.ParentInvoiceDate ?? row.BookParentInvoiceDate;
                    // Without a GST date there is no return period, so an empty string is stored.
                    var gstr2bReturnPeriod = row.GstInvoiceDate.HasValue ? row.GstReturnPeriod : string.Empty;

                    // A GST amount is used only when it is positive; zero or negative falls back
                    // to books. For example, GstCGST 0 and BookCGST 90 give 90.
                    var totalCGST = row.GstCGST > 0 ? row.GstCGST : row.BookCGST;
                    var totalSGST = row.GstSGST > 0 ? row.GstSGST : row.BookSGST;
                    var totalIGST = row.GstIGST > 0 ? row.GstIGST : row.BookIGST;
                    var totalCess = row.GstCess > 0 ? row.GstCess : row.BookCess;

                    // Credit notes are always stored negative, whatever sign the source had. For
                    // example, CGST 50 becomes -50.
                    if (documentCategory == DocumentCategory.CreditNote)
                    {
                        totalCGST = -Math.Abs(totalCGST);
                        totalSGST = -Math.Abs(totalSGST);
                        totalIGST = -Math.Abs(totalIGST);
                        totalCess = -Math.Abs(totalCess);
                    }

                    var totalItc = totalCGST + totalSGST + totalIGST + totalCess;

                    // Rows whose tax heads sum to zero produce no entry.
                    if (totalItc == 0)
                    {
                        continue;
                    }

                    // A throwaway entry carrying only the date and document category is enough for
                    // the policy to compute the expiry date.
                    var expiryDate = ItcLedgerAccountingPolicy.CalculateExpiryDate(new ItcLedgerEntry
                    {
                        InvoiceDate = invoiceDate,
                        DocumentCategory = documentCategory
                    });
                    // Eligibility depends on the match status, the reverse-charge flag and whether
                    // a purchase invoice was matched.
                    var eligibility = RcmReconciliationPolicy.ResolveEligibility(
                        row.MatchStatus,
                        isRcmForEntry,
                        matchedInvoice is not null);

                    // The key is built from the resolved values above, including the total ITC and
                    // the resolved supply category.
                    var canonicalLedgerKey = BuildLedgerCanonicalKey(
                        supplierGstin,
                        invoiceNumber,
                        invoiceDate,
                        totalItc,
                        resolvedSupplyCategory,
                        documentCategory,
                        portCode,
                        billOfEntryNumber,
                        billOfEntryDate);

                    // A row whose key comes out blank is skipped.
                    if (string.IsNullOrWhiteSpace(canonicalLedgerKey))
                    {
                        continue;
                    }

                    // Update path: fields are overwritten from this row, but claimed, reversed and
                    // reclaimed amounts and the GSTIN are left as stored.
                    if (existingLedgerByCanonicalKey.TryGetValue(canonicalLedgerKey, out var ledgerEntry))
                    {
                        ledgerEntry.SupplierName = supplierName;
                        ledgerEntry.InvoiceNumber = invoiceNumber;
                        ledgerEntry.InvoiceDate = invoiceDate;
                        ledgerEntry.InvoiceValue = row.GstInvoiceValue > 0 ? row.GstInvoiceValue : row.BookInvoiceValue;
                        ledgerEntry.TaxableValue = row.GstTaxableValue > 0 ? row.GstTaxableValue : row.BookTaxableValue;
                        ledgerEntry.CGST = totalCGST;
                        ledgerEntry.SGST = totalSGST;
                        ledgerEntry.IGST = totalIGST;
                        ledgerEntry.Cess = totalCess;
                        ledgerEntry.TotalItc = totalItc;
                        // Computed only after the new tax totals are set, because the policy reads
                        // them from the entry.
                        ledgerEntry.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(ledgerEntry);
                        ledgerEntry.ExpiryDate = expiryDate;
                        // Expiry is judged against the current UTC time at the moment this runs.
                        ledgerEntry.IsExpired = expiryDate.HasValue && expiryDate.Value < DateTime.UtcNow;
                        ledgerEntry.Eligibility = eligibility;
                        ledgerEntry.ReconciliationStatus = row.MatchStatus;
                        // Clears the soft-delete flag on the matched entry.
                        ledgerEntry.IsDeleted = false;
                        ledgerEntry.SupplyCategory = resolvedSupplyCategory;
                        ledgerEntry.DocumentCategory = documentCategory;
                        ledgerEntry.IsRcm = isRcmForEntry;
                        ledgerEntry.RcmType = isRcmForEntry ? "Reverse Charge" : "N/A";
                        ledgerEntry.PortCode = portCode;
                        ledgerEntry.BillOfEntryNumber = billOfEntryNumber;
                        ledgerEntry.BillOfEntryDate = billOfEntryDate;
                        ledgerEntry.ParentInvoiceNumber = parentInvoiceNumber;
                        ledgerEntry.ParentInvoiceDate = parentInvoiceDate;
                        ledgerEntry.ExceptionType = row.ExceptionType;
                        ledgerEntry.ReasonCode = row.ReasonCode;
                        ledgerEntry.Gstr2bReturnPeriod = gstr2bReturnPeriod;
                        // Without a matched invoice, the entry keeps its earlier purchase invoice
                        // link.
                        ledgerEntry.PurchaseInvoiceId = matchedInvoice?.Id ?? ledgerEntry.PurchaseInvoiceId;
                        // Resolved last, since the policy reads the fields assigned above.
                        ledgerEntry.Status = ItcLedgerAccountingPolicy.ResolveStatus(ledgerEntry);
                        await _itcLedgerRepository.UpdateAsync(ledgerEntry, cancellationToken);
                        updatedEntries?.Add(ledgerEntry);
                        updatedCount++;
                    }
                    else
                    {
                        // New entry: the GSTIN is trimmed and upper-cased, and the balance equals
                        // the total because nothing is claimed yet. Credit notes are always
                        // Available; other documents are Expired once their expiry date has
                        // passed. TaxPeriod is month then year, so 15 March 2024 gives "032024".
                        var newEntry = new ItcLedgerEntry
                        {
                            CompanyId = scope.CompanyId,
                            FinancialYearId = scope.FinancialYearId,
                            SupplierGSTIN = supplierGstin.Trim().ToUpperInvariant(),
                            SupplierName = supplierName,
                            InvoiceNumber = invoiceNumber,
                            InvoiceDate = invoiceDate,
                            InvoiceValue = row.GstInvoiceValue > 0 ? row.GstInvoiceValue : row.BookInvoiceValue,
                            TaxableValue = row.GstTaxableValue > 0 ? row.GstTaxableValue : row.BookTaxableValue,
                            CGST = totalCGST,
                            SGST = totalSGST,
                            IGST = totalIGST,
                            Cess = totalCess,
                            TotalItc = totalItc,
                            ClaimedAmount = 0,
                            ReversedAmount = 0,
                            ReclaimedAmount = 0,
                            BalanceItc = totalItc,
                            Status = documentCategory == DocumentCategory.CreditNote ? ItcStatus.Available :
                                     (expiryDate.HasValue && expiryDate.Value < DateTime.UtcNow) ? ItcStatus.Expired : ItcStatus.Available,
                            Eligibility = eligibility,
                            ReconciliationStatus = row.MatchStatus,
                            Gstr2bReturnPeriod = gstr2bReturnPeriod,
                            ExpiryDate = expiryDate,
                            IsExpired = expiryDate.HasValue && expiryDate.Value < DateTime.UtcNow,
                            SupplyCategory = resolvedSupplyCategory,
                            DocumentCategory = documentCategory,
                            IsRcm = isRcmForEntry,
                            RcmType = isRcmForEntry ? "Reverse Charge" : "N/A",
                            PortCode = portCode,
                            BillOfEntryNumber = billOfEntryNumber,
                            BillOfEntryDate = billOfEntryDate,
                            ParentInvoiceNumber = parentInvoiceNumber,
                            ParentInvoiceDate = parentInvoiceDate,
                            TaxPeriod = invoiceDate.ToString("MMyyyy"),
                            ExceptionType = row.ExceptionType,
                            ReasonCode = row.ReasonCode,
                            PurchaseInvoiceId = matchedInvoice?.Id
                        };

                        await _itcLedgerRepository.AddAsync(newEntry, cancellationToken);
                        createdEntries?.Add(newEntry);
                        createdCount++;
                        // The new entry is registered so a later row with the same key updates it
                        // rather than creating a second one.
                        existingLedgerByCanonicalKey[canonicalLedgerKey] = newEntry;
                    }

                    // Skipped rows never reach this check, so progress is reported once at each
                    // multiple of 100 processed entries.
                    if ((createdCount + updatedCount) % 100 == 0)
                    {
                        progress?.Report($"Processed {createdCount + updatedCount} entries...");
                    }
                }

                // Merging runs before the save, inside the same transaction, so it sees the
                // entries just added or changed.
                await MergeDuplicateLedgerEntriesAsync(scope.CompanyId, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                progress?.Report($"ITC Ledger generation complete. Created: {createdCount}, Updated: {updatedCount}.");
            }
            catch (Exception)
            {
                // Any failure, cancellation included, undoes every write in the batch. The bare
                // throw keeps the original exception and its stack.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }

            // Updated entries show up only in the progress message and the optional collection,
            // not in this count.
            return createdCount;
        }
    }
}

/*
 * Keeps a per-company ITC ledger in line with the GST reconciliation and serves it for display.
 * GenerateLedgerFromReconciliationAsync reconciles the scope and matches each row to a live
 * in-scope ledger entry by canonical key. Matched entries take the row's outcome, unmatched rows
 * are handed to TrackReconciliationRowsAsync, and claimed entries that no row reached are retired
 * as Stale. After saving, MergeDuplicateLedgerEntriesAsync folds live entries sharing a canonical
 * key into one primary, moves their claim history and soft-deletes the rest. The canonical key,
 * built from supplier, normalized invoice or bill of entry number, dates and amounts, is the
 * shared notion of identity throughout. GetLedgerAsync reads the filtered entries and maps them to
 * DTOs with compliance and reason lookups.
 */
using GSTCompliance.Application.Common.Interfaces;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GSTCompliance.Application.Common.Models;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Text.Json;
using GSTCompliance.Domain.Exceptions;
using GSTCompliance.Domain.Interfaces;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using GSTCompliance.Shared.Extensions;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
    private readonly IItcLedgerRepository _itcLedgerRepository;
    private readonly IRepository<ItcClaimHistory> _claimHistoryRepository;
    private readonly IPurchaseRepository _purchaseRepository;
    private readonly IRepository<Gstr2bRawData> _gstr2bRepository;
    private readonly IGstReconciliationService _reconciliationService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRepository<VendorComplianceStatus> _vendorComplianceRepository;
    private readonly IRepository<ReasonCodeMaster> _reasonCodeRepository;
    private readonly IRepository<Gstr3bSummary> _gstr3bSummaryRepository;
    private readonly IRepository<Gstr3bRawData> _gstr3bRawRepository;
    private readonly IImportHistoryRepository _importHistoryRepository;
    private readonly IRepository<Gstr3bClaimDetail> _claimDetailRepository;
    private readonly IReturnPeriodLockService _periodLock;
    /// <summary>
    /// Supplies the user id stamped as LastStatusChangedBy when an entry is retired as Stale or
    /// brought back from Stale.
    /// </summary>
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// Every dependency is required; a null one throws ArgumentNullException naming that parameter,
    /// so a missing registration fails at construction instead of midway through a ledger run.
    /// </summary>
    public ItcTrackingService(
        IItcLedgerRepository itcLedgerRepository,
        IRepository<ItcClaimHistory> claimHistoryRepository,
        IPurchaseRepository purchaseRepository,
        IRepository<Gstr2bRawData> gstr2bRepository,
        IGstReconciliationService reconciliationService,
        IUnitOfWork unitOfWork,
        IRepository<VendorComplianceStatus> vendorComplianceRepository,
        IRepository<ReasonCodeMaster> reasonCodeRepository,
        IRepository<Gstr3bSummary> gstr3bSummaryRepository,
        IRepository<Gstr3bRawData> gstr3bRawRepository,
        IImportHistoryRepository importHistoryRepository,
        IRepository<Gstr3bClaimDetail> claimDetailRepository,
        IReturnPeriodLockService periodLock,
        ICurrentUserService currentUser)
    {
        _itcLedgerRepository = itcLedgerRepository ?? throw new ArgumentNullException(nameof(itcLedgerRepository));
        _claimHistoryRepository = claimHistoryRepository ?? throw new ArgumentNullException(nameof(claimHistoryRepository));
        _purchaseRepository = purchaseRepository ?? throw new ArgumentNullException(nameof(purchaseRepository));
        _gstr2bRepository = gstr2bRepository ?? throw new ArgumentNullException(nameof(gstr2bRepository));
        _reconciliationService = reconciliationService ?? throw new ArgumentNullException(nameof(reconciliationService));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _vendorComplianceRepository = vendorComplianceRepository ?? throw new ArgumentNullException(nameof(vendorComplianceRepository));
        _reasonCodeRepository = reasonCodeRepository ?? throw new ArgumentNullException(nameof(reasonCodeRepository));
        _gstr3bSummaryRepository = gstr3bSummaryRepository ?? throw new ArgumentNullException(nameof(gstr3bSummaryRepository));
        _gstr3bRawRepository = gstr3bRawRepository ?? throw new ArgumentNullException(nameof(gstr3bRawRepository));
        _importHistoryRepository = importHistoryRepository ?? throw new ArgumentNullException(nameof(importHistoryRepository));
        _claimDetailRepository = claimDetailRepository ?? throw new ArgumentNullException(nameof(claimDetailRepository));
        _periodLock = periodLock ?? throw new ArgumentNullException(nameof(periodLock));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
    }

    /// <summary>
    /// Creates/updates ledger state from reconciliation.
    /// Existing entries remain traceable and reusable across runs.
    /// </summary>
    public async Task<int> GenerateLedgerFromReconciliationAsync(
        ReconciliationScope scope,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("Loading reconciliation data...");

        // Reconciliation runs afresh on every call, so the ledger always reflects the current book
        // and GSTR-2B data for the scope.
        var reconciliationRows = await _reconciliationService.ReconcileAsync(scope, cancellationToken: cancellationToken);
        // Soft-deleted entries, including duplicates archived by an earlier merge, are dropped
        // here so they can never be matched or retired again.
        var existingEntries = (await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken))
            .Where(e => !e.IsDeleted)
            .ToList();

        // Only in-scope entries can be matched or retired; entries outside the scope keep their
        // state even though this run's rows never mention them.
        var inScopeEntries = FilterLedgerEntries(existingEntries, scope);
        var existingByInvoice = BuildInvoiceLookup(inScopeEntries);

        // These two lists decide which in-scope entries escape the stale pass below, and their
        // sizes make up the returned count.
        var touchedEntries = new List<ItcLedgerEntry>();
        var created = new List<ItcLedgerEntry>();
        var unplacedRows = new List<ReconciliationRowDto>();

        progress?.Report("Updating ITC ledger...");

        foreach (var row in reconciliationRows)
        {
            // The GST-side number is only a fallback for this skip test; matching below uses book
            // fields alone.
            var invoiceNumber = string.IsNullOrWhiteSpace(row.BookInvoiceNumber)
                ? row.GstInvoiceNumber
                : row.BookInvoiceNumber;

            // A row with neither a book nor a GST invoice number is dropped outright and never
            // counted.
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                continue;

            // Rows with no existing in-scope ledger entry are set aside and placed below.
            if (!TryFindMatch(existingByInvoice, BuildReconciliationBookCanonicalKey(row), out var existingEntry) || existingEntry == null)
            {
                unplacedRows.Add(row);
                continue;
            }

            ApplyReconciliationSnapshot(existingEntry, row);
            // Recording the entry here is what keeps it from being retired as Stale later in this
            // run.
            touchedEntries.Add(existingEntry);
        }

        // Unplaced rows go through the same create-or-update path as
        // ReconcileAndTrackItcByCompanyAsync. Entries it updates count as touched, new ones as
        // created.
        if (unplacedRows.Count > 0)
        {
            // This must finish before the stale pass, which reads both lists to tell which entries
            // this run reached.
            await TrackReconciliationRowsAsync(scope, unplacedRows, progress, cancellationToken, touchedEntries, created);
        }

        progress?.Report("Retiring stale ITC ledger entries...");

        // Only Claimed, PartiallyClaimed and Reclaimed entries that this run neither touched nor
        // created are retired; an entry already Stale is outside that family, so later runs leave
        // its timestamps alone.
        foreach (var stale in inScopeEntries)
        {
            if (!touchedEntries.Contains(stale) && !created.Contains(stale) && IsClaimedFamilyState(stale.Status))
            {
                stale.Status = ItcStatus.Stale;
                stale.StatusCode = ItcStatusCode.StaleAfterReverseCharge;
                // The balance is zeroed, but claimed, reversed and reclaimed amounts stay, so
                // ApplyReconciliationSnapshot can rebuild the balance if the invoice reappears.
                stale.BalanceItc = 0;
                stale.LastReconciledAt = DateTime.UtcNow;
                stale.LastStatusChangedAt = DateTime.UtcNow;
                stale.LastStatusChangedBy = _currentUser.UserId;
                // The generated code is added once; for example "R1" becomes "R1,<generated code>"
                // and stays that way on a rerun.
                stale.ReasonCode = AddGeneratedReasonCode(stale.ReasonCode);
            }
        }

        // Logged before saving, over the entries loaded for this scope including this run's stale
        // changes; entries created in this run are not part of this summary.
        LogMonthlySummary(inScopeEntries);

        progress?.Report("Saving ITC ledger...");
        // The merge re-reads the company's entries and moves claim history with a set-based update
        // that runs straight against the database, so this run's changes are saved first.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Cancellation is rethrown unchanged; because the ledger was already saved above, a
        // failure during the merge leaves those changes in place.
        try
        {
            // The merge covers every live entry of the company, not only those in this scope.
            var dedupeMerged = await MergeDuplicateLedgerEntriesAsync(scope.CompanyId, cancellationToken);
            if (dedupeMerged > 0)
            {
                progress?.Report($"Merged {dedupeMerged} duplicate ledger record(s).");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        progress?.Report($"ITC ledger ready.");

        // Counts placements: entries updated in place, whether matched here or by the tracking
        // path, plus entries created.
        return created.Count + touchedEntries.Count;
    }

    /// <summary>
    /// Groups live entries by canonical key, skipping blank keys, and folds each group of two or
    /// more into one primary; returns the number of entries archived.
    /// </summary>
    private async Task<int> MergeDuplicateLedgerEntriesAsync(
        Guid companyId,
        CancellationToken cancellationToken)
    {
        var allEntries = (await _itcLedgerRepository.GetByCompanyAsync(companyId, cancellationToken: cancellationToken))
            .Where(e => !e.IsDeleted)
            .ToList();

        if (allEntries.Count == 0)
            return 0;

        var merged = 0;
        var entriesByCanonicalKey = allEntries
            .Select(e => new { Entry = e, Key = BuildLedgerCanonicalKey(e) })
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .GroupBy(x => x.Key);

        foreach (var group in entriesByCanonicalKey)
        {
            var candidates = group.Select(x => x.Entry).ToList();
            if (candidates.Count <= 1)
                continue;

            // Entries with workflow history rank first, then ones ever reconciled, then the latest
            // reconciliation, update and creation times; an entry with claim history beats a newer
            // one with none.
            var primary = candidates
                .OrderByDescending(c => HasProtectedWorkflowHistory(c))
                .ThenByDescending(c => c.LastReconciledAt != default)
                .ThenByDescending(c => c.LastReconciledAt)
                .ThenByDescending(c => c.UpdatedDate)
                .ThenByDescending(c => c.CreatedDate)
                .First();

            // A primary that was never reconciled takes its creation date, so it ranks as
            // reconciled in later merges.
            if (primary.LastReconciledAt == default)
            {
                primary.LastReconciledAt = primary.CreatedDate;
            }

            var archivedCount = 0;
            foreach (var duplicate in candidates.Where(c => c.Id != primary.Id))
            {
                if (duplicate == null || duplicate.IsDeleted)
                    continue;

                // Moves the duplicate's live claim history onto the primary in the database right
                // away, ahead of the save below; ClaimHistory collections already loaded in memory
                // are not changed by this.
                await _claimHistoryRepository
                    .Query()
                    .Where(h => h.ItcLedgerEntryId == duplicate.Id && !h.IsDeleted)
                    .ExecuteUpdateAsync(h => h.SetProperty(h => h.ItcLedgerEntryId, primary.Id), cancellationToken);

                // Only fields the primary lacks are filled from the duplicate; a port-like
                // supplier GSTIN on the primary is also replaced.
                MoveMissingLedgerMetadata(primary, duplicate);
                // Soft delete only: the row remains, and the load filters in this class skip it
                // from now on.
                duplicate.IsDeleted = true;
                merged++;
                archivedCount++;
            }

            if (archivedCount > 0)
            {
                // Runs after the history moves, so its query sees the duplicates' history and the
                // totals include it; the balance and status are then rebuilt from the new totals.
                RecalculateLedgerLifecycleFromHistory(primary);
                RecalculatePlainLedgerDisplayState(primary);
            }
        }

        if (merged > 0)
        {
            // One save covers every group's archived duplicates and recalculated primaries.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        return merged;
    }

    /// <summary>
    /// Strips separators and leading zeros and upper-cases, so "00-123/a" becomes "123A"; a number
    /// made only of zeros and separators becomes empty and yields no key.
    /// </summary>
    private static string NormalizeInvoiceNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value
            .Replace("-", "")
            .Replace("/", "")
            .Replace("\\", "")
            .Replace(" ", "")
            .Replace(".", "")
            .TrimStart('0')
            .ToUpperInvariant();
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "ab-12 cd" becomes "AB12CD"; a blank input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeGstin(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    private static string BuildPurchaseCanonicalKey(PurchaseInvoice invoice)
    {
        return BuildLedgerCanonicalKey(
            invoice.SupplierGSTIN,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.TotalTax,
            invoice.SupplyCategory,
            invoice.DocumentCategory,
            invoice.PortCode,
            invoice.BillOfEntryNumber,
            invoice.BillOfEntryDate);
    }

    /// <summary>
    /// The book-side tax heads are summed and made positive; a missing book invoice date becomes
    /// DateTime.MinValue, which an import key without a bill of entry date renders as NODATE.
    /// </summary>
    private static string BuildReconciliationBookCanonicalKey(ReconciliationRowDto row)
    {
        var totalTax = Math.Abs(row.BookCGST + row.BookSGST + row.BookIGST + row.BookCess);
        return BuildLedgerCanonicalKey(
            row.BookSupplierGSTIN,
            row.BookInvoiceNumber,
            row.BookInvoiceDate ?? DateTime.MinValue,
            totalTax,
            row.BookSupplyCategory,
            row.BookDocumentCategory,
            row.BookPortCode,
            row.BookBillOfEntryNumber,
            row.BookBillOfEntryDate);
    }

    /// <summary>
    /// The total is made positive so a credit note with a negative total keys the same way as its
    /// book row.
    /// </summary>
    private static string BuildLedgerCanonicalKey(ItcLedgerEntry entry)
    {
        return BuildLedgerCanonicalKey(
            entry.SupplierGSTIN,
            entry.InvoiceNumber,
            entry.InvoiceDate,
            Math.Abs(entry.TotalItc),
            entry.SupplyCategory,
            entry.DocumentCategory,
            entry.PortCode,
            entry.BillOfEntryNumber,
            entry.BillOfEntryDate);
    }

    private static string BuildLedgerCanonicalKey(
        string? supplierGstin,
        string? invoiceNumber,
        DateTime invoiceDate,
        decimal totalItc,
        SupplyCategory supplyCategory,
        DocumentCategory documentCategory,
        string? portCode,
        string? billOfEntryNumber,
        DateTime? billOfEntryDate)
    {
        // The bill of entry number wins over the invoice number whenever both are present (not
        // blank: manual GSTR-2B rows carry an empty one). This lets an import ledger row and its
        // book row share a key even when their invoice numbers differ.
        var normalizedInvoice = NormalizeInvoiceNumber(string.IsNullOrWhiteSpace(billOfEntryNumber) ? invoiceNumber : billOfEntryNumber);
        // A blank normalized number gives a blank key, which the lookup, matching and merge all
        // ignore.
        if (string.IsNullOrWhiteSpace(normalizedInvoice))
            return string.Empty;

        // Import documents get amount-based keys because their supplier GSTIN is often missing or
        // port-like and cannot identify the supplier.
        if (IsImportLedgerDocument(supplyCategory, documentCategory, portCode, billOfEntryNumber, supplierGstin))
        {
            // Rounded to two decimals with invariant formatting, so 1800 and 1800.004 both give
            // "1800.00".
            var normalizedAmount = Math.Round(Math.Abs(totalItc), 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(billOfEntryNumber))
                return $"IMPBOE|{normalizedInvoice}|{normalizedAmount}";

            // The bill of entry date is preferred over the invoice date for import keys without a
            // bill of entry number.
            var normalizedDate = (billOfEntryDate ?? invoiceDate).Date;
            var normalizedDateKey = normalizedDate == DateTime.MinValue.Date
                ? "NODATE"
                : normalizedDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

            return $"IMP|{normalizedInvoice}|{normalizedDateKey}|{normalizedAmount}";
        }

        // Domestic keys ignore the day and amount, so the same supplier and normalized invoice
        // number collapse into one key, even with different dates or totals, within a financial
        // year: a supplier may reuse an invoice number in a later financial year.
        var normalizedGstin = NormalizeGstin(supplierGstin);
        // A domestic key holds the supplier, the financial year from the invoice date, and the
        // number, without day or amount.
        if (!string.IsNullOrWhiteSpace(normalizedGstin))
            return $"GST|{normalizedGstin}|{invoiceDate.GetFinancialYear()}|{normalizedInvoice}";

        // Without a usable GSTIN, the document is identified by number, exact day and rounded
        // amount.
        var normalizedDateForDoc = invoiceDate.ToString("yyyyMMdd");
        return $"DOC|{normalizedInvoice}|{normalizedDateForDoc}|{Math.Round(Math.Abs(totalItc), 2):0.00}";
    }

    /// <summary>
    /// Any single signal marks a document as an import: supply or document category, a port code, a
    /// bill of entry number or a port-like supplier GSTIN.
    /// </summary>
    private static bool IsImportLedgerDocument(
        SupplyCategory supplyCategory,
        DocumentCategory documentCategory,
        string? portCode,
        string? billOfEntryNumber,
        string? supplierGstin)
    {
        return supplyCategory is SupplyCategory.ImportGoods or SupplyCategory.ImportServices
            || documentCategory is DocumentCategory.ImportGoods or DocumentCategory.ImportCreditNote or DocumentCategory.BillOfEntry
            || !string.IsNullOrWhiteSpace(portCode)
            || !string.IsNullOrWhiteSpace(billOfEntryNumber)
            || IsPortLikeGstin(supplierGstin);
    }

    /// <summary>
    /// After normalization the value must be exactly six characters starting with "IN"; "IN-ab12"
    /// becomes "INAB12" and qualifies.
    /// </summary>
    private static bool IsPortLikeGstin(string? value)
    {
        var normalized = NormalizeGstin(value);
        return normalized.Length == 6
               && normalized.StartsWith("IN", StringComparison.OrdinalIgnoreCase)
               && normalized.Skip(2).All(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Fills only the primary's empty fields from the duplicate and never overwrites data the
    /// primary already has, apart from a port-like GSTIN.
    /// </summary>
    private static void MoveMissingLedgerMetadata(ItcLedgerEntry primary, ItcLedgerEntry duplicate)
    {
        if (string.IsNullOrWhiteSpace(primary.SupplierGSTIN) || IsPortLikeGstin(primary.SupplierGSTIN))
            primary.SupplierGSTIN = duplicate.SupplierGSTIN;
        if (string.IsNullOrWhiteSpace(primary.SupplierName))
            primary.SupplierName = duplicate.SupplierName;
        if (string.IsNullOrWhiteSpace(primary.PortCode))
            primary.PortCode = duplicate.PortCode;
        if (string.IsNullOrWhiteSpace(primary.BillOfEntryNumber))
            primary.BillOfEntryNumber = duplicate.BillOfEntryNumber;
        if (primary.BillOfEntryDate == null)
            primary.BillOfEntryDate = duplicate.BillOfEntryDate;
        if (primary.ParentInvoiceNumber == null)
            primary.ParentInvoiceNumber = duplicate.ParentInvoiceNumber;
        if (primary.ParentInvoiceDate == null)
            primary.ParentInvoiceDate = duplicate.ParentInvoiceDate;
        if (primary.PurchaseInvoiceId == null)
            primary.PurchaseInvoiceId = duplicate.PurchaseInvoiceId;
        if (string.IsNullOrWhiteSpace(primary.Gstr2bReturnPeriod))
            primary.Gstr2bReturnPeriod = duplicate.Gstr2bReturnPeriod;
        if (string.IsNullOrWhiteSpace(primary.ReasonCode))
            primary.ReasonCode = duplicate.ReasonCode;
    }

    /// <summary>
    /// Rebuilds the three amounts by summing live history rows by action type, case-insensitively;
    /// PermanentReversal counts as reversal, and other action types are ignored.
    /// </summary>
    private void RecalculateLedgerLifecycleFromHistory(ItcLedgerEntry entry)
    {
        var history = _claimHistoryRepository
            .Query()
            .Where(h => h.ItcLedgerEntryId == entry.Id && !h.IsDeleted)
            .ToList();

        // Without history the stored amounts are kept, so a primary whose group had no history
        // keeps its own figures.
        if (history.Count == 0) return;

        entry.ClaimedAmount = history
            .Where(h => string.Equals(h.ActionType, "Claim", StringComparison.OrdinalIgnoreCase))
            .Sum(h => h.Amount);

        entry.ReversedAmount = history
            .Where(h => string.Equals(h.ActionType, "Reversal", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(h.ActionType, "PermanentReversal", StringComparison.OrdinalIgnoreCase))
            .Sum(h => h.Amount);

        entry.ReclaimedAmount = history
            .Where(h => string.Equals(h.ActionType, "Reclaim", StringComparison.OrdinalIgnoreCase))
            .Sum(h => h.Amount);
    }

    /// <summary>
    /// Joins with a single space after trimming the existing text; "a " plus "b" gives "a b".
    /// </summary>
    private static string? AppendRemark(string? existing, string addition)
    {
        if (string.IsNullOrWhiteSpace(existing)) return addition;
        return existing.Trim() + " " + addition;
    }

    /// <summary>
    /// Keys entries by their canonical ledger key. Entries with a blank key are left out, and when
    /// two live entries share a key the first one wins; the others are left for
    /// MergeDuplicateLedgerEntriesAsync.
    /// </summary>
    private static Dictionary<string, ItcLedgerEntry> BuildInvoiceLookup(IEnumerable<ItcLedgerEntry> entries)
    {
        var lookup = new Dictionary<string, ItcLedgerEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var key = BuildLedgerCanonicalKey(entry);
            if (!string.IsNullOrWhiteSpace(key))
                lookup.TryAdd(key, entry);
        }

        return lookup;
    }

    /// <summary>
    /// A blank key never matches, so rows without a usable book invoice are never placed on an
    /// unrelated entry.
    /// </summary>
    private static bool TryFindMatch(
        IReadOnlyDictionary<string, ItcLedgerEntry> lookup,
        string key,
        out ItcLedgerEntry? entry)
    {
        entry = null;
        return !string.IsNullOrWhiteSpace(key) && lookup.TryGetValue(key, out entry);
    }

    /// <summary>
    /// Copies the reconciliation outcome onto an existing entry. Amounts and claim movements are
    /// left alone. A Stale entry that reappears in the reconciliation gets its balance and status
    /// back from its amounts.
    /// </summary>
    private void ApplyReconciliationSnapshot(ItcLedgerEntry entry, ReconciliationRowDto row)
    {
        entry.ReconciliationStatus = row.MatchStatus;
        entry.ExceptionType = row.ExceptionType;
        entry.ReasonCode = row.ReasonCode;
        // Eligibility is recomputed on every run from the match status, the reverse-charge flag
        // and whether a purchase invoice is linked.
        entry.Eligibility = RcmReconciliationPolicy.ResolveEligibility(row.MatchStatus, entry.IsRcm, entry.PurchaseInvoiceId.HasValue);
        // The GSTR-2B period is taken only when the row has a GST side.
        if (row.GstInvoiceDate.HasValue)
            entry.Gstr2bReturnPeriod = row.GstReturnPeriod;
        // This timestamp also decides primary ranking when duplicates are merged.
        entry.LastReconciledAt = DateTime.UtcNow;

        // The reason code was already replaced by the row's own above, so the generated stale code
        // is dropped when the entry is revived.
        if (entry.Status == ItcStatus.Stale)
        {
            RecalculatePlainLedgerDisplayState(entry);
            entry.StatusCode = null;
            entry.LastStatusChangedAt = DateTime.UtcNow;
            entry.LastStatusChangedBy = _currentUser.UserId;
        }
    }

    /// <summary>
    /// Claimed, partially claimed and reclaimed entries carry credit already taken in a return.
    /// </summary>
    private static bool IsClaimedFamilyState(ItcStatus status)
        => status is ItcStatus.Claimed or ItcStatus.PartiallyClaimed or ItcStatus.Reclaimed;

    /// <summary>
    /// Adds the system-generated stale code to the entry's reason codes, comma-separated, once
    /// only, so a rerun does not repeat it. The reconciliation's own code is kept first.
    /// </summary>
    private static string AddGeneratedReasonCode(string? reasonCode)
    {
        const string generated = ItcStatusCode.StaleAfterReverseCharge;
        if (string.IsNullOrWhiteSpace(reasonCode))
            return generated;

        // Splitting trims and drops blanks, so "R1, X" is seen to hold "X" and comes back
        // unchanged, spacing included.
        var codes = reasonCode.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return codes.Contains(generated, StringComparer.OrdinalIgnoreCase)
            ? reasonCode
            : reasonCode.Trim() + "," + generated;
    }

    /// <summary>
    /// Writes the month-wise ledger position of the given entries to the log: entry count, total
    /// ITC, remaining balance and stale entries, by tax period (the invoice month when no tax
    /// period is stored).
    /// </summary>
    private static void LogMonthlySummary(IReadOnlyCollection<ItcLedgerEntry> entries)
    {
        // Stored tax periods and the "MMyyyy" fallback are grouped as plain strings, so the two
        // formats form separate groups even for the same month.
        var months = entries
            .Where(e => !e.IsDeleted)
            .GroupBy(e => string.IsNullOrWhiteSpace(e.TaxPeriod) ? e.InvoiceDate.ToString("MMyyyy") : e.TaxPeriod)
            .OrderBy(g => g.Key);

        foreach (var month in months)
        {
            // Total ITC uses the signed portal ITC from the accounting policy, while the balance
            // sums the stored BalanceItc values.
            Log.Information(
                "ITC ledger {TaxPeriod}: {EntryCount} entries, total ITC {TotalItc:N2}, balance {BalanceItc:N2}, stale {StaleCount}",
                month.Key,
                month.Count(),
                month.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                month.Sum(e => e.BalanceItc),
                month.Count(e => e.Status == ItcStatus.Stale));
        }
    }

    /// <summary>
    /// An entry with claim history or any claimed, reversed or reclaimed amount carries filing
    /// workflow that a merge must not lose.
    /// </summary>
    private static bool HasProtectedWorkflowHistory(ItcLedgerEntry entry)
        => entry.ClaimHistory.Any(h => !h.IsDeleted)
           || entry.ClaimedAmount != 0
           || entry.ReversedAmount != 0
           || entry.ReclaimedAmount != 0;

    /// <summary>
    /// Rebuilds the stored balance and the plain status from the entry's amounts. The balance is
    /// set first because the status is derived from it.
    /// </summary>
    private static void RecalculatePlainLedgerDisplayState(ItcLedgerEntry entry)
    {
        entry.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(entry);
        entry.Status = ItcLedgerAccountingPolicy.ResolveStatus(entry);
    }

    /// <summary>
    /// Read-only: applies the same scope filter as ledger generation and saves nothing.
    /// </summary>
    public async Task<IReadOnlyList<ItcLedgerDto>> GetLedgerAsync(
        ReconciliationScope scope,
        CancellationToken cancellationToken = default)
    {
        var entries = (await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken))
            .Where(e => !e.IsDeleted)
            .ToList();

        var filtered = FilterLedgerEntries(entries, scope);

        // Both lookups are loaded once per call and shared by every mapped entry; the compliance
        // lookup is per company, the reason code lookup is not.
        var complianceLookup = await GetComplianceLookupAsync(scope.CompanyId, cancellationToken);
        var reasonLookup = await GetReasonCodeLookupAsync(cancellationToken);

        return filtered.Select(e => MapToDto(e, complianceLookup, reasonLookup)).ToList();
    }
}

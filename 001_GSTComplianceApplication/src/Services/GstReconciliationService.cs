/*
 * Builds keys for manual reconciliation decisions between purchase book invoices and portal
 * invoices, indexes stored decision records by those keys, and rolls reconciled rows up into a
 * summary of counts and tax totals. A key is made from both sides of a pair, given a fixed prefix,
 * and capped at 300 characters by truncating it and appending a SHA-256 hash. The lookup builder
 * files each stored record under its raw, prefix-stripped and re-normalized key, so a caller
 * holding any of those forms finds the same remarks. The summary method checks the view permission
 * first, then takes its rows from ReconcileAsync and tallies them by match status.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Exceptions;
using GSTCompliance.Domain.Interfaces.Repositories;
using System.Linq;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    private const string ManualDecisionSourceModule = "ReconciliationManualMatch";
    /// <summary>
    /// Matched case-insensitively, so a key that already starts with this text in any letter case
    /// is not prefixed again.
    /// </summary>
    private const string ManualDecisionSourceKeyPrefix = "manual-reco:";
    /// <summary>
    /// Upper bound on a stored source key; the normalizer keeps every key it returns within this
    /// length.
    /// </summary>
    private const int ComplianceExceptionSourceKeyMaxLength = 300;

    private readonly IPurchaseRepository _purchaseRepository;
    private readonly IRepository<Gstr2bRawData> _gstr2bRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly IImportHistoryRepository _importHistoryRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISalesRepository _salesRepository;
    private readonly IRepository<Gstr1RawData> _gstr1Repository;
    private readonly IRepository<EinvoiceRawData> _einvoiceRepository;
    private readonly IRepository<GstSyncHistory> _gstSyncHistoryRepository;
    private readonly IRepository<Gstr3bRawData> _gstr3bRepository;
    private readonly IRepository<VendorComplianceStatus> _vendorComplianceRepository;
    private readonly IRepository<ReasonCodeMaster> _reasonCodeRepository;
    private readonly IRepository<ComplianceExceptionRecord> _exceptionsRepository;
    private readonly IRepository<Gstr3bSummary> _summaryRepository;
    private readonly ICurrentUserService _currentUser;

    public GstReconciliationService(
        IPurchaseRepository purchaseRepository,
        IRepository<Gstr2bRawData> gstr2bRepository,
        ICompanyRepository companyRepository,
        IImportHistoryRepository importHistoryRepository,
        IUnitOfWork unitOfWork,
        ISalesRepository salesRepository,
        IRepository<Gstr1RawData> gstr1Repository,
        IRepository<EinvoiceRawData> einvoiceRepository,
        IRepository<GstSyncHistory> gstSyncHistoryRepository,
        IRepository<Gstr3bRawData> gstr3bRepository,
        IRepository<VendorComplianceStatus> vendorComplianceRepository,
        IRepository<ReasonCodeMaster> reasonCodeRepository,
        IRepository<ComplianceExceptionRecord> exceptionsRepository,
        IRepository<Gstr3bSummary> summaryRepository,
        ICurrentUserService currentUser)
    {
        // Each dependency is checked for null here, so later methods use the fields without
        // further checks.
        _purchaseRepository = purchaseRepository ?? throw new ArgumentNullException(nameof(purchaseRepository));
        _gstr2bRepository = gstr2bRepository ?? throw new ArgumentNullException(nameof(gstr2bRepository));
        _companyRepository = companyRepository ?? throw new ArgumentNullException(nameof(companyRepository));
        _importHistoryRepository = importHistoryRepository ?? throw new ArgumentNullException(nameof(importHistoryRepository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _salesRepository = salesRepository ?? throw new ArgumentNullException(nameof(salesRepository));
        _gstr1Repository = gstr1Repository ?? throw new ArgumentNullException(nameof(gstr1Repository));
        _einvoiceRepository = einvoiceRepository ?? throw new ArgumentNullException(nameof(einvoiceRepository));
        _gstSyncHistoryRepository = gstSyncHistoryRepository ?? throw new ArgumentNullException(nameof(gstSyncHistoryRepository));
        _gstr3bRepository = gstr3bRepository ?? throw new ArgumentNullException(nameof(gstr3bRepository));
        _vendorComplianceRepository = vendorComplianceRepository ?? throw new ArgumentNullException(nameof(vendorComplianceRepository));
        _reasonCodeRepository = reasonCodeRepository ?? throw new ArgumentNullException(nameof(reasonCodeRepository));
        _exceptionsRepository = exceptionsRepository ?? throw new ArgumentNullException(nameof(exceptionsRepository));
        _summaryRepository = summaryRepository ?? throw new ArgumentNullException(nameof(summaryRepository));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
    }

    /// <summary>
    /// Trims the key and rejects a blank one. It adds the prefix when missing and returns the
    /// result if it fits in 300 characters. A longer key keeps a truncated readable part plus a
    /// hash of the whole prefixed key, so two long keys that share their first characters still
    /// differ.
    /// </summary>
    private static string NormalizeManualDecisionSourceKey(string sourceKey)
    {
        var normalized = (sourceKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException("Cannot save a manual reconciliation decision because the selected row key is missing.");
        }

        var prefixed = normalized.StartsWith(ManualDecisionSourceKeyPrefix, StringComparison.OrdinalIgnoreCase)
            ? normalized
            : ManualDecisionSourceKeyPrefix + normalized;
        if (prefixed.Length <= ComplianceExceptionSourceKeyMaxLength)
        {
            return prefixed;
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prefixed))).ToLowerInvariant();
        // A lowercase hex SHA-256 string is 64 characters and the prefix is 12, so this is 300 -
        // 12 - 64 - 1 = 223. The hashed key is then 12 + 223 + ":" + 64 = 300 characters.
        var availableLength = ComplianceExceptionSourceKeyMaxLength
                              - ManualDecisionSourceKeyPrefix.Length
                              - hash.Length
                              - 1;
        var identityPrefix = normalized[..Math.Max(0, Math.Min(normalized.Length, availableLength))];
        return ManualDecisionSourceKeyPrefix + identityPrefix + ":" + hash;
    }

    /// <summary>
    /// Null becomes an empty string. Removal is case-insensitive, so "MANUAL-RECO:abc" yields
    /// "abc", and a key without the prefix comes back only trimmed.
    /// </summary>
    private static string StripManualDecisionPrefix(string sourceKey)
    {
        var key = (sourceKey ?? string.Empty).Trim();
        return key.StartsWith(ManualDecisionSourceKeyPrefix, StringComparison.OrdinalIgnoreCase)
            ? key[ManualDecisionSourceKeyPrefix.Length..]
            : key;
    }

    /// <summary>
    /// The dictionary ignores letter case. Later records overwrite earlier ones under the same key,
    /// so with duplicates the last record in the sequence wins. Null remarks are stored as empty
    /// strings.
    /// </summary>
    private static Dictionary<string, string> BuildManualDecisionLookup(
        IEnumerable<ComplianceExceptionRecord> records)
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            var remarks = record.ResolutionRemarks ?? string.Empty;
            AddManualDecisionLookupKey(lookup, record.SourceKey, remarks);

            var strippedSourceKey = StripManualDecisionPrefix(record.SourceKey);
            AddManualDecisionLookupKey(lookup, strippedSourceKey, remarks);

            if (!string.IsNullOrWhiteSpace(strippedSourceKey))
            {
                // Re-normalizing the stripped key reproduces the hashed form used for long keys,
                // so a row key passed through the normalizer still finds its record.
                AddManualDecisionLookupKey(lookup, NormalizeManualDecisionSourceKey(strippedSourceKey), remarks);
            }
        }

        return lookup;
    }

    /// <summary>
    /// If either side is SEZ, the key is built from port code, bill-of-entry number and date,
    /// falling back to the invoice number and date when those are null. Otherwise it uses supplier
    /// GSTIN, invoice number, date and document category. Book and portal parts are joined with "|"
    /// under "PURCHASE" and a "BOE" or "TAX" tag.
    /// </summary>
    private static string CreatePurchaseManualDecisionKey(PurchaseInvoice book, Gstr2BInvoice gst)
    {
        if (book.DocumentCategory == DocumentCategory.SEZ || gst.DocumentCategory == DocumentCategory.SEZ)
        {
            var bookBoeNumber = NormalizeInvoiceNumber(book.BillOfEntryNumber ?? book.InvoiceNumber);
            var gstBoeNumber = NormalizeInvoiceNumber(gst.BillOfEntryNumber ?? gst.InvoiceNumber);
            return string.Join(
                "|",
                "PURCHASE",
                "BOE",
                $"BOOK:{NormalizeGstin(book.PortCode ?? string.Empty)}:{bookBoeNumber}:{NormalizeDateKey(book.BillOfEntryDate ?? book.InvoiceDate)}",
                $"PORTAL:{NormalizeGstin(gst.PortCode ?? string.Empty)}:{gstBoeNumber}:{NormalizeDateKey(gst.BillOfEntryDate ?? gst.InvoiceDate)}");
        }

        return string.Join(
            "|",
            "PURCHASE",
            "TAX",
            $"BOOK:{NormalizeGstin(book.SupplierGSTIN)}:{NormalizeInvoiceNumber(book.InvoiceNumber)}:{NormalizeDateKey(book.InvoiceDate)}:{book.DocumentCategory}",
            $"PORTAL:{NormalizeGstin(gst.SupplierGstin)}:{NormalizeInvoiceNumber(gst.InvoiceNumber)}:{NormalizeDateKey(gst.InvoiceDate)}:{gst.DocumentCategory}");
    }

    /// <summary>
    /// Drops the time part and formats as yyyyMMdd in the invariant culture, so a given day always
    /// gives the same eight digits. A null date gives an empty segment.
    /// </summary>
    private static string NormalizeDateKey(DateTime? date)
        => date?.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Blank keys are skipped so that an empty string never becomes a lookup entry. An existing
    /// entry with the same key is replaced.
    /// </summary>
    private static void AddManualDecisionLookupKey(
        IDictionary<string, string> lookup,
        string sourceKey,
        string remarks)
    {
        var normalized = (sourceKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        lookup[normalized] = remarks;
    }

    public async Task<ReconciliationSummaryDto> GetSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.00m,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before any reconciliation work, so an unauthorized caller
        // triggers no repository reads.
        Permissions.Demand(_currentUser, "Reconciliation:View");
        var rows = await ReconcileAsync(scope, amountTolerance, cancellationToken);
        var matchedCount = 0;
        var matchedTax = 0m;
        var partialCount = 0;
        var partialTax = 0m;
        var possibleCount = 0;
        var possibleTax = 0m;
        var onlyGstCount = 0;
        var onlyGstTax = 0m;
        var onlyBookCount = 0;
        var onlyBookTax = 0m;
        var bookInvoiceCount = 0;
        var bookTax = 0m;
        var gstInvoiceCount = 0;
        var gstTax = 0m;

        foreach (var row in rows)
        {
            // A row counts as a book invoice when it has a book date and as a portal invoice when
            // it has a portal date. A matched pair therefore adds to both totals.
            if (row.BookInvoiceDate.HasValue)
            {
                bookInvoiceCount++;
                bookTax += row.BookTotalTax;
            }

            if (row.GstInvoiceDate.HasValue)
            {
                gstInvoiceCount++;
                // Portal tax is signed by document category through the rules helper, while book
                // tax is added as given.
                gstTax += Gstr2bReconciliationRules.GetSignedTax(row.GstDocumentCategory, row.GstTotalTax);
            }

            // Statuses outside these five still count in the book and portal totals above, but
            // fall into no bucket.
            switch (row.MatchStatus)
            {
                case "Matched":
                    matchedCount++;
                    matchedTax += row.BookTotalTax;
                    break;
                case "PartialMatch":
                    partialCount++;
                    partialTax += row.BookTotalTax;
                    break;
                case "PossibleMatch":
                    possibleCount++;
                    possibleTax += row.BookTotalTax;
                    break;
                case "MissingInBooks":
                    onlyGstCount++;
                    // Portal-only rows use the same signed tax as the portal total, so this bucket
                    // is consistent with gstTax.
                    onlyGstTax += Gstr2bReconciliationRules.GetSignedTax(row.GstDocumentCategory, row.GstTotalTax);
                    break;
                case "MissingInGST":
                    onlyBookCount++;
                    onlyBookTax += row.BookTotalTax;
                    break;
            }
        }

        // Adds up the three matched buckets. For example, matched 100, partial 20 and possible 5
        // give 125 available for ITC.
        var bookAvailableForItc = matchedTax + partialTax + possibleTax;
        // The ITC risk figure is the book tax on rows that have no portal counterpart.
        var itcRiskTax = onlyBookTax;

        return new ReconciliationSummaryDto(
            matchedCount,
            matchedTax,
            partialCount,
            partialTax,
            possibleCount,
            possibleTax,
            onlyGstCount,
            onlyGstTax,
            onlyBookCount,
            onlyBookTax,
            bookInvoiceCount,
            bookTax,
            gstInvoiceCount,
            gstTax,
            bookAvailableForItc,
            itcRiskTax);
    }
}

/*
 * Reconciles a company's purchase register against GSTR-2B portal invoices and returns one row per
 * book invoice plus one row per unclaimed portal invoice. Book lines are first merged per supplier
 * or port and per invoice or Bill of Entry number. They then go through three passes of falling
 * strictness: exact number, fuzzy number, and same tax amount. Each portal invoice can be claimed
 * by at most one book invoice, and the set of claimed invoices is shared across all passes, so
 * pass order and book order decide who wins a contested portal record. Stored manual accept or
 * reject decisions override the computed status, and a vendor filing-status lookup tags every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Shared;

namespace GSTCompliance.Application.Services
{
    public partial class GstReconciliationService : IGstReconciliationService
    {
        /// <summary>
        /// Returns a flat list of rows sorted by status and date. amountTolerance is an absolute
        /// rupee margin: it is used directly for tax comparisons and multiplied by ten in the
        /// combined date-and-tax check of the exact pass.
        /// </summary>
        public async Task<IReadOnlyList<ReconciliationRowDto>> ReconcileAsync(
            ReconciliationScope scope, decimal amountTolerance = 1.0m, CancellationToken cancellationToken = default)
        {
            // The permission check runs before any repository is read, so a caller without the
            // reconciliation right gets no data touched.
            Permissions.Demand(_currentUser, "Reconciliation:Run");
            // Loads this company's accepted manual decisions. The query is materialised with
            // ToList so the lookup is built from a fixed snapshot.
            var resolved = _exceptionsRepository.Query()
                .Where(x => x.CompanyId == scope.CompanyId &&
                            x.SourceModule == ManualDecisionSourceModule &&
                            x.Status == "Resolved")
                .ToList();
            
            // The lookup is keyed by the decision key that CreatePurchaseManualDecisionKey later
            // produces for a book/portal pair, and its value is the stored remarks text that is
            // put into the explanation.
            var manualMatchLookup = BuildManualDecisionLookup(resolved);

            // Rejected decisions are kept in a separate lookup. When a key sits in both lookups,
            // the accept lookup is checked first in every pass, so the accepted decision wins.
            var rejected = _exceptionsRepository.Query()
                .Where(x => x.CompanyId == scope.CompanyId &&
                            x.SourceModule == ManualDecisionSourceModule &&
                            x.Status == "Rejected")
                .ToList();
            
            // Built the same way as the accepted lookup, from the rejected records above.
            var manualRejectLookup = BuildManualDecisionLookup(rejected);

            // Fetches the company's purchase invoices without narrowing by the other search
            // arguments. Scope filtering happens in memory in the next step.
            var purchaseInvoicesRaw = await _purchaseRepository.SearchInvoicesAsync(scope.CompanyId, null, null, null, cancellationToken);
            // Rows flagged IsDuplicate are dropped before scope filtering, so they never reach
            // grouping or matching and never appear in the output.
            var bookInvoices = FilterPurchaseInvoices(purchaseInvoicesRaw.Where(x => !x.IsDuplicate).ToList(), scope);

            // Consolidate line items sharing the same supplier (or port) and invoice (or Bill of Entry) number into a single entry
            List<PurchaseInvoice> booksList = bookInvoices
                .GroupBy(b => new
                {
                    Supplier = b.DocumentCategory == DocumentCategory.BillOfEntry
                        ? NormalizeGstin(b.PortCode ?? string.Empty)
                        : NormalizeGstin(b.SupplierGSTIN),
                    Invoice = b.DocumentCategory == DocumentCategory.BillOfEntry
                        ? NormalizeInvoiceNumber(b.BillOfEntryNumber ?? b.InvoiceNumber)
                        : NormalizeInvoiceNumber(b.InvoiceNumber)
                })
                .Select(g =>
                {
                    // The first line of each group supplies the identity fields: Id, GSTIN,
                    // invoice number, period, category and the rest. A merged row therefore
                    // reports the Id of that first line.
                    var first = g.First();
                    // A single-line group passes through as the original object unchanged. Only
                    // real multi-line groups get a new record built for them.
                    if (g.Count() == 1) return first;
                    
                    // The merged record takes the earliest date and sums every amount field.
                    // Example: lines dated the 5th with taxable value 1000 and tax 180, and dated
                    // the 3rd with 500 and 90, become one invoice dated the 3rd with taxable value
                    // 1500 and TotalTax 270. That TotalTax is what the tax checks below compare.
                    return new PurchaseInvoice
                    {
                        Id = first.Id,
                        CompanyId = first.CompanyId,
                        FinancialYearId = first.FinancialYearId,
                        VendorId = first.VendorId,
                        ImportHistoryId = first.ImportHistoryId,
                        ImportStagingRowId = first.ImportStagingRowId,
                        SupplierGSTIN = first.SupplierGSTIN,
                        SupplierName = first.SupplierName,
                        InvoiceNumber = first.InvoiceNumber,
                        InvoiceDate = g.Min(x => x.InvoiceDate),
                        BookPeriod = first.BookPeriod,
                        InvoiceType = first.InvoiceType,
                        InvoiceValue = g.Sum(x => x.InvoiceValue),
                        TaxableValue = g.Sum(x => x.TaxableValue),
                        CGST = g.Sum(x => x.CGST),
                        SGST = g.Sum(x => x.SGST),
                        IGST = g.Sum(x => x.IGST),
                        Cess = g.Sum(x => x.Cess),
                        TotalTax = g.Sum(x => x.TotalTax),
                        TotalValue = g.Sum(x => x.TotalValue),
                        TaxType = first.TaxType,
                        Status = first.Status,
                        IsDuplicate = false,
                        ValidationSummary = first.ValidationSummary,
                        IsRcm = first.IsRcm,
                        SupplyCategory = first.SupplyCategory,
                        RcmType = first.RcmType,
                        DocumentCategory = first.DocumentCategory,
                        TaxPeriod = first.TaxPeriod,
                        ReturnPeriod = first.ReturnPeriod,
                        PortCode = first.PortCode,
                        BillOfEntryNumber = first.BillOfEntryNumber,
                        BillOfEntryDate = first.BillOfEntryDate,
                        ParentInvoiceNumber = first.ParentInvoiceNumber,
                        ParentInvoiceDate = first.ParentInvoiceDate
                    };
                })
                .ToList();

            // Portal invoices are used as returned and are not grouped. A supplier invoice split
            // into several portal records can therefore pair with only one merged book invoice,
            // and the other records end up as MissingInBooks.
            List<Gstr2BInvoice> gstInvoices = await GetGstInvoicesForScopeAsync(scope, cancellationToken);

            // Filing status lookup
            var vendorComplianceStatuses = _vendorComplianceRepository.Query()
                .Where(x => x.GSTIN != null)
                .ToList();

            // Maps a normalised GSTIN and return period to a vendor filing status. It is built
            // from every compliance record the query returns that has a GSTIN.
            var filingStatusLookup = new Dictionary<(string GSTIN, string Period), string>();
            foreach (var v in vendorComplianceStatuses)
            {
                // Both parts of the key are normalised, so lookups must normalise the same way.
                // Every lookup below does this through NormalizeGstin and NormalizePeriod.
                var key = (NormalizeGstin(v.GSTIN), NormalizePeriod(v.ReturnPeriod));
                // When several records share a key, the first one returned keeps its status and
                // later ones are ignored.
                if (!filingStatusLookup.ContainsKey(key))
                {
                    filingStatusLookup[key] = v.Status;
                }
            }

            var resultRows = new List<ReconciliationRowDto>();
            // Holds the portal invoices already paired with a book invoice. Every pass skips
            // these, which is what keeps a portal record from being matched twice.
            var matchedGstInvoices = new HashSet<Gstr2BInvoice>();

            // 2. Match Books against GST Database
            var unmatchedBooks = new List<PurchaseInvoice>();
            // Exact pass. Books are processed in list order and each one takes the first unclaimed
            // portal invoice that qualifies, so an earlier book can take a record a later book
            // would have matched better.
            foreach (var book in booksList)
            {
                // The book's numbers are normalised once per book. The portal side is normalised
                // inside the predicate for each candidate.
                var bookNormNo = NormalizeInvoiceNumber(book.InvoiceNumber);
                var isBoe = book.DocumentCategory == DocumentCategory.BillOfEntry;
                // For a Bill of Entry the BOE number is the key, falling back to the invoice
                // number when it is null. Other documents leave this value empty and do not use
                // it.
                var bookBoeNo = isBoe ? NormalizeInvoiceNumber(book.BillOfEntryNumber ?? book.InvoiceNumber) : string.Empty;

                // Normal invoices need an equal normalised GSTIN and an equal normalised invoice
                // number. A Bill of Entry needs a portal BOE record with an equal BOE number, with
                // no GSTIN check. Port codes are compared only when both sides have one; if either
                // side is empty, the port condition passes.
                var match = gstInvoices.FirstOrDefault(g =>
                    !matchedGstInvoices.Contains(g) &&
                    (!isBoe
                        ? (string.Equals(NormalizeGstin(g.SupplierGstin), NormalizeGstin(book.SupplierGSTIN), StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo, StringComparison.OrdinalIgnoreCase))
                        : (g.DocumentCategory == DocumentCategory.BillOfEntry &&
                            string.Equals(NormalizeInvoiceNumber(g.BillOfEntryNumber ?? g.InvoiceNumber), bookBoeNo, StringComparison.OrdinalIgnoreCase) &&
                            ((string.IsNullOrEmpty(g.PortCode) || string.IsNullOrEmpty(book.PortCode)) ||
                             string.Equals(NormalizeGstin(g.PortCode), NormalizeGstin(book.PortCode), StringComparison.OrdinalIgnoreCase)))));

                // With no exact candidate, the book goes on to the fuzzy pass instead of being
                // reported.
                if (match != null)
                {
                    // The portal invoice is claimed right away, so later books in this pass and in
                    // both fallback passes cannot pick it.
                    matchedGstInvoices.Add(match);
                    string matchStatus = "Matched";
                    string explanation = isBoe ? "Customs Import Bill of Entry matched on BOE number, date, and tax." : "Exact match on GSTIN, invoice number, date, and tax amounts.";
                    ReconciliationExceptionType exType = ReconciliationExceptionType.None;
                    string reasonCode = null;

                    // Check for slight variations
                    var dayDiff = Math.Abs((book.InvoiceDate.Date - match.InvoiceDate.Date).Days);
                    // Book TotalTax is compared with the portal's CGST + SGST + IGST + Cess,
                    // recomputed here, not with any total stored on the portal record.
                    var taxDiff = Math.Abs(book.TotalTax - (match.CGST + match.SGST + match.IGST + match.Cess));

                    // The case order matters. Example with a tolerance of 1.0: if the date is
                    // outside the day tolerance and the tax differs by 15, the combined message is
                    // used. If the date is outside and the tax differs by 5, 5 is not above 10, so
                    // the date-only branch runs and the tax gap goes unmentioned. If the date is
                    // within tolerance and the tax differs by 5, the result is PartialMatch. A gap
                    // of 0.5 keeps Matched.
                    if (dayDiff > DomainConstants.DefaultDateToleranceDays && taxDiff > amountTolerance * 10)
                    {
                        matchStatus = "PossibleMatch";
                        explanation = $"Date differs by {dayDiff} days and Tax differs by INR {taxDiff:F2}.";
                        exType = ReconciliationExceptionType.DuplicateInvoice;
                        reasonCode = "RC006";
                    }
                    else if (dayDiff > DomainConstants.DefaultDateToleranceDays)
                    {
                        matchStatus = "PossibleMatch";
                        explanation = $"Invoice date differs by {dayDiff} days: Books = {book.InvoiceDate:dd-MM-yyyy}, Portal = {match.InvoiceDate:dd-MM-yyyy}.";
                        exType = ReconciliationExceptionType.DuplicateInvoice;
                        reasonCode = "RC006";
                    }
                    else if (taxDiff > amountTolerance)
                    {
                        matchStatus = "PartialMatch";
                        explanation = $"Tax amount differs by INR {taxDiff:F2}: Books = {book.TotalTax:F2}, Portal = {match.CGST + match.SGST + match.IGST + match.Cess:F2}.";
                        exType = ReconciliationExceptionType.TaxableValueMismatch;
                        reasonCode = "RC007";
                    }

                    // Check Manual Decision Resolution Lookup
                    var manualKey = CreatePurchaseManualDecisionKey(book, match);
                    // The manual key is built from the actual book/portal pair, so a stored
                    // decision applies only while the same pairing comes out again. An accepted
                    // decision clears the exception type and reason code, whatever variance was
                    // found above.
                    if (manualMatchLookup.TryGetValue(manualKey, out var manualRemarks))
                    {
                        matchStatus = "Matched";
                        explanation = string.IsNullOrWhiteSpace(manualRemarks)
                            ? "Manually accepted as Matched."
                            : "Manually accepted as Matched. Remarks: " + manualRemarks;
                        exType = ReconciliationExceptionType.None;
                        reasonCode = null;
                    }
                    else if (manualRejectLookup.TryGetValue(manualKey, out var rejectRemarks))
                    {
                        matchStatus = "Rejected";
                        explanation = string.IsNullOrWhiteSpace(rejectRemarks)
                            ? "Suggested match manually rejected."
                            : "Suggested match manually rejected. Remarks: " + rejectRemarks;
                        exType = ReconciliationExceptionType.ManuallyRejected;
                        reasonCode = "MANUAL_REJECT";
                    }

                    // The period for the filing lookup comes from the portal invoice, falling back
                    // to the book's period when the portal period is empty. The GSTIN always comes
                    // from the book.
                    var periodStr = !string.IsNullOrEmpty(match.ReturnPeriod) ? match.ReturnPeriod : book.ReturnPeriod;
                    var periodKey = (NormalizeGstin(book.SupplierGSTIN), NormalizePeriod(periodStr));
                    // A pair with no filing record counts as "Filed", which differs from the "Not
                    // Filed" default used for book-only rows further down.
                    string filingStatus = filingStatusLookup.TryGetValue(periodKey, out var fStatus) ? fStatus : "Filed";

                    // Matched rows carry the book's Id and both sides' figures. The manual key is
                    // stored as MatchDecisionKey so a decision recorded against this row can be
                    // found on the next run.
                    resultRows.Add(new ReconciliationRowDto
                    {
                        Id = book.Id,
                        BookInvoiceNumber = book.InvoiceNumber,
                        BookInvoiceDate = book.InvoiceDate,
                        BookSupplierGSTIN = book.SupplierGSTIN,
                        BookSupplierName = book.SupplierName,
                        BookTaxableValue = book.TaxableValue,
                        BookCGST = book.CGST, BookSGST = book.SGST, BookIGST = book.IGST, BookCess = book.Cess,
                        BookTotalTax = book.TotalTax, BookInvoiceValue = book.InvoiceValue,
                        BookIsRcm = book.IsRcm, BookSupplyCategory = book.SupplyCategory, BookDocumentCategory = book.DocumentCategory, BookPortCode = book.PortCode, BookBillOfEntryNumber = book.BillOfEntryNumber, BookBillOfEntryDate = book.BillOfEntryDate, BookParentInvoiceNumber = book.ParentInvoiceNumber, BookParentInvoiceDate = book.ParentInvoiceDate,

                        GstInvoiceNumber = match.InvoiceNumber,
                        GstInvoiceDate = match.InvoiceDate,
                        GstSupplierGSTIN = match.SupplierGstin,
                        GstSupplierName = match.SupplierName,
                        GstTaxableValue = match.TaxableValue,
                        GstCGST = match.CGST, GstSGST = match.SGST, GstIGST = match.IGST, GstCess = match.Cess,
                        GstTotalTax = match.CGST + match.SGST + match.IGST + match.Cess,
                        GstInvoiceValue = match.InvoiceValue,
                        GstReturnPeriod = match.ReturnPeriod,
                        GstIsRcm = match.IsRcm, GstSupplyCategory = match.SupplyCategory, GstDocumentCategory = match.DocumentCategory, GstPortCode = match.PortCode, GstBillOfEntryNumber = match.BillOfEntryNumber, GstBillOfEntryDate = match.BillOfEntryDate, GstParentInvoiceNumber = match.ParentInvoiceNumber, GstParentInvoiceDate = match.ParentInvoiceDate,

                        MatchStatus = matchStatus,
                        MatchDecisionKey = manualKey,
                        Explanation = explanation,
                        ExceptionType = exType,
                        ReasonCode = reasonCode,
                        VendorFilingStatus = filingStatus
                    });
                }
                else
                {
                    // Unmatched books keep their original order into the next pass.
                    unmatchedBooks.Add(book);
                }
            }

            // 3. Fallback Level 1: Fuzzy invoice number matching
            var stillUnmatchedBooks = new List<PurchaseInvoice>();
            // Fuzzy pass. Only books that failed the exact pass are tried, and only against portal
            // invoices still unclaimed after it.
            foreach (var book in unmatchedBooks)
            {
                var bookNormNo = NormalizeInvoiceNumber(book.InvoiceNumber);
                var isBoe = book.DocumentCategory == DocumentCategory.BillOfEntry;
                var bookBoeNo = isBoe ? NormalizeInvoiceNumber(book.BillOfEntryNumber ?? book.InvoiceNumber) : string.Empty;

                // Same structure as the exact predicate, but IsFuzzyMatch replaces number
                // equality. GSTIN equality for invoices and the port-code rule for Bills of Entry
                // still apply.
                var match = gstInvoices.FirstOrDefault(g =>
                    !matchedGstInvoices.Contains(g) &&
                    (!isBoe
                        ? (string.Equals(NormalizeGstin(g.SupplierGstin), NormalizeGstin(book.SupplierGSTIN), StringComparison.OrdinalIgnoreCase) &&
                           IsFuzzyMatch(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo))
                        : (g.DocumentCategory == DocumentCategory.BillOfEntry &&
                            IsFuzzyMatch(NormalizeInvoiceNumber(g.BillOfEntryNumber ?? g.InvoiceNumber), bookBoeNo) &&
                            ((string.IsNullOrEmpty(g.PortCode) || string.IsNullOrEmpty(book.PortCode)) ||
                             string.Equals(NormalizeGstin(g.PortCode), NormalizeGstin(book.PortCode), StringComparison.OrdinalIgnoreCase)))));

                // A fuzzy pairing claims the portal invoice exactly like an exact match.
                if (match != null)
                {
                    matchedGstInvoices.Add(match);
                    var periodStr = !string.IsNullOrEmpty(match.ReturnPeriod) ? match.ReturnPeriod : book.ReturnPeriod;
                    var periodKey = (NormalizeGstin(book.SupplierGSTIN), NormalizePeriod(periodStr));
                    string filingStatus = filingStatusLookup.TryGetValue(periodKey, out var fStatus) ? fStatus : "Filed";

                    // Fuzzy pairings are always PossibleMatch with reason RC005, and date and tax
                    // are not checked. Only a stored manual decision turns them into Matched or
                    // Rejected.
                    string matchStatus = "PossibleMatch";
                    string explanation = $"Invoice numbers are similar: Books = '{book.InvoiceNumber}', Portal = '{match.InvoiceNumber}'.";
                    ReconciliationExceptionType exType = ReconciliationExceptionType.FuzzyMatch;
                    string reasonCode = "RC005";

                    // Check Manual Decision Resolution Lookup
                    var manualKey = CreatePurchaseManualDecisionKey(book, match);
                    if (manualMatchLookup.TryGetValue(manualKey, out var manualRemarks))
                    {
                        matchStatus = "Matched";
                        explanation = string.IsNullOrWhiteSpace(manualRemarks)
                            ? "Manually accepted as Matched."
                            : "Manually accepted as Matched. Remarks: " + manualRemarks;
                        exType = ReconciliationExceptionType.None;
                        reasonCode = null;
                    }
                    else if (manualRejectLookup.TryGetValue(manualKey, out var rejectRemarks))
                    {
                        matchStatus = "Rejected";
                        explanation = string.IsNullOrWhiteSpace(rejectRemarks)
                            ? "Suggested match manually rejected."
                            : "Suggested match manually rejected. Remarks: " + rejectRemarks;
                        exType = ReconciliationExceptionType.ManuallyRejected;
                        reasonCode = "MANUAL_REJECT";
                    }

                    resultRows.Add(new ReconciliationRowDto
                    {
                        Id = book.Id,
                        BookInvoiceNumber = book.InvoiceNumber,
                        BookInvoiceDate = book.InvoiceDate,
                        BookSupplierGSTIN = book.SupplierGSTIN,
                        BookSupplierName = book.SupplierName,
                        BookTaxableValue = book.TaxableValue,
                        BookCGST = book.CGST, BookSGST = book.SGST, BookIGST = book.IGST, BookCess = book.Cess,
                        BookTotalTax = book.TotalTax, BookInvoiceValue = book.InvoiceValue,
                        BookIsRcm = book.IsRcm, BookSupplyCategory = book.SupplyCategory, BookDocumentCategory = book.DocumentCategory, BookPortCode = book.PortCode, BookBillOfEntryNumber = book.BillOfEntryNumber, BookBillOfEntryDate = book.BillOfEntryDate, BookParentInvoiceNumber = book.ParentInvoiceNumber, BookParentInvoiceDate = book.ParentInvoiceDate,

                        GstInvoiceNumber = match.InvoiceNumber,
                        GstInvoiceDate = match.InvoiceDate,
                        GstSupplierGSTIN = match.SupplierGstin,
                        GstSupplierName = match.SupplierName,
                        GstTaxableValue = match.TaxableValue,
                        GstCGST = match.CGST, GstSGST = match.SGST, GstIGST = match.IGST, GstCess = match.Cess,
                        GstTotalTax = match.CGST + match.SGST + match.IGST + match.Cess,
                        GstInvoiceValue = match.InvoiceValue,
                        GstReturnPeriod = match.ReturnPeriod,
                        GstIsRcm = match.IsRcm, GstSupplyCategory = match.SupplyCategory, GstDocumentCategory = match.DocumentCategory, GstPortCode = match.PortCode, GstBillOfEntryNumber = match.BillOfEntryNumber, GstBillOfEntryDate = match.BillOfEntryDate, GstParentInvoiceNumber = match.ParentInvoiceNumber, GstParentInvoiceDate = match.ParentInvoiceDate,

                        MatchStatus = matchStatus,
                        MatchDecisionKey = manualKey,
                        Explanation = explanation,
                        ExceptionType = exType,
                        ReasonCode = reasonCode,
                        VendorFilingStatus = filingStatus
                    });
                }
                else
                {
                    // Books with no fuzzy candidate go on to the tax-amount pass.
                    stillUnmatchedBooks.Add(book);
                }
            }

            // Level 2: Tax-Amount Based Matching
            var finalUnmatchedBooks = new List<PurchaseInvoice>();
            // Tax-amount pass. Invoice and BOE numbers are ignored, so a pairing rests only on
            // supplier (or port) and total tax.
            foreach (var book in stillUnmatchedBooks)
            {
                var isBoe = book.DocumentCategory == DocumentCategory.BillOfEntry;
                // The tolerance check is inclusive. Example: book tax 1800.00 against portal 900 +
                // 900 + 0.60 + 0 = 1800.60 gives a gap of 0.60, which is within a tolerance of 1.0
                // and matches. For a Bill of Entry there is no number or GSTIN check, only the
                // category, the tax amount and the port rule.
                var match = gstInvoices.FirstOrDefault(g =>
                    !matchedGstInvoices.Contains(g) &&
                    (!isBoe
                        ? (string.Equals(NormalizeGstin(g.SupplierGstin), NormalizeGstin(book.SupplierGSTIN), StringComparison.OrdinalIgnoreCase) &&
                           Math.Abs(book.TotalTax - (g.CGST + g.SGST + g.IGST + g.Cess)) <= amountTolerance)
                        : (g.DocumentCategory == DocumentCategory.BillOfEntry &&
                           Math.Abs(book.TotalTax - (g.CGST + g.SGST + g.IGST + g.Cess)) <= amountTolerance &&
                           ((string.IsNullOrEmpty(g.PortCode) || string.IsNullOrEmpty(book.PortCode)) ||
                            string.Equals(NormalizeGstin(g.PortCode), NormalizeGstin(book.PortCode), StringComparison.OrdinalIgnoreCase)))));

                // Because of first-come claiming, two invoices from one supplier with equal tax
                // can pair with each other's portal records in this pass.
                if (match != null)
                {
                    matchedGstInvoices.Add(match);
                    var periodStr = !string.IsNullOrEmpty(match.ReturnPeriod) ? match.ReturnPeriod : book.ReturnPeriod;
                    var periodKey = (NormalizeGstin(book.SupplierGSTIN), NormalizePeriod(periodStr));
                    string filingStatus = filingStatusLookup.TryGetValue(periodKey, out var fStatus) ? fStatus : "Filed";

                    // These rows share the fuzzy pass's FuzzyMatch type and RC005 code, and only
                    // the explanation text shows that the numbers differ.
                    string matchStatus = "PossibleMatch";
                    string explanation = $"Invoice numbers differ (Books = '{book.InvoiceNumber}', Portal = '{match.InvoiceNumber}'), but GSTIN and Tax Amount match.";
                    ReconciliationExceptionType exType = ReconciliationExceptionType.FuzzyMatch;
                    string reasonCode = "RC005";

                    // Check Manual Decision Resolution Lookup
                    var manualKey = CreatePurchaseManualDecisionKey(book, match);
                    if (manualMatchLookup.TryGetValue(manualKey, out var manualRemarks))
                    {
                        matchStatus = "Matched";
                        explanation = string.IsNullOrWhiteSpace(manualRemarks)
                            ? "Manually accepted as Matched."
                            : "Manually accepted as Matched. Remarks: " + manualRemarks;
                        exType = ReconciliationExceptionType.None;
                        reasonCode = null;
                    }
                    else if (manualRejectLookup.TryGetValue(manualKey, out var rejectRemarks))
                    {
                        matchStatus = "Rejected";
                        explanation = string.IsNullOrWhiteSpace(rejectRemarks)
                            ? "Suggested match manually rejected."
                            : "Suggested match manually rejected. Remarks: " + rejectRemarks;
                        exType = ReconciliationExceptionType.ManuallyRejected;
                        reasonCode = "MANUAL_REJECT";
                    }

                    resultRows.Add(new ReconciliationRowDto
                    {
                        Id = book.Id,
                        BookInvoiceNumber = book.InvoiceNumber,
                        BookInvoiceDate = book.InvoiceDate,
                        BookSupplierGSTIN = book.SupplierGSTIN,
                        BookSupplierName = book.SupplierName,
                        BookTaxableValue = book.TaxableValue,
                        BookCGST = book.CGST, BookSGST = book.SGST, BookIGST = book.IGST, BookCess = book.Cess,
                        BookTotalTax = book.TotalTax, BookInvoiceValue = book.InvoiceValue,
                        BookIsRcm = book.IsRcm, BookSupplyCategory = book.SupplyCategory, BookDocumentCategory = book.DocumentCategory, BookPortCode = book.PortCode, BookBillOfEntryNumber = book.BillOfEntryNumber, BookBillOfEntryDate = book.BillOfEntryDate, BookParentInvoiceNumber = book.ParentInvoiceNumber, BookParentInvoiceDate = book.ParentInvoiceDate,

                        GstInvoiceNumber = match.InvoiceNumber,
                        GstInvoiceDate = match.InvoiceDate,
                        GstSupplierGSTIN = match.SupplierGstin,
                        GstSupplierName = match.SupplierName,
                        GstTaxableValue = match.TaxableValue,
                        GstCGST = match.CGST, GstSGST = match.SGST, GstIGST = match.IGST, GstCess = match.Cess,
                        GstTotalTax = match.CGST + match.SGST + match.IGST + match.Cess,
                        GstInvoiceValue = match.InvoiceValue,
                        GstReturnPeriod = match.ReturnPeriod,
                        GstIsRcm = match.IsRcm, GstSupplyCategory = match.SupplyCategory, GstDocumentCategory = match.DocumentCategory, GstPortCode = match.PortCode, GstBillOfEntryNumber = match.BillOfEntryNumber, GstBillOfEntryDate = match.BillOfEntryDate, GstParentInvoiceNumber = match.ParentInvoiceNumber, GstParentInvoiceDate = match.ParentInvoiceDate,

                        MatchStatus = matchStatus,
                        MatchDecisionKey = manualKey,
                        Explanation = explanation,
                        ExceptionType = exType,
                        ReasonCode = reasonCode,
                        VendorFilingStatus = filingStatus
                    });
                }
                else
                {
                    // Books still unpaired after all three passes are reported as missing from the
                    // portal.
                    finalUnmatchedBooks.Add(book);
                }
            }

            // 4. Handle remaining unmatched books as MissingInGST
            foreach (var book in finalUnmatchedBooks)
            {
                // Only the book's own period is available here because there is no portal
                // counterpart.
                var periodStr = book.ReturnPeriod;
                var periodKey = (NormalizeGstin(book.SupplierGSTIN), NormalizePeriod(periodStr));
                // Bills of Entry get "N/A" without a lookup. Other books with no filing record
                // default to "Not Filed", unlike the "Filed" default for matched rows.
                string filingStatus = book.DocumentCategory == DocumentCategory.BillOfEntry
                    ? "N/A"
                    : (filingStatusLookup.TryGetValue(periodKey, out var fStatus) ? fStatus : "Not Filed");

                // A Bill of Entry always gets RC009. Other books get RC001 only when the status is
                // exactly "Not Filed", whether it came from a stored record or from the
                // missing-record default, and RC009 for any other status.
                string reasonCode = book.DocumentCategory == DocumentCategory.BillOfEntry
                    ? "RC009"
                    : (filingStatus == "Not Filed" ? "RC001" : "RC009");

                // These rows fill only the book-side fields, and no MatchDecisionKey is set.
                resultRows.Add(new ReconciliationRowDto
                {
                    Id = book.Id,
                    BookInvoiceNumber = book.InvoiceNumber,
                    BookInvoiceDate = book.InvoiceDate,
                    BookSupplierGSTIN = book.SupplierGSTIN,
                    BookSupplierName = book.SupplierName,
                    BookTaxableValue = book.TaxableValue,
                    BookCGST = book.CGST, BookSGST = book.SGST, BookIGST = book.IGST, BookCess = book.Cess,
                    BookTotalTax = book.TotalTax, BookInvoiceValue = book.InvoiceValue,
                    BookIsRcm = book.IsRcm, BookSupplyCategory = book.SupplyCategory, BookDocumentCategory = book.DocumentCategory, BookPortCode = book.PortCode, BookBillOfEntryNumber = book.BillOfEntryNumber, BookBillOfEntryDate = book.BillOfEntryDate, BookParentInvoiceNumber = book.ParentInvoiceNumber, BookParentInvoiceDate = book.ParentInvoiceDate,

                    MatchStatus = "MissingInGST",
                    Explanation = "Invoice exists in books, but is missing from GSTR-2B (Supplier did not upload it).",
                    ExceptionType = ReconciliationExceptionType.MissingInGstr2B,
                    ReasonCode = reasonCode,
                    VendorFilingStatus = filingStatus
                });
            }

            // 5. Handle remaining unmatched GST invoices as MissingInBooks
            foreach (var gst in gstInvoices)
            {
                // Any portal invoice not claimed by a pass is reported as missing from the books.
                if (!matchedGstInvoices.Contains(gst))
                {
                    var periodStr = gst.ReturnPeriod;
                    var periodKey = (NormalizeGstin(gst.SupplierGstin), NormalizePeriod(periodStr));
                    // Missing-in-books rows default to "Filed" when no filing record exists. Bills
                    // of Entry again get "N/A".
                    string filingStatus = gst.DocumentCategory == DocumentCategory.BillOfEntry
                        ? "N/A"
                        : (filingStatusLookup.TryGetValue(periodKey, out var fStatus) ? fStatus : "Filed");

                    // There is no book row to reuse, so the Id is a fresh Guid on every call and
                    // does not stay the same between runs.
                    resultRows.Add(new ReconciliationRowDto
                    {
                        Id = Guid.NewGuid(),
                        GstInvoiceNumber = gst.InvoiceNumber,
                        GstInvoiceDate = gst.InvoiceDate,
                        GstSupplierGSTIN = gst.SupplierGstin,
                        GstSupplierName = gst.SupplierName,
                        GstTaxableValue = gst.TaxableValue,
                        GstCGST = gst.CGST, GstSGST = gst.SGST, GstIGST = gst.IGST, GstCess = gst.Cess,
                        GstTotalTax = gst.CGST + gst.SGST + gst.IGST + gst.Cess,
                        GstInvoiceValue = gst.InvoiceValue,
                        GstReturnPeriod = gst.ReturnPeriod,
                        GstIsRcm = gst.IsRcm, GstSupplyCategory = gst.SupplyCategory, GstDocumentCategory = gst.DocumentCategory, GstPortCode = gst.PortCode, GstBillOfEntryNumber = gst.BillOfEntryNumber, GstBillOfEntryDate = gst.BillOfEntryDate, GstParentInvoiceNumber = gst.ParentInvoiceNumber, GstParentInvoiceDate = gst.ParentInvoiceDate,

                        MatchStatus = "MissingInBooks",
                        Explanation = gst.DocumentCategory == DocumentCategory.BillOfEntry
                            ? "Bill of Entry is present in GSTR-2B, but is missing from your Purchase Register."
                            : "Invoice was uploaded by the supplier in GSTR-2B, but is missing from your Purchase Register.",
                        ExceptionType = ReconciliationExceptionType.MissingInBooks,
                        ReasonCode = "RC003",
                        VendorFilingStatus = filingStatus
                    });
                }
            }

            // Rows sort by status string with the default comparer, so Matched comes ahead of
            // MissingInBooks and MissingInGST, and Rejected falls after the PartialMatch and
            // PossibleMatch rows. Within a status, rows run newest first by book date, using the
            // portal date when there is no book side.
            return resultRows.OrderBy(x => x.MatchStatus).ThenByDescending(x => x.BookInvoiceDate ?? x.GstInvoiceDate).ToList();
        }
    }
}

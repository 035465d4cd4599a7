/*
 * Reconciles a company's sales register against its GSTR-1 portal data for one scope and returns
 * one row for each pairing, gap or consolidated group. Book invoices are split into nil/exempt,
 * B2C and the rest. Portal entries are split into NIL, B2CS and the rest. The rest on both sides
 * go through three matching passes in order (exact number, similar number, then tax amount), all
 * sharing one set of claimed portal invoices, and whatever is left on either side becomes a
 * missing row. B2C and nil/exempt supplies are compared as summed groups, and stored manual accept
 * or reject decisions override the status of any suggested invoice pair.
 */
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    /// <summary>
    /// amountTolerance is an absolute rupee difference used by every comparison below: tax in the
    /// invoice and B2C passes, taxable value for exports and nil groups. The first pass uses ten
    /// times this value as a second threshold.
    /// </summary>
    public async Task<IReadOnlyList<SalesReconciliationRowDto>> ReconcileSalesAsync(ReconciliationScope scope, decimal amountTolerance = 1.00m, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any repository read, so a caller without this
        // permission reaches none of the data below.
        _currentUser.Demand("Reconciliation:Run");

        // Resolved rows from the manual decision source hold pairs a user accepted. They are
        // loaded once and turned into a lookup so each suggested pair needs only a key lookup.
        var manuallyResolved = _exceptionsRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.SourceModule == ManualDecisionSourceModule && x.Status == "Resolved")
            .ToList();
        var manualMatchLookup = BuildManualDecisionLookup(manuallyResolved);

        // Rejected decisions are kept in a separate lookup. Every pass checks the accept lookup
        // first, so a key found in both is treated as accepted.
        var manuallyRejected = _exceptionsRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.SourceModule == ManualDecisionSourceModule && x.Status == "Rejected")
            .ToList();
        var manualRejectLookup = BuildManualDecisionLookup(manuallyRejected);

        // All of the company's invoices are fetched here. Narrowing to the scope happens in memory
        // on the next line.
        var allBooks = await _salesRepository.SearchInvoicesAsync(scope.CompanyId, null, null, null, cancellationToken);
        // Invoices flagged IsDuplicate are dropped before scope filtering, so they never reach any
        // pass or group total.
        var booksList = FilterSalesInvoices(allBooks.Where(x => !x.IsDuplicate).ToList(), scope);

        // Portal invoices are not filtered for duplicates here. Each one can be claimed at most
        // once by the invoice-level passes.
        var allGstr1 = await GetGst1InvoicesForScopeAsync(scope, cancellationToken);

        // Nil-rated, exempt and non-GST supplies leave the invoice-level flow and are reconciled
        // only as totals in the NIL block near the end.
        var booksNilExempt = booksList
            .Where(x => x.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply or SalesSupplyType.NonGstSupply)
            .ToList();

        // Except uses the invoice type's equality and yields a set difference, so what remains is
        // every book invoice outside the three nil-like supply types.
        var booksNonNil = booksList
            .Except(booksNilExempt)
            .ToList();

        // A portal entry with a null Section fails this case-insensitive comparison and stays in
        // the non-NIL list.
        var gstrNil = allGstr1.Where(x => string.Equals(x.Section, "NIL", StringComparison.OrdinalIgnoreCase)).ToList();
        var gstrNonNil = allGstr1.Except(gstrNil).ToList();

        // UnregisteredOutward is always B2C. Any other type except an export is B2C when the GSTIN
        // is blank or "URD". An export stays in the invoice-level passes even with no GSTIN.
        var booksB2c = booksNonNil
            .Where(x => x.SupplyType == SalesSupplyType.B2C
                || (x.SupplyType != SalesSupplyType.Export && (string.IsNullOrWhiteSpace(x.CustomerGSTIN) || string.Equals(x.CustomerGSTIN, "URD", StringComparison.OrdinalIgnoreCase))))
            .ToList();

        // Holds book invoices with a GSTIN, plus exports.
        var booksB2bExpWop = booksNonNil.Except(booksB2c).ToList();

        // B2CS portal entries are compared only against grouped B2C book totals. The other non-NIL
        // sections, such as EXP, go to the invoice-level passes.
        var gstrB2cs = gstrNonNil.Where(x => string.Equals(x.Section, "B2CS", StringComparison.OrdinalIgnoreCase)).ToList();
        var gstrNonB2cs = gstrNonNil.Except(gstrB2cs).ToList();

        // rows collects the output of every block in this method. It is sorted once on return.
        var rows = new List<SalesReconciliationRowDto>();
        // Shared by all three passes and by the portal-only loop. A portal invoice added here
        // can't be offered to a later book or pass, and it won't be reported as missing from
        // books.
        var matchedGstInvoices = new HashSet<Gstr1Invoice>();

        // The passes feed each other: books that fail one pass are collected and become the input
        // to the next.
        var unmatchedBooksB2bExpWop = new List<SalesInvoice>();

        // STEP 1 — EXACT MATCH
        foreach (var book in booksB2bExpWop)
        {
            // The book's number and GSTIN are normalized once per book, because the candidate
            // predicate normalizes each portal invoice on every check.
            var bookNormNo = NormalizeInvoiceNumber(book.InvoiceNumber);
            var bookNormGstin = NormalizeGstin(book.CustomerGSTIN);
            // A category-compatible pair can still differ in category. When it does, the pair gets
            // a softer status below.
            var bookCategory = GetSalesDocumentCategory(book);

            // A candidate must have a compatible category and either the same GSTIN and number,
            // or, for an export, an EXP section and the same number with GSTIN
            // ignored. The Section null check keeps Equals from throwing.
            var exactMatch = gstrNonB2cs.FirstOrDefault(g =>
                !matchedGstInvoices.Contains(g) &&
                AreSalesDocumentCategoriesCompatible(bookCategory, g.DocumentCategory) &&
                (
                (string.Equals(NormalizeGstin(g.CustomerGstin), bookNormGstin, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo, StringComparison.OrdinalIgnoreCase)) ||
                (book.SupplyType == SalesSupplyType.Export &&
                 g.Section != null && g.Section.Equals("EXP", StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo, StringComparison.OrdinalIgnoreCase))
                ));

            // FirstOrDefault takes the first unclaimed candidate in portal order. Because this
            // pass runs over every book before the fuzzy pass starts, exact pairs claim their
            // portal invoices first.
            if (exactMatch != null)
            {
                matchedGstInvoices.Add(exactMatch);

                // A pair whose categories are compatible but not equal starts as PossibleMatch
                // rather than Matched.
                bool isDocCategoryMismatch = bookCategory != exactMatch.DocumentCategory;
                string matchStatus = isDocCategoryMismatch ? "PossibleMatch" : "Matched";
                string explanation = isDocCategoryMismatch
                    ? BuildDocumentCategoryMismatchExplanation(bookCategory, exactMatch.DocumentCategory, "GSTIN and invoice number match")
                    : "Exact match on GSTIN, invoice number, date, and tax amounts.";

                // Time of day is stripped and the sign dropped, so 1 March against 6 March gives 5
                // in either order.
                var dateDiff = Math.Abs((book.InvoiceDate.Date - exactMatch.InvoiceDate.Date).Days);
                // The portal total is rebuilt from its four components, while the book side uses
                // its stored TotalTax.
                var taxDiff = Math.Abs(book.TotalTax - (exactMatch.CGST + exactMatch.SGST + exactMatch.IGST + exactMatch.Cess));

                // With the default tolerance of 1.00, the tax threshold in this combined branch is
                // 10.00. A date gap beyond the allowed days plus a tax gap of 25.00 lands here,
                // while the same date gap with a tax gap of 5.00 falls to the date-only branch.
                if (dateDiff > DomainConstants.DefaultDateToleranceDays && taxDiff > amountTolerance * 10)
                {
                    matchStatus = "PossibleMatch";
                    explanation = $"Date differs by {dateDiff} days and Tax differs by INR {taxDiff:F2}.";
                }
                else if (dateDiff > DomainConstants.DefaultDateToleranceDays)
                {
                    // Any of these three branches replaces the category-mismatch text set earlier.
                    matchStatus = "PossibleMatch";
                    explanation = $"Invoice date differs by {dateDiff} days: Books = {book.InvoiceDate:dd-MM-yyyy}, Portal = {exactMatch.InvoiceDate:dd-MM-yyyy}.";
                }
                else if (taxDiff > amountTolerance)
                {
                    matchStatus = "PartialMatch";
                    explanation = $"Tax amount differs by INR {taxDiff:F2}: Books = {book.TotalTax:F2}, Portal = {exactMatch.CGST + exactMatch.SGST + exactMatch.IGST + exactMatch.Cess:F2}.";
                }

                // The key joins both sides' normalized GSTIN and invoice number as "gstin:number
                // == gstin:number". Manual decisions must have been stored with this same shape
                // for the lookup to find them.
                var manualDecisionKey = $"{NormalizeGstin(book.CustomerGSTIN)}:{NormalizeInvoiceNumber(book.InvoiceNumber)} == {NormalizeGstin(exactMatch.CustomerGstin)}:{NormalizeInvoiceNumber(exactMatch.InvoiceNumber)}";
                // A stored manual decision overrides every automatic status and explanation worked
                // out above, including the date and tax checks.
                if (manualMatchLookup.TryGetValue(manualDecisionKey, out var accRemarks))
                {
                    matchStatus = "Matched";
                    explanation = string.IsNullOrWhiteSpace(accRemarks)
                        ? "Manually accepted as Matched."
                        : "Manually accepted as Matched. Remarks: " + accRemarks;
                }
                else if (manualRejectLookup.TryGetValue(manualDecisionKey, out var rejRemarks))
                {
                    matchStatus = "Rejected";
                    explanation = string.IsNullOrWhiteSpace(rejRemarks)
                        ? "Suggested match manually rejected."
                        : "Suggested match manually rejected. Remarks: " + rejRemarks;
                }

                // Book fields are copied as stored, and the portal total tax is summed from its
                // parts in the same way as in taxDiff.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = book.Id,
                    BookInvoiceNumber = book.InvoiceNumber,
                    BookInvoiceDate = book.InvoiceDate,
                    BookCustomerGSTIN = book.CustomerGSTIN,
                    BookCustomerName = book.CustomerName,
                    BookTaxableValue = book.TaxableValue,
                    BookCGST = book.CGST,
                    BookSGST = book.SGST,
                    BookIGST = book.IGST,
                    BookCess = book.Cess,
                    BookTotalTax = book.TotalTax,
                    BookInvoiceValue = book.InvoiceValue,
                    BookDocumentCategory = bookCategory,

                    GstInvoiceNumber = exactMatch.InvoiceNumber,
                    GstInvoiceDate = exactMatch.InvoiceDate,
                    GstCustomerGSTIN = exactMatch.CustomerGstin,
                    GstCustomerName = exactMatch.CustomerName,
                    GstTaxableValue = exactMatch.TaxableValue,
                    GstCGST = exactMatch.CGST,
                    GstSGST = exactMatch.SGST,
                    GstIGST = exactMatch.IGST,
                    GstCess = exactMatch.Cess,
                    GstTotalTax = exactMatch.CGST + exactMatch.SGST + exactMatch.IGST + exactMatch.Cess,
                    GstInvoiceValue = exactMatch.InvoiceValue,
                    GstReturnPeriod = exactMatch.ReturnPeriod,
                    GstSection = exactMatch.Section,
                    GstDocumentCategory = exactMatch.DocumentCategory,

                    MatchStatus = matchStatus,
                    Explanation = explanation
                });
            }
            else
            {
                // Only books with no exact candidate move on to the fuzzy pass.
                unmatchedBooksB2bExpWop.Add(book);
            }
        }

        // STEP 2 — FUZZY MATCH
        var stillUnmatchedBooksB2bExpWop = new List<SalesInvoice>();

        // The second pass runs only over books left by the first, and against portal invoices not
        // yet claimed.
        foreach (var book in unmatchedBooksB2bExpWop)
        {
            var bookNormNo = NormalizeInvoiceNumber(book.InvoiceNumber);
            var bookNormGstin = NormalizeGstin(book.CustomerGSTIN);
            var bookCategory = GetSalesDocumentCategory(book);

            // The predicate matches the first pass's, with IsFuzzyMatch in place of equal invoice
            // numbers. GSTIN must still match exactly, except for an export paired with an EXP
            // entry.
            var fuzzyMatch = gstrNonB2cs.FirstOrDefault(g =>
                !matchedGstInvoices.Contains(g) &&
                AreSalesDocumentCategoriesCompatible(bookCategory, g.DocumentCategory) &&
                (
                (string.Equals(NormalizeGstin(g.CustomerGstin), bookNormGstin, StringComparison.OrdinalIgnoreCase) &&
                 IsFuzzyMatch(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo)) ||
                (book.SupplyType == SalesSupplyType.Export &&
                 g.Section != null && g.Section.Equals("EXP", StringComparison.OrdinalIgnoreCase) &&
                 IsFuzzyMatch(NormalizeInvoiceNumber(g.InvoiceNumber), bookNormNo))
                ));

            // A fuzzy pair is never set to Matched automatically. Only a manual accept promotes
            // it.
            if (fuzzyMatch != null)
            {
                matchedGstInvoices.Add(fuzzyMatch);

                // Date and tax are not compared in this pass, so the status stays PossibleMatch
                // whatever those values are.
                var matchStatus = "PossibleMatch";
                var explanation = $"Invoice numbers are similar: Books = '{book.InvoiceNumber}', Portal = '{fuzzyMatch.InvoiceNumber}'.";
                // The category note is appended to the similar-number text here, not put in its
                // place as in the first pass.
                if (bookCategory != fuzzyMatch.DocumentCategory)
                {
                    explanation += " " + BuildDocumentCategoryMismatchExplanation(bookCategory, fuzzyMatch.DocumentCategory, "GSTIN and similar invoice number match");
                }

                // This key is built the same way as in the first pass, so a decision saved for a
                // fuzzy pair is found again on later runs.
                var manualDecisionKey = $"{NormalizeGstin(book.CustomerGSTIN)}:{NormalizeInvoiceNumber(book.InvoiceNumber)} == {NormalizeGstin(fuzzyMatch.CustomerGstin)}:{NormalizeInvoiceNumber(fuzzyMatch.InvoiceNumber)}";
                if (manualMatchLookup.TryGetValue(manualDecisionKey, out var accRemarks))
                {
                    matchStatus = "Matched";
                    explanation = string.IsNullOrWhiteSpace(accRemarks)
                        ? "Manually accepted as Matched."
                        : "Manually accepted as Matched. Remarks: " + accRemarks;
                }
                else if (manualRejectLookup.TryGetValue(manualDecisionKey, out var rejRemarks))
                {
                    matchStatus = "Rejected";
                    explanation = string.IsNullOrWhiteSpace(rejRemarks)
                        ? "Suggested match manually rejected."
                        : "Suggested match manually rejected. Remarks: " + rejRemarks;
                }

                // Same column mapping as the exact-match row, taken from the fuzzy candidate.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = book.Id,
                    BookInvoiceNumber = book.InvoiceNumber,
                    BookInvoiceDate = book.InvoiceDate,
                    BookCustomerGSTIN = book.CustomerGSTIN,
                    BookCustomerName = book.CustomerName,
                    BookTaxableValue = book.TaxableValue,
                    BookCGST = book.CGST,
                    BookSGST = book.SGST,
                    BookIGST = book.IGST,
                    BookCess = book.Cess,
                    BookTotalTax = book.TotalTax,
                    BookInvoiceValue = book.InvoiceValue,
                    BookDocumentCategory = bookCategory,

                    GstInvoiceNumber = fuzzyMatch.InvoiceNumber,
                    GstInvoiceDate = fuzzyMatch.InvoiceDate,
                    GstCustomerGSTIN = fuzzyMatch.CustomerGstin,
                    GstCustomerName = fuzzyMatch.CustomerName,
                    GstTaxableValue = fuzzyMatch.TaxableValue,
                    GstCGST = fuzzyMatch.CGST,
                    GstSGST = fuzzyMatch.SGST,
                    GstIGST = fuzzyMatch.IGST,
                    GstCess = fuzzyMatch.Cess,
                    GstTotalTax = fuzzyMatch.CGST + fuzzyMatch.SGST + fuzzyMatch.IGST + fuzzyMatch.Cess,
                    GstInvoiceValue = fuzzyMatch.InvoiceValue,
                    GstReturnPeriod = fuzzyMatch.ReturnPeriod,
                    GstSection = fuzzyMatch.Section,
                    GstDocumentCategory = fuzzyMatch.DocumentCategory,

                    MatchStatus = matchStatus,
                    Explanation = explanation
                });
            }
            else
            {
                // Books with no similar-number candidate go on to the tax-amount pass.
                stillUnmatchedBooksB2bExpWop.Add(book);
            }
        }

        // STEP 3 — TAX AMOUNT MATCH
        var leftoverUnmatchedBooksB2bExpWop = new List<SalesInvoice>();

        // This is the last automatic pass: here only GSTIN and amount tie a book to a portal
        // invoice.
        foreach (var book in stillUnmatchedBooksB2bExpWop)
        {
            // The invoice number isn't normalized here because this pass never compares numbers,
            // though the manual decision key below still uses them.
            var bookNormGstin = NormalizeGstin(book.CustomerGSTIN);
            var bookCategory = GetSalesDocumentCategory(book);

            // Invoice numbers are ignored here. With the default tolerance, a book tax of 180.00
            // pairs with a same-GSTIN portal tax of 180.90 but not 181.50. For exports,
            // taxable value is compared instead of tax.
            var taxMatch = gstrNonB2cs.FirstOrDefault(g =>
                !matchedGstInvoices.Contains(g) &&
                AreSalesDocumentCategoriesCompatible(bookCategory, g.DocumentCategory) &&
                (
                (string.Equals(NormalizeGstin(g.CustomerGstin), bookNormGstin, StringComparison.OrdinalIgnoreCase) &&
                 Math.Abs(book.TotalTax - (g.CGST + g.SGST + g.IGST + g.Cess)) <= amountTolerance) ||
                (book.SupplyType == SalesSupplyType.Export &&
                 g.Section != null && g.Section.Equals("EXP", StringComparison.OrdinalIgnoreCase) &&
                 Math.Abs(book.TaxableValue - g.TaxableValue) <= amountTolerance)
                ));

            // As in the fuzzy pass, a pair found here starts as PossibleMatch and changes only
            // through a manual decision.
            if (taxMatch != null)
            {
                matchedGstInvoices.Add(taxMatch);

                var matchStatus = "PossibleMatch";
                var explanation = $"Invoice numbers differ (Books = '{book.InvoiceNumber}', Portal = '{taxMatch.InvoiceNumber}'), but GSTIN and Tax Amount match.";
                if (bookCategory != taxMatch.DocumentCategory)
                {
                    explanation += " " + BuildDocumentCategoryMismatchExplanation(bookCategory, taxMatch.DocumentCategory, "GSTIN and tax amount match");
                }

                // The key shape is shared with the earlier passes, so a pair accepted once is
                // recognized in whichever pass finds it.
                var manualDecisionKey = $"{NormalizeGstin(book.CustomerGSTIN)}:{NormalizeInvoiceNumber(book.InvoiceNumber)} == {NormalizeGstin(taxMatch.CustomerGstin)}:{NormalizeInvoiceNumber(taxMatch.InvoiceNumber)}";
                if (manualMatchLookup.TryGetValue(manualDecisionKey, out var accRemarks))
                {
                    matchStatus = "Matched";
                    explanation = string.IsNullOrWhiteSpace(accRemarks)
                        ? "Manually accepted as Matched."
                        : "Manually accepted as Matched. Remarks: " + accRemarks;
                }
                else if (manualRejectLookup.TryGetValue(manualDecisionKey, out var rejRemarks))
                {
                    matchStatus = "Rejected";
                    explanation = string.IsNullOrWhiteSpace(rejRemarks)
                        ? "Suggested match manually rejected."
                        : "Suggested match manually rejected. Remarks: " + rejRemarks;
                }

                // Same column mapping as the other passes, taken from the tax-amount candidate.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = book.Id,
                    BookInvoiceNumber = book.InvoiceNumber,
                    BookInvoiceDate = book.InvoiceDate,
                    BookCustomerGSTIN = book.CustomerGSTIN,
                    BookCustomerName = book.CustomerName,
                    BookTaxableValue = book.TaxableValue,
                    BookCGST = book.CGST,
                    BookSGST = book.SGST,
                    BookIGST = book.IGST,
                    BookCess = book.Cess,
                    BookTotalTax = book.TotalTax,
                    BookInvoiceValue = book.InvoiceValue,
                    BookDocumentCategory = bookCategory,

                    GstInvoiceNumber = taxMatch.InvoiceNumber,
                    GstInvoiceDate = taxMatch.InvoiceDate,
                    GstCustomerGSTIN = taxMatch.CustomerGstin,
                    GstCustomerName = taxMatch.CustomerName,
                    GstTaxableValue = taxMatch.TaxableValue,
                    GstCGST = taxMatch.CGST,
                    GstSGST = taxMatch.SGST,
                    GstIGST = taxMatch.IGST,
                    GstCess = taxMatch.Cess,
                    GstTotalTax = taxMatch.CGST + taxMatch.SGST + taxMatch.IGST + taxMatch.Cess,
                    GstInvoiceValue = taxMatch.InvoiceValue,
                    GstReturnPeriod = taxMatch.ReturnPeriod,
                    GstSection = taxMatch.Section,
                    GstDocumentCategory = taxMatch.DocumentCategory,

                    MatchStatus = matchStatus,
                    Explanation = explanation
                });
            }
            else
            {
                // Books that fail all three passes get no portal side.
                leftoverUnmatchedBooksB2bExpWop.Add(book);
            }
        }

        // Each of these leftover books becomes a row with only book columns filled and the status
        // MissingInGST.
        foreach (var book in leftoverUnmatchedBooksB2bExpWop)
        {
            // GetSalesDocumentCategory is called here directly because the category computed
            // inside the pass loops is out of scope.
            rows.Add(new SalesReconciliationRowDto
            {
                Id = book.Id,
                BookInvoiceNumber = book.InvoiceNumber,
                BookInvoiceDate = book.InvoiceDate,
                BookCustomerGSTIN = book.CustomerGSTIN,
                BookCustomerName = book.CustomerName,
                BookTaxableValue = book.TaxableValue,
                BookCGST = book.CGST,
                BookSGST = book.SGST,
                BookIGST = book.IGST,
                BookCess = book.Cess,
                BookTotalTax = book.TotalTax,
                BookInvoiceValue = book.InvoiceValue,
                BookDocumentCategory = GetSalesDocumentCategory(book),

                MatchStatus = "MissingInGST",
                Explanation = "Invoice exists in Books Sales Register, but is missing from GSTR-1 (Not filed by you).",
            });
        }

        // Runs after all three passes, so it reports only portal invoices outside NIL and B2CS
        // that no book claimed.
        foreach (var g in gstrNonB2cs)
        {
            // Membership in the shared claimed set is the only test. Unclaimed portal invoices of
            // any section in this list become MissingInBooks.
            if (!matchedGstInvoices.Contains(g))
            {
                // Portal-only rows have no book Id, so each gets a fresh Guid.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = Guid.NewGuid(),

                    GstInvoiceNumber = g.InvoiceNumber,
                    GstInvoiceDate = g.InvoiceDate,
                    GstCustomerGSTIN = g.CustomerGstin,
                    GstCustomerName = g.CustomerName,
                    GstTaxableValue = g.TaxableValue,
                    GstCGST = g.CGST,
                    GstSGST = g.SGST,
                    GstIGST = g.IGST,
                    GstCess = g.Cess,
                    GstTotalTax = g.CGST + g.SGST + g.IGST + g.Cess,
                    GstInvoiceValue = g.InvoiceValue,
                    GstReturnPeriod = g.ReturnPeriod,
                    GstSection = g.Section,
                    GstDocumentCategory = g.DocumentCategory,

                    MatchStatus = "MissingInBooks",
                    Explanation = BuildMissingBooksGstr1Explanation(g)
                });
            }
        }

        // B2C Consolidated reconciliation
        var groupedLocalB2c = booksB2c
            .GroupBy(x => new { POS = GetFunctionalPos(x, gstrB2cs), Rate = GetGstRateFromSales(x) })
            .ToList();

        // Portal B2CS entries are grouped on the same two fields into a dictionary. Anonymous-type
        // keys compare by property values, so a book group and a portal group with equal POS and
        // rate find each other.
        var groupedGstrB2c = gstrB2cs
            .GroupBy(x => new { POS = GetStateCodeFromGstr1(x), Rate = GetGstRateFromGstr1(x) })
            .ToDictionary(g => g.Key, g => g.ToList());

        // Each book group yields exactly one row: a consolidated comparison when a portal group
        // has its key, otherwise MissingInGST.
        foreach (var localGrouping in groupedLocalB2c)
        {
            var key = localGrouping.Key;
            var localGroup = localGrouping.ToList();

            // Every component is summed separately for display, but only the summed TotalTax
            // decides the status.
            var locTaxable = localGroup.Sum(x => x.TaxableValue);
            var locCgst = localGroup.Sum(x => x.CGST);
            var locSgst = localGroup.Sum(x => x.SGST);
            var locIgst = localGroup.Sum(x => x.IGST);
            var locCess = localGroup.Sum(x => x.Cess);
            var locTax = localGroup.Sum(x => x.TotalTax);
            var locVal = localGroup.Sum(x => x.InvoiceValue);

            // A matched portal group is removed from the dictionary, so the loop after this one
            // sees only portal groups with no book counterpart.
            if (groupedGstrB2c.TryGetValue(key, out var gstrGroup))
            {
                groupedGstrB2c.Remove(key);

                var gstrTaxable = gstrGroup.Sum(x => x.TaxableValue);
                var gstrCgst = gstrGroup.Sum(x => x.CGST);
                var gstrSgst = gstrGroup.Sum(x => x.SGST);
                var gstrIgst = gstrGroup.Sum(x => x.IGST);
                var gstrCess = gstrGroup.Sum(x => x.Cess);
                var gstrTax = gstrGroup.Sum(x => x.CGST + x.SGST + x.IGST + x.Cess);
                var gstrVal = gstrGroup.Sum(x => x.InvoiceValue);

                // With the default tolerance, book tax of 900.40 against portal 900.00 gives 0.40
                // and Matched. A gap of 1.50 gives PartialMatch.
                var taxDiff = Math.Abs(locTax - gstrTax);
                var status = taxDiff <= amountTolerance ? "Matched" : "PartialMatch";
                var explanation = status == "Matched" ? $"B2C outward supply consolidated state-wise match (POS {key.POS}, Rate {key.Rate}%)." : $"B2C outward supply tax amount differs by INR {taxDiff:F2}: Books = {locTax:F2}, Portal = {gstrTax:F2}.";

                // A group has no single portal invoice, so the first entry's number, date, period
                // and section stand for the whole group. The amounts are group totals.
                var firstGstr = gstrGroup.First();

                // Consolidated rows carry scope.StartDate as their book date, which places them at
                // the scope's start in the final date ordering.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = Guid.NewGuid(),
                    BookInvoiceNumber = $"B2C Consolidated",
                    BookInvoiceDate = scope.StartDate,
                    BookCustomerGSTIN = string.Empty,
                    BookCustomerName = $"B2C Sales - State [POS {key.POS}]",
                    BookTaxableValue = locTaxable,
                    BookCGST = locCgst,
                    BookSGST = locSgst,
                    BookIGST = locIgst,
                    BookCess = locCess,
                    BookTotalTax = locTax,
                    BookInvoiceValue = locVal,
                    BookDocumentCategory = DocumentCategory.InvoiceForSupply,

                    GstInvoiceNumber = firstGstr.InvoiceNumber,
                    GstInvoiceDate = firstGstr.InvoiceDate,
                    GstCustomerGSTIN = firstGstr.CustomerGstin,
                    GstCustomerName = firstGstr.CustomerName,
                    GstTaxableValue = gstrTaxable,
                    GstCGST = gstrCgst,
                    GstSGST = gstrSgst,
                    GstIGST = gstrIgst,
                    GstCess = gstrCess,
                    GstTotalTax = gstrTax,
                    GstInvoiceValue = gstrVal,
                    GstReturnPeriod = firstGstr.ReturnPeriod,
                    GstSection = firstGstr.Section,
                    GstDocumentCategory = firstGstr.DocumentCategory,

                    MatchStatus = status,
                    Explanation = explanation
                });
            }
            else
            {
                // A book group with no portal group of the same POS and rate has only book totals
                // filled.
                rows.Add(new SalesReconciliationRowDto
                {
                    Id = Guid.NewGuid(),
                    BookInvoiceNumber = $"B2C Consolidated",
                    BookInvoiceDate = scope.StartDate,
                    BookCustomerGSTIN = string.Empty,
                    BookCustomerName = $"B2C Sales - State [POS {key.POS}]",
                    BookTaxableValue = locTaxable,
                    BookCGST = locCgst,
                    BookSGST = locSgst,
                    BookIGST = locIgst,
                    BookCess = locCess,
                    BookTotalTax = locTax,
                    BookInvoiceValue = locVal,
                    BookDocumentCategory = DocumentCategory.InvoiceForSupply,

                    MatchStatus = "MissingInGST",
                    Explanation = $"B2C outward supply for POS {key.POS} ({key.Rate}%) exists in Books, but is missing from GSTR-1 B2CS."
                });
            }
        }

        // Holds only portal B2C groups whose POS and rate matched no book group, because matched
        // ones were removed above.
        foreach (var entry in groupedGstrB2c)
        {
            var key = entry.Key;
            var gstrGroup = entry.Value;

            var gstrTaxable = gstrGroup.Sum(x => x.TaxableValue);
            var gstrCgst = gstrGroup.Sum(x => x.CGST);
            var gstrSgst = gstrGroup.Sum(x => x.SGST);
            var gstrIgst = gstrGroup.Sum(x => x.IGST);
            var gstrCess = gstrGroup.Sum(x => x.Cess);
            var gstrTax = gstrGroup.Sum(x => x.CGST + x.SGST + x.IGST + x.Cess);
            var gstrVal = gstrGroup.Sum(x => x.InvoiceValue);

            // The row shows the first portal entry's identifying fields, with amounts summed over
            // the group.
            var firstGstr = gstrGroup.First();

            rows.Add(new SalesReconciliationRowDto
            {
                Id = Guid.NewGuid(),
                GstInvoiceNumber = firstGstr.InvoiceNumber,
                GstInvoiceDate = firstGstr.InvoiceDate,
                GstCustomerGSTIN = firstGstr.CustomerGstin,
                GstCustomerName = firstGstr.CustomerName,
                GstTaxableValue = gstrTaxable,
                GstCGST = gstrCgst,
                GstSGST = gstrSgst,
                GstIGST = gstrIgst,
                GstCess = gstrCess,
                GstTotalTax = gstrTax,
                GstInvoiceValue = gstrVal,
                GstReturnPeriod = firstGstr.ReturnPeriod,
                GstSection = firstGstr.Section,
                GstDocumentCategory = firstGstr.DocumentCategory,

                MatchStatus = "MissingInBooks",
                Explanation = $"B2C portal entry (POS {key.POS}, Rate {key.Rate}%) is missing from books sales register."
            });
        }

        // NIL/Exempt Supplies reconciliation
        var groupedLocalNil = booksNilExempt
            .GroupBy(x => GetFunctionalDocType(x))
            .ToDictionary(g => g.Key, g => g.ToList());

        // For NIL entries the CustomerGstin field is used as the grouping label, so it has to hold
        // values like the four listed below to be reconciled.
        var groupedGstrNil = gstrNil
            .GroupBy(x => x.CustomerGstin ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.ToList());

        // Lookups use the dictionaries' default case-sensitive comparer, so GetFunctionalDocType
        // and the portal CustomerGstin values must equal these strings exactly.
        foreach (var nilKey in new[] { "INTRAB2B", "INTRB2B", "INTRACONS", "INTRCONS" })
        {
            // TryGetValue leaves the list null when a key is absent, and the null checks below
            // depend on that.
            groupedLocalNil.TryGetValue(nilKey, out var localGroup);
            groupedGstrNil.TryGetValue(nilKey, out var gstrGroup);

            // Groups under keys outside the four listed produce no row, and a key missing on both
            // sides is skipped.
            if (localGroup != null || gstrGroup != null)
            {
                // An absent side counts as zero. For example, books 5000.00 against portal 4998.50
                // gives a gap of 1.50, which exceeds 1.00 and gives PartialMatch.
                var locTaxable = localGroup != null ? localGroup.Sum(x => x.TaxableValue) : 0m;
                var gstrTaxable = gstrGroup != null ? gstrGroup.Sum(x => x.TaxableValue) : 0m;
                var diff = Math.Abs(locTaxable - gstrTaxable);
                // The computed status and explanation are used only when both sides exist. The
                // one-sided branches set their own missing status.
                var status = diff <= amountTolerance ? "Matched" : "PartialMatch";
                var explanation = status == "Matched"
                    ? $"NIL/Exempt outward supply consolidated match for {nilKey}."
                    : $"NIL/Exempt outward supply taxable value differs by INR {diff:F2}: Books = {locTaxable:F2}, Portal = {gstrTaxable:F2}.";

                // Nil rows carry no tax, so total tax is zero on both sides and invoice value is
                // set to the taxable value.
                if (localGroup != null && gstrGroup != null)
                {
                    var firstGstr = gstrGroup.First();
                    rows.Add(new SalesReconciliationRowDto
                    {
                        Id = Guid.NewGuid(),
                        BookInvoiceNumber = $"NIL Consolidated",
                        BookInvoiceDate = scope.StartDate,
                        BookCustomerGSTIN = string.Empty,
                        BookCustomerName = $"NIL/Exempt Supplies ({nilKey})",
                        BookTaxableValue = locTaxable,
                        BookTotalTax = 0m,
                        BookInvoiceValue = locTaxable,
                        BookDocumentCategory = DocumentCategory.TaxTable3_1l_OtherOutwardNilExempt,

                        GstInvoiceNumber = firstGstr.InvoiceNumber,
                        GstInvoiceDate = firstGstr.InvoiceDate,
                        GstCustomerGSTIN = firstGstr.CustomerGstin,
                        GstCustomerName = firstGstr.CustomerName,
                        GstTaxableValue = gstrTaxable,
                        GstTotalTax = 0m,
                        GstInvoiceValue = gstrTaxable,
                        GstReturnPeriod = firstGstr.ReturnPeriod,
                        GstSection = firstGstr.Section,
                        GstDocumentCategory = firstGstr.DocumentCategory,

                        MatchStatus = status,
                        Explanation = explanation
                    });
                }
                else if (localGroup != null)
                {
                    // Only book columns are filled here, since no portal NIL entry carries this
                    // key.
                    rows.Add(new SalesReconciliationRowDto
                    {
                        Id = Guid.NewGuid(),
                        BookInvoiceNumber = $"NIL Consolidated",
                        BookInvoiceDate = scope.StartDate,
                        BookCustomerGSTIN = string.Empty,
                        BookCustomerName = $"NIL/Exempt Supplies ({nilKey})",
                        BookTaxableValue = locTaxable,
                        BookTotalTax = 0m,
                        BookInvoiceValue = locTaxable,
                        BookDocumentCategory = DocumentCategory.TaxTable3_1l_OtherOutwardNilExempt,
                        MatchStatus = "MissingInGST",
                        Explanation = $"NIL/Exempt supplies for {nilKey} are in books but missing from GSTR-1 NIL."
                    });
                }
                else if (gstrGroup != null)
                {
                    // Only portal columns are filled, and the first entry's fields stand for the
                    // group.
                    var firstGstr = gstrGroup.First();
                    rows.Add(new SalesReconciliationRowDto
                    {
                        Id = Guid.NewGuid(),
                        GstInvoiceNumber = firstGstr.InvoiceNumber,
                        GstInvoiceDate = firstGstr.InvoiceDate,
                        GstCustomerGSTIN = firstGstr.CustomerGstin,
                        GstCustomerName = firstGstr.CustomerName,
                        GstTaxableValue = gstrTaxable,
                        GstTotalTax = 0m,
                        GstInvoiceValue = gstrTaxable,
                        GstReturnPeriod = firstGstr.ReturnPeriod,
                        GstSection = firstGstr.Section,
                        GstDocumentCategory = firstGstr.DocumentCategory,
                        MatchStatus = "MissingInBooks",
                        Explanation = $"NIL/Exempt GSTR-1 portal entry ({nilKey}) is missing from books sales register."
                    });
                }
            }
        }

        // Rows are ordered by status name alphabetically (Matched, MissingInBooks, MissingInGST,
        // PartialMatch, PossibleMatch, Rejected), then newest first. A row without a book date
        // sorts by its portal date.
        return rows.OrderBy(x => x.MatchStatus).ThenByDescending(x => x.BookInvoiceDate ?? x.GstInvoiceDate).ToList();
    }
}

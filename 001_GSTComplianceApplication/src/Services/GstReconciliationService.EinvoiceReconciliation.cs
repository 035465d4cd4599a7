/*
 * Reconciles a company's sales register against the e-invoice records for a scope and returns one
 * row for each paired, books-only or portal-only invoice. Book invoices that are not duplicates
 * and fall within the scope are kept if they are exports or carry a registered recipient GSTIN.
 * Each one is then matched against portal invoices not yet claimed, in three passes: exact GSTIN
 * and invoice number, then GSTIN with a fuzzy invoice number, then GSTIN with total tax within
 * tolerance. A shared set of claimed portal invoices stops two book invoices from pairing with the
 * same record. Each pair's status is then adjusted for gaps in document category, date and tax,
 * and finally overridden by resolved or rejected manual decisions.
 */
using System.Security.Cryptography;
using GSTCompliance.Application.Common.Exceptions;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;


namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    public async Task<IReadOnlyList<SalesReconciliationRowDto>> ReconcileEinvoiceSalesAsync(ReconciliationScope scope, decimal amountTolerance = 1.0m, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any repository is read, so a caller without
        // Reconciliation:Run gets no data at all.
        Permissions.Demand(_currentUser, "Reconciliation:Run");

        // Manual decisions are loaded in two groups by status. A key present in both groups
        // resolves as accepted, because the accepted lookup is checked first further down.
        var manualDecisions = _exceptionsRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.SourceModule == ManualDecisionSourceModule && x.Status == "Resolved")
            .ToList();
        var acceptedManualDecisionByInvoiceKey = BuildManualDecisionLookup(manualDecisions);
        var rejectedManualDecisions = _exceptionsRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.SourceModule == ManualDecisionSourceModule && x.Status == "Rejected")
            .ToList();
        var rejectedManualDecisionByInvoiceKey = BuildManualDecisionLookup(rejectedManualDecisions);

        // Duplicates are dropped before scope filtering. Non-export invoices with a blank, "URD"
        // or "UR" recipient GSTIN are excluded, so unregistered sales never show up as
        // MissingInGST.
        var booksList = FilterSalesInvoices(
                (await _salesRepository.SearchInvoicesAsync(scope.CompanyId, cancellationToken: cancellationToken))
                    .Where(x => !x.IsDuplicate),
                scope)
            .Where(x => x.SupplyType == SalesSupplyType.Export || (!string.IsNullOrWhiteSpace(x.CustomerGSTIN) && !x.CustomerGSTIN.Equals("URD", StringComparison.OrdinalIgnoreCase) && !x.CustomerGSTIN.Equals("UR", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // True when some other book invoice (a different Id) with a compatible category has
        // exactly this portal invoice's normalized GSTIN and invoice number. The looser passes use
        // it so they do not take a portal invoice that exactly belongs to another book invoice.
        bool IsDuplicateInvoiceMatch(Gstr1Invoice portal, SalesInvoice currentBook)
        {
            var portalGstin = NormalizeGstin(portal.CustomerGstin);
            var portalInvoiceNo = NormalizeInvoiceNumber(portal.InvoiceNumber);

            return booksList.Any(book =>
                book.Id != currentBook.Id &&
                AreSalesDocumentCategoriesCompatible(GetSalesDocumentCategory(book), portal.DocumentCategory) &&
                NormalizeGstin(book.CustomerGSTIN).Equals(portalGstin, StringComparison.OrdinalIgnoreCase) &&
                NormalizeInvoiceNumber(book.InvoiceNumber).Equals(portalInvoiceNo, StringComparison.OrdinalIgnoreCase));
        }

        // get invoice from Db
        var gstr1Invoices = await GetEinvoiceInvoicesForScopeAsync(scope, cancellationToken);

        var result = new List<SalesReconciliationRowDto>();

        // Portal invoices added here are skipped by every later pass and left out of the
        // MissingInBooks rows. Membership uses Gstr1Invoice's own equality.
        var matchedPortalInvoices = new HashSet<Gstr1Invoice>();
        var missingPortalInvoices = new List<SalesInvoice>();

        // Book invoices are handled in list order, so an earlier one can claim a portal invoice
        // that a later one would also have matched.
        foreach (var book in booksList)
        {
            var bookGstin = NormalizeGstin(book.CustomerGSTIN);
            var bookInvoiceNo = NormalizeInvoiceNumber(book.InvoiceNumber);

            // PRIMARY MATCH
            var bookCategory = GetSalesDocumentCategory(book);

            // The first pass needs exact normalized GSTIN and invoice number. Each ??= below runs
            // a looser pass only when every earlier pass found nothing.
            var match =
                gstr1Invoices
                    .Where(x => !matchedPortalInvoices.Contains(x))
                    .Where(x => AreSalesDocumentCategoriesCompatible(bookCategory, x.DocumentCategory))
                    .FirstOrDefault(x =>
                        NormalizeGstin(x.CustomerGstin)
                            .Equals(bookGstin, StringComparison.OrdinalIgnoreCase) &&

                        NormalizeInvoiceNumber(x.InvoiceNumber)
                            .Equals(bookInvoiceNo, StringComparison.OrdinalIgnoreCase)
                    );

            // SECOND PASS
            match ??= gstr1Invoices
                .Where(x => !matchedPortalInvoices.Contains(x))
                .Where(x => !IsDuplicateInvoiceMatch(x, book))
                .Where(x => AreSalesDocumentCategoriesCompatible(bookCategory, x.DocumentCategory))
                .FirstOrDefault(x =>
                    NormalizeGstin(x.CustomerGstin)
                        .Equals(bookGstin, StringComparison.OrdinalIgnoreCase) &&

                    IsFuzzyMatch(
                        NormalizeInvoiceNumber(x.InvoiceNumber),
                        bookInvoiceNo
                    ));

            // THIRD PASS (TAX FALLBACK)
            match ??= gstr1Invoices
                .Where(x => !matchedPortalInvoices.Contains(x))
                .Where(x => !IsDuplicateInvoiceMatch(x, book))
                .Where(x => AreSalesDocumentCategoriesCompatible(bookCategory, x.DocumentCategory))
                .FirstOrDefault(x =>
                    NormalizeGstin(x.CustomerGstin)
                        .Equals(bookGstin, StringComparison.OrdinalIgnoreCase) &&

                    Math.Abs(GetSalesInvoiceTotalTax(book) - GetGstr1TotalTax(x)) <= amountTolerance
                );

            // RESULT BUILD
            if (match is null)
            {
                missingPortalInvoices.Add(book);
                continue;
            }

            matchedPortalInvoices.Add(match);

            // Only the date parts are compared, so the time of day never adds a day.
            var daysDiff = Math.Abs((book.InvoiceDate.Date - match.InvoiceDate.Date).Days);
            var taxDiff = Math.Abs(GetSalesInvoiceTotalTax(book) - GetGstr1TotalTax(match));

            var invoiceNumbersMatch = NormalizeInvoiceNumber(match.InvoiceNumber).Equals(bookInvoiceNo, StringComparison.OrdinalIgnoreCase);
            // Pairs found by the fuzzy or tax pass have different invoice numbers, so they start
            // as PossibleMatch.
            var status = invoiceNumbersMatch ? "Matched" : "PossibleMatch";
            var remarks = invoiceNumbersMatch
                ? "Matched using sales reconciliation logic: recipient GSTIN and invoice number. Tax checked on total CGST + SGST/UTGST + IGST + Cess; IRN is not used as a matching key."
                : $"Invoice number differs: Books = {book.InvoiceNumber}, E-Invoice = {match.InvoiceNumber}. Paired on recipient GSTIN with a similar invoice number or total tax; verify before filing.";
            // Compatible categories can still differ. When they do, this note replaces the
            // invoice-number remarks.
            if (bookCategory != match.DocumentCategory)
            {
                status = "PossibleMatch";
                remarks = $"Document type differs: Books = {bookCategory}, E-Invoice = {match.DocumentCategory}. GSTIN and invoice number match; verify the document type before filing.";
            }


            // The date and tax checks can override the status again. A tax-only gap sets
            // PartialMatch even over an earlier PossibleMatch. For example, with tolerance 1.0, a
            // 5.00 tax gap gives PartialMatch unless the date gap also exceeds
            // DefaultDateToleranceDays, in which case PossibleMatch wins.
            if (daysDiff > DomainConstants.DefaultDateToleranceDays && taxDiff > amountTolerance)
            {
                status = "PossibleMatch";
                remarks = $"E-invoice date differs by {daysDiff} days and tax differs by INR {taxDiff:F2}.";
            }
            else if (daysDiff > DomainConstants.DefaultDateToleranceDays)
            {
                status = "PossibleMatch";
                remarks = $"E-invoice date differs by {daysDiff} days.";
            }
            else if (taxDiff > amountTolerance)
            {
                status = "PartialMatch";
                remarks = $"E-invoice total tax differs by INR {taxDiff:F2}: Books = {GetSalesInvoiceTotalTax(book):F2}, E-Invoice = {GetGstr1TotalTax(match):F2}.";
            }

            // Puts the category note back when the date or tax remarks replaced it.
            if (bookCategory != match.DocumentCategory && !remarks.Contains("Document type differs", StringComparison.OrdinalIgnoreCase))
            {
                remarks += $" Document type differs: Books = {bookCategory}, E-Invoice = {match.DocumentCategory}.";
            }


            // The key joins the normalized book and portal GSTIN:number pairs with " == " after an
            // "EINV|" prefix. A stored manual decision applies only when its lookup key equals
            // this exact string.
            var invoiceKey =
                $"EINV|{NormalizeGstin(book.CustomerGSTIN)}:{NormalizeInvoiceNumber(book.InvoiceNumber)} == {NormalizeGstin(match.CustomerGstin)}:{NormalizeInvoiceNumber(match.InvoiceNumber)}";

            // Manual decisions override every computed status and remark. Accepted is checked
            // before rejected.
            if (acceptedManualDecisionByInvoiceKey.TryGetValue(invoiceKey, out var manualRemarks))
            {
                status = "Matched";
                remarks = string.IsNullOrWhiteSpace(manualRemarks)
                    ? "Manually accepted as Matched."
                    : $"Manually accepted as Matched. Remarks: {manualRemarks}";
            }
            else if (rejectedManualDecisionByInvoiceKey.TryGetValue(invoiceKey, out var rejectedManualRemarks))
            {
                status = "Rejected";
                remarks = string.IsNullOrWhiteSpace(rejectedManualRemarks)
                    ? "Suggested e-invoice match manually rejected."
                    : $"Suggested e-invoice match manually rejected. Remarks: {rejectedManualRemarks}";
            }

            result.Add(CreateBookSalesRow(book, match, status, remarks));
        }

        // Missing in GST
        foreach (var book in missingPortalInvoices)
        {
            result.Add(CreateBookSalesRow(
                book,
                null,
                "MissingInGST",
                "Invoice exists in Books Sales Register, but no matching e-invoice was found using GSTIN, invoice number, date, or tax amount."));
        }

        // Missing in Books
        foreach (var invoice in gstr1Invoices
                     .Where(x => !matchedPortalInvoices.Contains(x)))
        {
            result.Add(CreateBookSalesRow(
                null,
                invoice,
                "MissingInBooks",
                "E-invoice exists on portal, but is missing from Books Sales Register."));
        }

        // Rows are sorted alphabetically by status text, then newest first. A row with no book
        // side uses the portal date.
        return result
            .OrderBy(x => x.MatchStatus)
            .ThenByDescending(x => x.BookInvoiceDate ?? x.GstInvoiceDate)
            .ToList();
    }
}

/*
 * Condenses sales reconciliation rows into one summary of counts and signed tax totals. Each of
 * the two public methods runs a different reconciliation and passes its rows to the shared static
 * builder. The builder walks the rows once and tallies three things: per-side invoice counts and
 * signed tax, GSTR-side taxable value for credit notes, debit notes and exports, and a count and
 * amount per match status.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    /// <summary>
    /// The tolerance only goes to the reconciliation step, and the summary does no amount
    /// comparison of its own.
    /// </summary>
    public async Task<SalesReconciliationSummaryDto> GetSalesSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default)
    {
        return BuildSalesSummary(await ReconcileSalesAsync(scope, amountTolerance, cancellationToken));
    }

    public async Task<SalesReconciliationSummaryDto> GetEinvoiceSalesSummaryAsync(
        ReconciliationScope scope,
        decimal amountTolerance = 1.0m,
        CancellationToken cancellationToken = default)
    {
        return BuildSalesSummary(await ReconcileEinvoiceSalesAsync(scope, amountTolerance, cancellationToken));
    }

    /// <summary>
    /// Enumerates the rows only once. Empty input gives a DTO with every count and total at zero.
    /// </summary>
    private static SalesReconciliationSummaryDto BuildSalesSummary(IEnumerable<SalesReconciliationRowDto> rows)
    {
        var totalMatched = 0;
        decimal matchedBookTax = 0;
        var totalPartialMatch = 0;
        decimal partialBookTax = 0;
        var totalPossibleMatch = 0;
        decimal possibleBookTax = 0;
        var totalMissingInBook = 0;
        decimal missingBookValue = 0;
        var totalMissingInGSTR1 = 0;
        decimal missingGstrValue = 0;

        decimal bookDcnSigned = 0;
        decimal gstrDcnSigned = 0;
        decimal gstrCreditNoteTaxable = 0;
        decimal gstrDebitNoteTaxable = 0;
        decimal gstrExportFiled = 0;

        int bookInvoiceCount = 0;
        int gstrInvoiceCount = 0;

        foreach (var row in rows)
        {
            // A side counts a row only when that side's invoice date is present. A row with both
            // dates counts on both sides, so the book and GSTR counts can differ.
            if (row.BookInvoiceDate.HasValue)
            {
                bookInvoiceCount++;
                // The sign of each amount comes from Gstr1AccountingRules based on the document
                // category, so the total is a net figure rather than a plain sum.
                bookDcnSigned += Gstr1AccountingRules.GetSignedAmount(row.BookDocumentCategory, row.BookTotalTax);
            }

            if (row.GstInvoiceDate.HasValue)
            {
                gstrInvoiceCount++;
                gstrDcnSigned += Gstr1AccountingRules.GetSignedAmount(row.GstDocumentCategory, row.GstTotalTax);
                // Only the GSTR side is split by category, and any category not listed adds
                // nothing to these three totals.
                switch (row.GstDocumentCategory)
                {
                    case DocumentCategory.CreditNote:
                        gstrCreditNoteTaxable += row.GstTaxableValue;
                        break;
                    case DocumentCategory.DebitNote:
                        gstrDebitNoteTaxable += row.GstTaxableValue;
                        break;
                    case DocumentCategory.Export:
                        gstrExportFiled += row.GstTaxableValue;
                        break;
                }
            }

            // Statuses are matched as exact strings. An unlisted or differently cased status still
            // counts in the side totals above but lands in no bucket here.
            switch (row.MatchStatus)
            {
                case "Matched":
                    totalMatched++;
                    matchedBookTax += Gstr1AccountingRules.GetSignedAmount(row.BookDocumentCategory, row.BookTotalTax);
                    break;
                case "PartialMatch":
                    totalPartialMatch++;
                    partialBookTax += Gstr1AccountingRules.GetSignedAmount(row.BookDocumentCategory, row.BookTotalTax);
                    break;
                case "PossibleMatch":
                    totalPossibleMatch++;
                    possibleBookTax += Gstr1AccountingRules.GetSignedAmount(row.BookDocumentCategory, row.BookTotalTax);
                    break;
                // The book side is absent here, so the GSTR-side category and tax are used. Every
                // other status uses book-side values.
                case "MissingInBooks":
                    totalMissingInBook++;
                    missingBookValue += Gstr1AccountingRules.GetSignedAmount(row.GstDocumentCategory, row.GstTotalTax);
                    break;
                case "MissingInGST":
                    totalMissingInGSTR1++;
                    missingGstrValue += Gstr1AccountingRules.GetSignedAmount(row.BookDocumentCategory, row.BookTotalTax);
                    break;
            }
        }

        // Arguments are positional, so their order must match the DTO constructor, and swapping
        // two decimals would still compile.
        return new SalesReconciliationSummaryDto(
            totalMatched, matchedBookTax,
            totalPartialMatch, partialBookTax,
            totalPossibleMatch, possibleBookTax,
            totalMissingInBook, missingBookValue,
            totalMissingInGSTR1, missingGstrValue,
            bookInvoiceCount, bookDcnSigned,
            gstrInvoiceCount, gstrDcnSigned,
            gstrCreditNoteTaxable, gstrDebitNoteTaxable, gstrExportFiled);
    }
}

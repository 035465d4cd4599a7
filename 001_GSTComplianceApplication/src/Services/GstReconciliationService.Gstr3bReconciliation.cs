/*
 * Compares the output tax and input tax credit recorded in the company's sales and purchase books
 * with the amounts filed in GSTR-3B for a dated scope, and grades the output-tax gap as a risk
 * label. ReconcileGstr3bAsync checks the run permission, sums the book figures, and then takes the
 * filed figures from current-version summary rows whenever any fall in range. When none do, it
 * parses raw JSON uploads instead. A raw upload is kept if it points to an import history that
 * ReturnImportVersionSelector picks as authoritative, or, if it has no such pointer, if it is the
 * latest download for its period. The grade rests on the output-tax gap, with a Critical case when
 * the books show tax but nothing filed is found.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using System.Text.Json;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    public async Task<Gstr3bReconciliationDto> ReconcileGstr3bAsync(ReconciliationScope scope, CancellationToken cancellationToken = default)
    {
        // The permission is checked before any repository is read.
        Permissions.Demand(_currentUser, "GSTR3B:Run");

        // 1. Books Output (scoped by StartDate-EndDate)
        var salesInvoices = FilterSalesInvoices(
            (await _salesRepository.SearchInvoicesAsync(scope.CompanyId, cancellationToken: cancellationToken))
            .Where(x => !x.IsDuplicate).ToList(), scope);
        // Credit notes lower output tax, so their amount is subtracted and every other supply type
        // adds. Example: an invoice with CGST 100 and a credit note with CGST 20 give 80. Rows
        // flagged as duplicates were already removed.
        decimal booksOutputCgst = salesInvoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.CGST : x.CGST);
        decimal booksOutputSgst = salesInvoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.SGST : x.SGST);
        decimal booksOutputIgst = salesInvoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.IGST : x.IGST);
        decimal booksOutputCess = salesInvoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.Cess : x.Cess);

        // 2. Books ITC (Scope by StartDate-EndDate)
        var purchaseInvoices = FilterPurchaseInvoices(
            (await _purchaseRepository.SearchInvoicesAsync(scope.CompanyId, cancellationToken: cancellationToken))
            .Where(x => !x.IsDuplicate).ToList(), scope);

        // Tax payable on RCM purchases is added to the books output liability.
        var rcmPurchases = purchaseInvoices.Where(Gstr3bTable31AccountingRules.IsRcmPurchase).ToList();
        // The sign rules for RCM purchases come from the Gstr3bTable31AccountingRules helpers.
        // These purchases also stay in purchaseInvoices, so their tax is counted again in the
        // books ITC below.
        booksOutputCgst += rcmPurchases.Sum(Gstr3bTable31AccountingRules.SignedPurchaseCgst);
        booksOutputSgst += rcmPurchases.Sum(Gstr3bTable31AccountingRules.SignedPurchaseSgst);
        booksOutputIgst += rcmPurchases.Sum(Gstr3bTable31AccountingRules.SignedPurchaseIgst);
        booksOutputCess += rcmPurchases.Sum(Gstr3bTable31AccountingRules.SignedPurchaseCess);

        // Purchase debit notes are subtracted from ITC and every other document category adds.
        decimal booksItcCgst = purchaseInvoices.Sum(x => x.DocumentCategory == DocumentCategory.DebitNote ? -x.CGST : x.CGST);
        decimal booksItcSgst = purchaseInvoices.Sum(x => x.DocumentCategory == DocumentCategory.DebitNote ? -x.SGST : x.SGST);
        decimal booksItcIgst = purchaseInvoices.Sum(x => x.DocumentCategory == DocumentCategory.DebitNote ? -x.IGST : x.IGST);
        decimal booksItcCess = purchaseInvoices.Sum(x => x.DocumentCategory == DocumentCategory.DebitNote ? -x.Cess : x.Cess);

        // Raw GSTR-3B rows are filtered here only by company and financial year. The date window
        // is applied after the legacy rows are deduplicated.
        var rawData = _gstr3bRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.FinancialYearId == scope.FinancialYearId)
            .ToList();

        // Only import histories that are not deleted are offered to the selector. The result is a
        // set of ids that is used to keep or drop each tagged raw row.
        var authoritativeImportVersionIds = ReturnImportVersionSelector.SelectAuthoritative(
                _importHistoryRepository.Query()
                    .Where(x => x.CompanyId == scope.CompanyId && x.FinancialYearId == scope.FinancialYearId && !x.IsDeleted)
                    .ToList(),
                ImportType.Gstr3B)
            .Select(x => x.Id)
            .ToHashSet();

        var authoritativeRawData = new List<Gstr3bRawData>();
        var legacyRawData = new List<Gstr3bRawData>();

        foreach (var raw in rawData)
        {
            // The id stays null when the JSON is malformed, when the property is missing, or when
            // its value is not a GUID. Any of these makes the row legacy, and the run does not
            // fail.
            Guid? sourceImportHistoryId = null;
            try
            {
                using var doc = JsonDocument.Parse(raw.RawJson);
                if (doc.RootElement.TryGetProperty("source_import_history_id", out var importIdElement)
                    && importIdElement.TryGetGuid(out var parsedId))
                {
                    sourceImportHistoryId = parsedId;
                }
            }
            catch
            {
                // ignore malformed
            }

            // A row tagged with an import id outside the authoritative set is dropped outright. It
            // is not moved to the legacy list.
            if (sourceImportHistoryId.HasValue)
            {
                if (authoritativeImportVersionIds.Contains(sourceImportHistoryId.Value))
                    authoritativeRawData.Add(raw);
            }
            else
            {
                legacyRawData.Add(raw);
            }
        }

        // Legacy rows keep only the newest DownloadedAt for each Period string. For example, two
        // uploads for the same period keep the later one. Two different strings for the same month
        // are grouped separately.
        var deduplicatedLegacyRawData = legacyRawData
            .GroupBy(x => x.Period)
            .Select(g => g.OrderByDescending(x => x.DownloadedAt).First())
            .ToList();

        // Periods are turned into the first day of their month and checked against inclusive
        // bounds, and a period that cannot be parsed drops its row. A StartDate after the 1st
        // therefore leaves out that month's row.
        var allSettledRawData = authoritativeRawData.Concat(deduplicatedLegacyRawData)
            .Where(raw => {
                var rawPeriod = ParsePeriodToFirstOfMonth(raw.Period);
                if (!rawPeriod.HasValue) return false;
                return rawPeriod.Value >= scope.StartDate && rawPeriod.Value <= scope.EndDate;
            })
            .ToList();

        // 3. Filed GSTR-3B Actuals
        decimal gstr3bOutputCgst = 0, gstr3bOutputSgst = 0, gstr3bOutputIgst = 0,
            gstr3bOutputCess = 0;
        decimal gstr3bItcCgst = 0, gstr3bItcSgst = 0, gstr3bItcIgst = 0, gstr3bItcCess = 0;

        // Query Gstr3bSummary
        var summaryRecords = _summaryRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId
                     && x.FinancialYearId == scope.FinancialYearId
                     && x.IsCurrentVersion)
            .ToList()
            .Where(x => {
                // Summary rows get the same first-of-month, inclusive window. This filter runs in
                // memory after the current-version query.
                var p = ParsePeriodToFirstOfMonth(x.TaxPeriod);
                return p.HasValue && p.Value >= scope.StartDate && p.Value <= scope.EndDate;
            })
            .ToList();

        // If any summary row is in range, summaries are the only filed source and raw rows are
        // ignored even when present.
        if (summaryRecords.Count > 0)
        {
            // Priority on the modern structured table
            gstr3bOutputCgst = summaryRecords.Sum(x => x.OutputCGST);
            gstr3bOutputSgst = summaryRecords.Sum(x => x.OutputSGST);
            gstr3bOutputIgst = summaryRecords.Sum(x => x.OutputIGST);
            gstr3bOutputCess = summaryRecords.Sum(x => x.OutputCESS);

            gstr3bItcCgst = summaryRecords.Sum(x => x.ClaimedCGST);
            gstr3bItcSgst = summaryRecords.Sum(x => x.ClaimedSGST);
            gstr3bItcIgst = summaryRecords.Sum(x => x.ClaimedIGST);
            gstr3bItcCess = summaryRecords.Sum(x => x.ClaimedCESS);
        }
        else if (allSettledRawData.Count == 0)
        {
            // Completely nothing uploaded — treat filed metrics as zero
            gstr3bOutputCgst = 0;
            gstr3bOutputSgst = 0;
            gstr3bOutputIgst = 0;
            gstr3bOutputCess = 0;

            gstr3bItcCgst = 0;
            gstr3bItcSgst = 0;
            gstr3bItcIgst = 0;
            gstr3bItcCess = 0;
        }
        else
        {
            // Safe implementation for legacy uploads missing structured rows
            foreach (var raw in allSettledRawData)
            {
                try
                {
                    // A row whose JSON fails to parse is skipped, and the remaining rows are still
                    // summed.
                    var root = JsonDocument.Parse(raw.RawJson).RootElement;

                    var movementType = root.TryGetProperty("movement_type", out var mtEl) ? mtEl.GetString() : null;
                    // A movement_type of Reversal or PermanentReversal, compared without regard to
                    // case, turns the ITC sign negative. Outward amounts are not affected.
                    // Example: itc_cgst 50 on a reversal row adds -50.
                    decimal itcSign = string.Equals(movementType, "Reversal", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(movementType, "PermanentReversal", StringComparison.OrdinalIgnoreCase)
                                    ? -1.0m
                                    : 1.0m;

                    // Each field is read by passing ReadGstr3bDecimal both a snake_case and a
                    // PascalCase key name.
                    gstr3bOutputCgst += ReadGstr3bDecimal(root, "outward_cgst", "OutwardCgst");
                    gstr3bOutputSgst += ReadGstr3bDecimal(root, "outward_sgst", "OutwardSgst");
                    gstr3bOutputIgst += ReadGstr3bDecimal(root, "outward_igst", "OutwardIgst");
                    gstr3bOutputCess += ReadGstr3bDecimal(root, "outward_cess", "OutwardCess");

                    // Subtract reversals from ITC if applicable
                    gstr3bItcCgst += ReadGstr3bDecimal(root, "itc_cgst", "ItcCgst") * itcSign;
                    gstr3bItcSgst += ReadGstr3bDecimal(root, "itc_sgst", "ItcSgst") * itcSign;
                    gstr3bItcIgst += ReadGstr3bDecimal(root, "itc_igst", "ItcIgst") * itcSign;
                    gstr3bItcCess += ReadGstr3bDecimal(root, "itc_cess", "ItcCess") * itcSign;
                }
                catch (System.Exception)
                {
                    // ignore parse errors or mapping errors
                }
            }
        }

        // Totals add all four tax heads. So IGST filed as CGST plus SGST of the same amount gives
        // a difference of zero.
        var booksTotalOutput = booksOutputCgst + booksOutputSgst + booksOutputIgst + booksOutputCess;
        var gstr3bTotalOutput = gstr3bOutputCgst + gstr3bOutputSgst + gstr3bOutputIgst + gstr3bOutputCess;
        var gstr3bTotalItc = gstr3bItcCgst + gstr3bItcSgst + gstr3bItcIgst + gstr3bItcCess;
        var differenceOutput = booksTotalOutput - gstr3bTotalOutput;
        // The percentage is taken against the filed total; when the filed total is zero or negative
        // it is 100 if the books differ, else 0. Example: books 105, filed 100 gives 5%, which is
        // Medium because High needs more than 5.
        var outputPercentage = gstr3bTotalOutput > 0 ? (System.Math.Abs(differenceOutput) / gstr3bTotalOutput) * 100 : (differenceOutput != 0 ? 100m : 0m);

        // Raw rows count as a filing only if they add up to a nonzero output or ITC. Raw rows that
        // are all zero count as nothing filed.
        bool hasFiledGstr3b = summaryRecords.Count > 0 || (allSettledRawData.Count > 0 && (gstr3bTotalOutput != 0 || gstr3bTotalItc != 0));

        string outputRisk = "No Risk";
        // Critical applies when nothing is filed and either the books output or the books ITC
        // total is positive. With nothing filed and books at zero or negative, the label stays No
        // Risk.
        if (!hasFiledGstr3b && (booksTotalOutput > 0 || booksItcCgst + booksItcSgst + booksItcIgst + booksItcCess > 0))
        {
            outputRisk = "Critical - Filed GSTR-3B Missing";
        }
        else if (hasFiledGstr3b)
        {
            // Every bound is strictly greater-than. So 2% is Low and 3% is Medium, and 0.01% or
            // less stays No Risk.
            if (outputPercentage > 5) outputRisk = "High Risk";
            else if (outputPercentage > 2) outputRisk = "Medium Risk";
            else if (outputPercentage > 0.01m) outputRisk = "Low Risk";
        }

        // The ITC figures are returned side by side without a grade of their own. Only the output
        // gap sets OutputRiskLevel.
        return new Gstr3bReconciliationDto
        {
            BooksOutputCGST = booksOutputCgst,
            BooksOutputSGST = booksOutputSgst,
            BooksOutputIGST = booksOutputIgst,
            BooksOutputCess = booksOutputCess,

            Gstr3bOutputCGST = gstr3bOutputCgst,
            Gstr3bOutputSGST = gstr3bOutputSgst,
            Gstr3bOutputIGST = gstr3bOutputIgst,
            Gstr3bOutputCess = gstr3bOutputCess,

            OutputRiskLevel = outputRisk,

            BooksItcCGST = booksItcCgst,
            BooksItcSGST = booksItcSgst,
            BooksItcIGST = booksItcIgst,
            BooksItcCess = booksItcCess,

            Gstr3bItcCGST = gstr3bItcCgst,
            Gstr3bItcSGST = gstr3bItcSgst,
            Gstr3bItcIGST = gstr3bItcIgst,
            Gstr3bItcCess = gstr3bItcCess
        };
    }
}

/*
 * Static rules for GSTR-2B reconciliation that decide whether an invoice falls in a date scope,
 * give credit notes a negative tax sign, and check nil-rated document numbers. IsInScope calls
 * ParsePeriodToFirstOfMonth in return-period mode and otherwise uses the invoice date; no state is
 * shared.
 */
using System.Globalization;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public static class Gstr2bReconciliationRules
{
    public static bool IsInScope(
        DateTime invoiceDate,
        string returnPeriod,
        DateTime startDate,
        DateTime endDate,
        ScopeType dateMode,
        bool includeCrossFinancialYearTransactions)
    {
        // In ReturnPeriod mode a parseable period alone decides, e.g. "042024" gives 1 Apr 2024,
        // which must lie within startDate..endDate; an unparseable period falls through to the
        // invoice-date checks.
        if (dateMode == ScopeType.ReturnPeriod)
        {
            var periodDate = ParsePeriodToFirstOfMonth(returnPeriod);
            if (periodDate.HasValue)
            {
                return periodDate.Value >= startDate && periodDate.Value <= endDate;
            }
        }

        var invoiceInsideRange = invoiceDate >= startDate && invoiceDate <= endDate;
        // Invoices dated after endDate are always excluded; the cross-year flag only admits
        // invoices dated before startDate.
        if (invoiceDate > endDate)
        {
            return false;
        }

        if (!invoiceInsideRange && !includeCrossFinancialYearTransactions)
        {
            return false;
        }

        return true;
    }

    public static decimal GetSignedTax(DocumentCategory documentCategory, decimal taxAmount)
    {
        // A credit note is always negative, so 500 or -500 both give -500; other categories keep
        // their sign.
        return documentCategory == DocumentCategory.CreditNote
            ? -Math.Abs(taxAmount)
            : taxAmount;
    }

    public static bool IsValidPortalDocument(DocumentCategory documentCategory, string invoiceNumber)
    {
        // Only nil-rated documents are checked: " 1234 " passes after trimming, "A12" or blank
        // fails.
        if (documentCategory != DocumentCategory.NilRated)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(invoiceNumber)
            && invoiceNumber.Trim().All(char.IsDigit);
    }

    private static DateTime? ParsePeriodToFirstOfMonth(string? period)
    {
        if (string.IsNullOrWhiteSpace(period))
        {
            return null;
        }

        // Only the text before the first '|' is parsed, so "032024|x" reads as March 2024.
        var normalized = period.Split('|')[0].Trim();
        if (!DateTime.TryParseExact(
                normalized,
                "MMyyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return null;
        }

        return new DateTime(parsed.Year, parsed.Month, 1);
    }
}

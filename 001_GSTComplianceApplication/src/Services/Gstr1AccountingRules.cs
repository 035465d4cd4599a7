/*
 * Applies GSTR-1 rules: credit notes always become negative amounts, other categories pass through
 * unchanged, and period scope is decided by the GSTR-2B reconciliation scope test.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public static class Gstr1AccountingRules
{
    public static decimal GetSignedAmount(DocumentCategory documentCategory, decimal amount)
    {
        // Math.Abs makes the result independent of the input sign: a credit note of 500 or -500
        // yields -500, while any other category returns the amount as given, even a negative one.
        return documentCategory == DocumentCategory.CreditNote
            ? -Math.Abs(amount)
            : amount;
    }

    public static bool IsInReturnPeriodScope(
        DateTime invoiceDate,
        string returnPeriod,
        DateTime startDate,
        DateTime endDate,
        ScopeType dateMode,
        bool includeCrossFinancialYearTransactions)
    {
        // All six arguments are forwarded in the same order.
        return Gstr2bReconciliationRules.IsInScope(
            invoiceDate,
            returnPeriod,
            startDate,
            endDate,
            dateMode,
            includeCrossFinancialYearTransactions);
    }
}

using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>Centralised ICAI guardrails for RCM, reversal and cash-ledger fallback.</summary>
public static class RcmReconciliationPolicy
{
    /// <summary>RCM never creates current ITC merely because the other side has an invoice.</summary>
    public static ItcEligibility ResolveEligibility(string matchStatus, bool isRcm, bool hasBookInvoice)
    {
        // RCM is decided before the match status is looked at: a book invoice gives Ineligible and
        // no book invoice gives Blocked, whatever the portal side shows.
        if (isRcm)
            return hasBookInvoice ? ItcEligibility.Ineligible : ItcEligibility.Blocked;

        return matchStatus switch
        {
            "Matched" or "PartialMatch" or "PossibleMatch" => ItcEligibility.Eligible,
            "MissingInGST" => ItcEligibility.PendingReview,
            "MissingInBooks" => ItcEligibility.Eligible,
            _ => ItcEligibility.Eligible,
        };
    }

    /// <summary>For RCM and imports of service, books (2B ISD for service imports) governs the credit.</summary>
    public static decimal RecommendedItc(decimal booksAmount, decimal portalAmount, bool isRcmOrImportService)
        => isRcmOrImportService ? booksAmount : portalAmount;

    /// <summary>
    /// Section 49(4): ITC may be utilised only after tax is actually paid. A claim above
    /// reported liability therefore creates no credit and needs no armed Cross Utilization
    /// override merely to prevent over-utilisation.
    /// </summary>
    public static bool ClaimExceedsReportedLiability(decimal claimedItc, decimal reportedLiability, decimal tolerance)
        => claimedItc - reportedLiability > Math.Abs(tolerance);

    /// <summary>
    /// RCM is paid in cash in full, and credit offsets only the remaining liability. Negative
    /// inputs count as zero. Example: total 100, RCM 30, credit 50, interest 2, late fee 1 gives 30
    /// + max(0, 70 − 50) + 2 + 1 = 53.
    /// </summary>
    public static decimal CalculateCashRequired(decimal totalLiability, decimal rcmLiability, decimal creditAvailable, decimal interest = 0m, decimal lateFee = 0m)
    {
        var cashRcm = Math.Max(0m, rcmLiability);
        var forwardLiability = Math.Max(0m, totalLiability - cashRcm);
        var outwardCash = Math.Max(0m, forwardLiability - Math.Max(0m, creditAvailable));
        return cashRcm + outwardCash + Math.Max(0m, interest) + Math.Max(0m, lateFee);
    }
}

/*
 * Works out the input-tax-credit figures for a GSTR-3B return: the 4A(5) value (auto-populated ITC
 * plus reclaim), the temporary reversal, the 4D(1) reclaim, and the earlier reversals still
 * pending reclaim. The two Calculate overloads do the same arithmetic, one over reclaim ledger
 * entities and one over their DTOs. They differ mainly in how they fill in missing supplier and
 * invoice text. The period helpers read ItcLedgerEntry claim history to produce the reclaim and
 * reversal amounts a caller can pass into Calculate, and they leave permanent reversals out of the
 * temporary figures.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Application.Features.Gstr3b.DTOs;

namespace GSTCompliance.Application.Services;

public static class Gstr3bItcFlowCalculator
{
    public static Gstr3bItcFlowDto Calculate(
        decimal autoPopulated4A5,
        decimal currentPeriodReclaim,
        decimal currentPeriodTemporaryReversal,
        decimal proposedCurrentPeriodTemporaryReversal,
        IReadOnlyList<Gstr3bReclaimLedger> eligibleReclaims)
    {
        // Negative inputs are clamped to zero, so -50 becomes 0 and no return line can go
        // negative.
        var otherItc = Math.Max(autoPopulated4A5, 0m);
        var reclaim = Math.Max(currentPeriodReclaim, 0m);
        var temporaryReversal = Math.Max(currentPeriodTemporaryReversal, 0m);
        var proposedTemporaryReversal = Math.Max(proposedCurrentPeriodTemporaryReversal, 0m);

        // A row is kept only if it has a positive remaining balance, its status is "Eligible" in
        // any letter case, and it is not marked reclaimed. Rows are ordered by oldest return
        // period, then by reversal date. A null ItcLedgerEntry gives "N/A" for supplier and
        // invoice.
        var openReclaims = eligibleReclaims
            .Where(x => x.RemainingBalance > 0 && IsEligibleForReclaim(x.Status) && !IsReclaimed(x))
            .OrderBy(x => x.OriginalReturnPeriod)
            .ThenBy(x => x.OriginalReversalDate)
            .Select(x => new Gstr3bReclaimCandidateDto(
                x.Id,
                x.OriginalReturnPeriod,
                x.Reason,
                x.Amount,
                x.RemainingBalance,
                x.Status,
                x.ItcLedgerEntry?.SupplierName ?? "N/A",
                x.ItcLedgerEntry?.InvoiceNumber ?? "N/A"))
            .ToList();

        // The pending pool is the sum of the candidates' available amounts.
        var openReclaimAmount = openReclaims.Sum(x => x.AvailableAmount);
        var validation = new List<string>();

        // The check runs only when something is pending. With an open pool of 1,000, a reclaim of
        // 1,200 adds the message; with an open pool of 0, the same 1,200 adds nothing.
        if (openReclaimAmount > 0 && reclaim > openReclaimAmount)
        {
            validation.Add("Reclaim amount cannot exceed the available amount pending for reclaim.");
        }

        // With other ITC of 5,000 and a reclaim of 300, 4A(5) is 5,300 and 4D(1) is 300.
        // expectedLine4B14 is the clamped temporary reversal unchanged.
        var expectedLine5 = otherItc + reclaim;
        var expectedLine4B14 = temporaryReversal;
        var expectedLine4D1 = reclaim;
        // The closing pending amount is floored at zero: open 1,000 with reclaim 400 leaves 600,
        // and reclaim 1,200 leaves 0.
        var closingPending = Math.Max(openReclaimAmount - reclaim, 0m);

        if (expectedLine5 != otherItc + reclaim)
        {
            validation.Add("4A(5) must equal GSTR-2B auto-populated ITC plus current-period reclaim.");
        }

        if (expectedLine4D1 != reclaim)
        {
            validation.Add("4D(1) must equal total ITC reclaim selected in the current period.");
        }

        // Arguments are positional, so their order must match the Gstr3bItcFlowDto constructor.
        return new Gstr3bItcFlowDto(
            otherItc,
            reclaim,
            expectedLine5,
            temporaryReversal,
            expectedLine4B14,
            expectedLine4D1,
            proposedTemporaryReversal,
            openReclaimAmount,
            closingPending,
            openReclaims.Count,
            openReclaims,
            validation);
    }

    /// <summary>
    /// Filters, orders and computes like the entity overload. Supplier or invoice text that is
    /// null, empty or whitespace becomes "N/A". Reclaimed status is judged by text alone, because
    /// the positive-balance filter already removes spent rows.
    /// </summary>
    public static Gstr3bItcFlowDto Calculate(
        decimal autoPopulated4A5,
        decimal currentPeriodReclaim,
        decimal currentPeriodTemporaryReversal,
        decimal proposedCurrentPeriodTemporaryReversal,
        IReadOnlyList<Gstr3bReclaimLedgerDto> eligibleReclaims)
    {
        var otherItc = Math.Max(autoPopulated4A5, 0m);
        var reclaim = Math.Max(currentPeriodReclaim, 0m);
        var temporaryReversal = Math.Max(currentPeriodTemporaryReversal, 0m);
        var proposedTemporaryReversal = Math.Max(proposedCurrentPeriodTemporaryReversal, 0m);

        var openReclaims = eligibleReclaims
            .Where(x => x.RemainingBalance > 0 && IsEligibleForReclaim(x.Status) && !IsReclaimed(x.Status))
            .OrderBy(x => x.OriginalReturnPeriod)
            .ThenBy(x => x.OriginalReversalDate)
            .Select(x => new Gstr3bReclaimCandidateDto(
                x.Id,
                x.OriginalReturnPeriod,
                x.Reason,
                x.Amount,
                x.RemainingBalance,
                x.Status,
                string.IsNullOrWhiteSpace(x.SupplierName) ? "N/A" : x.SupplierName,
                string.IsNullOrWhiteSpace(x.InvoiceNumber) ? "N/A" : x.InvoiceNumber))
            .ToList();

        var openReclaimAmount = openReclaims.Sum(x => x.AvailableAmount);
        var validation = new List<string>();

        if (openReclaimAmount > 0 && reclaim > openReclaimAmount)
        {
            validation.Add("Reclaim amount cannot exceed the available amount pending for reclaim.");
        }

        return new Gstr3bItcFlowDto(
            otherItc,
            reclaim,
            otherItc + reclaim,
            temporaryReversal,
            temporaryReversal,
            reclaim,
            proposedTemporaryReversal,
            openReclaimAmount,
            Math.Max(openReclaimAmount - reclaim, 0m),
            openReclaims.Count,
            openReclaims,
            validation);
    }

    /// <summary>
    /// Adds the absolute value of every "Reclaim" history row for the period across all ledgers, so
    /// an amount stored as negative still counts as positive.
    /// </summary>
    public static decimal CurrentPeriodReclaim(IEnumerable<ItcLedgerEntry> ledgers, string returnPeriod)
        => SumClaimHistory(ledgers, "Reclaim", returnPeriod);

    /// <summary>
    /// Skips permanently reversed ledgers and history rows in section 4B(1), compared
    /// case-insensitively. It then adds the absolute amounts of the "Reversal" rows for the period.
    /// </summary>
    public static decimal CurrentPeriodConfirmedTemporaryReversal(IEnumerable<ItcLedgerEntry> ledgers, string returnPeriod)
        => ledgers
            .Where(x => !IsPermanentReversal(x))
            .SelectMany(x => x.ClaimHistory)
            .Where(x => x.ActionType == "Reversal" && x.ReturnPeriod == returnPeriod && !string.Equals(x.SectionCode, "4B(1)", StringComparison.OrdinalIgnoreCase))
            .Sum(x => Math.Abs(x.Amount));

    /// <summary>
    /// The sum keeps whatever sign ItcLedgerAccountingPolicy.GetSignedPortalItc returns for each
    /// candidate.
    /// </summary>
    public static decimal CurrentPeriodProposedTemporaryReversal(IEnumerable<ItcLedgerEntry> ledgers, string returnPeriod)
        => CurrentPeriodTemporaryReversalCandidates(ledgers, returnPeriod)
            .Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);

    /// <summary>
    /// A candidate is not a permanent reversal and matches the period by tax, claim or GSTR-2B
    /// period. It is linked to a purchase invoice and has nothing claimed yet. It must also be not
    /// available, have no GSTR-2B period, or have a reconciliation status other than "Matched",
    /// which is compared case-sensitively.
    /// </summary>
    public static IReadOnlyList<ItcLedgerEntry> CurrentPeriodTemporaryReversalCandidates(
        IEnumerable<ItcLedgerEntry> ledgers,
        string returnPeriod)
        => ledgers
            .Where(x => !IsPermanentReversal(x))
            .Where(x => (x.TaxPeriod == returnPeriod || x.ClaimPeriod == returnPeriod || x.Gstr2bReturnPeriod == returnPeriod))
            .Where(x => x.PurchaseInvoiceId.HasValue &&
                        x.ClaimedAmount == 0 &&
                        (x.Eligibility == ItcEligibility.NotAvailable ||
                         string.IsNullOrWhiteSpace(x.Gstr2bReturnPeriod) ||
                         x.ReconciliationStatus != "Matched"))
            .ToList();

    private static decimal SumClaimHistory(IEnumerable<ItcLedgerEntry> ledgers, string actionType, string returnPeriod)
        => ledgers
            .SelectMany(x => x.ClaimHistory)
            .Where(x => x.ActionType == actionType && x.ReturnPeriod == returnPeriod)
            .Sum(x => Math.Abs(x.Amount));

    /// <summary>
    /// Reason-code tokens have no space ("RULE42") while remarks tokens do ("RULE 42"). A null
    /// field is treated as empty, so it matches nothing.
    /// </summary>
    private static bool IsPermanentReversal(ItcLedgerEntry entry)
        => entry.Eligibility is ItcEligibility.Blocked or ItcEligibility.Ineligible ||
           ContainsAny(entry.ReasonCode ?? string.Empty, "17(5)", "RULE42", "RULE43", "RULE38") ||
           ContainsAny(entry.Remarks ?? string.Empty, "17(5)", "RULE 42", "RULE 43", "RULE 38");

    /// <summary>
    /// Also counts a zero or negative remaining balance as reclaimed, whatever the status text
    /// says.
    /// </summary>
    private static bool IsReclaimed(Gstr3bReclaimLedger entry)
        => string.Equals(entry.Status, "Reclaimed", StringComparison.OrdinalIgnoreCase) || entry.RemainingBalance <= 0;

    private static bool IsReclaimed(string status)
        => string.Equals(status, "Reclaimed", StringComparison.OrdinalIgnoreCase);

    private static bool IsEligibleForReclaim(string status)
        => string.Equals(status, "Eligible", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is a case-insensitive substring test, so "17(5)" matches inside longer text such as
    /// "Sec 17(5)(b)".
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
        => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
}

/*
 * Builds the drill-down behind one ITC dashboard tile for a company and reporting scope. It loads
 * every non-deleted ledger entry for the company, narrows them to the scope, and collects the
 * scoped claim-history events. It then prepares the candidate lists for every tile up front, and a
 * switch on the tile key picks one list, its invoice count, an amount and a fixed title and
 * explanation. The chosen rows are sorted and mapped to DTOs through the compliance and
 * reason-code lookups. Invoice-based tiles read ledger entries, while the Claimed, Reversed and
 * Reclaimed tiles total lifecycle events instead.
 */
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
    public async Task<ItcDashboardKpiDetailDto> GetDashboardKpiDetailsAsync(
        ReconciliationScope scope,
        string tileKey,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or blank key becomes "TotalItc". No case uses that key, so it falls to the
        // default "Portal Net" tile. Matching is exact and case-sensitive, so "booksitc" also
        // lands in the default branch. The trimmed key is echoed back as TileKey.
        var key = string.IsNullOrWhiteSpace(tileKey) ? "TotalItc" : tileKey.Trim();
        // allEntries holds the whole company ledger, not just the scope, because the Opening,
        // ReclaimEligible and event-based tiles need entries outside the current period.
        var allEntries = (await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, null, cancellationToken))
            .Where(e => !e.IsDeleted)
            .ToList();

        var currentScopeEntries = FilterLedgerEntries(allEntries, scope);
        // The first ToList materialises the company-level history, and only then is
        // IsLifecycleEventInScope applied in memory to each event.
        var lifecycleHistory = _claimHistoryRepository.Query()
            .Where(x => x.ItcLedgerEntry != null
                && x.ItcLedgerEntry.CompanyId == scope.CompanyId
                && !x.ItcLedgerEntry.IsDeleted
                && !x.IsDeleted)
            .ToList()
            .Where(x => IsLifecycleEventInScope(x, scope))
            .ToList();

        var complianceLookup = await GetComplianceLookupAsync(scope.CompanyId, cancellationToken);
        var reasonLookup = await GetReasonCodeLookupAsync(cancellationToken);
        // Taken from the clock at call time. An entry is at risk if its ExpiryDate is no later
        // than 30 days from now. An entry whose ExpiryDate has already passed but whose IsExpired
        // flag is false also qualifies.
        var atRiskThreshold = DateTime.UtcNow.AddDays(30);

        // Opening reads allEntries, not the scoped list. It keeps invoices dated strictly before
        // the scope start that are not expired and still have a positive BalanceItc.
        var opening = allEntries
            .Where(e => e.InvoiceDate < scope.StartDate &&
                        !e.IsExpired &&
                        e.BalanceItc > 0)
            .ToList();

        // Credit notes count as available whatever their Status, provided IsExpired is false.
        var available = currentScopeEntries
            .Where(e => (e.Status == ItcStatus.Available ||
                         e.DocumentCategory == DocumentCategory.CreditNote) &&
                        !e.IsExpired)
            .ToList();

        var partiallyClaimed = currentScopeEntries
            .Where(e => e.Status == ItcStatus.PartiallyClaimed && !e.IsExpired)
            .ToList();

        // Credit notes never appear here, even with an Expired status. A credit note with
        // IsExpired true therefore falls into neither this list nor the available one.
        var expired = currentScopeEntries
            .Where(e => e.DocumentCategory != DocumentCategory.CreditNote &&
                        (e.Status == ItcStatus.Expired ||
                         e.IsExpired))
            .ToList();

        var atRisk = currentScopeEntries
            .Where(e => !e.IsExpired &&
                        e.ExpiryDate.HasValue &&
                        e.ExpiryDate.Value <= atRiskThreshold &&
                        (e.Status == ItcStatus.Available ||
                         e.Status == ItcStatus.PartiallyClaimed))
            .ToList();

        // Matched and unmatched apply the same predicate and its negation, so together they split
        // currentScopeEntries with each entry in exactly one of them.
        var matched = currentScopeEntries
            .Where(e => IsMatchedForItcDashboard(e))
            .ToList();

        var unmatched = currentScopeEntries
            .Where(e => !IsMatchedForItcDashboard(e))
            .ToList();

        var booksRows = currentScopeEntries.Where(IsBooksItcEntry).ToList();
        var portalRows = currentScopeEntries.Where(IsPortalItcEntry).ToList();
        // An entry can reach this list from more than one source list, for example from opening
        // and again from available. DistinctBy keeps the first occurrence per Id, so its balance
        // is summed once.
        var pendingClaimRows = opening.Concat(available).Concat(partiallyClaimed)
            .DistinctBy(e => e.Id)
            .ToList();
        // The pending reclaim is ReversedAmount minus ReclaimedAmount, floored at zero. For
        // example, 1000 reversed and 400 reclaimed leaves 600, so the entry is included. With 1000
        // reclaimed, or more, the value is 0 and the entry is excluded. This list is drawn from
        // the whole company ledger rather than the scope.
        var reclaimEligibleRows = allEntries
            .Where(e => !e.IsDeleted
                && !e.IsExpired
                && e.Status == ItcStatus.ReversalRevoked
                && Math.Max(0, e.ReversedAmount - e.ReclaimedAmount) > 0
                && IsMatchedForItcDashboard(e))
            .ToList();

        // ActionType is compared as exact strings. Reversal tiles accept both "Reversal" and
        // "PermanentReversal".
        var claimHistory = lifecycleHistory.Where(x => x.ActionType == "Claim").ToList();
        var reversalHistory = lifecycleHistory.Where(x => x.ActionType == "Reversal" || x.ActionType == "PermanentReversal").ToList();
        var reclaimHistory = lifecycleHistory.Where(x => x.ActionType == "Reclaim").ToList();

        List<ItcLedgerEntry> rows;
        int invoiceCount;
        decimal amount;
        string title;
        string basis;

        // Tiles value their rows in different ways. Eligibility, matching, books, portal and
        // default tiles sum GetSignedPortalItc. Pending, CurrentAvailable, Expired and Closing sum
        // CalculateBalance. Opening and AtRisk sum the stored BalanceItc. Event tiles sum event
        // amounts.
        switch (key)
        {
            case "BooksItc":
                rows = booksRows;
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Books ITC Invoice Details";
                basis = "ITC rows supported by books/purchase register data for the selected scope. Portal-only missing-in-books rows are excluded.";
                break;
            case "PortalItc":
                rows = portalRows;
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Portal ITC Invoice Details";
                basis = "GSTR-2B/portal ITC rows in scope. Books-only pending GSTR-2B rows are excluded.";
                break;
            case "PendingToClaim":
                rows = pendingClaimRows;
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
                title = "Pending to Claim Invoice Details";
                basis = "Opening non-expired ITC plus current available/partially claimed rows with remaining claim balance.";
                break;
            case "ReclaimEligible":
                rows = reclaimEligibleRows;
                invoiceCount = rows.Count;
                amount = rows.Sum(e => Math.Max(0, e.ReversedAmount - e.ReclaimedAmount));
                title = "Reclaim Eligible Invoice Details";
                basis = "Previously reversed rows that are now matched/partially matched and still have amount pending for reclaim.";
                break;
            case "Opening":
                rows = opening;
                invoiceCount = opening.Count;
                amount = opening.Sum(e => e.BalanceItc);
                title = "Opening Balance Invoice Details";
                basis = "Prior-period non-expired ledger rows with remaining ITC balance.";
                break;
            case "CurrentAvailable":
                rows = available.Concat(partiallyClaimed).DistinctBy(e => e.Id).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
                title = "Claimable ITC Invoice Details";
                basis = "Current scope available and partially claimed non-expired entries.";
                break;
            case "Claimed":
                // Count and amount come from the events, not the rows. Two claims of 300 and 200
                // on one entry give invoiceCount 1 and amount 500.
                rows = EntriesForEvents(allEntries, claimHistory);
                invoiceCount = claimHistory.Select(x => x.ItcLedgerEntryId).Distinct().Count();
                amount = claimHistory.Sum(x => x.Amount);
                title = "Claimed ITC Invoice Details";
                basis = "Scoped GSTR-3B claim lifecycle events, not current invoice balance.";
                break;
            case "Reversed":
                rows = EntriesForEvents(allEntries, reversalHistory);
                invoiceCount = reversalHistory.Select(x => x.ItcLedgerEntryId).Distinct().Count();
                amount = reversalHistory.Sum(x => x.Amount);
                title = "Reversed ITC Invoice Details";
                basis = "Scoped reversal lifecycle events.";
                break;
            case "Reclaimed":
                rows = EntriesForEvents(allEntries, reclaimHistory);
                invoiceCount = reclaimHistory.Select(x => x.ItcLedgerEntryId).Distinct().Count();
                amount = reclaimHistory.Sum(x => x.Amount);
                title = "Reclaimed ITC Invoice Details";
                basis = "Scoped reclaim lifecycle events.";
                break;
            case "Expired":
                rows = expired;
                invoiceCount = expired.Count;
                amount = expired.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
                title = "Expired ITC Invoice Details";
                basis = "Expired non-credit-note entries in the selected scope.";
                break;
            case "Closing":
                // Rows with a zero balance are hidden, but the amount sums every scoped entry. The
                // zero rows add nothing, so the total still equals the sum over the listed rows.
                rows = currentScopeEntries.Where(e => ItcLedgerAccountingPolicy.CalculateBalance(e) != 0m).ToList();
                invoiceCount = rows.Count;
                amount = currentScopeEntries.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
                title = "Closing Balance Invoice Details";
                basis = "Current scope net remaining ITC after claim/reversal/reclaim movements.";
                break;
            case "Eligible":
                // The Eligible, Ineligible, Blocked, PendingGstr2B, Rcm and CapitalGoods tiles
                // each select scoped entries with one ItcEligibility value and sum
                // GetSignedPortalItc over them.
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Eligible).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Claimable / Review ITC Invoice Details";
                basis = "Rows classified as claimable by ITC eligibility rules. This can be wider than Matched ITC, which only counts accepted Books vs GSTR-2B reconciliation matches.";
                break;
            case "Ineligible":
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Ineligible).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Not Claimable ITC Invoice Details";
                basis = "Credits classified as not claimable, normally because of Section 17(5), blocked nature, or user review.";
                break;
            case "Blocked":
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Blocked).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Blocked by Rule ITC Invoice Details";
                basis = "Credits held from claim because they are blocked by rule or marked blocked pending review.";
                break;
            case "PendingGstr2B":
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.PendingGstr2B).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Missing in GSTR-2B ITC Invoice Details";
                basis = "Books ITC not found in GSTR-2B for the selected scope. Review supplier upload or reverse temporarily until it appears.";
                break;
            case "Rcm":
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.RCM).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Reverse Charge (RCM) ITC Invoice Details";
                basis = "Reverse-charge ITC. Claim after verifying reverse-charge liability payment and reconciliation.";
                break;
            case "CapitalGoods":
                rows = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.CapitalGoods).ToList();
                invoiceCount = rows.Count;
                amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Capital Goods ITC Invoice Details";
                basis = "Capital goods credit separated for rule-based review and tracking.";
                break;
            case "AtRisk":
                rows = atRisk;
                invoiceCount = atRisk.Count;
                // Uses the stored BalanceItc rather than CalculateBalance, so this total can
                // differ from the CurrentAvailable figure for the same entries.
                amount = atRisk.Sum(e => e.BalanceItc);
                title = "At Risk ITC Invoice Details";
                basis = "Non-expired available/partially claimed entries near expiry.";
                break;
            case "Matched":
                rows = matched;
                invoiceCount = matched.Count;
                amount = matched.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Matched Reconciliation Invoice Details";
                basis = "Current scope entries with matched or partial-match reconciliation status.";
                break;
            case "Unmatched":
                rows = unmatched;
                invoiceCount = unmatched.Count;
                amount = unmatched.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Unmatched Reconciliation Invoice Details";
                basis = "Current scope entries without matched or partial-match reconciliation status.";
                break;
            default:
                // Reached for "TotalItc", for a blank key and for any unrecognised key. It returns
                // every scoped entry.
                rows = currentScopeEntries;
                invoiceCount = currentScopeEntries.Count;
                amount = currentScopeEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
                title = "Portal Net ITC Invoice Details";
                basis = "All ITC ledger entries in the selected scope, including signed credit-note impact.";
                break;
        }

        // invoiceCount and amount are fixed before the rows are sorted and mapped, so the display
        // order does not affect them. Rows are listed newest invoice first, then by supplier name,
        // then by invoice number.
        return new ItcDashboardKpiDetailDto
        {
            TileKey = key,
            Title = title,
            InvoiceCount = invoiceCount,
            Amount = amount,
            CalculationBasis = basis,
            Rows = rows
                .OrderByDescending(e => e.InvoiceDate)
                .ThenBy(e => e.SupplierName)
                .ThenBy(e => e.InvoiceNumber)
                .Select(e => MapToDto(e, complianceLookup, reasonLookup))
                .ToList()
        };
    }
}

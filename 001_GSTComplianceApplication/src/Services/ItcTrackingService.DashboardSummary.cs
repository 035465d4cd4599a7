/*
 * Builds the ITC dashboard summary for one company and reporting scope. It loads the company's
 * non-deleted ledger entries once and slices them into buckets that can overlap. Entries dated
 * before the scope start that are unexpired and still carry a balance form the opening balance.
 * FilterLedgerEntries narrows the rest to the scope. Claim, reversal and reclaim figures come from
 * claim history events that pass IsLifecycleEventInScope, not from entry status. Amounts are
 * summed through ItcLedgerAccountingPolicy, and the variance, coverage and counts feed two message
 * builders before everything is packed into one DTO.
 */
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using System.Text.Json;

namespace GSTCompliance.Application.Services
{
    /// <summary>
    /// Service for ITC (Input Tax Credit) tracking and management
    /// </summary>
    public partial class ItcTrackingService : IItcTrackingService
    {
        /// <summary>
        /// Only reads from the repositories. The history query is materialized with ToList before
        /// IsLifecycleEventInScope is applied, so the scope check runs in memory on every
        /// non-deleted history row of the company.
        /// </summary>
        public async Task<ItcDashboardSummaryDto> GetDashboardSummaryAsync(ReconciliationScope scope, CancellationToken cancellationToken = default)
        {
            var allEntriesRaw = (await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, null, cancellationToken))
                .Where(e => !e.IsDeleted)
                .ToList();

            // Total Balance Carryforward: Anything strictly before the selected tax period start date
            var today = DateTime.UtcNow;
            // The at-risk window is measured from the current UTC time, not from the scope dates.
            // Run at time T, an entry expiring at T plus 30 days is at risk, while one expiring a
            // day later is not.
            var atRiskThreshold = today.AddDays(30);
            
            // The comparison is strict, so an entry dated exactly on scope.StartDate is not part
            // of the opening balance.
            var historicalEntries = allEntriesRaw
                .Where(e => e.InvoiceDate < scope.StartDate && !e.IsExpired && e.BalanceItc > 0)
                .ToList();
            
            var totalOpeningBalance = historicalEntries.Sum(e => e.BalanceItc);
            var openingBalanceCount = historicalEntries.Count;

            var currentScopeEntries = FilterLedgerEntries(allEntriesRaw, scope);

            // Themed wise (Lifecycle Modifiers from Claim History)
            var historyList = _claimHistoryRepository.Query()
                .Where(x => x.ItcLedgerEntry != null && x.ItcLedgerEntry.CompanyId == scope.CompanyId && !x.ItcLedgerEntry.IsDeleted && !x.IsDeleted)
                .ToList()
                .Where(x => IsLifecycleEventInScope(x, scope))
                .ToList();
 
            // Credit notes count as available whatever their status, as long as they have not
            // expired.
            var availableEntries = currentScopeEntries
                .Where(e => (e.Status == ItcStatus.Available || e.DocumentCategory == DocumentCategory.CreditNote) && !e.IsExpired)
                .ToList();

            var partiallyClaimedEntries = currentScopeEntries
                .Where(e => e.Status == ItcStatus.PartiallyClaimed && !e.IsExpired)
                .ToList();

            // Action types are matched as exact, case-sensitive strings, so a history row with any
            // other spelling falls into none of the three lifecycle buckets.
            var claimedEntries = historyList
                .Where(x => x.ActionType == "Claim")
                .ToList();

            var reversalEntries = historyList
                .Where(x => x.ActionType == "Reversal" || x.ActionType == "PermanentReversal")
                .ToList();

            var reclaimedEntries = historyList
                .Where(x => x.ActionType == "Reclaim")
                .ToList();

            // Credit notes are kept out of the expired bucket, which matches their treatment as
            // available above.
            var expiredEntries = currentScopeEntries
                .Where(e => (e.Status == ItcStatus.Expired || e.IsExpired) && e.DocumentCategory != DocumentCategory.CreditNote)
                .ToList();

            // At Risk: Not expired, expires within 30 days, and has an unutilized balance
            var atRiskEntries = currentScopeEntries
                .Where(e => !e.IsExpired && e.ExpiryDate.HasValue && e.ExpiryDate.Value <= atRiskThreshold &&
                           (e.Status == ItcStatus.Available || e.Status == ItcStatus.PartiallyClaimed))
                .ToList();

            // The matched and unmatched lists split the in-scope entries, so each entry lands in
            // exactly one of them.
            var matchedEntries = currentScopeEntries
                .Where(e => IsMatchedForItcDashboard(e))
                .ToList();

            var unmatchedEntries = currentScopeEntries
                .Where(e => !IsMatchedForItcDashboard(e))
                .ToList();

            var booksItcEntries = currentScopeEntries.Where(IsBooksItcEntry).ToList();
            var portalItcEntries = currentScopeEntries.Where(IsPortalItcEntry).ToList();
            // DistinctBy on Id keeps an entry that appears in more than one source list from being
            // counted or summed twice.
            var pendingToClaimEntries = historicalEntries.Concat(availableEntries).Concat(partiallyClaimedEntries).DistinctBy(e => e.Id).ToList();
            // Uses every loaded entry, not only the in-scope ones. The remaining amount is the
            // reversed amount minus the reclaimed amount, floored at zero. With 1000 reversed and
            // 400 reclaimed, 600 remains. With 1200 reclaimed, the result is 0 and the entry is
            // excluded.
            var reclaimEligibleEntries = allEntriesRaw
                .Where(e => !e.IsDeleted && !e.IsExpired && e.Status == ItcStatus.Reversed && Math.Max(0, e.ReversedAmount - e.ReclaimedAmount) > 0 && IsMatchedForItcDashboard(e))
                .ToList();
            // Books and portal totals use the same signed amount function and differ only in which
            // entries they sum.
            var totalBooksItc = booksItcEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var totalPortalItcForDashboard = portalItcEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var matchedItc = matchedEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var pendingToClaimItc = pendingToClaimEntries.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
            var reclaimEligibleItc = reclaimEligibleEntries.Sum(e => Math.Max(0, e.ReversedAmount - e.ReclaimedAmount));
            // A positive variance means portal ITC exceeds books ITC.
            var portalBooksVarianceAmount = totalPortalItcForDashboard - totalBooksItc;
            // The zero guard avoids dividing by zero when there is no portal ITC. With 750 matched
            // out of 1000, the coverage is 75.00.
            var matchedCoveragePercent = totalPortalItcForDashboard == 0
                ? 0
                : Math.Round((matchedItc / totalPortalItcForDashboard) * 100, 2);

            // A credit note whose status is PartiallyClaimed sits in both lists, and DistinctBy
            // counts it once.
            var availableRows = availableEntries.Concat(partiallyClaimedEntries).DistinctBy(e => e.Id).ToList();
            var availableCount = availableRows.Count;
            // Sums the balance of every in-scope entry regardless of status or expiry.
            var totalBalanceAmount = currentScopeEntries.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
            var availableAmount = availableRows.Sum(ItcLedgerAccountingPolicy.CalculateBalance);

            // Lifecycle counts are distinct ledger entries, while their amounts add up every
            // event. Two claims of 100 on one entry give ClaimedCount 1 and ClaimedAmount 200.
            // PartiallyClaimedAmount reports the claimed portion, not the remaining balance. The
            // current-year figures repeat the available figures, and the total-available figures
            // add the opening balance to them.
            return new ItcDashboardSummaryDto
            {
                TotalInvoices = portalItcEntries.Count,
                TotalItc = totalPortalItcForDashboard,

                AvailableCount = availableCount,
                AvailableAmount = availableAmount,

                ClaimedCount = claimedEntries.Select(x => x.ItcLedgerEntryId).Distinct().Count(),
                ClaimedAmount = claimedEntries.Sum(x => x.Amount),

                PartiallyClaimedCount = partiallyClaimedEntries.Count,
                PartiallyClaimedAmount = partiallyClaimedEntries.Sum(e => e.ClaimedAmount),

                ReversedCount = reversalEntries.Select(x => x.ItcLedgerEntryId).Distinct().Count(),
                ReversedAmount = reversalEntries.Sum(x => x.Amount),

                ReclaimedCount = reclaimedEntries.Select(x => x.ItcLedgerEntryId).Distinct().Count(),
                ReclaimedAmount = reclaimedEntries.Sum(x => x.Amount),

                ExpiredCount = expiredEntries.Count,
                ExpiredAmount = expiredEntries.Sum(ItcLedgerAccountingPolicy.CalculateBalance),

                AtRiskCount = atRiskEntries.Count,
                AtRiskAmount = atRiskEntries.Sum(e => e.BalanceItc),

                TotalBalanceItc = totalBalanceAmount,

                EligibleAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Eligible).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                IneligibleAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Ineligible).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                BlockedAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.Blocked).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                PendingGstr2BAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.PendingGstr2B).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                RcmAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.RCM).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                CapitalGoodsAmount = currentScopeEntries.Where(e => e.Eligibility == ItcEligibility.CapitalGoods).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                MatchedCount = matchedEntries.Count,
                MatchedAmount = matchedItc,
                UnmatchedCount = unmatchedEntries.Count,
                UnmatchedAmount = unmatchedEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                BooksItcCount = booksItcEntries.Count,
                BooksItcAmount = totalBooksItc,
                PortalItcCount = portalItcEntries.Count,
                PortalItcAmount = totalPortalItcForDashboard,
                PortalBooksVarianceAmount = portalBooksVarianceAmount,
                MatchedCoveragePercent = matchedCoveragePercent,
                PendingToClaimCount = pendingToClaimEntries.Count,
                PendingToClaimAmount = pendingToClaimItc,
                ReclaimEligibleCount = reclaimEligibleEntries.Count,
                ReclaimEligibleAmount = reclaimEligibleItc,
                DashboardHealthMessage = BuildItcDashboardHealthMessage(portalBooksVarianceAmount, unmatchedEntries.Count, pendingToClaimEntries.Count, reclaimEligibleEntries.Count),
                DashboardActionMessage = BuildItcDashboardActionMessage(portalBooksVarianceAmount, matchedCoveragePercent, reclaimEligibleEntries.Count, pendingToClaimEntries.Count),
                OpeningItcCount = openingBalanceCount,
                OpeningItcAmount = totalOpeningBalance,
                CurrentYearAvailableCount = availableCount,
                CurrentYearAvailableAmount = availableAmount,
                TotalAvailableCount = openingBalanceCount + availableCount,
                TotalAvailableAmount = totalOpeningBalance + availableAmount
            };
        }
    }
}

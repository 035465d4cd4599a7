/*
 * Builds read-only ITC reports from a company's ledger entries and keeps their expiry state
 * current. The three report methods share one path: the repository returns every entry for the
 * company, FilterLedgerEntries narrows them to the reconciliation scope, and the result is grouped
 * into aging buckets, per-supplier totals or expiry alerts. Amounts come from
 * ItcLedgerAccountingPolicy. RunExpiryCheckAsync is the only method here that writes: it
 * recomputes each entry's expiry date, flips expired flags either way, and commits them all with
 * one unit-of-work save. The period parsers and normalisers give scope checks and lookups a common
 * month key.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Implements ITC Ledger tracking, claim workflows, reclaim operations, aging analysis, and risk alerts.
/// Core compliance component for GST reconciliation audit management.
/// </summary>
public partial class ItcTrackingService : IItcTrackingService
{
    // ---------------------------------------------------------------------------
    // 1. Aging Analysis
    // ---------------------------------------------------------------------------
    public async Task<IReadOnlyList<ItcAgingBucketDto>> GetAgingAnalysisAsync(ReconciliationScope scope, CancellationToken cancellationToken = default)
    {
        // Scope filtering runs in memory after the company's full ledger is loaded, so every
        // report reads all entries for the company.
        var entries = await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken);
        var filteredEntries = FilterLedgerEntries(entries, scope);

        // Age is counted in whole UTC calendar days, so the time of day on either side does not
        // shift an invoice into another bucket.
        var today = DateTime.UtcNow.Date;

        // Filter only Available or PotentialRisk ITC entries
        var activeEntries = filteredEntries.Where(e => e.Status == ItcStatus.Available || e.Status == ItcStatus.PotentialRisk).ToList();

        // Ranges are contiguous whole days from 0 upward, so any entry with a non-negative age
        // falls into exactly one bucket. An invoice dated in the future has a negative age and is
        // left out of every bucket.
        var bucketDefinitions = new[]
        {
            ("0-30 Days", 0, 30, "Low"),
            ("31-60 Days", 31, 60, "Low"),
            ("61-90 Days", 61, 90, "Medium"),
            ("91-120 Days", 91, 120, "Medium"),
            ("121-150 Days", 121, 150, "High"),
            ("151-180 Days", 151, 180, "Critical"),
            (">180 Days", 181, int.MaxValue, "Expired")
        };

        var resultBuckets = new List<ItcAgingBucketDto>();

        foreach (var bucketInfo in bucketDefinitions)
        {
            var name = bucketInfo.Item1;
            var min = bucketInfo.Item2;
            var max = bucketInfo.Item3;
            var risk = bucketInfo.Item4;

            var bucketEntries = activeEntries.Where(e =>
            {
                // Example: an invoice 45 days old passes 45 >= 31 and 45 <= 60, so it is counted
                // only in "31-60 Days".
                var ageOfInvoice = (today - e.InvoiceDate.Date).Days;
                return ageOfInvoice >= min && (max == int.MaxValue || ageOfInvoice <= max);
            }).ToList();

            // A bucket is added even when it has no entries, so the result always has seven rows
            // in the order defined above.
            resultBuckets.Add(new ItcAgingBucketDto
            {
                BucketName = name,
                MinDays = min,
                MaxDays = max == int.MaxValue ? 999 : max,
                InvoiceCount = bucketEntries.Count,
                TotalItc = bucketEntries.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                BalanceItc = bucketEntries.Sum(ItcLedgerAccountingPolicy.CalculateBalance),
                RiskLevel = risk
            });
        }

        return resultBuckets;
    }

    // ---------------------------------------------------------------------------
    // 2. Vendor Analysis
    // ---------------------------------------------------------------------------
    public async Task<IReadOnlyList<ItcVendorAnalysisDto>> GetVendorAnalysisAsync(ReconciliationScope scope, CancellationToken cancellationToken = default)
    {
        var entries = await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken);
        var filteredEntries = FilterLedgerEntries(entries, scope);

        // This uses the full current UTC time rather than the date. An entry counts as at risk
        // when its expiry is at or before this moment plus 30 days.
        var today = DateTime.UtcNow;
        var atRiskThreshold = today.AddDays(30);

        // Suppliers are grouped on the upper-cased GSTIN, so entries whose GSTINs differ only in
        // case are merged and reported under the upper-case key.
        var vendorGroups = filteredEntries.GroupBy(e => e.SupplierGSTIN.ToUpperInvariant());
        var resultList = new List<ItcVendorAnalysisDto>();

        foreach (var group in vendorGroups)
        {
            var vendorGstIn = group.Key;
            var invoices = group.ToList();
            // Entries whose expiry date has already passed but that are not yet flagged expired
            // also meet the <= threshold test, so they count as at risk until RunExpiryCheckAsync
            // marks them.
            var atRiskAmount = invoices
                .Where(e => !e.IsExpired &&
                            e.ExpiryDate.HasValue &&
                            e.ExpiryDate.Value <= atRiskThreshold &&
                            (e.Status == ItcStatus.Available || e.Status == ItcStatus.PotentialRisk))
                .Sum(ItcLedgerAccountingPolicy.CalculateBalance);
            var balanceItc = invoices.Sum(ItcLedgerAccountingPolicy.CalculateBalance);
            var claimedAmount = invoices.Sum(e => e.ClaimedAmount);
            var reversedAmount = invoices.Sum(e => e.ReversedAmount);

            // At risk takes precedence over Available, and Available over Claimed. A supplier with
            // a zero or negative balance and nothing at risk is reported as "Claimed".
            string status = atRiskAmount > 0 ? "At Risk" : (balanceItc > 0 ? "Available" : "Claimed");

            // The supplier name is taken from the first entry in the group. If the merged entries
            // disagree, that earlier row decides.
            resultList.Add(new ItcVendorAnalysisDto
            {
                SupplierGSTIN = vendorGstIn,
                SupplierName = invoices.First().SupplierName,
                InvoiceCount = invoices.Count,
                TotalItc = invoices.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                ClaimedAmount = claimedAmount,
                ReversedAmount = reversedAmount,
                BalanceItc = balanceItc,
                AtRiskAmount = atRiskAmount,
                OverallStatus = status
            });
        }

        // Suppliers with the largest remaining balance come first.
        return resultList.OrderByDescending(v => v.BalanceItc).ToList();
    }

    // ---------------------------------------------------------------------------
    // 3. Expiry Alerts
    // ---------------------------------------------------------------------------
    public async Task<IReadOnlyList<ItcExpiryAlertDto>> GetExpiryAlertsAsync(ReconciliationScope scope, int daysThreshold = 30, CancellationToken cancellationToken = default)
    {
        var entries = await _itcLedgerRepository.GetByCompanyAsync(scope.CompanyId, cancellationToken: cancellationToken);
        var filteredEntries = FilterLedgerEntries(entries, scope);

        var today = DateTime.UtcNow;
        // The threshold is measured from the current UTC time. Entries due within daysThreshold
        // days qualify, including those already past expiry but not yet flagged.
        var thresholdDate = today.AddDays(daysThreshold);

        return filteredEntries
            .Where(e => e.ExpiryDate.HasValue && !e.IsExpired &&
                        e.ExpiryDate.Value <= thresholdDate &&
                        (e.Status == ItcStatus.Available || e.Status == ItcStatus.PotentialRisk))
            .OrderBy(e => e.ExpiryDate)
            .Select(e =>
            {
                // TimeSpan.Days truncates toward zero. Example: an expiry 7 days and 20 hours away
                // gives 7, which maps to "Critical". An overdue, unflagged entry gives zero or a
                // negative value and also maps to "Critical".
                var daysRemaining = (e.ExpiryDate!.Value - today).Days;
                // When daysThreshold is greater than 30, the extra entries beyond 30 days are
                // labelled "Low".
                var riskLevel = daysRemaining <= 7 ? "Critical" :
                                daysRemaining <= 15 ? "High" :
                                daysRemaining <= 30 ? "Medium" : "Low";

                return new ItcExpiryAlertDto
                {
                    LedgerEntryId = e.Id,
                    SupplierGSTIN = e.SupplierGSTIN,
                    SupplierName = e.SupplierName,
                    InvoiceNumber = e.InvoiceNumber,
                    InvoiceDate = e.InvoiceDate,
                    ExpiryDate = e.ExpiryDate!.Value,
                    DaysRemaining = Math.Max(0, daysRemaining),
                    BalanceItc = e.BalanceItc,
                    RiskLevel = riskLevel,
                    StatusDisplay = e.Status.ToString()
                };
            })
            .ToList();
    }

    // ---------------------------------------------------------------------------
    // 4. Run Expiry Check
    // ---------------------------------------------------------------------------
    public async Task<int> RunExpiryCheckAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any entry is loaded or changed.
        Permissions.Demand(_currentUser, "ITC:Manage");

        // This is not scope-filtered, so the check covers every entry for the company. The loop
        // below also reaches entries flagged IsDeleted.
        var allEntries = await _itcLedgerRepository.GetByCompanyAsync(companyId, cancellationToken: cancellationToken);
        var today = DateTime.UtcNow;
        int changedCount = 0;
        bool expiryUpdated = false;

        foreach (var entry in allEntries)
        {
            // The stored expiry date is brought into line with the policy first, so the expired
            // test below uses the recomputed value.
            var expectedExpiry = ItcLedgerAccountingPolicy.CalculateExpiryDate(entry);
            var expiryChanged = false;
            if (entry.ExpiryDate != expectedExpiry)
            {
                entry.ExpiryDate = expectedExpiry;
                expiryChanged = true;
            }

            // The comparison is against the current time, not the date. Example: an expiry of 20
            // Nov 00:00 checked at 20 Nov 10:00 UTC already counts as past.
            if (entry.ExpiryDate.HasValue && entry.ExpiryDate.Value < today && !entry.IsExpired)
            {
                entry.IsExpired = true;
                entry.Status = ItcStatus.Expired;
                await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
                changedCount++;
            }
            else if ((!entry.ExpiryDate.HasValue || entry.ExpiryDate.Value >= today) && entry.IsExpired)
            {
                entry.IsExpired = false;
                entry.Status = ItcLedgerAccountingPolicy.ResolveStatus(entry);
                await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
                changedCount++;
            }
            else if (expiryChanged)
            {
                await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
                expiryUpdated = true;
            }
        }

        // Changes are saved only when at least one expired flag or expiry date changed. The
        // returned count covers only expired flag transitions.
        if (changedCount > 0 || expiryUpdated)
        {
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        return changedCount;
    }

    /// <summary>
    /// Both comparisons ignore case. Statuses other than these two, and a null status, count as
    /// unmatched.
    /// </summary>
    private static bool IsMatchedForItcDashboard(ItcLedgerEntry entry)
    {
        return string.Equals(entry.ReconciliationStatus, "Matched", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(entry.ReconciliationStatus, "PartialMatch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every status except MissingInBooks counts as a books entry, including a null status.
    /// </summary>
    private static bool IsBooksItcEntry(ItcLedgerEntry entry)
    {
        return !string.Equals(entry.ReconciliationStatus, "MissingInBooks", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An entry counts as portal ITC only when both missing-on-portal statuses are absent and it is
    /// not marked Ineligible.
    /// </summary>
    private static bool IsPortalItcEntry(ItcLedgerEntry entry)
    {
        return !string.Equals(entry.ReconciliationStatus, "MissingInGST", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(entry.ReconciliationStatus, "MissingIn2B", StringComparison.OrdinalIgnoreCase) &&
               entry.Eligibility != ItcEligibility.Ineligible;
    }

    private static string BuildItcDashboardHealthMessage(
        decimal portalBooksVariance,
        int unmatchedCount,
        int pendingToClaimCount,
        int reclaimEligibleCount)
    {
        var variance = Math.Abs(portalBooksVariance);
        // A books-to-portal difference under 1 rupee in either direction is treated as aligned.
        if (unmatchedCount == 0 && variance < 1m && pendingToClaimCount == 0 && reclaimEligibleCount == 0)
        {
            return "Books ITC, GSTR-2B ITC, reconciliation and claim ledger are aligned for the selected scope.";
        }

        // The checks run in priority order and return the first that applies: unmatched rows come
        // before variance, and variance before reclaim. A pending-claim count alone reaches only
        // the final generic message.
        if (unmatchedCount > 0)
        {
            return $"{unmatchedCount:N0} invoice/document row(s) need reconciliation review before claim finalisation.";
        }

        if (variance >= 1m)
        {
            return $"Books and portal ITC differ by INR {variance:N2}. Open the Books ITC and Portal ITC drill-downs to identify the source.";
        }

        if (reclaimEligibleCount > 0)
        {
            return $"{reclaimEligibleCount:N0} previously reversed invoice(s) are eligible for reclaim.";
        }

        return "ITC ledger is ready for review. Confirm pending claim and reclaim buckets before GSTR-3B filing.";
    }

    private static string BuildItcDashboardActionMessage(
        decimal portalBooksVariance,
        decimal matchedCoveragePercent,
        int reclaimEligibleCount,
        int pendingToClaimCount)
    {
        // This order differs from the health message: variance comes first, then reclaim, pending
        // claims and coverage. The message can therefore point elsewhere than the health text for
        // the same inputs.
        if (Math.Abs(portalBooksVariance) >= 1m)
        {
            return "Action: review missing-in-books, missing-in-GSTR-2B and accepted match records before filing.";
        }

        if (reclaimEligibleCount > 0)
        {
            return "Action: open Reclaim Eligible, select valid previous 4B(2) reversals, then generate the GSTR-3B working paper.";
        }

        if (pendingToClaimCount > 0)
        {
            return "Action: verify pending-to-claim invoices against GSTR-2B and the filed GSTR-3B claim register.";
        }

        if (matchedCoveragePercent < 100m)
        {
            return $"Action: matched coverage is {matchedCoveragePercent:N2}%. Resolve unmatched records before final claim.";
        }

        return "Action: export the ITC report or continue to GSTR-3B working paper.";
    }

    private static List<ItcLedgerEntry> FilterLedgerEntries(
        IEnumerable<ItcLedgerEntry> entries,
        ReconciliationScope scope)
    {
        var result = new List<ItcLedgerEntry>();
        foreach (var e in entries)
        {
            // Soft-deleted entries are skipped in every date mode.
            if (e.IsDeleted)
            {
                continue;
            }

            // Book mode scopes by claim period, taken as the first day of its month and compared
            // inclusively. An entry whose claim period is missing or cannot be parsed is left out.
            if (scope.DateMode == ScopeType.Book)
            {
                var claimPeriodDate = ParsePeriodToFirstOfMonth(e.ClaimPeriod);
                if (claimPeriodDate.HasValue && claimPeriodDate.Value >= scope.StartDate && claimPeriodDate.Value <= scope.EndDate)
                {
                    result.Add(e);
                }
            }
            else
            {
                // The other modes pass both the invoice date and the GSTR-2B return period to the
                // shared reconciliation rule, together with the cross-financial-year switch.
                if (Gstr2bReconciliationRules.IsInScope(
                    e.InvoiceDate,
                    e.Gstr2bReturnPeriod,
                    scope.StartDate,
                    scope.EndDate,
                    scope.DateMode,
                    scope.IncludeCrossFinancialYearTransactions))
                {
                    result.Add(e);
                }
            }
        }
        return result;
    }

    private static List<ItcLedgerEntry> EntriesForEvents(
        IEnumerable<ItcLedgerEntry> entries,
        IEnumerable<ItcClaimHistory> events)
    {
        // The set removes duplicate event references. Each entry is returned at most once, in the
        // order of the entries sequence, not the events.
        var eventIds = events.Select(x => x.ItcLedgerEntryId).Distinct().ToHashSet();
        return entries.Where(e => !e.IsDeleted && eventIds.Contains(e.Id)).ToList();
    }

    private static DateTime GetResolvedInvoiceDate(
        DateTime invoiceDate,
        string? returnPeriod,
        string? claimPeriod,
        Domain.Enums.ScopeType mode)
    {
        // Each period mode uses the first day of its parsed period month and falls back to the raw
        // invoice date when that period is missing or cannot be read.
        switch (mode)
        {
            case Domain.Enums.ScopeType.Gstr2b:
                var m = ParsePeriodToFirstOfMonth(returnPeriod);
                return m ?? invoiceDate;
            case Domain.Enums.ScopeType.Book:
                var cp = ParsePeriodToFirstOfMonth(claimPeriod);
                return cp ?? invoiceDate;
            case Domain.Enums.ScopeType.InvoiceDate:
            default:
                return invoiceDate;
        }
    }

    private static bool IsLifecycleEventInScope(ItcClaimHistory history, ReconciliationScope scope)
    {
        // Lifecycle events are best evaluated against their return period when present;
        // otherwise fall back to the recorded action date.
        DateTime resolved;
        var m = ParsePeriodToFirstOfMonth(history.ReturnPeriod);
        resolved = m ?? history.ActionDate.Date;
        // Both bounds are inclusive. A parsed period becomes the first of its month, so with a
        // scope of 15–30 Apr 2026 a "042026" event resolves to 1 Apr and is excluded.
        return resolved >= scope.StartDate && resolved <= scope.EndDate;
    }

    private static DateTime? ParsePeriodToFirstOfMonth(string? period)
    {
        if (string.IsNullOrWhiteSpace(period)) return null;

        period = period.Trim();
        // Only the text before the first pipe is parsed. Example: "042026|x" is read as "042026".
        if (period.Contains("|"))
        {
            period = period.Split('|')[0].Trim();
        }

        // 1. MMYYYY compact format: "042026"
        if (period.Length == 6 && int.TryParse(period, out _) && !period.Contains("-") && !period.Contains("/"))
        {
            // Example: "042026" parses as month 04, year 2026 and returns 1 Apr 2026.
            if (DateTime.TryParseExact(period, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt6))
            {
                return new DateTime(dt6.Year, dt6.Month, 1);
            }
        }

        // 2. YYYY-MM format: "2026-04"
        if (period.Length == 7 && (period[4] == '-' || period[4] == '/'))
        {
            // Example: "2026/04" splits into 2026 and 4 and returns 1 Apr 2026. Years outside
            // 1900–2100 or months outside 1–12 fall through to the general parse.
            var parts = period.Split(['-', '/'], 2);
            if (parts.Length == 2 &&
                int.TryParse(parts[0], out var year) &&
                int.TryParse(parts[1], out var month) &&
                year >= 1900 && year <= 2100 &&
                month >= 1 && month <= 12)
            {
                return new DateTime(year, month, 1);
            }
        }

        // 3. Standard DateTime.TryParse fallback
        if (DateTime.TryParse(period, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dtOut))
        {
            return new DateTime(dtOut.Year, dtOut.Month, 1);
        }

        return null;
    }



    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Computes the ITC expiry date per Section 16(4), CGST Act:
    ///   Expiry = 20th November of FY_start + 1
    ///   where FY_start is the year in which April starts the current Indian FY.
    ///
    /// Examples:
    ///   Invoice 12-Dec-2025 → FY Apr 2025–Mar 2026 → FY_start=2025 → Expiry = 20-Nov-2026
    ///   Invoice 01-Apr-2026 → FY Apr 2026–Mar 2027 → FY_start=2026 → Expiry = 20-Nov-2027
    ///   Invoice 15-Jan-2026 → FY Apr 2025–Mar 2026 → FY_start=2025 → Expiry = 20-Nov-2026
    /// </summary>
    private static DateTime? ComputeExpiryDate(DateTime invoiceDate)
    {
        // Determine the April year that anchors the current Indian FY:
        //   Month Jan–Mar → FY started in previous calendar year (April prev-year to March this-year)
        //   Month Apr–Dec → FY started in this calendar year   (April this-year to March next-year)
        var fyStartYear = invoiceDate.Month >= 4
            ? invoiceDate.Year
            : invoiceDate.Year - 1;

        // The annual return due date for FY (fyStartYear → fyStartYear+1) falls in November of fyStartYear+1.
        // Per Section 16(4): expiry = 20th November of the second year of that FY.
        return new DateTime(fyStartYear + 1, 11, 20);
    }

    /// <summary>
    /// All three categories are checked at once. CapitalGoods outranks ImportGoods, which outranks
    /// ReverseCharge, whichever source supplied it. Without a matching book the book slot counts as
    /// Goods.
    /// </summary>
    private static SupplyCategory ResolveSupplyCategory(ReconciliationRowDto row, PurchaseInvoice? matchingBook, bool isRcm)
    {
        var candidates = new[] { matchingBook?.SupplyCategory ?? SupplyCategory.Goods, row.BookSupplyCategory, row.GstSupplyCategory };

        if (candidates.Contains(SupplyCategory.CapitalGoods)) return SupplyCategory.CapitalGoods;
        if (candidates.Contains(SupplyCategory.ImportGoods)) return SupplyCategory.ImportGoods;
        if (candidates.Contains(SupplyCategory.ReverseCharge)) return SupplyCategory.ReverseCharge;

        // When no special category appears, the isRcm flag alone decides between Service and
        // Goods.
        return isRcm ? SupplyCategory.Service : SupplyCategory.Goods;
    }

    private Task<Dictionary<(string Gstin, string Period), string>> GetComplianceLookupAsync(Guid companyId, CancellationToken cancellationToken)
    {
        // The compliance query runs synchronously and its result is wrapped in a completed task.
        // It covers all rows with a GSTIN, not only those of companyId.
        var allStatuses = _vendorComplianceRepository.Query()
            .Where(x => x.GSTIN != null)
            .ToList();

        var dict = new Dictionary<(string Gstin, string Period), string>();
        foreach (var s in allStatuses)
        {
            var key = (NormalizeGstin(s.GSTIN), NormalizePeriod(s.ReturnPeriod));
            // If two rows normalise to the same GSTIN and period, the first status read wins and
            // later ones are ignored.
            if (!dict.ContainsKey(key))
            {
                dict[key] = s.Status;
            }
        }

        return Task.FromResult(dict);
    }

    private Task<Dictionary<string, string>> GetReasonCodeLookupAsync(CancellationToken cancellationToken)
    {
        var codes = _reasonCodeRepository.Query().ToList();
        // Keys are upper-cased and compared without regard to case, so two codes differing only in
        // case make ToDictionary throw on the duplicate key.
        return Task.FromResult(codes.ToDictionary(
            x => x.Code.ToUpperInvariant(),
            x => x.Description,
            StringComparer.OrdinalIgnoreCase));
    }

    private static string NormalizePeriod(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Dashes and slashes are removed before the shape test, so "2026-04" and "202604" both
        // become "202604".
        var cleaned = value.Replace("-", "").Replace("/", "").Trim();
        // If 6 digits in YYYYMM form (e.g. 202604 -> 042026)
        if (cleaned.Length == 6 && int.TryParse(cleaned, out _) &&
            char.IsDigit(cleaned[0]) && char.IsDigit(cleaned[1]) &&
            char.IsDigit(cleaned[2]) && char.IsDigit(cleaned[3]) &&
            int.Parse(cleaned.Substring(0, 4)) >= 1900)
        {
            // Return MMYYYY representation
            return cleaned.Substring(4, 2) + cleaned.Substring(0, 4);
        }

        // Any other shape is only stripped and upper-cased, so it can match only a value written
        // in the same form.
        return cleaned.ToUpperInvariant();
    }
}

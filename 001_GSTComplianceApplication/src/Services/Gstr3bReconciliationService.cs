/*
 * Reconciles input tax credit from the ITC ledger against GSTR-3B return summaries and sales
 * invoices, and stores each reconciliation as a run with one result row per ledger entry.
 * RunReconciliationAsync filters the eligible ledger entries, classifies each one by comparing
 * available against claimed ITC, and saves the run and its results in a single transaction. The
 * dashboard, results, variance and vendor views read only the most recent saved run. The period
 * and liability views compute their figures live from ledgers, summaries and sales. Periods are
 * "MMyyyy" strings, and an empty value or "All" means no period filter.
 */
using System.Globalization;
using System.Text;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public class Gstr3bReconciliationService : IGstr3bReconciliationService
{
    /// <summary>
    /// Days before a ledger's expiry date during which an under-claimed entry is flagged
    /// ExpiredRisk in GetMatchStatus.
    /// </summary>
    private const int ExpiryRiskDays = 60;
    /// <summary>
    /// Amount tolerance: a variance of at most 1 either way counts as Matched, and GetRiskLevel
    /// rates such variances Low.
    /// </summary>
    private static readonly decimal ShortClaimThreshold = 1m;
    private readonly IItcLedgerRepository _itcLedgerRepository;
    private readonly IPurchaseRepository _purchaseRepository;
    private readonly ISalesRepository _salesRepository;
    private readonly IRepository<Gstr3bSummary> _summaryRepository;
    private readonly IRepository<Gstr3bReconciliationRun> _runRepository;
    private readonly IRepository<Gstr3bReconciliationResult> _resultRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUser;

    public Gstr3bReconciliationService(
        IItcLedgerRepository itcLedgerRepository,
        IPurchaseRepository purchaseRepository,
        ISalesRepository salesRepository,
        IRepository<Gstr3bSummary> summaryRepository,
        IRepository<Gstr3bReconciliationRun> runRepository,
        IRepository<Gstr3bReconciliationResult> resultRepository,
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser)
    {
        _itcLedgerRepository = itcLedgerRepository;
        _purchaseRepository = purchaseRepository;
        _salesRepository = salesRepository;
        _summaryRepository = summaryRepository;
        _runRepository = runRepository;
        _resultRepository = resultRepository;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    public async Task<Gstr3bRunResultDto> RunReconciliationAsync(
        Guid companyId,
        Guid financialYearId,
        string period,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The permission check comes before any data is loaded, so an unauthorised caller triggers
        // no repository reads.
        Permissions.Demand(_currentUser, "GSTR3B:Run");
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Loading ITC ledger and GSTR-3B summary...");
        // Ledgers are filtered to the requested period, which matches by 2B period, claim period
        // or invoice month, so one entry can fall into several periods' runs.
        var ledgers = await GetEligibleLedgersAsync(companyId, financialYearId, period, cancellationToken);
        var summary = GetSummary(companyId, financialYearId, period);
        // All purchase invoices for the year are loaded for the vendor lookup; ToDictionary throws
        // if two share an Id.
        var purchases = await _purchaseRepository.SearchInvoicesAsync(companyId, financialYearId, null, null, cancellationToken);
        var purchaseById = purchases.ToDictionary(x => x.Id);

        // Run-level AvailableITC sums the raw signed portal ITC, whereas each result uses
        // GetAvailableForMatch after reversals and reclaims. Run variance can therefore differ
        // from the sum of the result variances.
        var run = new Gstr3bReconciliationRun
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            FinancialYearId = financialYearId,
            Period = NormalizePeriod(period),
            RunDate = DateTime.UtcNow,
            AvailableITC = ledgers.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
            ClaimedITC = summary?.ClaimedTotal ?? 0,
            CreatedOn = DateTime.UtcNow,
            Status = "Completed"
        };

        progress?.Report("Applying invoice-level GSTR-3B match rules...");
        var results = ledgers.Select(ledger =>
        {
            // A ledger with no purchase invoice is looked up under Guid.Empty, which finds
            // nothing, so VendorId stays null.
            purchaseById.TryGetValue(ledger.PurchaseInvoiceId ?? Guid.Empty, out var purchase);
            // Claimed is taken only when the ledger's ClaimPeriod equals the run period. An entry
            // included through its 2B period but claimed in another month therefore shows 0
            // claimed here.
            var claimed = GetClaimedForPeriod(ledger, period);
            var status = GetMatchStatus(ledger, claimed);
            var available = GetAvailableForMatch(ledger);
            return new Gstr3bReconciliationResult
            {
                Id = Guid.NewGuid(),
                RunId = run.Id,
                PurchaseInvoiceId = ledger.PurchaseInvoiceId,
                VendorId = purchase?.VendorId,
                GSTIN = ledger.SupplierGSTIN,
                InvoiceNumber = ledger.InvoiceNumber,
                InvoiceDate = ledger.InvoiceDate,
                AvailableITC = available,
                ClaimedITC = claimed,
                Variance = available - claimed,
                MatchStatus = status,
                Remarks = GetRemarks(status, ledger),
                CreatedOn = DateTime.UtcNow
            };
        }).ToList();

        run.VarianceAmount = run.AvailableITC - run.ClaimedITC;
        run.MatchedCount = results.Count(x => x.MatchStatus == Gstr3bMatchStatus.Matched);
        run.NotClaimedCount = results.Count(x => x.MatchStatus == Gstr3bMatchStatus.NotClaimed);
        // PartiallyClaimed and ShortClaim are counted together as short claims; ExpiredRisk,
        // ReclaimRecommended and ManualReview have no counter on the run.
        run.ShortClaimCount = results.Count(x => x.MatchStatus is Gstr3bMatchStatus.PartiallyClaimed or Gstr3bMatchStatus.ShortClaim);
        run.ExcessClaimCount = results.Count(x => x.MatchStatus == Gstr3bMatchStatus.ExcessClaim);
        run.ReversalPendingCount = results.Count(x => x.MatchStatus == Gstr3bMatchStatus.ReversalPending);
        progress?.Report("Saving GSTR-3B reconciliation run...");
        // The run and all its results are written in one transaction; any failure rolls back and
        // rethrows, so a partial run is never stored.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            await _runRepository.AddAsync(run, cancellationToken);
            foreach (var result in results)
            {
                result.RunId = run.Id;
                await _resultRepository.AddAsync(result, cancellationToken);
            }
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
        return ToRunDto(run);
    }

    public async Task<Gstr3bDashboardDto> GetDashboardAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        // Passing a null period loads eligible ledgers for the whole year.
        var ledgers = await GetEligibleLedgersAsync(companyId, financialYearId, null, cancellationToken);
        var summaries = GetSummaries(companyId, financialYearId);
        // Results come from the single latest run, whatever period it covered, so these status
        // totals can describe one month while available and claimed cover the whole year.
        var results = GetLatestResults(companyId, financialYearId, null);
        var available = ledgers.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var claimed = summaries.Sum(x => x.ClaimedTotal());
        var reversalPending = results.Where(x => x.MatchStatus == Gstr3bMatchStatus.ReversalPending).Sum(x => x.AvailableITC);
        var expiredRisk = results.Where(x => x.MatchStatus == Gstr3bMatchStatus.ExpiredRisk).Sum(x => x.AvailableITC);
        // Short claims add only positive variances, and excess claims add the absolute variance; a
        // claim of 1,200 against 1,000 available contributes 200.
        var shortClaim = results.Where(x => x.MatchStatus is Gstr3bMatchStatus.PartiallyClaimed or Gstr3bMatchStatus.ShortClaim).Sum(x => Math.Max(x.Variance, 0));
        var excessClaim = results.Where(x => x.MatchStatus == Gstr3bMatchStatus.ExcessClaim).Sum(x => Math.Abs(x.Variance));
        var periodRows = await GetPeriodAnalysisAsync(companyId, financialYearId, cancellationToken);
        return new(
            available,
            claimed,
            Math.Max(available - claimed, 0),
            shortClaim,
            excessClaim,
            reversalPending,
            expiredRisk,
            expiredRisk,
            periodRows.Select(x => new Gstr3bTrendPointDto(x.Period, x.AvailableITC)).ToList(),
            periodRows.Select(x => new Gstr3bTrendPointDto(x.Period, x.ClaimedITC)).ToList(),
            periodRows.Select(x => new Gstr3bTrendPointDto(x.Period, x.Variance)).ToList());
    }

    public Task<IReadOnlyList<Gstr3bReconciliationResultDto>> GetResultsAsync(
        Guid companyId,
        Guid financialYearId,
        string? period,
        string? searchText,
        Gstr3bMatchStatus? status,
        CancellationToken cancellationToken = default)
    {
        // Filters run in memory on the latest run's results; this method does no awaiting and
        // returns an already-completed task.
        var results = GetLatestResults(companyId, financialYearId, period);
        if (status.HasValue) results = results.Where(x => x.MatchStatus == status.Value).ToList();
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim();
            // The trimmed search term matches GSTIN, invoice number or supplier name, ignoring
            // case; an invoice with no loaded purchase invoice matches on supplier name only
            // through an empty string.
            results = results.Where(x => x.GSTIN.Contains(term, StringComparison.OrdinalIgnoreCase)
                || x.InvoiceNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (x.PurchaseInvoice?.SupplierName ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        return Task.FromResult<IReadOnlyList<Gstr3bReconciliationResultDto>>(results.Select(ToResultDto).ToList());
    }

    public async Task<IReadOnlyList<Gstr3bLiabilityDto>> GetLiabilityAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        var sales = await _salesRepository.SearchInvoicesAsync(companyId, financialYearId, null, null, cancellationToken);
        var summaries = GetSummaries(companyId, financialYearId);
        // The list of periods is the union of sales invoice months and summary tax periods, sorted
        // by year and then month.
        var periods = sales.Select(x => ToPeriod(x.InvoiceDate))
            .Concat(summaries.Select(x => x.TaxPeriod))
            .Distinct()
            .OrderBy(ChronologicalKey)
            .ToList();
        return periods.Select(period =>
        {
            var invoiceTax = sales.Where(x => ToPeriod(x.InvoiceDate) == period).Sum(x => x.TotalTax);
            var return3b = summaries.Where(x => x.TaxPeriod == period).Sum(x => x.OutputTotal());
            var difference = invoiceTax - return3b;
            // A positive difference means the invoices carry more tax than the return reported.
            // For example, invoice tax of 10,000 against 9,500 in the return gives 500, which is
            // "Short Liability" when it exceeds DomainConstants.DefaultAmountTolerance.
            return new Gstr3bLiabilityDto(period, invoiceTax, return3b, difference, Math.Abs(difference) <= DomainConstants.DefaultAmountTolerance ? "Matched" : difference > 0 ? "Short Liability" : "Excess Liability");
        }).ToList();
    }

    public async Task<IReadOnlyList<Gstr3bPeriodAnalysisDto>> GetPeriodAnalysisAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        var ledgers = await GetEligibleLedgersAsync(companyId, financialYearId, null, cancellationToken);
        var summaries = GetSummaries(companyId, financialYearId);
        // Periods come from 2B periods, claim periods and summary tax periods; blank claim periods
        // are dropped by the Where below.
        var periods = ledgers.Select(x => x.Gstr2bReturnPeriod)
            .Concat(ledgers.Select(x => x.ClaimPeriod ?? string.Empty))
            .Concat(summaries.Select(x => x.TaxPeriod))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .OrderBy(ChronologicalKey)
            .ToList();
        return periods.Select(period =>
        {
            // A ledger counts toward every listed period equal to its 2B period, claim period or
            // invoice month, so the available totals across periods can add to more than the
            // year's total.
            var available = ledgers.Where(x => PeriodMatchesLedger(x, period)).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var claimed = summaries.Where(x => x.TaxPeriod == period).Sum(x => x.ClaimedTotal());
            return new Gstr3bPeriodAnalysisDto(
                period,
                available,
                claimed,
                available - claimed,
                ledgers.Where(x => x.ReversalPeriod == period).Sum(x => x.ReversedAmount),
                ledgers.Where(x => x.ReclaimPeriod == period).Sum(x => x.ReclaimedAmount));
        }).ToList();
    }

    public Task<IReadOnlyList<Gstr3bVarianceAnalysisDto>> GetVarianceAnalysisAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        // Results of the latest run are grouped per supplier GSTIN and ordered by absolute
        // variance, so large over-claims and large under-claims both rise to the top.
        var rows = GetLatestResults(companyId, financialYearId, null)
            .GroupBy(x => x.GSTIN)
            .Select(g =>
            {
                var available = g.Sum(x => x.AvailableITC);
                var claimed = g.Sum(x => x.ClaimedITC);
                var variance = available - claimed;
                return new Gstr3bVarianceAnalysisDto(g.Key, available, claimed, variance, g.Count(), GetRiskLevel(variance, available));
            })
            .OrderByDescending(x => Math.Abs(x.Variance))
            .ToList();
        return Task.FromResult<IReadOnlyList<Gstr3bVarianceAnalysisDto>>(rows);
    }

    public Task<IReadOnlyList<Gstr3bVendorAnalysisDto>> GetVendorAnalysisAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        var rows = GetLatestResults(companyId, financialYearId, null)
            .GroupBy(x => x.GSTIN)
            .Select(g =>
            {
                // The display name is the first non-blank supplier name in the group, falling back
                // to the GSTIN.
                var name = g.Select(x => x.PurchaseInvoice?.SupplierName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? g.Key;
                var available = g.Sum(x => x.AvailableITC);
                var claimed = g.Sum(x => x.ClaimedITC);
                var variance = available - claimed;
                // Score is 10 per invoice not Matched, plus 20 when the supplier's net variance is
                // positive, capped at 100; three unmatched invoices with 500 unclaimed score 50.
                var score = Math.Min(100, (g.Count(x => x.MatchStatus != Gstr3bMatchStatus.Matched) * 10) + (variance > 0 ? 20 : 0));
                return new Gstr3bVendorAnalysisDto(name, g.Key, available, claimed, Math.Max(variance, 0), variance, score);
            })
            .OrderByDescending(x => x.RiskScore)
            .ToList();
        return Task.FromResult<IReadOnlyList<Gstr3bVendorAnalysisDto>>(rows);
    }

    public async Task<string> ExportReportAsync(
        Guid companyId,
        Guid financialYearId,
        string reportName,
        string? period,
        Gstr3bMatchStatus? status,
        CancellationToken cancellationToken = default)
    {
        // Export needs its own permission, separate from running a reconciliation.
        Permissions.Demand(_currentUser, "GSTR3B:Export");
        // Export reuses the filtered results of the latest run, without a search term.
        var rows = await GetResultsAsync(companyId, financialYearId, period, null, status, cancellationToken);
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSTCompliance", "Reports", "GSTR3B");
        Directory.CreateDirectory(directory);
        // The file name uses local time to the second, so two exports with the same report name in
        // the same second write to the same file and the later one overwrites it.
        var filePath = Path.Combine(directory, $"{SanitizeFileName(reportName)}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var builder = new StringBuilder();
        builder.AppendLine("Vendor,GSTIN,Invoice Number,Invoice Date,Available ITC,Claimed ITC,Variance,Status,Remarks");
        foreach (var row in rows)
        {
            builder.AppendLine(string.Join(",",
                Csv(row.Vendor),
                Csv(row.GSTIN),
                Csv(row.InvoiceNumber),
                row.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                row.AvailableITC.ToString(CultureInfo.InvariantCulture),
                row.ClaimedITC.ToString(CultureInfo.InvariantCulture),
                row.Variance.ToString(CultureInfo.InvariantCulture),
                row.MatchStatus,
                Csv(row.Remarks)));
        }
        await File.WriteAllTextAsync(filePath, builder.ToString(), cancellationToken);
        return filePath;
    }

    private async Task<IReadOnlyList<ItcLedgerEntry>> GetEligibleLedgersAsync(Guid companyId, Guid financialYearId, string? period, CancellationToken cancellationToken)
    {
        var ledgers = await _itcLedgerRepository.GetByCompanyAsync(companyId, financialYearId, cancellationToken);
        return ledgers
            .Where(x => x.Eligibility is not ItcEligibility.Ineligible and not ItcEligibility.Blocked and not ItcEligibility.Rejected)
            .Where(x => x.Status != ItcStatus.Rejected)
            .Where(x => !x.IsExpired)
            .Where(x => x.Status != ItcStatus.Reversed || x.ReversedAmount < x.TotalItc)
            .Where(x => string.IsNullOrWhiteSpace(period) || PeriodMatchesLedger(x, period))
            .ToList();
    }

    private Gstr3bSummarySnapshot? GetSummary(Guid companyId, Guid financialYearId, string? period)
    {
        var summaries = GetSummaries(companyId, financialYearId);
        // With a period, only that period's summary is kept; with none or "All", claims are summed
        // across every period of the year.
        if (!string.IsNullOrWhiteSpace(NormalizePeriod(period))) summaries = summaries.Where(x => x.TaxPeriod == NormalizePeriod(period)).ToList();
        // Returns null rather than a zero snapshot when nothing matches, so the caller can tell
        // "no return filed" apart from a return claiming 0.
        return summaries.Count == 0
            ? null
            : new Gstr3bSummarySnapshot(summaries.Sum(x => x.ClaimedTotal()), summaries.Sum(x => x.OutputTotal()));
    }

    private List<Gstr3bSummary> GetSummaries(Guid companyId, Guid financialYearId) =>
        _summaryRepository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.IsCurrentVersion)
            .GroupBy(x => x.TaxPeriod)
            .Select(x => x.OrderByDescending(y => y.Version).ThenByDescending(y => y.UpdatedOn ?? y.CreatedOn).First())
            .ToList();

    private List<Gstr3bReconciliationResult> GetLatestResults(Guid companyId, Guid financialYearId, string? period)
    {
        var normalizedPeriod = NormalizePeriod(period);
        // Runs are loaded into memory and then ordered by RunDate, so the newest run wins. Without
        // a period this can be a run for any single period.
        var run = _runRepository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
            .Where(x => string.IsNullOrWhiteSpace(normalizedPeriod) || x.Period == normalizedPeriod)
            .ToList()
            .OrderByDescending(x => x.RunDate)
            .FirstOrDefault();
        // When no run exists, callers receive an empty list, and every view built on results
        // reports zeros.
        if (run == null) return new List<Gstr3bReconciliationResult>();
        var runId = run.Id;
        // Each result's PurchaseInvoice may be null here, so callers read SupplierName through
        // '?.'.
        return _resultRepository.Query().Where(x => x.RunId == runId).ToList();
    }

    /// <summary>
    /// Rules are checked in order and the first hit wins. Any reclaim gives ReclaimRecommended. An
    /// expiry on or before today with nothing reversed gives ReversalPending. Expiry within 60 days
    /// with an under-claim gives ExpiredRisk. Then come NotClaimed, ExcessClaim, Matched within
    /// tolerance, and under-claims.
    /// </summary>
    private static Gstr3bMatchStatus GetMatchStatus(ItcLedgerEntry ledger, decimal claimed)
    {
        var available = GetAvailableForMatch(ledger);
        var variance = available - claimed;
        if (ledger.ReclaimedAmount > 0) return Gstr3bMatchStatus.ReclaimRecommended;
        if (ledger.ExpiryDate.HasValue && ledger.ExpiryDate.Value.Date <= DateTime.Today && ledger.ReversedAmount == 0) return Gstr3bMatchStatus.ReversalPending;
        if (ledger.ExpiryDate.HasValue && ledger.ExpiryDate.Value.Date <= DateTime.Today.AddDays(ExpiryRiskDays) && claimed < available) return Gstr3bMatchStatus.ExpiredRisk;
        if (available > 0 && claimed == 0) return Gstr3bMatchStatus.NotClaimed;
        // ExcessClaim is tested before the tolerance check, so claiming 1,000.50 against 1,000 is
        // ExcessClaim even though the variance is within 1.
        if (claimed > available) return Gstr3bMatchStatus.ExcessClaim;
        if (Math.Abs(variance) <= ShortClaimThreshold) return Gstr3bMatchStatus.Matched;
        // For example, available 1,000 and claimed 600 give a variance of 400, which exceeds the
        // threshold, so the status is ShortClaim.
        if (claimed > 0 && claimed < available) return variance > ShortClaimThreshold ? Gstr3bMatchStatus.ShortClaim : Gstr3bMatchStatus.PartiallyClaimed;
        // Any case the earlier rules leave undecided falls through to ManualReview.
        return Gstr3bMatchStatus.ManualReview;
    }

    /// <summary>
    /// Available for matching is the signed portal ITC minus reversals plus reclaims, floored at 0;
    /// for example, 1,000 − 300 + 100 gives 800.
    /// </summary>
    private static decimal GetAvailableForMatch(ItcLedgerEntry ledger) =>
        Math.Max(ItcLedgerAccountingPolicy.GetSignedPortalItc(ledger) - ledger.ReversedAmount + ledger.ReclaimedAmount, 0);

    private static decimal GetClaimedForPeriod(ItcLedgerEntry ledger, string period)
    {
        // An empty period (or "All") returns the full claimed amount regardless of claim period.
        if (!string.IsNullOrWhiteSpace(NormalizePeriod(period)) && ledger.ClaimPeriod != NormalizePeriod(period)) return 0;
        return ledger.ClaimedAmount;
    }

    private static bool PeriodMatchesLedger(ItcLedgerEntry ledger, string period)
    {
        var normalized = NormalizePeriod(period);
        // An empty or "All" period matches every ledger; otherwise a ledger matches on its 2B
        // period, its claim period or the month of its invoice date.
        return string.IsNullOrWhiteSpace(normalized)
            || ledger.Gstr2bReturnPeriod == normalized
            || ledger.ClaimPeriod == normalized
            || ToPeriod(ledger.InvoiceDate) == normalized;
    }

    /// <summary>
    /// Values are trimmed and otherwise kept as given, so a period in any format other than
    /// "MMyyyy" simply fails to equal ledger and summary periods.
    /// </summary>
    private static string NormalizePeriod(string? period) =>
        string.IsNullOrWhiteSpace(period) || period.Equals("All", StringComparison.OrdinalIgnoreCase) ? string.Empty : period.Trim();

    /// <summary>
    /// For example, 15 April 2024 becomes "042024".
    /// </summary>
    private static string ToPeriod(DateTime date) => date.ToString("MMyyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// "MMyyyy" as "yyyyMM", so that April to March of a financial year sort in order; other
    /// values sort as they are.
    /// </summary>
    private static string ChronologicalKey(string period) => period.Length == 6 ? period[2..] + period[..2] : period;

    private static string GetRemarks(Gstr3bMatchStatus status, ItcLedgerEntry ledger) => status switch
    {
        Gstr3bMatchStatus.Matched => "Available ITC matches claimed ITC.",
        Gstr3bMatchStatus.NotClaimed => "Invoice appears in eligible ITC ledger but has not been claimed in GSTR-3B.",
        Gstr3bMatchStatus.PartiallyClaimed => "Invoice has been partially claimed.",
        Gstr3bMatchStatus.ShortClaim => "Claimed ITC is lower than available ITC beyond tolerance.",
        Gstr3bMatchStatus.ExcessClaim => "Claimed ITC exceeds available ITC.",
        Gstr3bMatchStatus.ReversalPending => "Expiry / 180-day trigger reached and reversal is not processed.",
        Gstr3bMatchStatus.ReclaimRecommended => "Previously reversed ITC has been reclaimed.",
        Gstr3bMatchStatus.ExpiredRisk => $"ITC is near expiry date {ledger.ExpiryDate:dd-MMM-yyyy}.",
        _ => "Manual review required."
    };

    /// <summary>
    /// Risk is the absolute variance as a share of available ITC: 300 of 1,000 is 30% and "High",
    /// 150 is 15% and "Medium", and zero available or a variance within 1 is "Low".
    /// </summary>
    private static string GetRiskLevel(decimal variance, decimal available)
    {
        if (available == 0 || Math.Abs(variance) <= ShortClaimThreshold) return "Low";
        var percent = Math.Abs(variance) / available * 100;
        return percent >= 25 ? "High" : percent >= 10 ? "Medium" : "Low";
    }

    private static Gstr3bRunResultDto ToRunDto(Gstr3bReconciliationRun run) => new(
        run.Id,
        run.Period,
        run.RunDate,
        run.AvailableITC,
        run.ClaimedITC,
        run.VarianceAmount,
        run.MatchedCount,
        run.NotClaimedCount,
        run.ShortClaimCount,
        run.ExcessClaimCount,
        run.ReversalPendingCount,
        run.Status);

    /// <summary>
    /// Vendor falls back to the GSTIN when no purchase invoice is attached, and null remarks become
    /// empty so export and display never see null.
    /// </summary>
    private static Gstr3bReconciliationResultDto ToResultDto(Gstr3bReconciliationResult result) => new(
        result.Id,
        result.RunId,
        result.PurchaseInvoiceId,
        result.VendorId,
        result.PurchaseInvoice?.SupplierName ?? result.GSTIN,
        result.GSTIN,
        result.InvoiceNumber,
        result.InvoiceDate,
        result.AvailableITC,
        result.ClaimedITC,
        result.Variance,
        result.MatchStatus,
        result.Remarks ?? string.Empty);

    /// <summary>
    /// Each character that is invalid in file names becomes '-', so "Q1/2024" becomes "Q1-2024".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
    }

    /// <summary>
    /// Always quotes the value and doubles embedded quotes, so commas and quotes in supplier names
    /// stay inside one CSV field; null becomes "".
    /// </summary>
    private static string Csv(string? value) => $"\"{(value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal)}\"";

    /// <summary>
    /// Holds the claimed and output totals summed over the selected period summaries.
    /// </summary>
    private record Gstr3bSummarySnapshot(decimal ClaimedTotal, decimal OutputTotal);
}

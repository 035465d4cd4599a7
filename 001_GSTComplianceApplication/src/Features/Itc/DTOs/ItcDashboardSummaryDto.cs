/*
 * Holds input tax credit dashboard figures as an immutable record, grouped by the lettered section
 * comments. Most categories pair an int invoice count with a decimal amount, and a few carry only
 * an amount. All properties are init-only, so whoever builds the summary sets every figure in one
 * object initializer and readers can only read them. Because it is a record, two summaries with
 * the same values compare equal.
 */
namespace GSTCompliance.Application.Features.Itc.DTOs;

public record ItcDashboardSummaryDto
{
    // A. Basic metrics

    public int    TotalInvoices    { get; init; }
    /// <summary>
    /// Amounts are decimal so money totals avoid binary floating-point rounding, and any count or
    /// amount left unset stays 0.
    /// </summary>
    public decimal TotalItc        { get; init; }
    public int    AvailableCount   { get; init; }
    public decimal AvailableAmount { get; init; }
    public int    ClaimedCount     { get; init; }
    public decimal ClaimedAmount   { get; init; }

    public int    PartiallyClaimedCount  { get; init; }
    public decimal PartiallyClaimedAmount { get; init; }

    public int    ReversedCount  { get; init; }
    public decimal ReversedAmount { get; init; }

    public int    ReclaimedCount  { get; init; }
    public decimal ReclaimedAmount { get; init; }

    public int    ExpiredCount  { get; init; }
    public decimal ExpiredAmount { get; init; }

    public int    AtRiskCount  { get; init; }
    public decimal AtRiskAmount { get; init; }

    // B. Balance-based ITC

    public decimal TotalBalanceItc { get; init; }

    // C. ITC eligibility

    public decimal EligibleAmount    { get; init; }
    public decimal IneligibleAmount  { get; init; }
    public decimal BlockedAmount     { get; init; }
    public decimal PendingGstr2BAmount { get; init; }
    public decimal RcmAmount         { get; init; }
    public decimal CapitalGoodsAmount { get; init; }

    // D. Matching status

    public int    MatchedCount  { get; init; }
    public decimal MatchedAmount { get; init; }

    public int    UnmatchedCount  { get; init; }
    public decimal UnmatchedAmount { get; init; }

    // E. Portal vs Books

    public int    BooksItcCount  { get; init; }
    public decimal BooksItcAmount { get; init; }

    public int    PortalItcCount  { get; init; }
    public decimal PortalItcAmount { get; init; }

    /// <summary>
    /// Both this variance and the coverage percent are stored as given; nothing here derives them
    /// from the books, portal or matched figures, and no range is enforced.
    /// </summary>
    public decimal PortalBooksVarianceAmount { get; init; }
    public decimal MatchedCoveragePercent    { get; init; }

    // F. Claim workflow

    public int    PendingToClaimCount  { get; init; }
    public decimal PendingToClaimAmount { get; init; }

    public int    ReclaimEligibleCount  { get; init; }
    public decimal ReclaimEligibleAmount { get; init; }

    /// <summary>
    /// These default to empty rather than null, so readers need no null check when the builder
    /// leaves a message unset.
    /// </summary>
    public string DashboardHealthMessage { get; init; } = string.Empty;
    public string DashboardActionMessage { get; init; } = string.Empty;

    /// <summary>
    /// The record does not tie total available figures to the opening plus current-year ones; any
    /// such sum is left to whoever fills it.
    /// </summary>
    public int    OpeningItcCount  { get; init; }
    public decimal OpeningItcAmount { get; init; }
    public int    CurrentYearAvailableCount  { get; init; }
    public decimal CurrentYearAvailableAmount { get; init; }
    public int    TotalAvailableCount  { get; init; }
    public decimal TotalAvailableAmount { get; init; }
}

/*
 * Immutable summary of sales reconciliation, giving a count and tax amount for each match
 * category, totals on the books and GST sides, and portal-reported amounts.
 */
namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

/// <summary>
/// The last three portal amounts are optional and default to zero, so callers may omit them.
/// </summary>
public record SalesReconciliationSummaryDto(
    int MatchedCount, decimal MatchedTax,
    int PartialMatchCount, decimal PartialMatchTax,
    int PossibleMatchCount, decimal PossibleMatchTax,
    int MissingInBooksCount, decimal MissingInBooksTax,
    int MissingInGstCount, decimal MissingInGstTax,
    int TotalInBooksCount, decimal TotalInBooksTax,
    int TotalInGstCount, decimal TotalInGstTax,
    decimal PortalNilRated = 0m,
    decimal PortalExempt = 0m,
    decimal PortalNonGst = 0m);

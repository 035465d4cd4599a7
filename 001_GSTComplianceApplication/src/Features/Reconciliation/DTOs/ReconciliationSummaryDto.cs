/*
 * Reports a reconciliation's outcome as a count and tax amount per match category, plus totals for
 * books and GST data and ITC figures.
 */
namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

/// <summary>
/// As a positional record, it compares by value across all sixteen fields.
/// </summary>
public record ReconciliationSummaryDto(
    int MatchedCount,
    decimal MatchedTax,
    int PartialMatchCount,
    decimal PartialMatchTax,
    int PossibleMatchCount,
    decimal PossibleMatchTax,
    int MissingInBooksCount,
    decimal MissingInBooksTax,
    int MissingInGstCount,
    decimal MissingInGstTax,
    int TotalInBooksCount,
    decimal TotalInBooksTax,
    int TotalInGstCount,
    decimal TotalInGstTax,
    decimal ItcClaimedTax,
    decimal ItcRiskTax);

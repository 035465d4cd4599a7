/*
 * Immutable records for monthly compliance output: book, portal and filed totals with variance and
 * status, and recommendations with priority and impact.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyReadyToFileDto(
    decimal BooksTotal,
    decimal PortalTotal,
    decimal FiledTotal,
    decimal Variance,
    decimal FinalReturnTotal,
    string FilingStatus);

public sealed record MonthlyRecommendationDto(
    string Title,
    string Priority,
    int InvoiceCount,
    decimal Impact,
    string Action);

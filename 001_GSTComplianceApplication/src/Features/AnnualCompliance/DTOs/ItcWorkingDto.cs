/*
 * Immutable record of ITC amounts: opening and current-year figures, their movements, and the
 * closing figure.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record ItcWorkingDto(
    decimal OpeningItc,
    decimal CurrentYearItc,
    decimal Claimed,
    decimal Reversed,
    decimal Reclaimed,
    decimal Expired,
    decimal Blocked,
    decimal Ineligible,
    decimal ClosingItc);

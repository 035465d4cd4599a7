/*
 * Immutable record of one row of nil-rated, exempted and non-GST amounts, with its record count.
 */
namespace GSTCompliance.Application.Features.Gstr1.DTOs;

public record Gstr1NilExemptRowDto(
    string Description,
    int Records,
    decimal NilRated,
    decimal Exempted,
    decimal NonGst
);

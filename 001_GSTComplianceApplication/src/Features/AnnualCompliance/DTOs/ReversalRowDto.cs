/*
 * Immutable row of one rule's books, portal, manual and final amounts, plus reason and status.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record ReversalRowDto(
    string RuleName,
    decimal Books,
    decimal Portal,
    decimal Manual,
    decimal Final,
    string Reason,
    string Status);

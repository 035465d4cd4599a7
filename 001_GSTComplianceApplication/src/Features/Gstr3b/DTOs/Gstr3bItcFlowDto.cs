/*
 * Immutable positional record holding GSTR-3B input tax credit amounts, reclaim balances before
 * and after the current reclaim, eligible reclaim candidates and validation messages.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Generated equality compares both lists by reference, so copies holding separate but identical
/// lists are unequal.
/// </summary>
public record Gstr3bItcFlowDto(
    decimal AutoPopulated4A5,
    decimal CurrentPeriodReclaim,
    decimal Reported4A5,
    decimal CurrentPeriodTemporaryReversal,
    decimal Reported4B2,
    decimal Reported4D1,
    decimal ProposedCurrentPeriodTemporaryReversal,
    decimal EligibleReclaimBalance,
    decimal EligibleReclaimBalanceAfterCurrentReclaim,
    int EligibleReclaimCount,
    IReadOnlyList<Gstr3bReclaimCandidateDto> EligibleReclaims,
    IReadOnlyList<string> ValidationErrors);

/*
 * Outcomes of comparing claims with GSTR-3B, from a match to short or excess claims, reversals and
 * reclaims.
 */
namespace GSTCompliance.Domain.Enums;

public enum Gstr3bMatchStatus
{
    Matched = 1,
    NotClaimed = 2,
    PartiallyClaimed = 3,
    ShortClaim = 4,
    ExcessClaim = 5,
    ReversalPending = 6,
    Reclaimed = 7,
    ExpiredRisk = 8,
    ManualReview = 9,
    ReclaimRecommended = 10
}

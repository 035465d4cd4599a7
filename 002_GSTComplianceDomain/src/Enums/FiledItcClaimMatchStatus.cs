/*
 * Outcomes of matching filed ITC claims against the books, starting with Pending at 1.
 */
namespace GSTCompliance.Domain.Enums;

public enum FiledItcClaimMatchStatus
{
    Pending = 1,
    Matched = 2,
    PartiallyMatched = 3,
    MissingInBooks = 4,
    DuplicateClaim = 5,
    AmountExceeded = 6,
    ManualReview = 7,
    ExcessInBooks = 8
}

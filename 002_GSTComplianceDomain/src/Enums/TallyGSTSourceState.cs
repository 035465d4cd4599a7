/*
 * State of a Tally record at its source; Active is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyGSTSourceState
{
    Active = 0,
    Modified = 1,
    Cancelled = 2,
    NoLongerReturned = 3,
    RequiresReview = 4,
    AdjustmentOnly = 5,
    Normal = 6
}

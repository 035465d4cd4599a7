/*
 * How far a Tally line's GST classification is known; Confirmed is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyGSTClassificationStatus
{
    Confirmed = 0,
    PartiallyKnown = 1,
    Unknown = 2,
    RequiresReview = 3,
    AdjustmentOrNonGst = 4,
    Classified = 5,
    NotApplicable = 6,
    PartiallyClassified = 7
}

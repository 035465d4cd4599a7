/*
 * Review state of a ledger mapping; PendingReview is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyLedgerMappingStatus
{
    PendingReview = 0,
    AutoSuggested = 1,
    UserConfirmed = 2,
    Rejected = 3,
    Unmapped = 4,
    UserMapped = 5
}

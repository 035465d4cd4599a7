/*
 * Posting states of an imported return, from staged through posted, superseded, rejected or
 * reversed.
 */
namespace GSTCompliance.Domain.Enums;

public enum ReturnPostingStatus
{
    Staged = 1,
    Validated = 2,
    Posted = 3,
    PartiallyPosted = 4,
    Superseded = 5,
    Rejected = 6,
    CorrigendumPending = 7,
    Failed = 8,
    Imported = 9,
    Invalid = 10,
    Reversed = 11
}

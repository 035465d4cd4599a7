/*
 * Stages an invoice moves through, from import to claim, reversal, expiry or closing.
 */
namespace GSTCompliance.Domain.Enums;

public enum InvoiceLifecycleStatus
{
    Imported = 1,
    Validated = 2,
    Matched = 3,
    Eligible = 4,
    Blocked = 5,
    Claimed = 6,
    Reversed = 7,
    Reclaimed = 8,
    Expired = 9,
    Closed = 10
}

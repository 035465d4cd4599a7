/*
 * Kinds of movement a return line can represent, such as a fresh claim, reversal, reclaim or
 * liability. NotApplicable is zero and the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum ReturnMovementType
{
    NotApplicable = 0,
    FreshClaim = 1,
    Reversal = 2,
    Reclaim = 3,
    PermanentReversal = 4,
    Ineligible = 5,
    Blocked = 6,
    Liability = 7,
    Adjustment = 8,
    Amendment = 9,
    CreditNote = 10,
    Gstr3b = 11,
    Original = 12,
    Outward = 13,
    PriorPeriod = 14,
    Unknown = 15
}

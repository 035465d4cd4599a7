namespace GSTCompliance.Domain.Enums;

public enum ReturnMovementType
{
    /// <summary>
    /// NotApplicable is 0, so the default means no movement.
    /// </summary>
    NotApplicable = 0,
    FreshClaim = 1,
    Reversal = 2,
    Reclaim = 3,
    PermanentReversal = 4,
    Ineligible = 5,
    Blocked = 6,
    Liability = 7,
    Adjustment = 8
}

namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Status of Input Tax Credit in the ledger
/// </summary>
public enum ItcStatus
{
    /// <summary>
    /// Starts at 1. Reclaimed follows Reversed.
    /// </summary>
    Available = 1,
    Claimed = 2,
    PartiallyClaimed = 3,
    Reversed = 4,
    Reclaimed = 5,
    Expired = 6,
    PotentialRisk = 7,
    Rejected = 8,
    ReversalRevoked = 9,
    Stale = 10
}

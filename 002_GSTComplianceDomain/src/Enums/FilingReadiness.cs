namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Readiness status for GSTR-3B filing
/// </summary>
public enum FilingReadiness
{
    /// <summary>
    /// Values rise from Ready to Blocked. Changing the order changes the meaning of any comparison.
    /// </summary>
    Ready = 1,
    NeedsReview = 2,
    Blocked = 3
}

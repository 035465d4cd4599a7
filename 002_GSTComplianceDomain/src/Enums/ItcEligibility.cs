namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Eligibility status for Input Tax Credit under Section 16(2)
/// </summary>
public enum ItcEligibility
{
    /// <summary>
    /// Starts at 1. PendingGstr2B means eligibility cannot be decided yet.
    /// </summary>
    Eligible = 1,
    Ineligible = 2,
    Blocked = 3,
    RCM = 4,
    CapitalGoods = 5,
    PendingGstr2B = 6,
    MissingIn2B = 7,
    NotAvailable = 8,
    Partial = 9,
    PendingReview = 10,
    Rejected = 11,
    Restricted = 12,
    Rule38 = 13
}

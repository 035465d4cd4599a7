namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Type/Category of company
/// </summary>
public enum CompanyType
{
    /// <summary>
    /// Explicit values starting at 0. Keep them fixed if they are stored.
    /// </summary>
    Manufacturing = 0,
    Trading = 1,
    Service = 2,
    Mixed = 3,
    Other = 4,
    PublicLimited = 5
}

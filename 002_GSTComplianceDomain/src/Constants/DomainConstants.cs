namespace GSTCompliance.Domain.Constants;

/// <summary>
/// Application-wide constants
/// </summary>
public static class DomainConstants
{
    /// <summary>
    /// Default tolerance for date comparison in days
    /// </summary>
    public const int DefaultDateToleranceDays = 5;
    
    /// <summary>
    /// Default tolerance for amount comparison
    /// </summary>
    public const decimal DefaultAmountTolerance = 1.0m;
    
    /// <summary>
    /// Maximum GSTIN length
    /// </summary>
    public const int GstinLength = 15;
    
    /// <summary>
    /// Maximum PAN length
    /// </summary>
    public const int PanLength = 10;
    
    /// <summary>
    /// Default backup retention count
    /// </summary>
    public const int MaxBackupRetention = 30;
}

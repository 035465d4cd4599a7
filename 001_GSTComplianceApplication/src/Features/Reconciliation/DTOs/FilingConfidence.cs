namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

/// <summary>
/// Supplier filing status texts shown on reconciliation rows. They match the strings stored in
/// VendorComplianceStatus.Status and the defaults the purchase reconciliation assigns.
/// </summary>
public static class FilingConfidence
{
    public const string Filed = "Filed";
    public const string NotFiled = "Not Filed";
    /// <summary>
    /// Bills of entry have no supplier return to file.
    /// </summary>
    public const string NotApplicable = "N/A";
}

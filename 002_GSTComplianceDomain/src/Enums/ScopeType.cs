namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Enum representing the scope type for ITC/Liability claims under Section 16(4)
/// </summary>
public enum ScopeType
{
    /// <summary>
    /// Starts at 1. This decides which date a claim is scoped by.
    /// </summary>
    InvoiceDate = 1,
    ReturnPeriod = 2,
    ClaimPeriod = 3,
    Accounting = 4,
    Book = 5,
    FY = 6,
    FilterGstr1 = 7,
    Gstr2b = 8,
    InvoiceDateWithinFinancialYear = 9,
    Month = 10,
    Portal = 11
}

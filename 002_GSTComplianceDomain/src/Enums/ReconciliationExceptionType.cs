/*
 * Kinds of mismatch a reconciliation can raise: records missing on one side, field mismatches,
 * duplicates and eligibility cases. None is zero, so it is both "no exception" and the default.
 */
namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Type of reconciliation exception / mismatch
/// </summary>
public enum ReconciliationExceptionType
{
    None = 0,
    MissingInBooks = 1,
    MissingInGstr2B = 2,
    GSTINMismatch = 3,
    InvoiceNumberMismatch = 4,
    InvoiceDateMismatch = 5,
    TaxableValueMismatch = 6,
    TaxMismatch = 7,
    DuplicateInvoice = 8,
    VendorNotFiled = 9,
    BlockedCredit = 10,
    IneligibleITC = 11,
    RCMTransaction = 12,
    ManualReviewRequired = 13,
    EntityGstinMismatch = 14,
    FuzzyMatch = 15,
    ManuallyRejected = 16,
    SupplyTypeMismatch = 17
}

/*
 * States of a purchase invoice, with separate members for period placement and for duplicates
 * within the current period or across filed periods.
 */
namespace GSTCompliance.Domain.Enums;

public enum PurchaseInvoiceStatus
{
    Draft = 1,
    Imported = 2,
    Duplicate = 3,
    Invalid = 4,
    Cancelled = 5,
    OutOfPeriod = 6,
    PriorPeriodBooked = 7,
    FuturePeriodBooked = 8,
    DuplicateAcrossFiledPeriods = 9,
    DuplicateWithinCurrentPeriod = 10,
    Filed = 11,
    Posted = 12,
    TransactionDateOutsideAnyFiling = 13,
    Validated = 14
}

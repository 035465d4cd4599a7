/*
 * States of a sales invoice, from draft through posted or ready.
 */
namespace GSTCompliance.Domain.Enums;

public enum SalesInvoiceStatus
{
    Draft = 1,
    Imported = 2,
    Duplicate = 3,
    Invalid = 4,
    Cancelled = 5,
    OutOfPeriod = 6,
    Posted = 7,
    Ready = 8
}

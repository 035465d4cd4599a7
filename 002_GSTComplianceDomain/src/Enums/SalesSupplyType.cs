/*
 * Kinds of sales supply, including notes and nil, exempt or non-GST supplies.
 */
namespace GSTCompliance.Domain.Enums;

public enum SalesSupplyType
{
    B2B = 1,
    B2C = 2,
    Export = 3,
    CreditNote = 4,
    DebitNote = 5,
    NilRated = 6,
    ExemptSupply = 7,
    NonGstSupply = 8
}

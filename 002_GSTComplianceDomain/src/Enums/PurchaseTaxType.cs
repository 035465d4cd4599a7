/*
 * Whether a purchase is intra-state or inter-state; Unknown is zero and the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum PurchaseTaxType
{
    Unknown = 0,
    IntraState = 1,
    InterState = 2
}

/*
 * GST supply categories, mixing charge type, origin such as import or SEZ, and goods or service.
 */
namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Supply category under GST
/// </summary>
public enum SupplyCategory
{
    ForwardCharge = 1,
    ReverseCharge = 2,
    ImportGoods = 3,
    ImportServices = 4,
    SEZ = 5,
    ISD = 6,
    B2BUnregistered = 7,
    CapitalGoods = 8,
    Goods = 9,
    Service = 10,
    Unregistered = 11
}

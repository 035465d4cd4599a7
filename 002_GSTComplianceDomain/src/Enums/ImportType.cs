/*
 * Kinds of data an import can carry: registers, masters, and GSTR return data and sections. Values
 * are explicit, so reordering members keeps any stored numbers unchanged.
 */
namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Type of data being imported
/// </summary>
public enum ImportType
{
    PurchaseRegister = 1,
    SalesRegister = 2,
    Gstr2B = 3,
    Gstr1 = 4,
    EInvoice = 5,
    VendorMaster = 6,
    CustomerMaster = 7,
    Gstr3B = 8,
    ImportOfGoods = 9,
    ImportOfServices = 10,
    ExportRegister = 11,
    RcmRegister = 12,
    Gstr3BItcClaimRegister = 13,
    AdvancesAdjusted = 14,
    AdvancesReceived = 15,
    B2BInvoices = 16,
    B2CLarge = 17,
    B2CSmall = 18,
    Gstr2aInvoices = 19,
    HsnSummary = 20,
    ManualReturnData = 21,
    NilRatedExempt = 22,
    OutwardSupplies = 23
}

/*
 * Document categories covering invoices, notes, imports, exports, and nil, exempt or non-GST
 * supplies. Values start at 1, so a default zero matches no member.
 */
namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Document category for category-level validation
/// </summary>
public enum DocumentCategory
{
    TaxInvoice = 1,
    DebitNote = 2,
    CreditNote = 3,
    ISD = 4,
    ImportGoods = 5,
    ImportServices = 6,
    RcmInvoice = 7,
    BillOfEntry = 8,
    SEZ = 9,
    NilRated = 10,
    ExemptSupply = 11,
    NonGstSupply = 12,
    B2B = 13,
    Export = 14,
    ImportCreditNote = 15,
    InvoiceForSupply = 16,
    TaxTable3_1l_OtherOutwardNilExempt = 17
}

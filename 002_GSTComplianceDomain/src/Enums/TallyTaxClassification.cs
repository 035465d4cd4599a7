/*
 * Tax role of a Tally ledger: input and output CGST, SGST, IGST and cess; reverse-charge CGST,
 * SGST and IGST; plus TDS, other, excluded and non-tax. Unknown is zero.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyTaxClassification
{
    Unknown = 0,
    InputCGST = 1,
    InputSGST = 2,
    InputIGST = 3,
    InputCess = 4,
    OutputCGST = 5,
    OutputSGST = 6,
    OutputIGST = 7,
    OutputCess = 8,
    RcmInputCGST = 9,
    RcmInputSGST = 10,
    RcmInputIGST = 11,
    RcmOutputCGST = 12,
    RcmOutputSGST = 13,
    RcmOutputIGST = 14,
    TdsGST = 15,
    OtherGST = 16,
    Excluded = 17,
    NotTax = 18,
    Unmapped = 19
}

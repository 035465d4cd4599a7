/*
 * Identifies GSTR-2B, GSTR-1, GSTR-3B or e-invoice data; values start at 1.
 */
namespace GSTCompliance.Domain.Enums;

public enum GstReturnType
{
    Gstr2B = 1,
    Gstr1 = 2,
    Gstr3B = 3,
    Einvoice = 4
}

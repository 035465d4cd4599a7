/*
 * Immutable positional record holding one purchase invoice line's taxable value and tax amounts.
 */
namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record PurchaseInvoiceItemDto(
    int LineNumber,
    string Description,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal TotalTax);

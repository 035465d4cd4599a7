/*
 * Immutable record holding one invoice row: party, invoice details, place of supply, rate, taxable
 * value and each tax amount.
 */
namespace GSTCompliance.Application.Features.Gstr1.DTOs;

/// <summary>
/// TotalTax is stored as passed in; nothing here checks that it equals IGST + CGST + SGST + Cess.
/// </summary>
public record Gstr1InvoiceRowDto(
    string Table,
    string GSTIN,
    string ReceiverName,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal InvoiceValue,
    string PlaceOfSupply,
    decimal Rate,
    decimal TaxableValue,
    decimal IGST,
    decimal CGST,
    decimal SGST,
    decimal Cess,
    decimal TotalTax,
    string SupplyType,
    string InvoiceType,
    string SourceFileName,
    string Status
);

/*
 * Immutable record of one summary row: record count, document type, taxable value, each tax amount
 * and invoice value.
 */
namespace GSTCompliance.Application.Features.Gstr1.DTOs;

/// <summary>
/// As a positional record, two rows with equal field values compare equal.
/// </summary>
public record Gstr1SummaryRowDto(
    string Table,
    string Description,
    int Records,
    string DocumentType,
    decimal TaxableValue,
    decimal IGST,
    decimal CGST,
    decimal SGST,
    decimal Cess,
    decimal TotalTax,
    decimal InvoiceValue
);

/*
 * One summary row in a sales invoice list, with customer, amounts, supply type and status.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Sales.DTOs;

/// <summary>
/// Trailing parameters are optional, so callers may leave out the import source, tax split, place
/// of supply and invoice type.
/// </summary>
public record SalesInvoiceListDto(
    Guid    Id,
    DateTime InvoiceDate,
    string  InvoiceNumber,
    string  CustomerName,
    string? CustomerGSTIN,
    decimal TaxableValue,
    decimal TotalTax,
    decimal InvoiceValue,
    SalesSupplyType SupplyType,
    SalesInvoiceStatus Status,
    Guid?   ImportHistoryId = null,
    string? SourceFileName = null,
    decimal CGST = 0,
    decimal SGST = 0,
    decimal IGST = 0,
    decimal Cess = 0,
    string? PlaceOfSupply = null,
    string? InvoiceType = null);

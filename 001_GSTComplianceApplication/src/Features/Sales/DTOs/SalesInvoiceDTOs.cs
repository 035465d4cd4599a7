/*
 * Defines immutable records for a sales invoice and its line items, with invoice-level tax totals,
 * a status and a list of item records.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Sales.DTOs;

/// <summary>
/// One invoice line; tax amounts are stored as given, not computed from GSTRate here.
/// </summary>
public record SalesInvoiceItemDto(
    int LineNumber,
    string Description,
    string HSNCode,
    decimal Quantity,
    string Unit,
    decimal TaxableValue,
    decimal GSTRate,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess);

/// <summary>
/// ValidationSummary is the only member declared nullable.
/// </summary>
public record SalesInvoiceDetailDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string CustomerName,
    string CustomerGSTIN,
    string InvoiceType,
    SalesSupplyType SupplyType,
    string PlaceOfSupply,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal TotalTax,
    decimal InvoiceValue,
    SalesInvoiceStatus Status,
    string? ValidationSummary,
    IReadOnlyList<SalesInvoiceItemDto> Items);

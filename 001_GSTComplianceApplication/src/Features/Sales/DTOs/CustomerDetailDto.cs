/*
 * Immutable record describing one customer's identity, tax registration and contact details, with
 * an invoice count, a sales total and summary rows for their invoices.
 */
using GSTCompliance.Application.Features.Sales.DTOs;

namespace GSTCompliance.Application.Features.Sales.DTOs;

public record CustomerDetailDto(
    Guid    Id,
    string  CustomerName,
    string? TradeName,
    string? GSTIN,
    string? PAN,
    string? StateCode,
    string? StateName,
    string? Address,
    string? ContactPerson,
    string? Email,
    string? Mobile,
    int InvoiceCount,
    decimal TotalSales,
    IReadOnlyList<SalesInvoiceListDto> Invoices);

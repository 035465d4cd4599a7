namespace GSTCompliance.Application.Features.Sales.DTOs;

/// <summary>
/// Customer list row with invoice count and total sales, without the invoices themselves.
/// </summary>
public record CustomerListDto(
    Guid Id,
    string CustomerName,
    string? TradeName,
    string? GSTIN,
    string? PAN,
    string? StateCode,
    string? StateName,
    int InvoiceCount,
    decimal TotalSales,
    bool IsActive
);

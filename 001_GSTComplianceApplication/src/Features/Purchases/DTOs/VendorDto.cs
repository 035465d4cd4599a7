/*
 * Immutable vendor shapes: a compact list row, and a detail view that adds invoice count, purchase
 * and tax totals, and the invoices.
 */
namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record VendorListDto(
    Guid Id,
    string GSTIN,
    string? PAN,
    string VendorName,
    string? TradeName,
    string StateCode,
    bool IsActive
);

/// <summary>
/// The counts and totals arrive precomputed, because nothing in this record derives them from
/// Invoices.
/// </summary>
public record VendorDetailDto(
    Guid Id,
    string GSTIN,
    string? PAN,
    string VendorName,
    string? TradeName,
    string StateCode,
    int InvoiceCount,
    decimal TotalPurchases,
    decimal TotalTax,
    bool IsActive,
    IReadOnlyList<PurchaseInvoiceListDto> Invoices
);

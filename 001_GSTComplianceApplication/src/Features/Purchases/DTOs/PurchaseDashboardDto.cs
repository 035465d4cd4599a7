/*
 * Immutable summary of purchase counts and decimal tax totals for one dashboard view.
 */
namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record PurchaseDashboardDto(
    int InvoiceCount,
    int VendorCount,
    int DuplicateCount,
    decimal TaxableValue,
    decimal TotalTax,
    decimal InvoiceValue);

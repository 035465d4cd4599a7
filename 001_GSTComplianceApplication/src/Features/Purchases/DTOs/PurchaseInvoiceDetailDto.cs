/*
 * Holds one purchase invoice's supplier, amounts, tax split, status, duplicate flag, validation
 * summary and line items as a single immutable record.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Purchases.DTOs;

/// <summary>
/// The five trailing parameters default to null, so callers may omit port, bill-of-entry and
/// parent-invoice details.
/// </summary>
public record PurchaseInvoiceDetailDto(
    Guid Id,
    string SupplierGSTIN,
    string SupplierName,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string InvoiceType,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal TotalTax,
    decimal InvoiceValue,
    PurchaseTaxType TaxType,
    PurchaseInvoiceStatus Status,
    bool IsDuplicate,
    string? ValidationSummary,
    IReadOnlyList<PurchaseInvoiceItemDto> Items,
    DocumentCategory DocumentCategory,
    SupplyCategory SupplyCategory,
    string? PortCode = null,
    string? BillOfEntryNumber = null,
    DateTime? BillOfEntryDate = null,
    string? ParentInvoiceNumber = null,
    DateTime? ParentInvoiceDate = null);

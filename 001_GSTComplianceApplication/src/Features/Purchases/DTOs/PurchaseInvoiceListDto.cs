/*
 * Immutable positional record holding a purchase invoice's header data: supplier, tax amounts,
 * invoice value, status, duplicate flag and categories.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Purchases.DTOs;

/// <summary>
/// The trailing port, bill-of-entry, parent-invoice, import and source-file members default to
/// null, so callers may leave them out when a record has none.
/// </summary>
public record PurchaseInvoiceListDto(
    Guid Id,
    DateTime InvoiceDate,
    string InvoiceNumber,
    string SupplierGSTIN,
    string SupplierName,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal TotalTax,
    decimal InvoiceValue,
    PurchaseInvoiceStatus Status,
    bool IsDuplicate,
    DocumentCategory DocumentCategory,
    SupplyCategory SupplyCategory,
    string? PortCode = null,
    string? BillOfEntryNumber = null,
    DateTime? BillOfEntryDate = null,
    string? ParentInvoiceNumber = null,
    DateTime? ParentInvoiceDate = null,
    Guid? ImportHistoryId = null,
    string? SourceFileName = null);

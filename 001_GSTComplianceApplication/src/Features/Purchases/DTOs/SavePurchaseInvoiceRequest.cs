/*
 * Immutable positional record carrying one purchase invoice's identity, dates, supplier, tax
 * amounts and categories. Id, FinancialYearId and the supplier fields are nullable. The trailing
 * port, bill-of-entry and parent-invoice fields are optional and default to null when omitted.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record SavePurchaseInvoiceRequest(
    Guid? Id,
    Guid CompanyId,
    Guid? FinancialYearId,
    DateTime InvoiceDate,
    string InvoiceNumber,
    string? SupplierGSTIN,
    string? SupplierName,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal InvoiceValue,
    DocumentCategory DocumentCategory,
    SupplyCategory SupplyCategory,
    string? PortCode = null,
    string? BillOfEntryNumber = null,
    DateTime? BillOfEntryDate = null,
    string? ParentInvoiceNumber = null,
    DateTime? ParentInvoiceDate = null);

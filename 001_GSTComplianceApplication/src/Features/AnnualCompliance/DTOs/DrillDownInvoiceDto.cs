/*
 * Immutable record carrying one invoice's supplier, date, tax split and total ITC, plus its
 * reconciliation, ITC and document-category statuses as strings.
 */
using System;

namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record DrillDownInvoiceDto(
    string SupplierGstin,
    string SupplierName,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal TotalItc,
    string ReconciliationStatus,
    string ItcStatus,
    string DocumentCategory);

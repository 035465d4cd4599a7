/*
 * Holds data for saving one sales invoice and the outcome of processing a sales import.
 */
using System;
using System.Collections.Generic;

namespace GSTCompliance.Application.Features.Sales.DTOs;

/// <summary>
/// PlaceOfSupply and InvoiceType may be omitted and then default to null.
/// </summary>
public record SaveSalesInvoiceRequest(
    Guid? Id,
    Guid CompanyId,
    Guid? FinancialYearId,
    DateTime InvoiceDate,
    string InvoiceNumber,
    string CustomerName,
    string? CustomerGSTIN,
    decimal TaxableValue,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal InvoiceValue,
    GSTCompliance.Domain.Enums.SalesSupplyType SupplyType,
    string? PlaceOfSupply = null,
    string? InvoiceType = null
);

/// <summary>
/// Row and invoice counts plus error messages, keyed to one import history record.
/// </summary>
public record SalesImportProcessResultDto(
    Guid ImportHistoryId,
    int ProcessedRows,
    int CreatedInvoices,
    int DuplicateInvoices,
    int FailedRows,
    IReadOnlyList<string> Errors
);

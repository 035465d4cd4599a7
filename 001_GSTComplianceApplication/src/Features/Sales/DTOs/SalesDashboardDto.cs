namespace GSTCompliance.Application.Features.Sales.DTOs;

/// <summary>
/// Plain totals record; no member is derived from another. The caller decides the sign of credit
/// notes in the overall totals.
/// </summary>
public record SalesDashboardDto(
    int InvoiceCount,
    int CustomerCount,
    int DuplicateCount,
    int ValidationErrorCount,
    decimal TaxableValue,
    decimal OutputGst,
    decimal InvoiceValue,
    decimal B2BSales,
    decimal B2CSales,
    decimal ExportSales,
    int CreditNotes,
    int DebitNotes);

/*
 * Immutable snapshot of one GSTR-1 return period for a filing view. It holds company and period
 * identity, decimal totals, per-category counts, one row list per return table, a checklist,
 * e-invoice reconciliation rows and issues. Nothing here computes or checks that counts match
 * their row lists.
 */
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;

namespace GSTCompliance.Application.Features.Gstr1.DTOs;

/// <summary>
/// As a positional record it gets value equality, but the list members compare by reference, so two
/// instances with equal contents in different list objects are not equal.
/// </summary>
public record Gstr1FilingCenterDto(
    string CompanyName,
    string Gstin,
    string ReturnPeriod,
    string FinancialYear,
    decimal TotalTaxableValue,
    decimal TotalTax,
    decimal TotalInvoiceValue,
    int InvoiceCount,
    int B2BCount,
    int B2CCount,
    int ExportCount,
    int SezCount,
    int NilExemptCount,
    int CreditNoteCount,
    int DebitNoteCount,
    IReadOnlyList<FilingChecklistItemDto> Checklist,
    IReadOnlyList<Gstr1SummaryRowDto> SummaryRows,
    IReadOnlyList<Gstr1SummaryRowDto> OtherTableRows,
    IReadOnlyList<Gstr1InvoiceRowDto> B2BRows,
    IReadOnlyList<Gstr1InvoiceRowDto> B2CLargeRows,
    IReadOnlyList<Gstr1SummaryRowDto> B2CSummaryRows,
    IReadOnlyList<Gstr1InvoiceRowDto> CreditDebitNoteRows,
    IReadOnlyList<Gstr1InvoiceRowDto> ExportRows,
    IReadOnlyList<Gstr1InvoiceRowDto> SezRows,
    IReadOnlyList<Gstr1NilExemptRowDto> NilExemptRows,
    IReadOnlyList<Gstr1HsnSummaryRowDto> HsnSummaryRows,
    IReadOnlyList<Gstr1DocumentSummaryRowDto> DocumentSummaryRows,
    IReadOnlyList<SalesReconciliationRowDto> EinvoiceReconciliationRows,
    IReadOnlyList<Gstr1FilingIssueDto> Issues
);

/*
 * Holds one reconciliation row that pairs a Purchase Book record with a GSTR-2B record, each side
 * in its own set of columns. Both sides are set once at creation, and their signed tax totals are
 * computed on every read. The match status fields and IsAccepted can still be changed afterwards.
 */
using System;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces;

namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

/// <summary>
/// DTO representing a single row in the reconciliation view.
/// Combines Purchase Book and GSTR-2B data for a single invoice.
/// </summary>
public record ReconciliationRowDto
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless a value is supplied through the initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    // ── Purchase Book columns ──
    public string BookInvoiceNumber { get; init; } = string.Empty;
    public DateTime? BookInvoiceDate { get; init; }
    public string BookSupplierGSTIN { get; init; } = string.Empty;
    public string BookSupplierName { get; init; } = string.Empty;
    public decimal BookTaxableValue { get; init; }
    public decimal BookCGST { get; init; }
    public decimal BookSGST { get; init; }
    public decimal BookIGST { get; init; }
    public decimal BookCess { get; init; }
    public decimal BookTotalTax { get; init; }
    /// <summary>
    /// A credit note always gives a negative total, whatever sign BookTotalTax was stored with. For
    /// example, 180 and -180 both become -180. Any other category passes the value through
    /// unchanged, so a negative tax invoice stays negative.
    /// </summary>
    public decimal BookSignedTotalTax => BookDocumentCategory == DocumentCategory.CreditNote
        ? -Math.Abs(BookTotalTax)
        : BookTotalTax;
    public decimal BookInvoiceValue { get; init; }
    public bool BookIsRcm { get; init; }
    public SupplyCategory BookSupplyCategory { get; init; } = SupplyCategory.ForwardCharge;
    public DocumentCategory BookDocumentCategory { get; init; } = DocumentCategory.TaxInvoice;
    public string BookPortCode { get; init; } = string.Empty;
    public string? BookBillOfEntryNumber { get; init; }
    public DateTime? BookBillOfEntryDate { get; init; }
    public string? BookParentInvoiceNumber { get; init; }
    public DateTime? BookParentInvoiceDate { get; init; }

    // ── GSTR-2B columns ──
    public string GstInvoiceNumber { get; init; } = string.Empty;
    public DateTime? GstInvoiceDate { get; init; }
    public string GstSupplierGSTIN { get; init; } = string.Empty;
    public string GstSupplierName { get; init; } = string.Empty;
    public decimal GstTaxableValue { get; init; }
    public decimal GstCGST { get; init; }
    public decimal GstSGST { get; init; }
    public decimal GstIGST { get; init; }
    public decimal GstCess { get; init; }
    public decimal GstTotalTax { get; init; }
    /// <summary>
    /// Same rule as the book side, but checked against GstDocumentCategory, so the two sides can be
    /// signed differently when their categories differ.
    /// </summary>
    public decimal GstSignedTotalTax => GstDocumentCategory == DocumentCategory.CreditNote
        ? -Math.Abs(GstTotalTax)
        : GstTotalTax;
    public decimal GstInvoiceValue { get; init; }
    public string GstReturnPeriod { get; init; } = string.Empty;
    public bool GstIsRcm { get; init; }
    public SupplyCategory GstSupplyCategory { get; init; } = SupplyCategory.ForwardCharge;
    public DocumentCategory GstDocumentCategory { get; init; } = DocumentCategory.TaxInvoice;
    public string GstPortCode { get; init; } = string.Empty;
    public string? GstBillOfEntryNumber { get; init; }
    public DateTime? GstBillOfEntryDate { get; init; }
    public string? GstParentInvoiceNumber { get; init; }
    public DateTime? GstParentInvoiceDate { get; init; }

    // ── Match & Decision ──
    public string MatchStatus { get; set; } = "Unmatched";
    /// <summary>
    /// A separate settable field with the same default. Nothing in this record keeps it in step
    /// with MatchStatus.
    /// </summary>
    public string OriginalMatchStatus { get; set; } = "Unmatched";
    public bool IsAccepted { get; set; } = false;
    public string MatchDecisionKey { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public ReconciliationExceptionType ExceptionType { get; init; } = ReconciliationExceptionType.None;
    public string? ReasonCode { get; init; }
    /// <summary>
    /// Starts as the FilingConfidence.NotFiled constant until a value is supplied.
    /// </summary>
    public string VendorFilingStatus { get; init; } = FilingConfidence.NotFiled;
}

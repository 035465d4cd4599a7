/*
 * One sales reconciliation row that pairs an invoice as recorded in the books with its counterpart
 * from the GST portal, side by side. Both sides carry tax breakdowns and a document category, from
 * which signed totals are derived. Document data is init-only, while the match and acceptance
 * fields stay settable.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Reconciliation.DTOs
{
    public record SalesReconciliationRowDto
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless one is supplied, and a `with` copy keeps the
        /// source's Id.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        // Book / Registers Side
        public string BookInvoiceNumber { get; init; } = string.Empty;
        public DateTime? BookInvoiceDate { get; init; }
        public string BookCustomerGSTIN { get; init; } = string.Empty;
        public string BookCustomerName { get; init; } = string.Empty;
        public decimal BookTaxableValue { get; init; }
        public decimal BookCGST { get; init; }
        public decimal BookSGST { get; init; }
        public decimal BookIGST { get; init; }
        public decimal BookCess { get; init; }
        public decimal BookTotalTax { get; init; }
        /// <summary>
        /// A credit note always yields a negative total whatever the stored sign, so 180 or -180
        /// both give -180. Other categories return the value unchanged.
        /// </summary>
        public decimal BookSignedTotalTax => BookDocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(BookTotalTax) : BookTotalTax;
        public decimal BookInvoiceValue { get; init; }
        public DocumentCategory BookDocumentCategory { get; init; } = DocumentCategory.TaxInvoice;

        // GST / Portal Side
        public string GstInvoiceNumber { get; init; } = string.Empty;
        public DateTime? GstInvoiceDate { get; init; }
        public string GstCustomerGSTIN { get; init; } = string.Empty;
        public string GstCustomerName { get; init; } = string.Empty;
        public decimal GstTaxableValue { get; init; }
        public decimal GstCGST { get; init; }
        public decimal GstSGST { get; init; }
        public decimal GstIGST { get; init; }
        public decimal GstCess { get; init; }
        public decimal GstTotalTax { get; init; }
        public decimal GstSignedTotalTax => GstDocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(GstTotalTax) : GstTotalTax;
        public decimal GstInvoiceValue { get; init; }
        public string GstReturnPeriod { get; init; } = string.Empty;
        public string GstSection { get; init; } = string.Empty;
        public DocumentCategory GstDocumentCategory { get; init; } = DocumentCategory.TaxInvoice;

        /// <summary>
        /// MatchStatus and OriginalMatchStatus are separate properties that both start as
        /// "Unmatched". Nothing here keeps them in step.
        /// </summary>
        public string MatchStatus { get; set; } = "Unmatched";
        public string OriginalMatchStatus { get; set; } = "Unmatched";
        public bool IsAccepted { get; set; } = false;
        /// <summary>
        /// Nullable, yet it defaults to an empty string rather than null.
        /// </summary>
        public string? Explanation { get; init; } = string.Empty;
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// One row per ITC invoice line claimed inside GSTR-3B Table 4(A). Captures the taxpayer's
    /// self-declared ITC so the ITC claim matching can compare it against the GSTR-2B entitlement and
    /// auto-link rows back to the books.
    /// </summary>
    public class Gstr3bClaimDetail : AuditableEntity
    {
        /// <summary>
        /// FinancialYearId is required here, unlike the raw-data tables, so a claim line cannot
        /// exist without a year.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid FinancialYearId { get; set; }

        /// <summary>Tax period of the GSTR-3B this detail came from, e.g. "2026-04".</summary>
        public string ReturnPeriod { get; set; } = string.Empty;

        /// <summary>Snapshotted from the raw row so re-imports cannot lose traceability.</summary>
        public Guid ImportHistoryId { get; set; }

        /// <summary>OPTIONAL link back to the staging row when claim details came as a separate import file.</summary>
        public Guid? ImportStagingRowId { get; set; }

        public string SupplierGstin { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }

        /// <summary>
        /// ClaimedTotal is stored rather than computed, so whoever writes these fields has to keep
        /// it equal to CGST + SGST + IGST + Cess, for example 900 + 900 + 0 + 50 = 1850.
        /// </summary>
        public decimal ClaimedCgst { get; set; }
        public decimal ClaimedSgst { get; set; }
        public decimal ClaimedIgst { get; set; }
        public decimal ClaimedCess { get; set; }
        public decimal ClaimedTotal { get; set; }

        /// <summary>Match outcome against the supplier's GSTR-2B entry. Matching moves Pending -> Matched / Mismatch.</summary>
        public FiledItcClaimMatchStatus MatchStatus { get; set; } = FiledItcClaimMatchStatus.Pending;

        /// <summary>Auto-link to the books when a hard match resolves an invoice. Null until reconciled.</summary>
        public Guid? PurchaseInvoiceId { get; set; }

        /// <summary>Auto-link to the ITC ledger row this claim allocated against. Null until the allocator runs.</summary>
        public Guid? ItcLedgerEntryId { get; set; }

        /// <summary>INR allocated against this row by the ITC claim allocation; 0 when blocked / unmatched.</summary>
        public decimal AllocatedAmount { get; set; }

        /// <summary>
        /// MatchReason and ProcessedOn stay null while MatchStatus is still Pending.
        /// </summary>
        public string? MatchReason { get; set; }
        public DateTime? ProcessedOn { get; set; }

        public virtual Company Company { get; set; } = null!;
        public virtual FinancialYear FinancialYear { get; set; } = null!;
        /// <summary>
        /// ImportHistory is required, while the staging row, the invoice and the ledger link are
        /// all optional.
        /// </summary>
        public virtual ImportHistory ImportHistory { get; set; } = null!;
        public virtual ImportStagingRow? ImportStagingRow { get; set; }
        public virtual PurchaseInvoice? PurchaseInvoice { get; set; }
        public virtual ItcLedgerEntry? ItcLedgerEntry { get; set; }
    }
}

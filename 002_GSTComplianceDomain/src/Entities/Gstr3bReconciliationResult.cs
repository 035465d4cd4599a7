using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Reconciliation result for a specific invoice within a run
    /// </summary>
    public class Gstr3bReconciliationResult : AuditableEntity
    {
        /// <summary>
        /// Each result belongs to exactly one run; the invoice and vendor links are optional for
        /// rows with no matching book entry.
        /// </summary>
        public Guid RunId { get; set; }
        public virtual Gstr3bReconciliationRun Run { get; set; } = null!;

        public Guid? PurchaseInvoiceId { get; set; }
        public virtual PurchaseInvoice? PurchaseInvoice { get; set; }

        public Guid? VendorId { get; set; }
        public virtual Vendor? Vendor { get; set; }

        public string GSTIN { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; }

        // ITC Available (from GSTR-2B or explicitly imported table)
        public decimal AvailableITC { get; set; }

        // ITC Claimed (from purchase/GST module)
        public decimal ClaimedITC { get; set; }

        // Variance = Claimed - Available
        public decimal Variance { get; set; }

        /// <summary>
        /// MatchStatus is expected to agree with Variance: zero for matched, positive for an excess
        /// claim, negative for a short claim.
        /// </summary>
        public Gstr3bMatchStatus MatchStatus { get; set; }

        public string? Remarks { get; set; }
        
        /// <summary>
        /// CreatedOn is set separately from the auditable base fields.
        /// </summary>
        public DateTime CreatedOn { get; set; }
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Tracks Rule 37 (2)/(3)/(4) reversals and their 180-day-window re-claim status.
    /// One row per reversal event, linked back to the ITC ledger entry that was reversed.
    /// </summary>
    public class Gstr3bReclaimLedger : AuditableEntity
    {
        /// <summary>
        /// ItcLedgerEntryId is optional, so a reversal can be tracked even without a ledger link.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid FinancialYearId { get; set; }
        public Guid? ItcLedgerEntryId { get; set; }

        /// <summary>Tax period of the bookkeeping reversal (e.g. "2026-04").</summary>
        public string OriginalReturnPeriod { get; set; } = string.Empty;
        public DateTime OriginalReversalDate { get; set; }

        /// <summary>
        /// RemainingBalance starts out equal to Amount and would drop as partial re-claims are
        /// posted, for example 10000 reversed and 4000 re-claimed leaves 6000.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal RemainingBalance { get; set; }

        /// <summary>Reason code from the ITC ledger reversal (26AS, GSTR2B_2A_MISMATCH, VENDOR_RETURN, etc.).</summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>Eligibility date (original + 180 days). Null until reversal is posted.</summary>
        public DateTime? EligibleDate { get; set; }

        /// <summary>Date the ITC was re-claimed via Rule 37. Null while Pending / Expired.</summary>
        public DateTime? ReclaimDate { get; set; }

        /// <summary>Tax period of the 3B return where the claim was posted. Null if not yet claimed.</summary>
        public string? ClaimedReturnPeriod { get; set; }

        /// <summary>Pending | Eligible | Claimed | Expired</summary>
        public string Status { get; set; } = "Pending";

        public virtual Company Company { get; set; } = null!;
        public virtual FinancialYear FinancialYear { get; set; } = null!;
        public virtual ItcLedgerEntry? ItcLedgerEntry { get; set; }
    }
}

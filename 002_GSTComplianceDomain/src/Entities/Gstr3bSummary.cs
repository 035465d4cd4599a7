using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Stores the parsed GSTR-3B summary header for a company and period.
    /// Supports versioning — each update creates a new version, preserving history.
    /// Only the latest version (IsCurrentVersion = true) is shown by default.
    /// </summary>
    public class Gstr3bSummary : AuditableEntity
    {
        /// <summary>
        /// Company, year and TaxPeriod together identify a return; several versions can share that
        /// key.
        /// </summary>
        public Guid CompanyId { get; set; }
        public virtual Company Company { get; set; } = null!;

        public Guid FinancialYearId { get; set; }
        public virtual FinancialYear FinancialYear { get; set; } = null!;

        /// <summary>YYYY-MM format, e.g. "2026-04".</summary>
        public string TaxPeriod { get; set; } = string.Empty;

        /// <summary>Version of this record — increments on each upload/supersede.</summary>
        public int Version { get; set; } = 1;

        /// <summary>Only the current version is used in ITC reconciliation.</summary>
        public bool IsCurrentVersion { get; set; } = true;

        // ── Table 4 — ITC Available ───────────────────────────────────────────
        public decimal Table4A { get; set; }
        /// <summary>
        /// Table 4 sub-cells are stored flat, so adding a cell means adding both a column and its
        /// mapping.
        /// </summary>
        public decimal Table4A1 { get; set; }
        public decimal Table4A2 { get; set; }
        public decimal Table4A3 { get; set; }
        public decimal Table4A4 { get; set; }
        public decimal Table4A5 { get; set; }
        public decimal Table4B1 { get; set; }
        public decimal Table4B2 { get; set; }
        public decimal Table4D { get; set; }
        public decimal Table4D1 { get; set; }
        public decimal Table4D2 { get; set; }

        // ── Claimed ITC ───────────────────────────────────────────────────────
        public decimal ClaimedCGST { get; set; }
        /// <summary>
        /// Claimed ITC is kept by tax head separately from the Table 4 totals.
        /// </summary>
        public decimal ClaimedSGST { get; set; }
        public decimal ClaimedIGST { get; set; }
        public decimal ClaimedCESS { get; set; }

        // ── Output Tax (Table 3.1(a)) ─────────────────────────────────────────
        public decimal OutputCGST { get; set; }
        public decimal OutputSGST { get; set; }
        public decimal OutputIGST { get; set; }
        public decimal OutputCESS { get; set; }

        // ── Table 3.1 — Outward supplies declared ─────────────────────────────
        public decimal Table31A { get; set; }  // Outward taxable supplies (other than zero-rated & nil/exempt)
        public decimal Table31B { get; set; }  // Outward taxable supplies (zero-rated)
        public decimal Table31C { get; set; }  // Other outward supplies (nil-rated / exempt)
        public decimal Table31D { get; set; }  // Inward supplies (liable to reverse charge)
        public decimal Table31E { get; set; }  // Non-GST supplies

        // ── Metadata ──────────────────────────────────────────────────────────
        public DateTime? FiledDate { get; set; }
        /// <summary>
        /// The default of "Filed" applies to any row that is created without a status.
        /// </summary>
        public string FilingStatus { get; set; } = "Filed"; // Filed | Draft | Late

        /// <summary>Link to the raw JSON that produced these numbers.</summary>
        public Guid? SourceRawDataId { get; set; }

        /// <summary>
        /// CreatedOn and UpdatedOn sit alongside the auditable base fields and must be set by the
        /// caller.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }
}

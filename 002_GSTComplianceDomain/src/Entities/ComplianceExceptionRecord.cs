using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Persistent exception record. Replaces the in-memory ComplianceException style issues so alerts survive
    /// process restarts, can be assigned to a user, and provide an auditable resolution trail.
    /// </summary>
    public class ComplianceExceptionRecord : AuditableEntity
    {
        /// <summary>
        /// CompanyId is required here, while FinancialYearId is optional for risks that are not
        /// tied to one year.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        /// <summary>e.g. "2026-04", "FY2025-26", or "-" for non-period risks.</summary>
        public string ReturnPeriod { get; set; } = string.Empty;

        /// <summary>Where the exception came from: Sandhan, GSTR2B, GSTR3B, MasterData, TrialBalance, FinalAccounts, ITC.</summary>
        public string SourceModule { get; set; } = string.Empty;

        /// <summary>Free-text source identifier (raw import row id, GSTR section, voucher number, etc.) for traceability.</summary>
        public string SourceKey { get; set; } = string.Empty;

        /// <summary>
        /// Severity and Status below are free strings rather than enums, so any new value must
        /// match the names listed in their comments exactly.
        /// </summary>
        public string ExceptionType { get; set; } = string.Empty;

        /// <summary>"Info" | "Warning" | "Error" | "Critical" — stored as the ExceptionSeverity name.</summary>
        public string Severity { get; set; } = "Warning";

        public string Description { get; set; } = string.Empty;
        public string SuggestedAction { get; set; } = string.Empty;

        /// <summary>Approximate INR tax impact for prioritisation in the dashboard. 0 if not applicable.</summary>
        public decimal TaxImpact { get; set; }

        /// <summary>"Open" | "Acknowledged" | "Assigned" | "Resolved" | "WontFix".</summary>
        public string Status { get; set; } = "Open";

        /// <summary>User id (string because IdentityUser ids are strings).</summary>
        public string? AssignedTo { get; set; }

        /// <summary>
        /// ResolutionRemarks, ResolvedBy and ResolvedOn stay null until the record is resolved;
        /// nothing in this class sets them together.
        /// </summary>
        public string? ResolutionRemarks { get; set; }
        public string? ResolvedBy { get; set; }
        public DateTime? ResolvedOn { get; set; }

        /// <summary>
        /// DetectedOn is separate from the auditable creation fields, so it can record when the
        /// issue was found rather than when the row was saved.
        /// </summary>
        public DateTime DetectedOn { get; set; }

        // Navigation properties
        public virtual Company Company { get; set; } = null!;
        public virtual FinancialYear? FinancialYear { get; set; }
    }
}

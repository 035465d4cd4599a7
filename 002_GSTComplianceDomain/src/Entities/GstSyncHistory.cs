using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Individual file download history record for GST return synchronization.
    /// </summary>
    public class GstSyncHistory : AuditableEntity
    {
        /// <summary>
        /// A history row repeats the job's company, GSTIN and range, and adds the single Period it
        /// fetched.
        /// </summary>
        public Guid GstSyncJobId { get; set; }
        public virtual GstSyncJob GstSyncJob { get; set; } = null!;

        /// <summary>
        /// CompanyId and FinancialYearId are copied here so the row can be queried without joining
        /// to the job.
        /// </summary>
        public Guid CompanyId { get; set; }
        public virtual Company Company { get; set; } = null!;

        public Guid? FinancialYearId { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }

        /// <summary>GSTIN of the taxpayer.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>Return portal type (e.g., GSTR1, GSTR2B, GSTR3B, EINVOICE).</summary>
        public GstReturnType ReturnType { get; set; }

        /// <summary>Tax period start, e.g. "2025-04".</summary>
        public string FromPeriod { get; set; } = string.Empty;

        /// <summary>Tax period end, e.g. "2026-03".</summary>
        public string ToPeriod { get; set; } = string.Empty;

        /// <summary>Tax period (e.g., "2026-04").</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Overall period sync state for this isolated record.</summary>
        public GstSyncJobStatus Status { get; set; }

        /// <summary>Integration type used to fetch this specific data (Portal, Excel upload, etc).</summary>
        public GstSyncProviderType ProviderType { get; set; }

        /// <summary>Name of the file downloaded by the automation engine or uploaded.</summary>
        public string? FileName { get; set; }

        /// <summary>Chronometer: record start.</summary>
        public DateTime StartedAt { get; set; }

        /// <summary>Chronometer: record end.</summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>Extracted records count from the captured file (invoices, purchases etc).</summary>
        public int RecordsDownloaded { get; set; }

        /// <summary>Captured operator status or outcome message.</summary>
        public string? Message { get; set; }

        /// <summary>Captured unhandled exception text if the individual file sync failed.</summary>
        public string? ErrorMessage { get; set; }
    }
}

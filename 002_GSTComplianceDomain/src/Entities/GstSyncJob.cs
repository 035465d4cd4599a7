using System;
using System.Collections.Generic;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Core job record representing a GST return download/synchronisation run.
    /// </summary>
    public class GstSyncJob : AuditableEntity
    {
        /// <summary>
        /// CredentialId is optional, since sources like Excel upload need no portal login.
        /// </summary>
        public Guid CompanyId { get; set; }
        public virtual Company Company { get; set; } = null!;

        /// <summary>
        /// The job points at one stored credential rather than copying its secret.
        /// </summary>
        public Guid? CredentialId { get; set; }
        public virtual GstPortalCredential? Credential { get; set; }

        public Guid? FinancialYearId { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }

        /// <summary>The return type being synchronized (GSTR1, GSTR2B, GSTR3B etc).</summary>
        public GstReturnType ReturnType { get; set; }

        /// <summary>Tax period start, e.g. "2025-04".</summary>
        public string FromPeriod { get; set; } = string.Empty;

        /// <summary>Tax period end, e.g. "2026-03".</summary>
        public string ToPeriod { get; set; } = string.Empty;

        /// <summary>Whether this job is queued, running, completed, failed or cancelled.</summary>
        public GstSyncJobStatus Status { get; set; } = GstSyncJobStatus.Queued;

        /// <summary>Automation provider type used to perform this sync (Playwright Portal, Excel upload, Manual).</summary>
        public GstSyncProviderType ProviderType { get; set; } = GstSyncProviderType.Portal;

        /// <summary>Timestamp when the job was queued.</summary>
        public DateTime QueuedAt { get; set; }

        /// <summary>Timestamp when the background execution started.</summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>Timestamp when the job finished executing (successfully or with error).</summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>High-level status message ("Downloaded 23 invoices", etc).</summary>
        public string? StatusMessage { get; set; }

        /// <summary>Which sub-step the automation is currently executing (LoggingIn, Navigating, Downloading).</summary>
        public string? CurrentStep { get; set; }

        /// <summary>Progress percentage out of 100.</summary>
        public int ProgressPercentage { get; set; }

        /// <summary>Current retry sequence for transient errors.</summary>
        public int RetryCount { get; set; }

        /// <summary>Maximum retries allowed (default 2).</summary>
        public int MaxRetryCount { get; set; } = 2;

        /// <summary>Last fatal error message.</summary>
        public string? LastError { get; set; }

        /// <summary>Flag if completion should automatically flow down to the portal import.</summary>
        public bool AutoImportRequested { get; set; }

        /// <summary>
        /// A job owns many per-file histories and many errors; both lists start empty and are never
        /// null.
        /// </summary>
        public virtual ICollection<GstSyncHistory> Histories { get; set; } = new List<GstSyncHistory>();
        public virtual ICollection<GstSyncError> Errors { get; set; } = new List<GstSyncError>();
    }
}

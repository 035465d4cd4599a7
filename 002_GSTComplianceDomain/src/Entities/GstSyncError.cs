using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Atomic error encountered during a GST portal sync.
    /// </summary>
    public class GstSyncError : AuditableEntity
    {
        /// <summary>
        /// Every error belongs to one job; linking it to a history row is optional and marks
        /// failures within a single file.
        /// </summary>
        public Guid GstSyncJobId { get; set; }
        public virtual GstSyncJob GstSyncJob { get; set; } = null!;

        /// <summary>Category or code of the error (e.g., CAPTCHA_FAILED, AUTH_EXPIRED, TIMEOUT).</summary>
        public string ErrorCode { get; set; } = string.Empty;

        /// <summary>Detailed human-readable error message.</summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>Optional underlying stack trace or raw payload (useful for local logging telemetry).</summary>
        public string? Details { get; set; }

        /// <summary>Reference to GstSyncHistory Id if this error occurred during a specific file fetch.</summary>
        public Guid? GstSyncHistoryId { get; set; }
        public virtual GstSyncHistory? GstSyncHistory { get; set; }
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Stores raw JSON imported from a GSTR-1 portal download.
    /// </summary>
    public class Gstr1RawData : AuditableEntity
    {
        /// <summary>
        /// Uses the same shape as the other raw-data tables; only the return type it holds differs.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        /// <summary>GSTIN of the taxpayer.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>Tax period, e.g. "2026-04".</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Entire GSTR-1 response stored as formatted JSON.</summary>
        public string RawJson { get; set; } = "{}";

        /// <summary>Associated sync job Id for traceability.</summary>
        public Guid GstSyncJobId { get; set; }

        /// <summary>Timestamp when this data was downloaded/imported.</summary>
        public DateTime DownloadedAt { get; set; }
    }
}

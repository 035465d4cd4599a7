using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Stores raw JSON imported from GSTR-2B / GSTR-2 / GSTR-2A portal downloads.
    /// </summary>
    public class Gstr2bRawData : AuditableEntity
    {
        /// <summary>
        /// One table holds 2B, 2 and 2A payloads, and no field here records which of them a row
        /// came from.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        /// <summary>GSTIN of the taxpayer.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>Tax period, e.g. "2026-04".</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Entire GSTR-2B response stored as formatted JSON.</summary>
        public string RawJson { get; set; } = "{}";

        /// <summary>Associated sync job Id for traceability.</summary>
        public Guid GstSyncJobId { get; set; }

        /// <summary>Timestamp when this data was downloaded/imported.</summary>
        public DateTime DownloadedAt { get; set; }
    }
}

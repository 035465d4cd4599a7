using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Stores raw JSON imported from a GSTR-3B portal download.
    /// </summary>
    public class Gstr3bRawData : AuditableEntity
    {
        /// <summary>
        /// Gstr3bSummary.SourceRawDataId can point to a row of this table.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        /// <summary>GSTIN of the taxpayer.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>Tax period, e.g. "2026-04".</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Entire GSTR-3B response stored as formatted JSON.</summary>
        public string RawJson { get; set; } = "{}";

        /// <summary>Associated sync job Id for traceability.</summary>
        public Guid GstSyncJobId { get; set; }

        /// <summary>Timestamp when this data was downloaded/imported.</summary>
        public DateTime DownloadedAt { get; set; }
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Stores raw JSON imported from a GST e-Invoice portal download.
    /// </summary>
    public class EinvoiceRawData : AuditableEntity
    {
        /// <summary>
        /// FinancialYearId is optional, so raw data can be stored before it is mapped to a year.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        /// <summary>GSTIN of the taxpayer.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>Tax period for the e-Invoices, e.g. "2026-04".</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Entire e-Invoice response stored as formatted JSON.</summary>
        public string RawJson { get; set; } = "{}";

        /// <summary>Associated sync job Id for traceability.</summary>
        public Guid GstSyncJobId { get; set; }

        /// <summary>Timestamp when this data was downloaded/imported.</summary>
        public DateTime DownloadedAt { get; set; }
    }
}

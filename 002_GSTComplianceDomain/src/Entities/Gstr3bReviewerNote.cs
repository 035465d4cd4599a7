using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Lightweight reviewer note attached to a GSTR-3B return / table. Used by the pre-filing
    /// review workflow — chartered accountants leave notes that are visible in the audit explorer.
    /// </summary>
    public class Gstr3bReviewerNote : AuditableEntity
    {
        /// <summary>
        /// FinancialYearId is required here, yet the FinancialYear navigation below is declared
        /// nullable.
        /// </summary>
        public Guid CompanyId { get; set; }
        public Guid FinancialYearId { get; set; }
        public string ReturnPeriod { get; set; } = string.Empty;

        public string NoteType { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;

        public DateTime OccurredOn { get; set; }
        public string UserName { get; set; } = string.Empty;

        public virtual Company Company { get; set; } = null!;
        public virtual FinancialYear? FinancialYear { get; set; }
    }
}

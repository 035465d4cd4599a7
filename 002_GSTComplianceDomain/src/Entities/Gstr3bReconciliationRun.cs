using System;
using System.Collections.Generic;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Represents a single execution of the GSTR-2B vs GSTR-3B reconciliation engine
    /// for a specific tax period and company.
    /// </summary>
    public class Gstr3bReconciliationRun : AuditableEntity
    {
        public Guid CompanyId { get; set; }
        public virtual Company Company { get; set; } = null!;

        public Guid FinancialYearId { get; set; }
        public virtual FinancialYear FinancialYear { get; set; } = null!;

        public string Period { get; set; } = string.Empty; // e.g. "2026-04"
        
        /// <summary>
        /// RunDate records when the engine executed, while Period records which tax month was
        /// reconciled.
        /// </summary>
        public DateTime RunDate { get; set; }
        
        /// <summary>
        /// Status is a free string, so callers have to agree on the exact spelling of values like
        /// Completed.
        /// </summary>
        public string Status { get; set; } = string.Empty; // e.g. Completed, Failed, InProgress

        // Aggregate metrics
        public decimal AvailableITC { get; set; }
        /// <summary>
        /// VarianceAmount is expected to equal ClaimedITC minus AvailableITC, the same sign
        /// convention as each result row.
        /// </summary>
        public decimal ClaimedITC { get; set; }
        public decimal VarianceAmount { get; set; }

        // Classification counts
        public int MatchedCount { get; set; }
        /// <summary>
        /// These counts are stored copies of the Results classification and are not recomputed from
        /// the collection.
        /// </summary>
        public int NotClaimedCount { get; set; }
        public int ShortClaimCount { get; set; }
        public int ExcessClaimCount { get; set; }
        public int ReversalPendingCount { get; set; }

        public DateTime CreatedOn { get; set; }

        public virtual ICollection<Gstr3bReconciliationResult> Results { get; set; } = new List<Gstr3bReconciliationResult>();
    }
}

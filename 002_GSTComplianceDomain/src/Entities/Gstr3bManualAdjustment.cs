using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Typed, auditable manual adjustment recorded against a GSTR-3B table cell. Preserves the
    /// reason, the attached supporting document and the reviewer who authorised the override.
    /// </summary>
    public class Gstr3bManualAdjustment : AuditableEntity
    {
        public Guid CompanyId { get; set; }
        public Guid FinancialYearId { get; set; }
        public string ReturnPeriod { get; set; } = string.Empty;

        /// <summary>
        /// TableCode is a free string naming the 3B cell, and AdjustmentAmount is signed by its
        /// caller.
        /// </summary>
        public string TableCode { get; set; } = string.Empty;
        public decimal AdjustmentAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;
        public string? SupportingDocumentPath { get; set; }

        public DateTime OccurredOn { get; set; }
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// A reversal is flagged in place rather than by deleting the row, so the original
        /// adjustment stays visible; ReversedBy, ReversedOn and ReversalReason belong with
        /// IsReversed = true.
        /// </summary>
        public bool IsReversed { get; set; }
        public string? ReversedBy { get; set; }
        public DateTime? ReversedOn { get; set; }
        public string? ReversalReason { get; set; }

        public virtual Company Company { get; set; } = null!;
        public virtual FinancialYear? FinancialYear { get; set; }
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Persistent append-only compliance trail. Captures every create/update/delete performed against the
    /// financial datasets, including the operator's name, machine name, and an optional override-justification.
    /// Designed to satisfy GST Department audit requirements and Income Tax inquiry standards.
    /// </summary>
    public class ComplianceAuditEvent : BaseEntity
    {
        /// <summary>
        /// Both keys are nullable so events that belong to no company or year can still be
        /// recorded.
        /// </summary>
        public Guid? CompanyId { get; set; }
        public Guid? FinancialYearId { get; set; }

        public ComplianceAuditAction Action { get; set; }
        public string EntityType { get; set; } = string.Empty;

        /// <summary>Nullable for Override / SystemSettingChanged actions that don't target a single entity.</summary>
        public Guid? EntityId { get; set; }

        /// <summary>
        /// Together with UserName and MachineName this records who acted and when; the class holds
        /// no logic of its own to keep rows append-only.
        /// </summary>
        public DateTime OccurredOn { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string? MachineName { get; set; }

        /// <summary>Mandatory when Action = Override. Free text explanation captured from the UI.</summary>
        public string? Reason { get; set; }

        /// <summary>JSON snapshot of the entity's previous + new values, used for diff display in the audit explorer.</summary>
        public string DetailsJson { get; set; }

        /// <summary>Used to correlate audit events produced inside one logical request chain.</summary>
        public string? CorrelationId { get; set; }

        // Navigation properties
        public virtual Company? Company { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
    }
}

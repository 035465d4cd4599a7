using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Audit trail line of the annual compliance workspace: who did what, and the value before and
/// after.
/// </summary>
public class AnnualAuditEntry : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    public string User { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One sign-off in the GSTR-3B approval workflow of a return period. Role and Status are free
/// text, compared exactly (e.g. "CA/Partner approver", "Approved").
/// </summary>
public class Gstr3bApprovalStep : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public string ReturnPeriod { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public DateTime OccurredOn { get; set; }
}

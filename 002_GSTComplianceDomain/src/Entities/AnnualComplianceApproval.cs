using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One sign-off on the annual compliance of a financial year. Role and Status are free text.
/// </summary>
public class AnnualComplianceApproval : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    public string Role { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public DateTime OccurredOn { get; set; }
}

using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Archive record of a completed annual filing, with the whole compliance state serialised as JSON
/// at the time of filing.
/// </summary>
public class AnnualFilingHistory : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    public DateTime FilingDate { get; set; }
    public string PreparedBy { get; set; } = string.Empty;
    public string ReviewedBy { get; set; } = string.Empty;
    public string ApprovedBy { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SnapshotDataJson { get; set; } = string.Empty;
}

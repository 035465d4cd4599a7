using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One April-to-March financial year of a company, e.g. "FY 2025-26" from 1 April 2025 to
/// 31 March 2026.
/// </summary>
public class FinancialYear : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public string FYName { get; set; } = string.Empty;
    /// <summary>
    /// Both dates are inclusive and carry no time of day.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Archive record of a GSTR-3B return period marked as filed, with who prepared, reviewed and
/// approved it and the exported files. A "Filed" record locks the period.
/// </summary>
public class Gstr3bFilingHistory : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public string ReturnPeriod { get; set; } = string.Empty;
    /// <summary>
    /// Status is free text ("Filed"), compared exactly.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string PreparedBy { get; set; } = string.Empty;
    public string? ReviewedBy { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime GeneratedOn { get; set; }
    public string? ExcelPath { get; set; }
    public string? PdfPath { get; set; }
}

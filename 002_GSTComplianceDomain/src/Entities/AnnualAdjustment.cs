using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// A manual adjustment to the annual return of a financial year, e.g. Section "Part II",
/// AdjustmentType "B2B". Section, AdjustmentType and TaxType are free text.
/// </summary>
public class AnnualAdjustment : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    public string Section { get; set; } = string.Empty;
    public string AdjustmentType { get; set; } = string.Empty;
    public string TaxType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
}

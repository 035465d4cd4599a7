using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// A GST-registered company (one GSTIN). Its financial years, vendors, customers and returns hang
/// off it.
/// </summary>
public class Company : AuditableEntity
{
    /// <summary>
    /// CompanyCode and GSTIN are stored trimmed and upper-cased; each is unique across companies.
    /// </summary>
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string PAN { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;

    public GSTRegistrationType RegistrationType { get; set; } = GSTRegistrationType.Regular;
    public CompanyType CompanyType { get; set; }
    public CompanyStatus Status { get; set; } = CompanyStatus.Active;
    public ConstitutionType ConstitutionType { get; set; }

    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }
    public string? AuthorizedPerson { get; set; }
    public string? GSTUsername { get; set; }

    /// <summary>
    /// Null until the company has been synchronised at least once.
    /// </summary>
    public DateTime? LastSyncDate { get; set; }

    public virtual ICollection<FinancialYear> FinancialYears { get; set; } = new List<FinancialYear>();
}

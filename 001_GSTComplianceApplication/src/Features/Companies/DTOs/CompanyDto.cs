using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Companies.DTOs;

/// <summary>
/// Full company details: the editable fields plus the last sync date.
/// </summary>
public class CompanyDto
{
    public Guid Id { get; set; }
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string PAN { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public GSTRegistrationType RegistrationType { get; set; }
    public CompanyType CompanyType { get; set; }
    public CompanyStatus Status { get; set; }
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
}

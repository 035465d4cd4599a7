using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Companies.Commands;

/// <summary>
/// Command to update an existing company. Every editable field is overwritten.
/// </summary>
/// <param name="Id">The company id.</param>
/// <param name="CompanyCode">The company code.</param>
/// <param name="CompanyName">The company name.</param>
/// <param name="TradeName">The trade name.</param>
/// <param name="GSTIN">The GSTIN.</param>
/// <param name="PAN">The PAN.</param>
/// <param name="StateCode">The state code.</param>
/// <param name="State">The state name.</param>
/// <param name="RegistrationType">The GST registration type.</param>
/// <param name="CompanyType">The company type.</param>
/// <param name="Status">The company status.</param>
/// <param name="ConstitutionType">The constitution type.</param>
/// <param name="AddressLine1">The address line 1.</param>
/// <param name="AddressLine2">The address line 2.</param>
/// <param name="City">The city.</param>
/// <param name="Pincode">The pincode.</param>
/// <param name="Email">The email.</param>
/// <param name="Mobile">The mobile.</param>
/// <param name="AuthorizedPerson">The authorized person name.</param>
/// <param name="GSTUsername">The GST username.</param>
public record UpdateCompanyCommand(
    Guid Id,
    string CompanyCode,
    string CompanyName,
    string? TradeName,
    string GSTIN,
    string PAN,
    string StateCode,
    string State,
    GSTRegistrationType RegistrationType,
    CompanyType CompanyType,
    CompanyStatus Status,
    ConstitutionType ConstitutionType,
    string? AddressLine1,
    string? AddressLine2,
    string? City,
    string? Pincode,
    string? Email,
    string? Mobile,
    string? AuthorizedPerson,
    string? GSTUsername);

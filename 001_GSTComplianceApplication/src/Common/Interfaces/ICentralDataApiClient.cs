/*
 * Defines the central company API contract. CentralCompanyRequest carries the editable fields sent
 * on create and update. CentralCompanyDto, returned by reads and writes, adds an Id, a UTC
 * creation time and an optional UTC update time.
 */
namespace GSTCompliance.Application.Common.Interfaces;

public sealed record CentralCompanyRequest(
    string Code,
    string CompanyName,
    string? TradeName,
    string Gstin,
    string Pan,
    string? State,
    string RegistrationType,
    string Status);

public sealed record CentralCompanyDto(
    Guid Id,
    string Code,
    string CompanyName,
    string? TradeName,
    string Gstin,
    string Pan,
    string? State,
    string RegistrationType,
    string Status,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc);

public interface ICentralDataApiClient
{
    Task<IReadOnlyList<CentralCompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default);
    Task<CentralCompanyDto> CreateCompanyAsync(CentralCompanyRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The company to update is named by the separate id argument, because the request record has
    /// no Id field.
    /// </summary>
    Task<CentralCompanyDto> UpdateCompanyAsync(Guid id, CentralCompanyRequest request, CancellationToken cancellationToken = default);
    Task DeleteCompanyAsync(Guid id, CancellationToken cancellationToken = default);
}

/*
 * Creates, updates, deletes and looks up companies. Creation returns the new Guid and lookup by id
 * may return null. Search takes a query object and yields list DTOs, while the full listing
 * returns detailed DTOs for every company.
 */
using GSTCompliance.Application.Features.Companies.Commands;
using GSTCompliance.Application.Features.Companies.DTOs;
using GSTCompliance.Application.Features.Companies.Queries;

namespace GSTCompliance.Application.Services;

public interface ICompanyService
{
    Task<Guid> CreateCompanyAsync(CreateCompanyCommand command, CancellationToken cancellationToken = default);
    Task UpdateCompanyAsync(UpdateCompanyCommand command, CancellationToken cancellationToken = default);
    Task DeleteCompanyAsync(Guid id, CancellationToken cancellationToken = default);
    Task<CompanyDto?> GetCompanyByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CompanyListDto>> SearchCompaniesAsync(SearchCompaniesQuery query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CompanyDto>> GetAllCompaniesWithDetailsAsync(CancellationToken cancellationToken = default);
}

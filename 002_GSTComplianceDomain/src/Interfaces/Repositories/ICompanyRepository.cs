using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Domain.Interfaces.Repositories;

/// <summary>
/// Company lookups and uniqueness checks.
/// </summary>
public interface ICompanyRepository : IRepository<Company>
{
    /// <summary>
    /// Get company by GSTIN
    /// </summary>
    Task<Company?> GetByGstinAsync(string gstin, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get company by code
    /// </summary>
    Task<Company?> GetByCodeAsync(string companyCode, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if GSTIN is unique
    /// </summary>
    Task<bool> IsGstinUniqueAsync(string gstin, Guid? excludeId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if company code is unique
    /// </summary>
    Task<bool> IsCodeUniqueAsync(string companyCode, Guid? excludeId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all companies with related details
    /// </summary>
    Task<IReadOnlyList<Company>> GetAllWithDetailsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a company with related details by Id
    /// </summary>
    Task<Company?> GetWithDetailsAsync(Guid id, CancellationToken cancellationToken = default);
}

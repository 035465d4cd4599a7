/*
 * Finds, checks and loads Company rows through the DbSet inherited from RepositoryBase. GSTIN and
 * company-code lookups trim and upper-case the argument and compare it with the upper-cased
 * column, so matching ignores case. The detail loaders return untracked companies with their
 * FinancialYears attached.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class CompanyRepository : RepositoryBase<Company>, ICompanyRepository
{
    public CompanyRepository(GSTComplianceDbContext context)
        : base(context)
    {
    }

    /// <summary>
    /// Returns the first company whose GSTIN matches ignoring case, or null. For example, "  ab12 "
    /// becomes "AB12" and matches a stored "Ab12". Only the argument is trimmed, so a stored value
    /// with spaces does not match, and a null gstin throws on Trim.
    /// </summary>
    public async Task<Company?> GetByGstinAsync(
        string gstin,
        CancellationToken cancellationToken = default)
    {
        string normalizedGstin = gstin.Trim().ToUpper();

        return await DbSet.FirstOrDefaultAsync(
            c => c.GSTIN.ToUpper() == normalizedGstin,
            cancellationToken);
    }

    public async Task<Company?> GetByCodeAsync(
        string companyCode,
        CancellationToken cancellationToken = default)
    {
        string normalizedCompanyCode = companyCode.Trim().ToUpper();

        return await DbSet.FirstOrDefaultAsync(
            c => c.CompanyCode.ToUpper() == normalizedCompanyCode,
            cancellationToken);
    }

    /// <summary>
    /// Returns true when no company has this GSTIN, compared ignoring case. Passing excludeId
    /// leaves that company out, so a company being edited is not counted as its own duplicate.
    /// </summary>
    public async Task<bool> IsGstinUniqueAsync(
        string gstin,
        Guid? excludeId = null,
        CancellationToken cancellationToken = default)
    {
        string normalizedGstin = gstin.Trim().ToUpper();

        if (excludeId.HasValue)
        {
            return !await DbSet.AnyAsync(
                c => c.GSTIN.ToUpper() == normalizedGstin &&
                     c.Id != excludeId.Value,
                cancellationToken);
        }

        return !await DbSet.AnyAsync(
            c => c.GSTIN.ToUpper() == normalizedGstin,
            cancellationToken);
    }

    /// <summary>
    /// Runs the same check as IsGstinUniqueAsync, applied to CompanyCode.
    /// </summary>
    public async Task<bool> IsCodeUniqueAsync(
        string companyCode,
        Guid? excludeId = null,
        CancellationToken cancellationToken = default)
    {
        string normalizedCompanyCode = companyCode.Trim().ToUpper();

        if (excludeId.HasValue)
        {
            return !await DbSet.AnyAsync(
                c => c.CompanyCode.ToUpper() == normalizedCompanyCode &&
                     c.Id != excludeId.Value,
                cancellationToken);
        }

        return !await DbSet.AnyAsync(
            c => c.CompanyCode.ToUpper() == normalizedCompanyCode,
            cancellationToken);
    }

    /// <summary>
    /// Loads every company with its FinancialYears in one query. Because of AsNoTracking, edits to
    /// the results are not saved unless the entities are attached to a context again.
    /// </summary>
    public async Task<IReadOnlyList<Company>> GetAllWithDetailsAsync(
        CancellationToken cancellationToken = default)
    {
        return (await DbSet
                .AsNoTracking()
                .Include(c => c.FinancialYears)
                .ToListAsync(cancellationToken))
            .AsReadOnly();
    }

    public async Task<Company?> GetWithDetailsAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return await DbSet
            .AsNoTracking()
            .Include(c => c.FinancialYears)
            .FirstOrDefaultAsync(
                c => c.Id == id,
                cancellationToken);
    }
}

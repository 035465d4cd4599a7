using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Scans a GSTR-3B period for compliance exceptions and lets users track/resolve them.
/// </summary>
public interface IComplianceExceptionService
{
    /// <summary>
    /// Rescans one return period and returns a count.
    /// </summary>
    Task<int> RefreshAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns only open exceptions, scoped by company, financial year and return period.
    /// </summary>
    Task<IReadOnlyList<ComplianceExceptionRecord>> GetOpenAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default);
    /// <summary>
    /// Remarks are required when resolving.
    /// </summary>
    Task ResolveAsync(Guid exceptionId, string remarks, CancellationToken cancellationToken = default);
    Task AssignAsync(Guid exceptionId, string user, CancellationToken cancellationToken = default);
}

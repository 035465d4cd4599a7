/*
 * Holds two contracts. One handles reopen requests for a company's return period, each created
 * with a reason and later approved or rejected by request id with remarks. The other checks
 * whether a period is locked.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

public interface IReturnPeriodReopenService
{
    Task<ReturnPeriodReopenRequest> RequestAsync(Guid companyId, Guid financialYearId, string returnPeriod, string reason, CancellationToken cancellationToken = default);
    Task DecideAsync(Guid requestId, bool approve, string remarks, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReturnPeriodReopenRequest>> GetRequestsAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default);
}

public interface IReturnPeriodLockService
{
    /// <summary>
    /// financialYearId is nullable here, though the reopen calls require one.
    /// </summary>
    bool IsLocked(Guid companyId, Guid? financialYearId, string returnPeriod);
    /// <summary>
    /// Returns nothing. operation is a free-form string passed along with the period.
    /// </summary>
    void EnsureUnlocked(Guid companyId, Guid? financialYearId, string returnPeriod, string operation);
}

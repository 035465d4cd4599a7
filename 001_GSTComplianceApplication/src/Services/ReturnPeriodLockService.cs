/*
 * Decides whether a GSTR-3B return period is frozen. The newest filing marked Filed locks it, and
 * only an Approved reopen request reviewed at or after that filing unlocks it. EnsureUnlocked
 * wraps the check for write operations and throws instead of returning a flag.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public sealed class ReturnPeriodLockService : IReturnPeriodLockService
{
    private readonly IRepository<Gstr3bFilingHistory> _filingHistory;
    private readonly IRepository<ReturnPeriodReopenRequest> _reopenRequests;

    public ReturnPeriodLockService(IRepository<Gstr3bFilingHistory> filingHistory,
        IRepository<ReturnPeriodReopenRequest> reopenRequests)
    {
        _filingHistory = filingHistory;
        _reopenRequests = reopenRequests;
    }

    /// <summary>
    /// A null financialYearId drops the year filter, so a filing or an approval in any of the
    /// company's financial years counts.
    /// </summary>
    public bool IsLocked(Guid companyId, Guid? financialYearId, string returnPeriod)
    {
        var filing = _filingHistory.Query()
            .Where(x => x.CompanyId == companyId
                        && (financialYearId == null || x.FinancialYearId == financialYearId)
                        && x.ReturnPeriod == returnPeriod
                        && x.Status == "Filed")
            .OrderByDescending(x => x.GeneratedOn)
            .FirstOrDefault();
        if (filing is null)
            return false;

        // Comparing ReviewedOn with the newest filing means each approval reopens the period only
        // once. An approval at 10:00 after a 09:00 filing unlocks it, but a later filing at 11:00
        // locks it again.
        var reopened = _reopenRequests.Query()
            .Any(x => x.CompanyId == companyId
                      && (financialYearId == null || x.FinancialYearId == financialYearId)
                      && x.ReturnPeriod == returnPeriod
                      && x.Status == "Approved"
                      && x.ReviewedOn >= filing.GeneratedOn);
        return !reopened;
    }

    public void EnsureUnlocked(Guid companyId, Guid? financialYearId, string returnPeriod, string operation)
    {
        if (IsLocked(companyId, financialYearId, returnPeriod))
            throw new InvalidOperationException(
                $"Return period {returnPeriod} is locked after filing. {operation} requires an authorized reopen/revision workflow.");
    }
}

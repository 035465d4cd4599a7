/*
 * Runs a maker-checker workflow for reopening a filed return period. One user with the
 * Compliance:Approve permission raises a request against the latest filed GSTR-3B, and a different
 * user approves or rejects it. Each step adds the request change and a compliance audit event to
 * the repositories, then commits both with a single SaveChangesAsync call. An Approved request is
 * what ReturnPeriodLockService reads to treat the period as unlocked.
 */
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public sealed class ReturnPeriodReopenService : IReturnPeriodReopenService
{
    private readonly IRepository<ReturnPeriodReopenRequest> _requests;
    private readonly IRepository<Gstr3bFilingHistory> _filings;
    private readonly IRepository<ComplianceAuditEvent> _audit;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeService _dateTime;
    private readonly IUnitOfWork _unitOfWork;

    public ReturnPeriodReopenService(IRepository<ReturnPeriodReopenRequest> requests,
        IRepository<Gstr3bFilingHistory> filings, IRepository<ComplianceAuditEvent> audit,
        ICurrentUserService currentUser, IDateTimeService dateTime, IUnitOfWork unitOfWork)
    {
        _requests = requests; _filings = filings; _audit = audit; _currentUser = currentUser; _dateTime = dateTime; _unitOfWork = unitOfWork;
    }

    public async Task<ReturnPeriodReopenRequest> RequestAsync(Guid companyId, Guid financialYearId,
        string returnPeriod, string reason, CancellationToken cancellationToken = default)
    {
        // Raising and deciding demand the same permission, so separation of duties rests on the
        // username check in DecideAsync rather than on roles.
        Permissions.Demand(_currentUser, "Compliance:Approve");
        ValidatePeriod(returnPeriod);
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A documented reopen reason is required.", nameof(reason));
        // The latest filing is fetched only to prove the period was filed and to record its Id in
        // the audit details.
        var filing = _filings.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod && x.Status == "Filed")
            .OrderByDescending(x => x.GeneratedOn).FirstOrDefault() ?? throw new InvalidOperationException("Only a filed return period can be reopened.");
        // Only one Pending request may exist per company, year and period. Decided requests do not
        // block a new one.
        if (_requests.Query().Any(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod && x.Status == "Pending"))
            throw new InvalidOperationException("A reopen request is already pending for this period.");
        var username = _currentUser.Username ?? "System";
        var now = _dateTime.UtcNow;
        var request = new ReturnPeriodReopenRequest { CompanyId = companyId, FinancialYearId = financialYearId, ReturnPeriod = returnPeriod, Reason = reason.Trim(), RequestedBy = username, RequestedOn = now };
        await _requests.AddAsync(request, cancellationToken);
        await AddAuditAsync(request, ComplianceAuditAction.StatusTransition, reason, filing.Id, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return request;
    }

    public async Task DecideAsync(Guid requestId, bool approve, string remarks, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Compliance:Approve");
        var request = await _requests.GetByIdAsync(requestId, cancellationToken) ?? throw new InvalidOperationException("Reopen request was not found.");
        if (request.Status != "Pending") throw new InvalidOperationException("This reopen request has already been decided.");
        if (string.IsNullOrWhiteSpace(remarks)) throw new ArgumentException("Reviewer remarks are required.", nameof(remarks));
        var username = _currentUser.Username ?? "System";
        // Names are compared case-insensitively. A missing username becomes System on both sides,
        // so two calls without a username are also refused.
        if (string.Equals(username, request.RequestedBy, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Maker-checker control: the requester cannot approve or reject their own request.");
        // Status, reviewer and review time are set together. ReviewedOn is the value the lock
        // check compares against the filing time.
        request.Status = approve ? "Approved" : "Rejected";
        request.ReviewedBy = username;
        request.ReviewedOn = _dateTime.UtcNow;
        request.ReviewRemarks = remarks.Trim();
        await _requests.UpdateAsync(request, cancellationToken);
        // Approval is logged as a status transition and rejection as Rejected. The filing id is
        // null here because no filing is looked up.
        await AddAuditAsync(request, approve ? ComplianceAuditAction.StatusTransition : ComplianceAuditAction.Rejected, remarks, null, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The query runs synchronously, and Task.FromResult only adapts the list to the async
    /// interface.
    /// </summary>
    public async Task<IReadOnlyList<ReturnPeriodReopenRequest>> GetRequestsAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
        => await Task.FromResult(_requests.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId).OrderByDescending(x => x.RequestedOn).ToList());

    /// <summary>
    /// Each audit event gets a fresh correlation id and the current machine name. Its details JSON
    /// holds the period, the request status at call time and the optional filing id.
    /// </summary>
    private async Task AddAuditAsync(ReturnPeriodReopenRequest request, ComplianceAuditAction action, string reason, Guid? filingId, CancellationToken cancellationToken)
        => await _audit.AddAsync(new ComplianceAuditEvent { CompanyId = request.CompanyId, FinancialYearId = request.FinancialYearId, Action = action, EntityType = nameof(ReturnPeriodReopenRequest), EntityId = request.Id, OccurredOn = _dateTime.UtcNow, UserName = _currentUser.Username ?? "System", MachineName = Environment.MachineName, Reason = reason, CorrelationId = Guid.NewGuid().ToString("N"), DetailsJson = JsonSerializer.Serialize(new { request.ReturnPeriod, request.Status, filingId }) }, cancellationToken);

    private static void ValidatePeriod(string period)
    {
        // Exact parsing in the invariant culture accepts six digits such as 042024. It rejects
        // 4/2024, and it rejects 132024 because month 13 does not exist.
        if (!DateTime.TryParseExact(period, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException("Return period must use MMYYYY format.", nameof(period));
    }
}

/*
 * Records and reverses manual GSTR-3B adjustments, staging each write with a matching audit event
 * and committing both through one unit-of-work save. Both write paths first demand the
 * "GSTR3B:Run" permission and check that the return period is unlocked; the read methods make
 * neither check. A reversal flags the existing record instead of removing it and is logged with
 * the Delete audit action. Reads filter by company and financial year and return the newest first.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Application.Services;

public sealed class Gstr3bAdjustmentService : IGstr3bAdjustmentService
{
    private readonly IRepository<Gstr3bManualAdjustment> _adjustments;
    private readonly IRepository<ComplianceAuditEvent> _auditEvents;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeService _dateTime;
    private readonly IReturnPeriodLockService _periodLock;

    public Gstr3bAdjustmentService(
        IRepository<Gstr3bManualAdjustment> adjustments,
        IRepository<ComplianceAuditEvent> auditEvents,
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IReturnPeriodLockService periodLock)
    {
        _adjustments = adjustments;
        _auditEvents = auditEvents;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _periodLock = periodLock;
    }

    public async Task<Gstr3bManualAdjustment> AddAdjustmentAsync(
        Guid companyId,
        Guid financialYearId,
        string period,
        string tableCode,
        decimal amount,
        string reason,
        string? remarks,
        string? supportingDocPath,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before anything is staged, so if either throws, neither an adjustment
        // nor an audit event is added.
        GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "GSTR3B:Run");
        _periodLock.EnsureUnlocked(companyId, financialYearId, period, "Adding a manual adjustment");

        // A missing username is recorded as "System" on both the adjustment and the audit event.
        var userName = _currentUser.Username ?? "System";
        // One timestamp is taken so the adjustment and its audit event carry the same OccurredOn.
        var now = _dateTime.UtcNow;

        // Null remarks are stored as an empty string here, while the audit details below serialize
        // the remarks as passed, including null.
        var adjustment = new Gstr3bManualAdjustment
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            FinancialYearId = financialYearId,
            ReturnPeriod = period,
            TableCode = tableCode,
            AdjustmentAmount = amount,
            Reason = reason,
            Remarks = remarks ?? string.Empty,
            SupportingDocumentPath = supportingDocPath,
            UserName = userName,
            OccurredOn = now,
            IsReversed = false
        };

        await _adjustments.AddAsync(adjustment, cancellationToken);

        // The event points back to the adjustment through EntityId; DetailsJson holds a snapshot
        // of the inputs, and each event gets its own new CorrelationId.
        var audit = new ComplianceAuditEvent
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            FinancialYearId = financialYearId,
            Action = ComplianceAuditAction.Create,
            EntityType = nameof(Gstr3bManualAdjustment),
            EntityId = adjustment.Id,
            OccurredOn = now,
            UserName = userName,
            MachineName = Environment.MachineName,
            Reason = reason,
            DetailsJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                Action = "Add GSTR-3B Adjustment",
                TableCode = tableCode,
                Period = period,
                Amount = amount,
                Reason = reason,
                Remarks = remarks,
                PerformedBy = userName,
                OccurredOn = now
            }),
            CorrelationId = Guid.NewGuid().ToString()
        };
        await _auditEvents.AddAsync(audit, cancellationToken);

        // One save commits the adjustment and its audit event together.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return adjustment;
    }

    public async Task<Gstr3bManualAdjustment> ReverseAdjustmentAsync(Guid id, string reason, CancellationToken cancellationToken = default)
    {
        GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "GSTR3B:Run");

        // An unknown id throws InvalidOperationException before any permission-independent work is
        // done.
        var adjustment = await _adjustments.GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException("Adjustment record not found.");

        // A second reversal is rejected, so the first reverser, time and reason are never
        // overwritten.
        if (adjustment.IsReversed)
        {
            throw new InvalidOperationException("Adjustment has already been reversed.");
        }

        // The lock is checked against the period stored on the loaded record, which is why the
        // record is fetched first.
        _periodLock.EnsureUnlocked(adjustment.CompanyId, adjustment.FinancialYearId, adjustment.ReturnPeriod, "Reversing a manual adjustment");

        var userName = _currentUser.Username ?? "System";
        var now = _dateTime.UtcNow;

        // Only the reversal fields change; AdjustmentAmount stays as entered and the row remains,
        // so IsReversed is what marks it as cancelled.
        adjustment.IsReversed = true;
        adjustment.ReversedBy = userName;
        adjustment.ReversedOn = now;
        adjustment.ReversalReason = reason;

        await _adjustments.UpdateAsync(adjustment, cancellationToken);

        // Reversal is audited as Delete even though the record is kept.
        var audit = new ComplianceAuditEvent
        {
            Id = Guid.NewGuid(),
            CompanyId = adjustment.CompanyId,
            FinancialYearId = adjustment.FinancialYearId,
            Action = ComplianceAuditAction.Delete,
            EntityType = nameof(Gstr3bManualAdjustment),
            EntityId = adjustment.Id,
            OccurredOn = now,
            UserName = userName,
            MachineName = Environment.MachineName,
            Reason = reason,
            DetailsJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                Action = "Reverse GSTR-3B Adjustment",
                AdjustmentId = adjustment.Id,
                TableCode = adjustment.TableCode,
                Period = adjustment.ReturnPeriod,
                Amount = adjustment.AdjustmentAmount,
                Reason = reason,
                PerformedBy = userName,
                OccurredOn = now
            }),
            CorrelationId = Guid.NewGuid().ToString()
        };
        await _auditEvents.AddAsync(audit, cancellationToken);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return adjustment;
    }

    public async Task<IReadOnlyList<Gstr3bManualAdjustment>> GetAdjustmentsAsync(Guid companyId, Guid financialYearId, string? period = null, CancellationToken cancellationToken = default)
    {
        var query = _adjustments.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId);
        // A null or empty period returns every period; otherwise ReturnPeriod must equal the given
        // string exactly.
        if (!string.IsNullOrEmpty(period))
        {
            query = query.Where(x => x.ReturnPeriod == period);
        }
        // The query runs synchronously in ToList, and the finished list is wrapped in a completed
        // task.
        return await Task.FromResult(query.OrderByDescending(x => x.OccurredOn).ToList());
    }

    public async Task<IReadOnlyList<ComplianceAuditEvent>> GetAuditTrailAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
    {
        // Returns add and reverse events alike for the company and financial year, newest first,
        // with no period filter.
        return await Task.FromResult(_auditEvents.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
            .OrderByDescending(x => x.OccurredOn)
            .ToList());
    }
}

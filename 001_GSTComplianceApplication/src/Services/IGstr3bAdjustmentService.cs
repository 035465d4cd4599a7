/*
 * Adds and reverses GSTR-3B manual adjustments and lists them by company and year, with an
 * optional period that defaults to null. It also reads the compliance audit trail for the year. An
 * adjustment needs a table code, an amount and a reason, while remarks and a supporting document
 * path are optional.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Audited GSTR-3B manual adjustments and compliance audit history.
/// Adjustments are recorded with a reason.
/// </summary>
public interface IGstr3bAdjustmentService
{
    Task<Gstr3bManualAdjustment> AddAdjustmentAsync(
        Guid companyId,
        Guid financialYearId,
        string period,
        string tableCode,
        decimal amount,
        string reason,
        string? remarks,
        string? supportingDocPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A reversal needs only the adjustment id and its own reason, and returns an adjustment
    /// record.
    /// </summary>
    Task<Gstr3bManualAdjustment> ReverseAdjustmentAsync(
        Guid id,
        string reason,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Gstr3bManualAdjustment>> GetAdjustmentsAsync(
        Guid companyId,
        Guid financialYearId,
        string? period = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ComplianceAuditEvent>> GetAuditTrailAsync(
        Guid companyId,
        Guid financialYearId,
        CancellationToken cancellationToken = default);
}

/*
 * Rows of PaymentEvidenceRow are imported for one company, financial year and return period.
 * Single evidence records are marked by id with optional remarks, and stored PaymentLedgerEvidence
 * entities are read back.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Imports and verifies payment ledger evidence.
/// </summary>
public interface IPaymentLedgerEvidenceService
{
    Task<int> ImportAsync(Guid companyId, Guid financialYearId, string returnPeriod, string evidenceType, string? sourceFilePath, IReadOnlyList<PaymentEvidenceRow> rows, CancellationToken cancellationToken = default);
    Task VerifyAsync(Guid evidenceId, string? remarks, CancellationToken cancellationToken = default);
    /// <summary>
    /// returnPeriod is nullable here, though ImportAsync requires one, so callers may leave the
    /// period unspecified.
    /// </summary>
    Task<IReadOnlyList<PaymentLedgerEvidence>> GetAsync(Guid companyId, Guid financialYearId, string? returnPeriod, CancellationToken cancellationToken = default);
}

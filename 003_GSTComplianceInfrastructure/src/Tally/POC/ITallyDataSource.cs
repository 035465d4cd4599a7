/*
 * Declares the asynchronous reads a Tally proof-of-concept data source supplies: source companies,
 * then GST registrations, transactions and ledger mappings, each keyed by identifiers from the
 * earlier lists.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Infrastructure.Tally.POC;

public interface ITallyDataSource
{
    Task<IReadOnlyList<TallySourceCompany>> GetSourceCompaniesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TallyGSTRegistration>> GetRegistrationsAsync(
        Guid sourceCompanyId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TallyPocGstTransaction>> GetTransactionsAsync(
        Guid sourceCompanyId,
        Guid registrationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike in GetTransactionsAsync, the registration filter here is nullable.
    /// </summary>
    Task<IReadOnlyList<TallyLedgerMapping>> GetLedgerMappingsAsync(
        Guid sourceCompanyId,
        Guid? registrationId,
        CancellationToken cancellationToken = default);
}

/*
 * Serves Tally source data from an in-memory synthetic scenario instead of a live connection,
 * filtering the scenario's lists by company and registration on each call. Each method checks the
 * token first and then returns an already-completed task, so nothing is awaited.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

using GSTCompliance.Domain.Entities;

public sealed class MockTallyDataSource(TallySyntheticScenario scenario) : ITallyDataSource
{
    public Task<IReadOnlyList<TallySourceCompany>> GetSourceCompaniesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns the scenario's list itself, with no filtering.
        return Task.FromResult(scenario.SourceCompanies);
    }

    public Task<IReadOnlyList<TallyGSTRegistration>> GetRegistrationsAsync(Guid sourceCompanyId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<TallyGSTRegistration>>(scenario.Registrations
            .Where(x => x.TallySourceCompanyId == sourceCompanyId)
            .ToList());
    }

    public Task<IReadOnlyList<TallyPocGstTransaction>> GetTransactionsAsync(Guid sourceCompanyId, Guid registrationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both ids must match, so a transaction of the right company but another registration is
        // left out.
        return Task.FromResult<IReadOnlyList<TallyPocGstTransaction>>(scenario.Transactions
            .Where(x => x.SourceCompanyId == sourceCompanyId && x.RegistrationId == registrationId)
            .ToList());
    }

    public Task<IReadOnlyList<TallyLedgerMapping>> GetLedgerMappingsAsync(Guid sourceCompanyId, Guid? registrationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With no registration id, all of the company's ledger mappings come back; with one, that
        // registration's mappings plus company-wide ones whose registration id is null.
        return Task.FromResult<IReadOnlyList<TallyLedgerMapping>>(scenario.LedgerMappings
            .Where(x => x.TallySourceCompanyId == sourceCompanyId && (!registrationId.HasValue || x.TallyGSTRegistrationId == registrationId || x.TallyGSTRegistrationId == null))
            .ToList());
    }
}

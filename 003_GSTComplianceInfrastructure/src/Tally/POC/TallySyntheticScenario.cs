/*
 * Bundles one synthetic data set, from TelneRex companies through Tally sources, registrations,
 * mappings and transactions, which MockTallyDataSource filters per call.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

using GSTCompliance.Domain.Entities;

public sealed record TallySyntheticScenario(
    IReadOnlyList<Company> TelneRexCompanies,
    IReadOnlyList<TallyConnectionProfile> ConnectionProfiles,
    IReadOnlyList<TallySourceCompany> SourceCompanies,
    IReadOnlyList<TallyGSTRegistration> Registrations,
    IReadOnlyList<TallySourceGSTMapping> Mappings,
    IReadOnlyList<TallyLedgerMapping> LedgerMappings,
    IReadOnlyList<TallyPocGstTransaction> Transactions);

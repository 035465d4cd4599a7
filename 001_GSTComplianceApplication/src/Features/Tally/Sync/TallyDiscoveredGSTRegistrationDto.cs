/*
 * Immutable record describing one discovered GST registration: GSTIN, state, registration name and
 * identifier.
 */
namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallyDiscoveredGSTRegistrationDto(
    string GSTIN,
    string StateCode,
    string StateName,
    string RegistrationName,
    string StableIdentifier);

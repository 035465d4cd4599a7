/*
 * Reads from a Tally host and port. It offers a connection test, company discovery, discovery of
 * GST registrations for one Tally company named by a string, and voucher fetch by request. As with
 * the sync service, every call requires a cancellation token.
 */
using GSTCompliance.Application.Features.Tally.Sync;

namespace GSTCompliance.Application.Services;

public interface ITallyGSTVoucherSource
{
    Task<TallyConnectionTestResult> TestConnectionAsync(
        string host,
        int port,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<TallyDiscoveredCompanyDto>> DiscoverCompaniesAsync(
        string host,
        int port,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<TallyDiscoveredGSTRegistrationDto>> DiscoverGSTRegistrationsAsync(
        string host,
        int port,
        string tallyCompanyName,
        CancellationToken cancellationToken);

    Task<TallyGSTVoucherFetchResult> FetchVouchersAsync(
        TallyGSTVoucherFetchRequest request,
        CancellationToken cancellationToken);
}

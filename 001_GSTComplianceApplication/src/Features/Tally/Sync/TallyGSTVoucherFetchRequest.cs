/*
 * Immutable options for fetching GST vouchers: the connection endpoint, the company and
 * registration, the date range, a cancelled-voucher switch and a timeout.
 */
namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallyGSTVoucherFetchRequest
{
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 9000;
    public string TallyCompanyName { get; init; } = string.Empty;
    public string GSTIN { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings, this one has no default, so it stays null unless set.
    /// </summary>
    public string GSTRegistrationName { get; init; }
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public bool IncludeCancelled { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(45);
}

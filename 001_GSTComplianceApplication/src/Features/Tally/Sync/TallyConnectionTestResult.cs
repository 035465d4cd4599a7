/*
 * Carries the outcome of a Tally connection test, with endpoint, protocol, timing, response size
 * and message.
 */
namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallyConnectionTestResult(
    bool Success,
    string Endpoint,
    string Protocol,
    TimeSpan Duration,
    long ResponseBytes,
    string TallyVersion,
	string Message);

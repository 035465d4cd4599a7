/*
 * Reports whether any process with "tally" in its name is running. For each endpoint in turn, it
 * also reports whether a raw TCP connect succeeds and what the client probe returns. The process
 * list is taken once, before the endpoints are checked.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace GSTCompliance.Infrastructure.Tally.POC;

public sealed class TallyPocRunner
{
    private readonly TallyPocClient _client;

    public TallyPocRunner(TallyPocClient? client = null)
    {
        _client = client ?? new TallyPocClient(null);
    }

    public async Task<TallyPocEnvironmentResult> RunEnvironmentDiagnosticsAsync(
        IEnumerable<Uri> endpoints,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var processes = FindTallyProcesses();
        var diagnostics = new List<TallyPocEndpointDiagnostic>();

        foreach (var endpoint in endpoints)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var portReachable = await IsPortReachableAsync(endpoint, timeout, cancellationToken).ConfigureAwait(false);
            // The probe runs even when the port check failed, so each endpoint gets both results.
            var response = await _client.ProbeEndpointAsync(endpoint, timeout, cancellationToken).ConfigureAwait(false);
            diagnostics.Add(new TallyPocEndpointDiagnostic(endpoint.ToString(), portReachable, response));
        }

        return new TallyPocEnvironmentResult(processes.Count > 0, processes, diagnostics);
    }

    public static IReadOnlyList<string> FindTallyProcesses()
    {
        // Matching is a case-insensitive substring test; entries are formatted "name (id)" and
        // sorted case-insensitively.
        return Process.GetProcesses()
            .Where(process => process.ProcessName.Contains(
                "tally",
                StringComparison.OrdinalIgnoreCase))
            .Select(process => $"{process.ProcessName} ({process.Id})")
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static async Task<bool> IsPortReachableAsync(
        Uri endpoint,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Ports of zero or below count as unreachable without a connect attempt.
        if (endpoint.Port <= 0)
        {
            return false;
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Either the caller's token or the elapsed timeout cancels the connect.
        timeoutSource.CancelAfter(timeout);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint.Host, endpoint.Port, timeoutSource.Token)
                .ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Any exception, including cancellation by the caller, becomes false instead of
            // propagating.
            return false;
        }
    }
}

/*
 * Probes an endpoint with one HTTP GET and reports the outcome as a connection result rather than
 * throwing. The caller's token is linked to a timeout, and the whole body is read to count its
 * bytes. Elapsed time is measured on every path, and each failure becomes a result that carries a
 * message and an error-type label.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

using System.Diagnostics;
using System.Net.Http.Headers;

public sealed class TallyPocClient
{
    private readonly HttpClient _httpClient;

    public TallyPocClient(HttpClient? httpClient = null)
    {
        // Without an injected client, a new one is created and kept for the instance's lifetime.
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<TallyPocConnectionResult> ProbeEndpointAsync(Uri endpoint, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source fires on either the caller's cancellation or the timeout, and the
        // catch filters below use the caller's own token to tell which one fired.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token).ConfigureAwait(false);
            // Reading the full body keeps the timeout in force until the last byte arrives, not
            // just until the headers do.
            var bytes = await response.Content.ReadAsByteArrayAsync(timeoutSource.Token).ConfigureAwait(false);
            stopwatch.Stop();

            // Reaching the endpoint counts as success whatever the status code, so a 500 response
            // still yields true with its status recorded.
            return new TallyPocConnectionResult(
                true,
                endpoint.ToString(),
                endpoint.Scheme.ToUpperInvariant(),
                response.StatusCode,
                stopwatch.Elapsed,
                bytes.Length,
                response.Content.Headers.ContentType?.MediaType,
                null,
                "Endpoint responded. Tally identity/version is UNVERIFIED until a verified Tally request succeeds.",
                null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            stopwatch.Stop();
            return Failed(endpoint, stopwatch.Elapsed, "Request cancelled.", "Cancelled");
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            // Any other cancellation came from CancelAfter; for example, a 2.5-second timeout
            // gives "timed out after 2.5 second(s)".
            return Failed(endpoint, stopwatch.Elapsed, $"Request timed out after {timeout.TotalSeconds:0.##} second(s).", "Timeout");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return Failed(endpoint, stopwatch.Elapsed, ex.Message, ex.GetType().Name);
        }
    }

    private static TallyPocConnectionResult Failed(Uri endpoint, TimeSpan duration, string message, string errorType) =>
        new(false, endpoint.ToString(), endpoint.Scheme.ToUpperInvariant(), null, duration, 0, null, null, message, errorType);
}

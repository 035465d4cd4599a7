/*
 * Creates, lists, updates and deletes companies through a remote JSON API, and maps the replies to
 * company DTOs. Each public method builds a relative path and hands it to SendAsync. SendAsync
 * reads the base URL from the current settings and the token from the current user on every call,
 * so changes to either apply to the next request without a new instance. A reply with a
 * non-success status becomes an InvalidOperationException, carrying the server's own message when
 * the error body has one. One static HttpClient serves every instance.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Infrastructure.Services;

/// <summary>
/// JSON REST client for the central company store at settings' CentralDataApiUrl:
/// {base}/api/companies/ (GET, POST) and {base}/api/companies/{id}/ (PUT, DELETE). The signed-in
/// user's ApiSessionToken, when set, is sent as a Bearer token.
/// </summary>
public sealed class CentralDataApiClient : ICentralDataApiClient
{
    /// <summary>
    /// Static, so every instance and request shares one client and its connections; a request that
    /// runs past 30 seconds fails with a TaskCanceledException rather than the
    /// InvalidOperationException used for error statuses.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for both
    /// request bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IApplicationSettingsService _settingsService;
    private readonly ICurrentUserService _currentUser;

    public CentralDataApiClient(IApplicationSettingsService settingsService, ICurrentUserService currentUser)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
    }

    /// <summary>
    /// A blank body, or a literal JSON null, makes SendAsync return null, which becomes an empty
    /// list here.
    /// </summary>
    public async Task<IReadOnlyList<CentralCompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
        => await SendAsync<List<CentralCompanyDto>>(HttpMethod.Get, "api/companies/", null, cancellationToken).ConfigureAwait(false) ?? [];

    /// <summary>
    /// SendAsync returns null for a blank body, so callers always get a DTO or an exception, never
    /// null.
    /// </summary>
    public async Task<CentralCompanyDto> CreateCompanyAsync(CentralCompanyRequest request, CancellationToken cancellationToken = default)
        => await SendAsync<CentralCompanyDto>(HttpMethod.Post, "api/companies/", request, cancellationToken).ConfigureAwait(false)
           ?? throw new InvalidOperationException("Central data API returned no company.");

    public async Task<CentralCompanyDto> UpdateCompanyAsync(Guid id, CentralCompanyRequest request, CancellationToken cancellationToken = default)
        => await SendAsync<CentralCompanyDto>(HttpMethod.Put, $"api/companies/{id}/", request, cancellationToken).ConfigureAwait(false)
           ?? throw new InvalidOperationException("Central data API returned no company.");

    /// <summary>
    /// The object type argument only fills the generic parameter: SendAsync returns default for
    /// DELETE without reading the body.
    /// </summary>
    public Task DeleteCompanyAsync(Guid id, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Delete, $"api/companies/{id}/", null, cancellationToken);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Trailing slashes are removed so that joining with "/" below gives exactly one slash,
        // whether or not the configured base ends in one.
        var baseUrl = _settingsService.CurrentSettings.CentralDataApiUrl?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Central data API URL is not configured.");
        }

        using var request = new HttpRequestMessage(method, $"{baseUrl}/{path}");
        if (!string.IsNullOrWhiteSpace(_currentUser.ApiSessionToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _currentUser.ApiSessionToken);
        }

        if (body is not null)
        {
            // Passing the runtime type makes the serializer write all of the request's properties,
            // not just those of the static object type.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failed reply can supply its own error
        // message.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Without a usable server message, a 404 reply gives "Central data API request failed
            // (404).".
            throw new InvalidOperationException(ReadServerMessage(content) ?? $"Central data API request failed ({(int)response.StatusCode}).");
        }

        // A success body that is not valid JSON makes Deserialize throw a JsonException to the
        // caller.
        return method == HttpMethod.Delete || string.IsNullOrWhiteSpace(content)
            ? default
            : JsonSerializer.Deserialize<T>(content, JsonOptions);
    }

    /// <summary>
    /// Takes "message", "detail" or "error" from a JSON error body; other bodies give null.
    /// </summary>
    private static string? ReadServerMessage(string content)
    {
        // An empty body or a non-JSON body, such as an HTML error page, makes Parse throw a
        // JsonException; it is caught so the caller falls back to the status-code message.
        try
        {
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The order sets priority: when a body has both "message" and "detail", "message"
                // is used.
                foreach (var name in new[] { "message", "detail", "error" })
                {
                    // A property whose value is not a string, such as an "error" object, is passed
                    // over and the next name is tried.
                    if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}

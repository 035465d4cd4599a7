using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;
using Serilog;

namespace GSTCompliance.Sync.Services;

/// <summary>
/// Downloads returns from the GST portal through <see cref="IPortalAutomationService"/> in a
/// visible browser: the user solves the captcha in that window, and an OTP, when the portal asks
/// for one, comes from <see cref="IOtpPromptService"/>. One browser session covers every period of
/// a request and is always logged out and closed at the end.
/// </summary>
public sealed class GstPortalPlaywrightProvider : IGstPortalProvider, IGstPortalAutomationProvider
{
    private readonly IPortalAutomationService _portal;
    private readonly IOtpPromptService? _otpPrompt;

    /// <summary>
    /// The OTP prompt is optional because only a user interface can supply it; without one, a
    /// session that needs an OTP ends as waiting for OTP.
    /// </summary>
    public GstPortalPlaywrightProvider(IPortalAutomationService portal, IOtpPromptService? otpPrompt = null)
    {
        _portal = portal;
        _otpPrompt = otpPrompt;
    }

    public string ProviderName => "GST Portal (Browser Automation)";

    /// <summary>
    /// The job request carries only a credential id, and this provider has no credential store,
    /// so it cannot sign in; portal jobs run through IGstPortalAutomationProvider with the
    /// decrypted credential instead.
    /// </summary>
    public Task<GstSyncDownloadResult> DownloadAsync(CreateGstSyncJobRequest request, CancellationToken cancellationToken = default)
    {
        const string message = "GST portal credentials (GSTIN, username and password) are required for portal automation; run the job through the GST portal sync service.";
        return Task.FromResult(new GstSyncDownloadResult(
            Success: false,
            RecordsDownloaded: 0,
            RawJson: null,
            Message: message,
            Errors: new[] { new GstSyncErrorDto("CredentialsRequired", message, null) }));
    }

    public async Task<GstPortalAutomationResult> DownloadAsync(
        GstPortalAutomationRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> periods;
        try
        {
            periods = ExpandPeriods(request.FromPeriod, request.ToPeriod);
        }
        catch (ArgumentException ex)
        {
            return new GstPortalAutomationResult(false, false, ex.Message, Array.Empty<GstPortalDownloadedFile>(),
                new[] { new GstSyncErrorDto("InvalidPeriod", ex.Message, $"{request.FromPeriod}-{request.ToPeriod}") });
        }

        var files = new List<GstPortalDownloadedFile>();
        var errors = new List<GstSyncErrorDto>();
        try
        {
            if (!await SignInAsync(request.Gstin, request.Username, request.Password, progress, cancellationToken))
            {
                return new GstPortalAutomationResult(false, true, "The GST portal asked for an OTP; enter it to continue the download.", files, errors);
            }

            foreach (var period in periods)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Downloading {request.ReturnType} for {period}...");
                try
                {
                    // GSTR-1 direct mode only picks up a JSON file the portal has already generated.
                    var artifact = request.DirectDownloadOnly && request.ReturnType == GstReturnType.Gstr1
                        ? await _portal.TryDownloadAvailableGstr1JsonAsync(period, cancellationToken)
                        : await _portal.DownloadReturnAsync(request.ReturnType, period, cancellationToken);
                    if (string.IsNullOrWhiteSpace(artifact))
                    {
                        errors.Add(new GstSyncErrorDto("NotReady", $"No generated GSTR-1 JSON file is available yet for {period}.", period));
                        continue;
                    }

                    var periodFiles = ReadArtifact(artifact, period);
                    files.AddRange(periodFiles);
                    progress?.Report($"Downloaded {periodFiles.Count} file(s) for {period}.");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "GST portal download failed. ReturnType={ReturnType}, Period={Period}", request.ReturnType, period);
                    errors.Add(new GstSyncErrorDto("DownloadFailed", ex.Message, $"{request.ReturnType} {period}"));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "GST portal session failed for GSTIN {Gstin}", request.Gstin);
            errors.Add(new GstSyncErrorDto("PortalSessionFailed", ex.Message, request.Gstin));
        }
        finally
        {
            await SignOutAsync(progress);
        }

        var success = errors.Count == 0 && files.Count > 0;
        var message = success
            ? $"Downloaded {files.Count} file(s) for {periods.Count} period(s)."
            : $"Downloaded {files.Count} file(s) for {periods.Count} period(s) with {errors.Count} error(s).";
        progress?.Report(message);
        return new GstPortalAutomationResult(success, false, message, files, errors);
    }

    public async Task<GstPortalConnectionTestResult> TestConnectionAsync(
        string gstin,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await SignInAsync(gstin, username, password, null, cancellationToken)
                ? new GstPortalConnectionTestResult(true, "Signed in to the GST portal.", $"GSTIN {gstin}, user {username}.")
                : new GstPortalConnectionTestResult(false, "The GST portal asked for an OTP, which was not entered.", $"GSTIN {gstin}, user {username}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new GstPortalConnectionTestResult(false, "GST portal sign-in failed.", ex.Message);
        }
        finally
        {
            await SignOutAsync(null);
        }
    }

    /// <summary>
    /// Opens a visible browser and waits for the user to finish the captcha. Returns false when
    /// the portal wants an OTP and none is available; no OTP is requested then, so none is wasted.
    /// Throws when the portal still asks for the OTP after it was entered, i.e. refused it.
    /// </summary>
    private async Task<bool> SignInAsync(string gstin, string username, string password, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("Opening the GST portal browser...");
        await _portal.InitializeBrowserAsync(headless: false, cancellationToken);
        progress?.Report("Signing in: enter the captcha in the browser window.");
        await _portal.LoginAsync(gstin, username, password, cancellationToken);
        if (!await _portal.IsOtpRequestedAsync(cancellationToken))
        {
            return true;
        }

        if (_otpPrompt is null)
        {
            return false;
        }

        progress?.Report("The GST portal asked for an OTP.");
        await _portal.RequestOtpAsync(cancellationToken);
        var otp = await _otpPrompt.RequestOtpAsync(gstin, username, cancellationToken);
        if (string.IsNullOrWhiteSpace(otp))
        {
            return false;
        }

        await _portal.VerifyOtpAsync(otp.Trim(), cancellationToken);
        if (await _portal.IsOtpRequestedAsync(cancellationToken))
        {
            throw new InvalidOperationException($"The GST portal refused the OTP {otp.Trim()}.");
        }

        return true;
    }

    /// <summary>
    /// Best effort and not cancellable, so the browser closes even after a cancelled download.
    /// </summary>
    private async Task SignOutAsync(IProgress<string>? progress)
    {
        progress?.Report("Closing the GST portal session...");
        try
        {
            await _portal.LogoutAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GST portal logout failed.");
        }

        await _portal.CloseBrowserAsync();
    }

    /// <summary>
    /// Expands an MMYYYY range into each month from <paramref name="fromPeriod"/> to
    /// <paramref name="toPeriod"/> inclusive; "022024".."042024" gives 022024, 032024, 042024.
    /// Throws ArgumentException for a period that is not MMYYYY or a range that runs backwards.
    /// </summary>
    public static IReadOnlyList<string> ExpandPeriods(string fromPeriod, string toPeriod)
    {
        var from = ParsePeriod(fromPeriod);
        var to = ParsePeriod(toPeriod);
        if (to < from)
        {
            throw new ArgumentException($"Return period range {fromPeriod}-{toPeriod} ends before it starts.");
        }

        var periods = new List<string>();
        for (var month = from; month <= to; month = month.AddMonths(1))
        {
            periods.Add(month.ToString("MMyyyy", CultureInfo.InvariantCulture));
        }

        return periods;
    }

    private static DateTime ParsePeriod(string period) =>
        DateTime.TryParseExact((period ?? string.Empty).Trim(), "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : throw new ArgumentException($"Return period '{period}' is not in MMYYYY form.");

    /// <summary>
    /// Reads the artifact JSON the automation service returns ({source, returnType, period,
    /// generatedAtUtc, downloadedFiles:[{period, fileName, path}]}) into one downloaded file per
    /// entry. Each file's RawJson is the artifact narrowed to that one entry, because the import
    /// pipeline opens the saved file from the artifact's path (GSTR-1 comes as a zip, GSTR-2B and
    /// e-invoice as Excel, so the content itself is not JSON). RecordsDownloaded counts the file;
    /// the pipeline counts the parsed records. A listed file missing on disk throws
    /// FileNotFoundException. A file's period falls back to the artifact's, then to
    /// <paramref name="fallbackPeriod"/>.
    /// </summary>
    public static IReadOnlyList<GstPortalDownloadedFile> ReadArtifact(string artifactJson, string fallbackPeriod)
    {
        var root = JsonNode.Parse(artifactJson)?.AsObject()
            ?? throw new JsonException("The portal download artifact is empty.");
        var artifactPeriod = GetString(root, "period") ?? fallbackPeriod;
        var files = new List<GstPortalDownloadedFile>();
        if (root["downloadedFiles"] is not JsonArray entries)
        {
            return files;
        }

        foreach (var entry in entries.OfType<JsonObject>())
        {
            var path = GetString(entry, "path") ?? string.Empty;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The downloaded file '{path}' was not found.", path);
            }

            var single = root.DeepClone().AsObject();
            single["downloadedFiles"] = new JsonArray(entry.DeepClone());
            files.Add(new GstPortalDownloadedFile(
                GetString(entry, "period") ?? artifactPeriod,
                GetString(entry, "fileName") ?? Path.GetFileName(path),
                single.ToJsonString(),
                1));
        }

        return files;
    }

    private static string? GetString(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}

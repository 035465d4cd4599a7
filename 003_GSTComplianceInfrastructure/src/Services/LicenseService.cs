/*
 * Keeps the desktop application's license state and enforces it. A license is activated either
 * offline, from a token signed with HMAC-SHA256, or online through a license API, and the plan
 * limits then gate module access, company and user creation, and concurrent sessions. Every status
 * passes through NormalizeStatus before it is returned or saved; that step turns trial into
 * unlicensed, applies fixed per-plan limits and marks expired, suspended or cancelled licenses
 * read-only. Settings.json decides where data lives: by default the cache is protected with DPAPI
 * under local app data, while in LocalOfficeServer mode it is an HMAC-signed envelope in the
 * database directory. _cachedStatus holds the in-memory status, and every method that changes it
 * saves it and raises LicenseStatusChanged.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Licensing.DTOs;
using GSTCompliance.Shared.Constants;

namespace GSTCompliance.Infrastructure.Services;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// SignStatic reads this variable on every call; when it is unset or blank, the built-in
    /// constant below becomes the HMAC key instead.
    /// </summary>
    private const string LicenseSecretEnvironmentVariable = "GCRS_LICENSE_SECRET";
    private const string DefaultDevelopmentSecret = "gcrs-development-license-secret-change-before-production";
    /// <summary>
    /// Sessions recorded on other machines count as active only while their last-seen time is
    /// within this window, because only sessions from this machine get a process check.
    /// </summary>
    private static readonly TimeSpan SharedSessionStaleAfter = TimeSpan.FromHours(12);
    /// <summary>
    /// DPAPI must get the same entropy bytes in Protect and Unprotect, so changing them makes
    /// existing local caches undecryptable and loading falls back to Unlicensed.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GCRS_LICENSE_CACHE_V1");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// NormalizeModules hands out a fresh copy of this single-entry list for every licensed plan,
    /// so callers never share or mutate it.
    /// </summary>
    private static readonly List<string> AllModules = ["*"];
    private readonly string _localLicenseCachePath;
    private readonly string _cloudSessionPath;
    private readonly string _localSessionDirectory;
    /// <summary>
    /// Holds the cache path that _cachedStatus was last read from or written to;
    /// GetCurrentStatusAsync compares it with the current path, so switching storage mode forces a
    /// reload.
    /// </summary>
    private string _loadedLicenseCachePath = string.Empty;
    /// <summary>
    /// Set by StartSessionAsync and cleared by EndSessionAsync, so each instance tracks at most one
    /// session file of its own.
    /// </summary>
    private string? _currentSessionFile;
    private LicenseStatusDto? _cachedStatus;

    public event EventHandler<LicenseStatusDto>? LicenseStatusChanged;

    /// <summary>
    /// Creates the local config and session folders up front; the office-mode folders are created
    /// later, when a method resolves them.
    /// </summary>
    public LicenseService()
    {
        var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSTCompliance", "Config");
        Directory.CreateDirectory(configDir);
        _localLicenseCachePath = Path.Combine(configDir, "license.cache");
        _cloudSessionPath = Path.Combine(configDir, "cloud-session.json");
        _localSessionDirectory = Path.Combine(configDir, "Sessions");
        Directory.CreateDirectory(_localSessionDirectory);
    }

    /// <summary>
    /// Reloads from disk when nothing is cached yet or when the resolved cache path differs from
    /// the one last loaded. NormalizeStatus mutates in place, so the returned object is the cached
    /// instance itself and caller edits change the cache.
    /// </summary>
    public async Task<LicenseStatusDto> GetCurrentStatusAsync(CancellationToken cancellationToken = default)
    {
        var licenseCachePath = ResolveLicenseCachePath();
        if (_cachedStatus is null || !string.Equals(_loadedLicenseCachePath, licenseCachePath, StringComparison.OrdinalIgnoreCase))
        {
            _cachedStatus = await LoadOrCreateUnlicensedAsync(cancellationToken).ConfigureAwait(false);
        }

        return NormalizeStatus(_cachedStatus);
    }

    /// <summary>
    /// Throws on a blank key or on a customer-name mismatch, and activation errors propagate the
    /// same way; in every such case nothing is saved and _cachedStatus keeps its previous value.
    /// Plan limits from the token or API are then overwritten by ApplyStandardPlanLimits for any
    /// known plan.
    /// </summary>
    public async Task<LicenseStatusDto> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
        {
            throw new InvalidOperationException("License key is required.");
        }

        // The trimmed token is parsed in offline mode and also serves as the stored LicenseKey
        // when the activation result has none.
        var licenseToken = request.LicenseKey.Trim();

        var status = string.IsNullOrWhiteSpace(request.ApiBaseUrl)
            ? ParseOfflineToken(licenseToken)
            : await ActivateWithApiAsync(request, cancellationToken).ConfigureAwait(false);

        // The check runs only when the request names a customer; it compares the trimmed request
        // name with the returned name, ignoring case.
        if (!string.IsNullOrWhiteSpace(request.CustomerName) &&
            !string.Equals(status.CustomerName, request.CustomerName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("License customer name does not match this activation.");
        }

        // A key returned by the API wins; an offline payload without a key stores the entered
        // token.
        status.LicenseKey = string.IsNullOrWhiteSpace(status.LicenseKey) ? licenseToken : status.LicenseKey;
        status.ActivatedOnUtc = DateTime.UtcNow;
        status.LastValidatedOnUtc = DateTime.UtcNow;
        status.Message = "Subscription activated successfully.";
        status.EnabledModules = NormalizeModules(status.Plan, status.EnabledModules);
        _cachedStatus = NormalizeStatus(status);
        await SaveAsync(_cachedStatus, cancellationToken).ConfigureAwait(false);
        LicenseStatusChanged?.Invoke(this, _cachedStatus);
        return _cachedStatus;
    }

    /// <summary>
    /// Uses a new HttpClient per call with a 30-second timeout and sends the trimmed name and key,
    /// a hashed device fingerprint and the machine name. Every failure, whether an HTTP error, bad
    /// JSON or a rejected result, surfaces as InvalidOperationException.
    /// </summary>
    private static async Task<LicenseStatusDto> ActivateWithApiAsync(LicenseActivationRequest request, CancellationToken cancellationToken)
    {
        // new Uri throws for anything that is not an absolute URL, so a malformed base address
        // fails before any request is sent.
        var apiBaseUrl = request.ApiBaseUrl.Trim().TrimEnd('/');
        using var client = new HttpClient
        {
            BaseAddress = new Uri(apiBaseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(30)
        };

        using var response = await client.PostAsJsonAsync(
            "/api/desktop/license/activate/",
            new
            {
                customerName = request.CustomerName.Trim(),
                licenseKey = request.LicenseKey.Trim(),
                deviceFingerprint = CreateDeviceFingerprint(),
                deviceName = Environment.MachineName
            },
            cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that a non-success reply can report the
        // server's own text, or the reason phrase when the body is blank.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var detail = string.IsNullOrWhiteSpace(responseText) ? response.ReasonPhrase : responseText.Trim();
            throw new InvalidOperationException($"License API activation failed ({(int)response.StatusCode} {response.StatusCode}): {detail}");
        }

        ApiActivationResult result;
        try
        {
            // A JSON literal null turns into a JsonException here, so both empty and malformed
            // responses end in the same wrapped error.
            result = JsonSerializer.Deserialize<ApiActivationResult>(responseText, JsonOptions)
                ?? throw new JsonException("Empty response.");
        }
        catch (JsonException jsonEx)
        {
            throw new InvalidOperationException("License API returned an invalid response: " + jsonEx.Message, jsonEx);
        }

        // HTTP success alone is not enough: the envelope must report Success and carry a status
        // with a non-blank key.
        if (!result.Success || result.Data is null || string.IsNullOrWhiteSpace(result.Data.LicenseKey))
        {
            throw new InvalidOperationException(result.Message ?? "License API activation failed.");
        }

        return result.Data;
    }

    /// <summary>
    /// No network call is made; the method re-stamps the validation time on the cached status and
    /// picks a message from its expiry state, then saves the status and raises the event.
    /// </summary>
    public async Task<LicenseStatusDto> RefreshValidationAsync(CancellationToken cancellationToken = default)
    {
        var status = await GetCurrentStatusAsync(cancellationToken).ConfigureAwait(false);
        status.LastValidatedOnUtc = DateTime.UtcNow;
        if (status.IsExpired)
        {
            status.Message = "Subscription expired. Read-only mode enabled.";
        }
        else
        {
            status.Message = "License cache validated.";
        }

        _cachedStatus = NormalizeStatus(status);
        await SaveAsync(_cachedStatus, cancellationToken).ConfigureAwait(false);
        LicenseStatusChanged?.Invoke(this, _cachedStatus);
        return _cachedStatus;
    }

    /// <summary>
    /// Overwrites the cache file for the current storage mode with a read-only Unlicensed status.
    /// </summary>
    public async Task<LicenseStatusDto> ClearLicenseAsync(CancellationToken cancellationToken = default)
    {
        _cachedStatus = CreateUnlicensed();
        await SaveAsync(_cachedStatus, cancellationToken).ConfigureAwait(false);
        LicenseStatusChanged?.Invoke(this, _cachedStatus);
        return _cachedStatus;
    }

    /// <summary>
    /// A read-only or inactive license is blocked first. A stored cloud session token then allows
    /// the session without counting local session files. Otherwise live sessions are counted; a
    /// limit of -1 means unlimited. Example: Professional allows 2, so with two live session files
    /// the third start is blocked.
    /// </summary>
    public async Task<LicenseCheckResult> StartSessionAsync(string userName, CancellationToken cancellationToken = default)
    {
        var status = await GetCurrentStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!status.IsActive || status.IsReadOnly)
        {
            return LicenseCheckResult.Blocked($"License status is {status.Status}. Application is in read-only or blocked mode.");
        }

        if (TryReadCloudSessionToken(out _))
        {
            return LicenseCheckResult.Allowed("Cloud license session is active.");
        }

        var activeSessions = CleanupAndCountActiveSessions();
        if (status.MaximumConcurrentSessions >= 0 && activeSessions >= status.MaximumConcurrentSessions)
        {
            return LicenseCheckResult.Blocked($"Active session limit reached for {status.Plan}. Allowed active user/session(s): {status.MaximumConcurrentSessions}.");
        }

        // CleanupAndCountActiveSessions later reads ProcessId, MachineName and LastSeenUtc from
        // this record; both times are the same at creation.
        var session = new
        {
            SessionId = Guid.NewGuid().ToString("N"),
            ProcessId = Environment.ProcessId,
            UserName = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName,
            MachineName = Environment.MachineName,
            LicenseId = status.LicenseId,
            StartedAtUtc = DateTime.UtcNow,
            LastSeenUtc = DateTime.UtcNow
        };

        var sessionDirectory = ResolveSessionDirectory();
        Directory.CreateDirectory(sessionDirectory);
        // A GUID file name keeps processes that share an office session folder from overwriting
        // each other's records.
        _currentSessionFile = Path.Combine(sessionDirectory, $"{session.SessionId}.session");
        var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_currentSessionFile, json, cancellationToken).ConfigureAwait(false);
        return LicenseCheckResult.Allowed("License session started.");
    }

    /// <summary>
    /// When a cloud token exists, the server end request is started but not awaited, and the local
    /// cloud-session file is deleted at once. The method always completes synchronously.
    /// </summary>
    public Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        if (TryReadCloudSessionToken(out var sessionToken))
        {
            _ = EndCloudSessionAsync(sessionToken, cancellationToken);
            TryDelete(_cloudSessionPath);
        }

        if (!string.IsNullOrWhiteSpace(_currentSessionFile) && File.Exists(_currentSessionFile))
        {
            try
            {
                File.Delete(_currentSessionFile);
            }
            catch
            {
                // Session counting is soft enough for desktop use.
            }
        }

        _currentSessionFile = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A blank token throws before anything is written. Otherwise the status is saved in the
    /// current storage mode, while cloud-session.json always goes to the local config folder. While
    /// that file holds a token, StartSessionAsync skips local session counting.
    /// </summary>
    public async Task SaveAuthenticatedCloudSessionAsync(LicenseStatusDto status, string sessionToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            throw new InvalidOperationException("Cloud session token is missing.");
        }

        _cachedStatus = NormalizeStatus(status);
        await SaveAsync(_cachedStatus, cancellationToken).ConfigureAwait(false);
        var cacheBody = JsonSerializer.Serialize(new CloudSessionCache
        {
            SessionToken = sessionToken.Trim(),
            LicenseId = _cachedStatus.LicenseId,
            CustomerId = _cachedStatus.CustomerId,
            SavedAtUtc = DateTime.UtcNow
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_cloudSessionPath, cacheBody, cancellationToken).ConfigureAwait(false);
        LicenseStatusChanged?.Invoke(this, _cachedStatus);
    }

    public LicenseCheckResult CanAccessModule(string moduleKey)
    {
        // Blocks the calling thread until the status is loaded; the async path uses
        // ConfigureAwait(false) throughout.
        var status = GetCurrentStatusAsync().GetAwaiter().GetResult();
        if (!status.IsActive || status.IsReadOnly)
        {
            return LicenseCheckResult.Blocked($"License status is {status.Status}. Module access is read-only or blocked.");
        }

        return LicenseCheckResult.Allowed("Allowed");
    }

    public LicenseCheckResult CanCreateCompany(int existingCompanyCount)
    {
        var status = GetCurrentStatusAsync().GetAwaiter().GetResult();
        // A limit of -1 means unlimited. Example: Professional allows 3, so an existing count of 2
        // is allowed and 3 is blocked; Unlicensed has 0 and always blocks. Read-only state is not
        // checked here.
        if (status.MaximumCompanies < 0 || existingCompanyCount < status.MaximumCompanies)
        {
            return LicenseCheckResult.Allowed("Allowed");
        }

        return LicenseCheckResult.Blocked($"Company limit exceeded for {status.Plan}. Allowed: {status.MaximumCompanies}.");
    }

    public LicenseCheckResult CanCreateUser(int existingUserCount)
    {
        var status = GetCurrentStatusAsync().GetAwaiter().GetResult();
        // Same rule as companies. Example: Starter allows 1 user, so a count of 0 passes and 1 is
        // blocked.
        if (status.MaximumUsers < 0 || existingUserCount < status.MaximumUsers)
            return LicenseCheckResult.Allowed("Allowed");

        return LicenseCheckResult.Blocked($"User limit exceeded for {status.Plan}. Allowed: {status.MaximumUsers}.");
    }

    /// <summary>
    /// A missing file produces a saved Unlicensed cache. Any read failure, such as a bad signature,
    /// a DPAPI failure for another Windows user or bad JSON, returns Unlicensed without saving.
    /// _loadedLicenseCachePath then keeps its old value, so the next GetCurrentStatusAsync tries
    /// the read again.
    /// </summary>
    private async Task<LicenseStatusDto> LoadOrCreateUnlicensedAsync(CancellationToken cancellationToken)
    {
        var cachePath = ResolveLicenseCachePath();
        if (!File.Exists(cachePath))
        {
            var unlicensed = CreateUnlicensed();
            await SaveAsync(unlicensed, cancellationToken);
            return unlicensed;
        }

        try
        {
            var json = IsLocalOfficeServerMode()
                ? await ReadSharedOfficeLicenseCacheAsync(cachePath, cancellationToken).ConfigureAwait(false)
                : ProtectedData.Unprotect(await File.ReadAllBytesAsync(cachePath, cancellationToken).ConfigureAwait(false), Entropy, DataProtectionScope.CurrentUser);
            // Default, case-sensitive options are used here, which match the property names that
            // SaveAsync writes with the same defaults.
            var status = JsonSerializer.Deserialize<LicenseStatusDto>(json);
            _loadedLicenseCachePath = cachePath;
            return status ?? CreateUnlicensed();
        }
        catch
        {
            return CreateUnlicensed();
        }
    }

    /// <summary>
    /// The path is resolved again at write time, so the save follows the storage mode in effect at
    /// that moment, and afterwards the path is recorded as the loaded one.
    /// </summary>
    private async Task SaveAsync(LicenseStatusDto status, CancellationToken cancellationToken)
    {
        var cachePath = ResolveLicenseCachePath();
        var directory = Path.GetDirectoryName(cachePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(status, new JsonSerializerOptions { WriteIndented = true });
        if (IsLocalOfficeServerMode())
        {
            await WriteSharedOfficeLicenseCacheAsync(cachePath, jsonBytes, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var protectedBytes = ProtectedData.Protect(jsonBytes, Entropy, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(cachePath, protectedBytes, cancellationToken).ConfigureAwait(false);
        }

        _loadedLicenseCachePath = cachePath;
    }

    private LicenseStatusDto CreateUnlicensed()
    {
        // Expiry is set to today's UTC date and every limit to zero, so a new install has no
        // usable plan until activation.
        return new LicenseStatusDto
        {
            Status = "Unlicensed",
            Plan = "Unlicensed",
            CustomerName = string.Empty,
            LicenseId = string.Empty,
            ActivatedOnUtc = DateTime.MinValue,
            LastValidatedOnUtc = DateTime.UtcNow,
            ExpiresOnUtc = DateTime.UtcNow.Date,
            MaximumUsers = 0,
            MaximumCompanies = 0,
            MaximumConcurrentSessions = 0,
            IsReadOnly = true,
            EnabledModules = [],
            Message = "License activation is required before using this software."
        };
    }

    /// <summary>
    /// Order matters: trial becomes Unlicensed first so that the plan limits then zero it, and
    /// expiry runs after the limits so it overrides status and message last. Nothing here ever
    /// clears IsReadOnly once it is set.
    /// </summary>
    private LicenseStatusDto NormalizeStatus(LicenseStatusDto status)
    {
        if (string.Equals(status.Plan, "Trial", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status.Status, "Trial", StringComparison.OrdinalIgnoreCase))
        {
            status.Status = "Unlicensed";
            status.Plan = "Unlicensed";
            status.CustomerName = string.Empty;
            status.LicenseKey = string.Empty;
            status.LicenseId = string.Empty;
            status.IsReadOnly = true;
            status.Message = "Trial mode is disabled. License activation is required before using this software.";
        }

        ApplyStandardPlanLimits(status);
        status.EnabledModules = NormalizeModules(status.Plan, status.EnabledModules);

        if (status.IsExpired)
        {
            status.Status = "Expired";
            status.IsReadOnly = true;
            status.Message = "Subscription expired. Read-only mode enabled.";
        }

        if (string.Equals(status.Status, "Suspended", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            status.IsReadOnly = true;
        }

        return status;
    }

    private static void ApplyStandardPlanLimits(LicenseStatusDto status)
    {
        // The plan is matched after trimming and upper-casing, so "ca firm " matches CA FIRM. An
        // unknown plan keeps whatever limits the token or API supplied.
        switch (status.Plan.Trim().ToUpperInvariant())
        {
            case "UNLICENSED":
                status.MaximumUsers = 0;
                status.MaximumCompanies = 0;
                status.MaximumConcurrentSessions = 0;
                status.IsReadOnly = true;
                break;
            case "STARTER":
                status.MaximumUsers = 1;
                status.MaximumCompanies = 1;
                status.MaximumConcurrentSessions = 1;
                break;
            case "PROFESSIONAL":
                status.MaximumUsers = 2;
                status.MaximumCompanies = 3;
                status.MaximumConcurrentSessions = 2;
                break;
            case "ENTERPRISE":
                status.MaximumUsers = -1;
                status.MaximumCompanies = -1;
                status.MaximumConcurrentSessions = -1;
                break;
            case "CA FIRM":
                status.MaximumUsers = 25;
                status.MaximumCompanies = 100;
                status.MaximumConcurrentSessions = 25;
                break;
        }
    }

    /// <summary>
    /// Prunes the session folder while counting. A record without an integer ProcessId is deleted.
    /// A record from this machine counts only if its process still runs. A record from another
    /// machine counts while it is at most 12 hours old; for example, one last seen 13 hours ago is
    /// deleted. Unreadable records are deleted too.
    /// </summary>
    private int CleanupAndCountActiveSessions()
    {
        var sessionDirectory = ResolveSessionDirectory();
        Directory.CreateDirectory(sessionDirectory);
        var activeCount = 0;
        foreach (var file in Directory.GetFiles(sessionDirectory, "*.session"))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var machineName = ReadString(document.RootElement, "MachineName");
                // Falls back to the start time, then to MinValue; MinValue makes the age far
                // exceed the window, so a remote record without dates is deleted.
                var lastSeen = ReadDateTime(document.RootElement, "LastSeenUtc") ?? ReadDateTime(document.RootElement, "StartedAtUtc") ?? DateTime.MinValue;
                if (!document.RootElement.TryGetProperty("ProcessId", out var processIdElement) || !processIdElement.TryGetInt32(out var processId))
                {
                    File.Delete(file);
                    continue;
                }

                if (string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    if (IsProcessRunning(processId))
                    {
                        activeCount++;
                    }
                    else
                    {
                        File.Delete(file);
                    }
                }
                else if (DateTime.UtcNow - lastSeen <= SharedSessionStaleAfter)
                {
                    activeCount++;
                }
                else
                {
                    File.Delete(file);
                }
            }
            catch
            {
                TryDelete(file);
            }
        }

        return activeCount;
    }

    /// <summary>
    /// Settings.json is read again on every call, so a mode change takes effect without restarting.
    /// </summary>
    private string ResolveLicenseCachePath()
    {
        if (IsLocalOfficeServerMode())
        {
            return Path.Combine(DatabaseConstants.GetDatabaseDirectory(), "license.office.cache");
        }

        return _localLicenseCachePath;
    }

    private string ResolveSessionDirectory()
    {
        if (IsLocalOfficeServerMode())
        {
            return Path.Combine(DatabaseConstants.GetDatabaseDirectory(), "Sessions");
        }

        return _localSessionDirectory;
    }

    /// <summary>
    /// A missing file, invalid JSON, a missing property or a non-string value all fall back to
    /// local mode.
    /// </summary>
    private static bool IsLocalOfficeServerMode()
    {
        try
        {
            var configFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GSTCompliance",
                "Config",
                "settings.json");
            if (!File.Exists(configFile))
            {
                return false;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(configFile));
            return document.RootElement.TryGetProperty("DataStorageMode", out var modeElement) &&
                   string.Equals(modeElement.GetString(), "LocalOfficeServer", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The signature must be the Base64Url HMAC of the Base64 payload string, computed with the
    /// same secret. Every machine sharing the folder therefore needs the same GCRS_LICENSE_SECRET
    /// value. FixedTimeEquals returns false when the lengths differ, and the decoded JSON bytes are
    /// returned for deserialization.
    /// </summary>
    private static async Task<byte[]> ReadSharedOfficeLicenseCacheAsync(string cachePath, CancellationToken cancellationToken)
    {
        var json = await File.ReadAllTextAsync(cachePath, cancellationToken).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<SharedLicenseCacheEnvelope>(json, JsonOptions)
            ?? throw new InvalidOperationException("Shared office license cache is invalid.");
        if (string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            throw new InvalidOperationException("Shared office license cache is incomplete.");
        }

        var expectedSignature = SignStatic(envelope.Payload);
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(envelope.Signature),
                Encoding.UTF8.GetBytes(expectedSignature)))
        {
            throw new InvalidOperationException("Shared office license cache signature is invalid.");
        }

        return Convert.FromBase64String(envelope.Payload);
    }

    private static async Task WriteSharedOfficeLicenseCacheAsync(string cachePath, byte[] jsonBytes, CancellationToken cancellationToken)
    {
        // The payload uses standard Base64, and the signature is computed over that exact string.
        var payload = Convert.ToBase64String(jsonBytes);
        var envelope = JsonSerializer.Serialize(new SharedLicenseCacheEnvelope
        {
            Payload = payload,
            Signature = SignStatic(payload),
            SavedAtUtc = DateTime.UtcNow
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(cachePath, envelope, cancellationToken).ConfigureAwait(false);
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        // Returns an empty string for a missing or null property; GetString throws on non-string
        // kinds, and the caller's catch handles that.
        return element.TryGetProperty(propertyName, out var value) ? value.GetString() ?? string.Empty : string.Empty;
    }

    private static DateTime? ReadDateTime(JsonElement element, string propertyName)
    {
        // Returns null for a missing or non-string property and for text that DateTime.TryParse
        // rejects.
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            !DateTime.TryParse(value.GetString(), out var dateTime))
        {
            return null;
        }

        return dateTime;
    }

    private static bool IsProcessRunning(int processId)
    {
        try
        {
            // GetProcessById throws when no process has that id or it cannot be queried, and
            // either case counts as not running.
            return !System.Diagnostics.Process.GetProcessById(processId).HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// Unlicensed gets an empty list; every other plan gets a new copy of the wildcard list.
    /// </summary>
    private static List<string> NormalizeModules(string plan, IEnumerable<string>? modules)
    {
        if (string.Equals(plan, "Unlicensed", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        return AllModules.ToList();
    }

    /// <summary>
    /// The token format is Base64Url(JSON payload), then '.', then Base64Url(HMAC of the encoded
    /// payload). Splitting with a limit of 2 keeps any further dots in the signature part, which
    /// then fails the check. Example: a token without a dot gives one part and throws.
    /// </summary>
    private LicenseStatusDto ParseOfflineToken(string token)
    {
        var parts = token.Split('.', 2);
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("Offline license token must be in payload.signature format.");
        }

        // The signature is checked before the payload is decoded, so unsigned input is never
        // parsed.
        var expectedSignature = Sign(parts[0]);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]), Encoding.UTF8.GetBytes(expectedSignature)))
        {
            throw new InvalidOperationException("Invalid license signature.");
        }

        // A malformed payload throws FormatException or JsonException here, and that exception is
        // not wrapped.
        var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
        var status = JsonSerializer.Deserialize<LicenseStatusDto>(payloadJson) ?? throw new InvalidOperationException("Invalid license payload.");
        if (string.IsNullOrWhiteSpace(status.Status))
        {
            status.Status = "Active";
        }

        return status;
    }

    private string Sign(string encodedPayload)
    {
        return SignStatic(encodedPayload);
    }

    /// <summary>
    /// Returns Base64Url without padding. Example: the 32-byte HMAC-SHA256 hash becomes 44 Base64
    /// characters with one '=', so the result is 43 characters long.
    /// </summary>
    private static string SignStatic(string encodedPayload)
    {
        var secret = Environment.GetEnvironmentVariable(LicenseSecretEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(secret))
        {
            secret = DefaultDevelopmentSecret;
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(encodedPayload)));
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Uses the URL-safe alphabet and drops padding, so the token can be pasted or used in
        // URLs.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding. Example: for a length of 43, 43 % 4 = 3, so (4 - 3) % 4 = 1 '=' is
        // added to reach 44; for a length of 44 nothing is added.
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(normalized);
    }


    private static string CreateDeviceFingerprint()
    {
        // A SHA-256 hash of machine, user and OS version string, written as 64 uppercase hex
        // characters; it changes if any of these three changes.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Never throws; returns false for a missing file, an unreadable file or a blank token.
    /// </summary>
    private bool TryReadCloudSessionToken(out string sessionToken)
    {
        sessionToken = string.Empty;
        try
        {
            if (!File.Exists(_cloudSessionPath))
            {
                return false;
            }

            var cache = JsonSerializer.Deserialize<CloudSessionCache>(File.ReadAllText(_cloudSessionPath), JsonOptions);
            sessionToken = cache?.SessionToken ?? string.Empty;
            return !string.IsNullOrWhiteSpace(sessionToken);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the same settings.json as IsLocalOfficeServerMode and returns an empty string on any
    /// failure or for a non-string value.
    /// </summary>
    private static string ReadLicenseApiBaseUrl()
    {
        try
        {
            var configFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GSTCompliance",
                "Config",
                "settings.json");
            if (!File.Exists(configFile))
            {
                return string.Empty;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(configFile));
            return document.RootElement.TryGetProperty("LicenseApiBaseUrl", out var value)
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Skips the request when no API URL is configured. Client construction sits inside the try, so
    /// a bad URL, a timeout after 10 seconds or a network error is swallowed, and the response
    /// status is never checked.
    /// </summary>
    private static async Task EndCloudSessionAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var baseUrl = ReadLicenseApiBaseUrl().Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }

        try
        {
            using var client = new HttpClient
            {
                BaseAddress = new Uri(baseUrl, UriKind.Absolute),
                Timeout = TimeSpan.FromSeconds(10)
            };
            await client.PostAsJsonAsync(
                "/api/desktop/auth/sessions/end/",
                new { sessionToken },
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Local cloud-session record is removed even if device confirmation is unavailable.
        }
    }

    /// <summary>
    /// Matches the API's JSON envelope of success flag, data and message, which is read with
    /// case-insensitive names.
    /// </summary>
    private sealed class ApiActivationResult
    {
        public bool Success { get; set; }

        public LicenseStatusDto? Data { get; set; }

        public string? Message { get; set; }
    }

    /// <summary>
    /// Written with default PascalCase names and read back with case-insensitive options, so both
    /// sides agree.
    /// </summary>
    private sealed class CloudSessionCache
    {
        public string SessionToken { get; set; } = string.Empty;

        public string LicenseId { get; set; } = string.Empty;

        public Guid? CustomerId { get; set; }

        public DateTime SavedAtUtc { get; set; }
    }

    /// <summary>
    /// SavedAtUtc is written for reference only; reading checks only Payload and Signature.
    /// </summary>
    private sealed class SharedLicenseCacheEnvelope
    {
        public string Payload { get; set; } = string.Empty;

        public string Signature { get; set; } = string.Empty;

        public DateTime SavedAtUtc { get; set; }
    }
}

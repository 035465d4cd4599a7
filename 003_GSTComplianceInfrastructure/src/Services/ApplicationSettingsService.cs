using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Shared.Constants;
using GSTCompliance.Shared.Models;

namespace GSTCompliance.Infrastructure.Services;

/// <summary>
/// Keeps AppSettings in LocalApplicationData/GSTCompliance/Config/settings.json. The file is
/// written with the System.Text.Json defaults (PascalCase names, string values for the string
/// properties) because DatabaseConstants, LicenseService and UserManagementService read
/// DataStorageMode, DatabasePath and LicenseApiBaseUrl from it directly, case-sensitively.
/// </summary>
public sealed class ApplicationSettingsService : IApplicationSettingsService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly object _sync = new();
    private readonly string _settingsPath;
    private AppSettings? _settings;

    public ApplicationSettingsService()
    {
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppConstants.AppRootFolderName,
            AppConstants.Folders.Config,
            "settings.json");
    }

    /// <summary>
    /// Loads the file synchronously on first access when LoadSettingsAsync has not run yet.
    /// </summary>
    public AppSettings CurrentSettings
    {
        get
        {
            lock (_sync)
            {
                return _settings ??= Parse(File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : null);
            }
        }
    }

    /// <summary>
    /// A missing file gives the defaults and is not created; only SaveSettingsAsync writes it.
    /// </summary>
    public async Task LoadSettingsAsync()
    {
        var json = File.Exists(_settingsPath)
            ? await File.ReadAllTextAsync(_settingsPath).ConfigureAwait(false)
            : null;
        var settings = Parse(json);
        lock (_sync)
        {
            _settings = settings;
        }
    }

    public async Task SaveSettingsAsync(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var json = JsonSerializer.Serialize(settings, WriteOptions);
        await File.WriteAllTextAsync(_settingsPath, json).ConfigureAwait(false);
        lock (_sync)
        {
            _settings = settings;
        }
    }

    /// <summary>
    /// Blank, "null" or malformed content gives the defaults, as the direct readers of the file
    /// also treat an unreadable file as absent. Properties missing from the file keep their
    /// defaults.
    /// </summary>
    private static AppSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AppSettings();
        }

        try
        {
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }
}

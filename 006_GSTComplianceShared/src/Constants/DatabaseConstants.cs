// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// Purpose: Database constants and paths
// =====================================================

using System;
using System.IO;
using System.Linq;

namespace GSTCompliance.Shared.Constants;

/// <summary>
/// Database-related constants and configuration
/// </summary>
public static class DatabaseConstants
{
    /// <summary>
    /// File name added to a configured folder when the DatabasePath setting does not end in ".db".
    /// </summary>
    public const string DatabaseFileName = "GSTCompliance.db";
    /// <summary>
    /// Used in office-server mode when DatabasePath is empty, and as the local replacement for a
    /// UNC path to this machine's share.
    /// </summary>
    public const string DefaultOfficeServerDataDirectory = @"C:\GSTComplianceData";
    /// <summary>
    /// Share name that ResolveLocalOfficePath matches, ignoring case, as the second part of a UNC
    /// path.
    /// </summary>
    public const string DefaultOfficeServerShareName = "GSTComplianceData";

    /// <summary>
    /// Get database directory path (LocalApplicationData unless configured)
    /// </summary>
    public static string GetDatabaseDirectory()
    {
        // A configured directory exists only in LocalOfficeServer mode; in any other mode the
        // per-user LocalApplicationData folder is used.
        var configuredDirectory = GetConfiguredDatabaseDirectory();
        if (!string.IsNullOrWhiteSpace(configuredDirectory))
        {
            return configuredDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppConstants.AppRootFolderName,
            AppConstants.Folders.Database);
    }

    /// <summary>
    /// Get full database file path
    /// </summary>
    public static string GetDatabasePath()
    {
        var configuredPath = GetConfiguredDatabasePath();
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath;
        }

        return Path.Combine(GetDatabaseDirectory(), DatabaseFileName);
    }

    /// <summary>
    /// Get connection string for database
    /// </summary>
    public static string GetConnectionString()
    {
        // This call can create the database directory and a key file, and it rethrows any key
        // error, so building a connection string can fail.
        var password = GetDatabasePassword();
        return $"Data Source={GetDatabasePath()};Password={password}";
    }

    /// <summary>
    /// Stays null until the first successful lookup; after that every call returns the
    /// same value for the life of the process.
    /// </summary>
    private static string _cachedPassword = null!;

    /// <summary>
    /// Retrieves or generates the database encryption key.
    /// Stores the key in the database directory.
    /// </summary>
    public static string GetDatabasePassword()
    {
        // The cache is checked before the mode, so once a key is cached, a later change to
        // DataStorageMode does not switch keys in this process.
        if (_cachedPassword is not null)
            return _cachedPassword;

        // Office-server mode uses a separate plain-text key file, so every client that opens the
        // same data directory gets the same key.
        if (IsLocalOfficeServerMode())
        {
            return GetSharedOfficeDatabasePassword();
        }

        var dbDir = GetDatabaseDirectory();
        if (!Directory.Exists(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }

        var keyPath = Path.Combine(dbDir, "db.key");
        try
        {
            if (File.Exists(keyPath))
            {
                // DPAPI with CurrentUser scope: only the Windows account that wrote db.key can
                // unprotect it, and any other account throws here.
                byte[] protectedData = File.ReadAllBytes(keyPath);
                byte[] unprotectedData = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedData, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                _cachedPassword = System.Text.Encoding.UTF8.GetString(unprotectedData);
            }
            else
            {
                // Generate highly secure key
                string newKey = $"{Guid.NewGuid():N}{Guid.NewGuid():N}";
                byte[] dataToProtect = System.Text.Encoding.UTF8.GetBytes(newKey);
                byte[] protectedData = System.Security.Cryptography.ProtectedData.Protect(
                    dataToProtect, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The key is cached only after the file is written; if the write fails, the catch
                // clears the cache and nothing is kept.
                File.WriteAllBytes(keyPath, protectedData);
                _cachedPassword = newKey;
            }
        }
        catch
        {
            // Protected data unavailable (e.g. OS not supported or permissions fail); the error is
            // passed to the caller and nothing is cached, so a later call tries again.
            _cachedPassword = null!;
            throw;
        }

        return _cachedPassword;
    }

    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes; changing this value makes every
    /// existing db.key unreadable.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("DB_KEY_ENTROPY_PLACEHOLDER");

    private static string GetSharedOfficeDatabasePassword()
    {
        var dbDir = GetDatabaseDirectory();
        if (!Directory.Exists(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }

        var keyPath = Path.Combine(dbDir, "db.office.key");
        try
        {
            if (File.Exists(keyPath))
            {
                // The key text is trimmed; a file that is empty or whitespace falls through and is
                // overwritten with a new key.
                var sharedKey = File.ReadAllText(keyPath).Trim();
                if (!string.IsNullOrWhiteSpace(sharedKey))
                {
                    _cachedPassword = sharedKey;
                    return _cachedPassword;
                }
            }

            // Two GUIDs in "N" format give 32 hex digits each, so the key is 64 characters with no
            // dashes.
            _cachedPassword = $"{Guid.NewGuid():N}{Guid.NewGuid():N}";
            File.WriteAllText(keyPath, _cachedPassword);
            return _cachedPassword;
        }
        catch
        {
            // A key that was not read or saved is not kept, so a later call tries the share again.
            _cachedPassword = null!;
            throw;
        }
    }

    /// <summary>
    /// settings.json is read again on every call; mode and path are not cached, so edits to the
    /// file take effect on the next lookup.
    /// </summary>
    private static bool IsLocalOfficeServerMode()
    {
        return string.Equals(
            ReadSettingsValue("DataStorageMode"),
            "LocalOfficeServer",
            StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetConfiguredDatabasePath()
    {
        if (!IsLocalOfficeServerMode())
        {
            return null;
        }

        var configuredPath = ReadSettingsValue("DatabasePath");
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            // With an empty DatabasePath this gives C:\GSTComplianceData\GSTCompliance.db.
            return Path.Combine(DefaultOfficeServerDataDirectory, DatabaseFileName);
        }

        // A configured value without a .db extension is treated as a folder; for example, D:\Data
        // becomes D:\Data\GSTCompliance.db.
        configuredPath = ResolveLocalOfficePath(Environment.ExpandEnvironmentVariables(configuredPath.Trim()));
        if (!Path.GetExtension(configuredPath).Equals(".db", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(configuredPath, DatabaseFileName);
        }

        return configuredPath;
    }

    private static string ResolveLocalOfficePath(string configuredPath)
    {
        // Only UNC paths are rewritten; drive and relative paths pass through unchanged.
        if (!configuredPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return configuredPath;
        }

        // Example: \\MYPC\GSTComplianceData\Sub on a machine named MYPC splits into [MYPC,
        // GSTComplianceData, Sub], which maps to C:\GSTComplianceData\Sub, so the server opens its
        // own folder directly instead of going through its share.
        var parts = configuredPath.TrimStart('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);

        // A value of just backslashes leaves no parts and is returned unchanged.
        if (parts.Length == 0)
        {
            return configuredPath;
        }

        var host = parts[0];
        var isLocalHost =
            string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);

        if (!isLocalHost || parts.Length < 2 ||
            !string.Equals(parts[1], DefaultOfficeServerShareName, StringComparison.OrdinalIgnoreCase))
        {
            return configuredPath;
        }

        // A path that names only the host and the share maps to the default data directory itself.
        if (parts.Length == 2)
        {
            return DefaultOfficeServerDataDirectory;
        }

        return Path.Combine(
            new[] { DefaultOfficeServerDataDirectory }
                .Concat(parts.Skip(2))
                .ToArray());
    }

    private static string? GetConfiguredDatabaseDirectory()
    {
        var configuredDatabasePath = GetConfiguredDatabasePath();
        if (!string.IsNullOrWhiteSpace(configuredDatabasePath))
        {
            // The folder is taken from the full database path, so the key files are stored next to
            // the configured database.
            return Path.GetDirectoryName(configuredDatabasePath);
        }

        return null;
    }

    /// <summary>
    /// Any failure returns null, so the mode falls back to the per-user database: a missing file,
    /// invalid JSON, or a non-string value, since GetString throws for numbers and objects.
    /// </summary>
    private static string? ReadSettingsValue(string propertyName)
    {
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppConstants.AppRootFolderName,
                AppConstants.Folders.Config,
                "settings.json");

            if (!File.Exists(settingsPath))
            {
                return null;
            }

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsPath));
            return document.RootElement.TryGetProperty(propertyName, out var value)
                ? value.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}

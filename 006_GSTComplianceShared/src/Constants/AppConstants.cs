// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// =====================================================

namespace GSTCompliance.Shared.Constants;

/// <summary>
/// Application-wide constants and metadata
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// These are compile-time constants, so every assembly that references them has the value built
    /// in; changing one means rebuilding those assemblies too.
    /// </summary>
    public const string ApplicationName = "GST Compliance & Reconciliation System";
    public const string ApplicationShortName = "GCRS";
    public const string ApplicationVersion = "1.0.13";
    public const string Publisher = "TelneRex";
    public const string WebsiteUrl = "https://telnerex.example";
    /// <summary>
    /// Defined as WebsiteUrl, so changing the website constant also moves the default license API
    /// address.
    /// </summary>
    public const string DefaultLicenseApiBaseUrl = WebsiteUrl;
    public const string DefaultUpdateManifestUrl = "https://telnerex.example/downloads/update.json";

    // Application Data Root
    public const string AppRootFolderName = "GSTCompliance";

    /// <summary>
    /// Subfolder names under AppRootFolderName; DatabaseConstants combines Database and Config with
    /// LocalApplicationData to find the default database folder and settings.json.
    /// </summary>
    public static class Folders
    {
        public const string Database = "Database";
        public const string Logs = "Logs";
        public const string Reports = "Reports";
        public const string Templates = "Templates";
        public const string Backups = "Backups";
        public const string Cache = "Cache";
        public const string Config = "Config";
        public const string Updates = "Updates";
        public const string Documents = "Documents";
    }
}

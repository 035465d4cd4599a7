// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// Exposes: AppSettings
// =====================================================

using System;

namespace GSTCompliance.Shared.Models;

/// <summary>
/// Application-level settings
/// </summary>
public class AppSettings
{
    /// <summary>
    /// These have no initializer, so they stay null until a value is stored.
    /// </summary>
    public Guid? LastSelectedCompanyId { get; set; }
    public Guid? LastSelectedFinancialYearId { get; set; }

    public string Theme { get; set; } = "Dark";
    public string DatabasePath { get; set; } = string.Empty;
    /// <summary>
    /// DatabaseConstants reads these two property names straight from settings.json. Only
    /// "LocalOfficeServer", in any case, moves the database out of the per-user folder, and
    /// DatabasePath is ignored in every other mode.
    /// </summary>
    public string DataStorageMode { get; set; } = "Local";
    /// <summary>
    /// This holds the same text as AppConstants.DefaultLicenseApiBaseUrl but is not linked to it,
    /// so editing one leaves the other unchanged.
    /// </summary>
    public string LicenseApiBaseUrl { get; set; } = "https://telnerex.example";
    public string CentralDataApiUrl { get; set; } = string.Empty;
    public bool EnableAutoBackup { get; set; } = true;
    public int BackupIntervalDays { get; set; } = 7;
    public bool IsSidebarExpanded { get; set; } = true;
    public bool HasCompletedStartupWalkthrough { get; set; } = false;

    // Window state
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 850;
    public string WindowState { get; set; } = "Maximized";

    // Update preferences
    public bool EnableUpdateChecks { get; set; } = true;
    /// <summary>
    /// This is a separate copy of AppConstants.DefaultUpdateManifestUrl; the two must be changed
    /// together to stay in step.
    /// </summary>
    public string UpdateManifestUrl { get; set; } = "https://telnerex.example/downloads/update.json";

    // Startup walkthrough preference
    public bool ShowStartupWalkthroughOnLaunch { get; set; } = true;
}

/*
 * Holds the data shapes for checking and fetching application updates. A manifest describes one
 * release. The check result compares the current and latest versions and may carry that manifest.
 * The download result reports where the installer was saved, its size and whether its hash
 * matched. Strings default to empty and the notes list to a new list, so readers never meet null
 * there.
 */
namespace GSTCompliance.Application.Features.Updates.DTOs;

public sealed class UpdateManifestDto
{
    public string Version { get; set; } = string.Empty;
    public string ReleaseDate { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public bool IsMandatory { get; set; }
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public List<string> ReleaseNotes { get; set; } = new();
}

public sealed class UpdateCheckResultDto
{
    public bool IsUpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public UpdateManifestDto? Manifest { get; set; }
}

public sealed class UpdateDownloadResultDto
{
    public string InstallerPath { get; set; } = string.Empty;
    public long BytesDownloaded { get; set; }
    public bool HashVerified { get; set; }
}

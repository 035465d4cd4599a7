/*
 * Update contract: a check yields an UpdateCheckResultDto, a download takes a manifest, an
 * optional double progress reporter and cancellation, and launching takes an installer path.
 */
using GSTCompliance.Application.Features.Updates.DTOs;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IApplicationUpdateService
{
    Task<UpdateCheckResultDto> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<UpdateDownloadResultDto> DownloadUpdateAsync(
        UpdateManifestDto manifest,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
    void LaunchInstaller(string installerPath);
}

/*
 * Runs a GST portal download for a request, with optional text progress. It also tests a login
 * from a GSTIN, username and password.
 */
using GSTCompliance.Application.Features.GstSync.DTOs;

namespace GSTCompliance.Application.Services;

public interface IGstPortalAutomationProvider
{
    Task<GstPortalAutomationResult> DownloadAsync(
        GstPortalAutomationRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<GstPortalConnectionTestResult> TestConnectionAsync(
        string gstin,
        string username,
        string password,
        CancellationToken cancellationToken = default);
}

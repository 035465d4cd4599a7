/*
 * Drives a browser session against a portal through async steps that take no session handle.
 * Because of this, browser state lives inside the implementation between calls, and callers must
 * run the steps in order: initialize, log in, handle the OTP, download, then log out and close.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IPortalAutomationService
{
    Task InitializeBrowserAsync(bool headless, CancellationToken cancellationToken = default);
    Task LoginAsync(string gstin, string username, string password, CancellationToken cancellationToken = default);
    Task RequestOtpAsync(CancellationToken cancellationToken = default);
    Task<bool> IsOtpRequestedAsync(CancellationToken cancellationToken = default);
    Task VerifyOtpAsync(string otp, CancellationToken cancellationToken = default);
    Task<string> DownloadReturnAsync(GstReturnType returnType, string period, CancellationToken cancellationToken = default);
    /// <summary>
    /// GSTR-1 JSON has a separate request call plus two download calls. All three take the same
    /// period string, and both downloads return a string.
    /// </summary>
    Task RequestGstr1JsonGenerationAsync(string period, CancellationToken cancellationToken = default);
    Task<string> TryDownloadAvailableGstr1JsonAsync(string period, CancellationToken cancellationToken = default);
    Task<string> DownloadGeneratedGstr1JsonAsync(string period, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// CloseBrowserAsync is the only member that takes no cancellation token.
    /// </summary>
    Task CloseBrowserAsync();
}

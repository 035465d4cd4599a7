/*
 * Declares one call that asks for an OTP for a given GSTIN and username and returns it as a
 * string.
 */
namespace GSTCompliance.Application.Services;

public interface IOtpPromptService
{
    Task<string> RequestOtpAsync(string gstin, string username, CancellationToken cancellationToken = default);
}

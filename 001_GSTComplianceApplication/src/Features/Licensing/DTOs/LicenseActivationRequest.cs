/*
 * Holds the text inputs for license activation; each defaults to an empty string rather than null.
 */
namespace GSTCompliance.Application.Features.Licensing.DTOs;

public sealed class LicenseActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = string.Empty;
}

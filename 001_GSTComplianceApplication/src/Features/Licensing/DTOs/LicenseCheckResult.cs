/*
 * Reports whether a license check lets an action proceed, with a message; the two factory methods
 * build the allowed and blocked forms.
 */
namespace GSTCompliance.Application.Features.Licensing.DTOs;

public sealed class LicenseCheckResult
{
    public bool IsAllowed { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The message defaults to "Allowed" when none is passed.
    /// </summary>
    public static LicenseCheckResult Allowed(string message = "Allowed")
    {
        return new LicenseCheckResult
        {
            IsAllowed = true,
            Message = message
        };
    }

    public static LicenseCheckResult Blocked(string message)
    {
        return new LicenseCheckResult
        {
            IsAllowed = false,
            Message = message
        };
    }
}

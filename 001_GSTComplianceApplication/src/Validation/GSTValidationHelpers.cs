using System.Text.RegularExpressions;
using GSTCompliance.Shared.Helpers;

namespace GSTCompliance.Application.Validation;

/// <summary>
/// Format checks for GST identifiers. Input is trimmed and upper-cased before checking, so padded
/// or lower-case values can pass.
/// </summary>
public static partial class GSTValidationHelpers
{
    /// <summary>
    /// Checks pattern, state code (01-38) and the mod-36 check character through GstinValidator.
    /// </summary>
    public static bool IsValidGstinFormat(string? gstin) => GstinValidator.IsValid(gstin);

    /// <summary>
    /// A PAN is five letters, four digits and one letter, for example "ABCDE1234F".
    /// </summary>
    public static bool IsValidPanFormat(string? pan)
    {
        if (string.IsNullOrWhiteSpace(pan))
        {
            return false;
        }

        return PanRegex().IsMatch(pan.Trim().ToUpperInvariant());
    }

    [GeneratedRegex("^[A-Z]{5}[0-9]{4}[A-Z]$")]
    private static partial Regex PanRegex();
}

// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// =====================================================

using System.Text.RegularExpressions;

namespace GSTCompliance.Shared.Helpers;

/// <summary>
/// Validates GSTIN (Goods and Services Tax Identification Number)
/// </summary>
public static partial class GstinValidator
{

    // GSTIN format: 15 characters
    // 2 digits (state code) + 5 alphabetic + 4 numeric + 1 alphabetic + 1 alphanumeric (entity number) + 'Z' + 1 alphanumeric (checksum)
    private const string GstinPattern = "^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z]{1}[1-9A-Z]{1}Z[0-9A-Z]{1}$";
    /// <summary>
    /// The index in this string is each character's value in the mod-36 checksum.
    /// </summary>
    private const string ChecksumChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    [GeneratedRegex(GstinPattern)]
    private static partial Regex GstinRegex();

    /// <summary>
    /// Validates a GSTIN number
    /// </summary>
    public static bool IsValid(string? gstin)
    {
        // Input is trimmed and upper-cased here, so lower-case or padded input can still be valid.
        if (string.IsNullOrWhiteSpace(gstin))
            return false;

        // Trim and check length
        gstin = gstin.Trim().ToUpperInvariant();

        if (gstin.Length != 15)
            return false;

        // Validate pattern
        if (!GstinRegex().IsMatch(gstin))
            return false;

        // Validate state code (valid states: 01-38)
        if (!IsValidStateCode(gstin[..2]))
            return false;

        // Checksum validation
        return ValidateChecksum(gstin);
    }

    /// <summary>
    /// Extracts state code from GSTIN
    /// </summary>
    public static string? ExtractStateCode(string? gstin)
    {
        // This does not trim or validate, unlike IsValid, so it should be called on an already
        // validated GSTIN.
        if (string.IsNullOrWhiteSpace(gstin) || gstin.Length != 15)
            return null;

        return gstin[..2];
    }

    /// <summary>
    /// Validates the checksum of GSTIN
    /// </summary>
    private static bool ValidateChecksum(string gstin)
    {
        // Odd positions (index 1, 3, ...) are doubled. Each product is folded as quotient plus
        // remainder by 36, so 20×2 = 40 adds 1 + 4 = 5.
        var sum = 0;

        for (int i = 0; i < 14; i++)
        {
            var charValue = ChecksumChars.IndexOf(gstin[i]);
            if (charValue < 0)
                return false;

            var multiplier = (i % 2 == 0) ? 1 : 2;
            var product = charValue * multiplier;

            sum += (product / ChecksumChars.Length) + (product % ChecksumChars.Length);
        }

        var remainder = sum % ChecksumChars.Length;
        // The check character makes the total a multiple of 36. A remainder of 0 maps to '0'
        // because of the outer modulo.
        var expectedCheckChar = ChecksumChars[(ChecksumChars.Length - remainder) % ChecksumChars.Length];

        return gstin[14] == expectedCheckChar;
    }

    /// <summary>
    /// Validates state code (valid GST state codes are 01-38)
    /// </summary>
    private static bool IsValidStateCode(string stateCode)
    {
        if (!int.TryParse(stateCode, out var code))
            return false;

        // Valid state codes: 01-38
        return code >= 1 && code <= 38;
    }

    /// <summary>
    /// Extracts PAN from GSTIN (10-character PAN embedded in GSTIN)
    /// </summary>
    public static string? ExtractPan(string? gstin)
    {
        // Characters at index 2 to 11. The length is checked but the format is not.
        if (string.IsNullOrWhiteSpace(gstin) || gstin.Length != 15)
            return null;

        return gstin.Substring(2, 10); // Characters 3-12 are the PAN
    }
}

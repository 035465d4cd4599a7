// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// =====================================================

namespace GSTCompliance.Shared.Extensions;

/// <summary>
/// Extension methods for string operations
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Checks if a string is null, empty or whitespace
    /// </summary>
    public static bool IsNullOrWhiteSpace(this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Checks if a string has value
    /// </summary>
    public static bool HasValue(this string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Normalizes an invoice number by stripping separators
    /// </summary>
    public static string NormalizeInvoiceNumber(this string? invoiceNumber)
    {
        // Null and whitespace become empty, so two blank invoice numbers normalize to the same
        // value.
        if (string.IsNullOrWhiteSpace(invoiceNumber))
            return string.Empty;

        // Removing separators and upper-casing makes "inv-01/a" and "INV 01A" both "INV01A".
        return invoiceNumber
            .Replace("-", "")
            .Replace("/", "")
            .Replace("\\", "")
            .Replace(".", "")
            .Replace(" ", "")
            .ToUpperInvariant();
    }

    /// <summary>
    /// Truncates a string to max length
    /// </summary>
    public static string Truncate(this string value, int maxLength)
    {
        // Null gives an empty string. A negative maxLength throws when the string is non-empty.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value.Length > maxLength ? value[..maxLength] : value;
    }
}

using System.Globalization;

namespace GSTCompliance.Application.Validation;

/// <summary>
/// Parses dates as they arrive from spreadsheets, CSV files and portal JSON. Numeric orders are
/// read day first (dd-MM-yyyy, dd/MM/yyyy, dd.MM.yyyy) or year first (yyyy-MM-dd, yyyyMMdd);
/// month-first text such as "04/25/2024" is not accepted. Parsing never depends on the server's
/// culture.
/// </summary>
public static class GSTDateHelpers
{
    private static readonly string[] DateFormats =
    [
        "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy",
        "yyyy-MM-dd", "yyyy-M-d", "yyyy/MM/dd", "yyyy/M/d", "yyyyMMdd",
        "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd/MMM/yyyy",
        "dd-MMMM-yyyy", "d-MMMM-yyyy", "dd MMMM yyyy", "d MMMM yyyy",
        "dd-MM-yy", "d-M-yy", "dd/MM/yy", "d/M/yy", "dd-MMM-yy", "d-MMM-yy"
    ];

    private static readonly string[] TimeSuffixes =
    [
        string.Empty, " HH:mm:ss", " H:mm:ss", " HH:mm", " H:mm", " h:mm:ss tt", " h:mm tt"
    ];

    /// <summary>
    /// Every date format combined with every time suffix; the time of day is parsed but dropped.
    /// </summary>
    private static readonly string[] AllFormats = DateFormats
        .SelectMany(date => TimeSuffixes.Select(time => date + time))
        .ToArray();

    /// <summary>
    /// Largest serial number Excel can store (31-Dec-9999).
    /// </summary>
    private const double MaxExcelSerial = 2958465;

    /// <summary>
    /// Returns the calendar date only (time of day dropped, Kind Unspecified). Also accepts ISO
    /// 8601 timestamps with an offset, keeping the date as written, and Excel serial numbers such
    /// as "45383" (01-Apr-2024).
    /// </summary>
    public static bool TryParseDate(string? value, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();

        if (DateTime.TryParseExact(text, AllFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            result = parsed.Date;
            return true;
        }

        // ISO timestamps such as "2024-04-05T00:00:00" or "2024-04-05T10:00:00+05:30"; the date is
        // taken as written, not converted to the server's zone.
        if (text.Length > 10 && char.IsDigit(text[0]) && text[4] == '-' &&
            DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset))
        {
            result = offset.DateTime.Date;
            return true;
        }

        // Excel serial numbers arrive as plain numbers when a date cell was read as a number.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) &&
            serial >= 1 && serial <= MaxExcelSerial)
        {
            result = DateTime.FromOADate(serial).Date;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns defaultValue unchanged when the text cannot be parsed.
    /// </summary>
    public static DateTime ParseDateOrDefault(string? value, DateTime defaultValue)
        => TryParseDate(value, out var parsed) ? parsed : defaultValue;
}

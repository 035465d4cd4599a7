// =====================================================
// GST Compliance & Reconciliation System (GCRS)
// Version: 1.0.13 (Stable)
// Purpose: Date and time extension methods
// =====================================================

using System;

namespace GSTCompliance.Shared.Extensions;

/// <summary>
/// Extension methods for DateTime operations
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// Gets the Indian financial year name (e.g., "FY 2025-26")
    /// </summary>
    public static string GetFinancialYearName(this DateTime date)
    {
        return "FY " + date.GetFinancialYear();
    }

    public static string GetFinancialYear(this DateTime date)
    {
        // January to March belong to the year that began the previous April.
        int startYear = date.Month >= 4 ? date.Year : date.Year - 1;
        // Only the last two digits of the end year are kept, so a start year of 2099 gives
        // "2099-00".
        int endYear = (startYear + 1) % 100;
        // For 15 Feb 2026 this gives "2025-26".
        return $"{startYear}-{endYear:D2}";
    }

    /// <summary>
    /// Gets the financial year start date (April 1)
    /// </summary>
    public static DateTime GetFinancialYearStart(this DateTime date)
    {
        int year = date.Month >= 4 ? date.Year : date.Year - 1;
        return new DateTime(year, 4, 1);
    }

    /// <summary>
    /// Gets the financial year end date (March 31)
    /// </summary>
    public static DateTime GetFinancialYearEnd(this DateTime date)
    {
        // The end is 31 March of the year after the start, matching GetFinancialYearStart.
        int year = date.Month >= 4 ? date.Year + 1 : date.Year;
        return new DateTime(year, 3, 31);
    }

    /// <summary>
    /// Checks if date is within a specific financial year
    /// </summary>
    public static bool IsInFinancialYear(this DateTime date, DateTime financialYearStart, DateTime financialYearEnd)
    {
        // Both bounds are inclusive, and times of day are ignored.
        return date.Date >= financialYearStart.Date && date.Date <= financialYearEnd.Date;
    }

    /// <summary>
    /// Gets the return period (e.g., "012025")
    /// MMYYYY format
    /// </summary>
    public static string GetReturnPeriod(this DateTime date)
    {
        // The month is zero-padded and the year is not, so March 2025 gives "032025".
        return $"{date.Month:D2}{date.Year}";
    }

    /// <summary>
    /// Checks if a date is within a tolerance window of another date
    /// </summary>
    public static bool IsWithinTolerance(this DateTime date1, DateTime date2, int toleranceDays = 5)
    {
        // Whole calendar days are compared in either direction; with the default of 5, 1 Jan and 6
        // Jan match.
        return Math.Abs((date1.Date - date2.Date).TotalDays) <= toleranceDays;
    }
}

/*
 * Checks the shared GSTIN validator and the DateTime extensions for financial years, return
 * periods and date tolerance against fixed cases.
 */
using GSTCompliance.Shared.Extensions;
using GSTCompliance.Shared.Helpers;

namespace GSTCompliance.Tests;

public class SharedRulesTests
{
    /// <summary>
    /// Input is trimmed and upper-cased before it is checked, so the padded lower-case GSTIN is
    /// valid. Null is rejected rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("27AAPFU0939F1ZV", true)]
    [InlineData(" 29aagcb7383j1z4 ", true)]
    [InlineData("27AAPFU0939F1ZW", false)]  // wrong check character
    [InlineData("99AAPFU0939F1ZV", false)]  // state code out of range
    [InlineData("27AAPFU0939F1Z", false)]   // too short
    [InlineData("27AAPFU0939F0ZV", false)]  // entity number 0 not allowed
    [InlineData(null, false)]
    public void GstinValidator_checks_format_state_and_checksum(string? gstin, bool expected)
    {
        Assert.Equal(expected, GstinValidator.IsValid(gstin));
    }

    [Fact]
    public void GstinValidator_extracts_state_and_pan()
    {
        Assert.Equal("27", GstinValidator.ExtractStateCode("27AAPFU0939F1ZV"));
        Assert.Equal("AAPFU0939F", GstinValidator.ExtractPan("27AAPFU0939F1ZV"));
        // Input too short to hold the ten PAN characters after the two-digit state code gives
        // null.
        Assert.Null(GstinValidator.ExtractPan("27AAPFU"));
    }

    /// <summary>
    /// The year name puts the start year first and the last two digits of the end year second. That
    /// makes 2099 end in "-00", and a date in January to March belongs to the year that began the
    /// previous April.
    /// </summary>
    [Theory]
    [InlineData(2026, 2, 15, "2025-26", 2025)]
    [InlineData(2025, 4, 1, "2025-26", 2025)]
    [InlineData(2025, 3, 31, "2024-25", 2024)]
    [InlineData(2099, 12, 1, "2099-00", 2099)]
    public void Financial_year_runs_from_April_to_March(int y, int m, int d, string name, int startYear)
    {
        var date = new DateTime(y, m, d);
        Assert.Equal(name, date.GetFinancialYear());
        Assert.Equal("FY " + name, date.GetFinancialYearName());
        Assert.Equal(new DateTime(startYear, 4, 1), date.GetFinancialYearStart());
        Assert.Equal(new DateTime(startYear + 1, 3, 31), date.GetFinancialYearEnd());
        Assert.True(date.IsInFinancialYear(date.GetFinancialYearStart(), date.GetFinancialYearEnd()));
    }

    [Fact]
    public void Return_period_and_tolerance()
    {
        // The return period is the month and year as MMyyyy. Dates five days apart fall within the
        // default tolerance and six do not. The last day of March is outside a year that starts
        // the next day.
        Assert.Equal("032025", new DateTime(2025, 3, 9).GetReturnPeriod());
        Assert.True(new DateTime(2025, 1, 1).IsWithinTolerance(new DateTime(2025, 1, 6)));
        Assert.False(new DateTime(2025, 1, 1).IsWithinTolerance(new DateTime(2025, 1, 7)));
        Assert.False(new DateTime(2025, 3, 31).IsInFinancialYear(new DateTime(2025, 4, 1), new DateTime(2026, 3, 31)));
    }
}

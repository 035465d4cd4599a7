namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Source file type for import
/// </summary>
public enum ImportSourceType
{
    /// <summary>
    /// Starts at 1. Only Excel and CSV sources exist here.
    /// </summary>
    Excel = 1,
    Csv = 2
}

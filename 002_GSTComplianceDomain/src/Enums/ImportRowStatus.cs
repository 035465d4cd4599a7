namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Detailed row-level status during import validation
/// </summary>
public enum ImportRowStatus
{
    /// <summary>
    /// Starts at 1, so a default 0 is not Pending.
    /// </summary>
    Pending = 1,
    Valid = 2,
    Invalid = 3,
    Imported = 4,
    Skipped = 5,
    Corrected = 6,
    Warning = 7
}

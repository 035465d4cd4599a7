namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Severity level for import validation results
/// </summary>
public enum ImportErrorSeverity
{
    /// <summary>
    /// Values rise with severity. Critical is the highest.
    /// </summary>
    Info = 1,
    Warning = 2,
    Error = 3,
    Critical = 4
}

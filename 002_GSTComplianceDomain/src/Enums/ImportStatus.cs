/*
 * Status values for an import batch, covering preview and validation steps and final outcomes such
 * as partial success.
 */
namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Overall import batch status
/// </summary>
public enum ImportStatus
{
    Draft = 1,
    Previewed = 2,
    Validated = 3,
    Completed = 4,
    Failed = 5,
    Cancelled = 6,
    Success = 7,
    PartialSuccess = 8,
    Duplicate = 9,
    Imported = 10,
    Posted = 11,
    Processing = 12
}

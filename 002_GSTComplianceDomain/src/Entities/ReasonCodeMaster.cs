using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Lookup of reason codes (e.g. "RC003") and their descriptions. Codes are unique regardless of
/// case.
/// </summary>
public class ReasonCodeMaster : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

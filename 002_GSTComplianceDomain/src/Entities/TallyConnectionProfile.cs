using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Where a Tally instance is reached (host and port). Source companies and sync sessions point at
/// it.
/// </summary>
public class TallyConnectionProfile : AuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public TallyConnectionProtocol Protocol { get; set; }
    public bool IsActive { get; set; } = true;
}

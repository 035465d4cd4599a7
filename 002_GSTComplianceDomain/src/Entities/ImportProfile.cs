/*
 * A named, per-company setup for one import type and source, holding its column mappings and the
 * import histories that used it.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Domain.Entities;

public class ImportProfile : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public string ProfileName { get; set; } = string.Empty;
    public ImportType ImportType { get; set; }
    public ImportSourceType SourceType { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// A new profile skips duplicates and counts as a template unless these are set otherwise.
    /// </summary>
    public DuplicateHandlingMode DuplicateHandlingMode { get; set; } = DuplicateHandlingMode.Skip;
    public bool IsTemplate { get; set; } = true;

    public virtual ICollection<ImportMapping> Mappings { get; set; } = new List<ImportMapping>();
    public virtual ICollection<ImportHistory> Histories { get; set; } = new List<ImportHistory>();
}

using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Maps one source column of an import file to a target field, within an import profile.
/// </summary>
public class ImportMapping : AuditableEntity
{
    public Guid ImportProfileId { get; set; }
    public virtual ImportProfile ImportProfile { get; set; } = null!;

    public string SourceColumnName { get; set; } = string.Empty;
    public string TargetFieldName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    /// <summary>
    /// DefaultValue and TransformRule are optional and kept as entered.
    /// </summary>
    public string? DefaultValue { get; set; }
    public string? TransformRule { get; set; }
    public int DisplayOrder { get; set; }
}

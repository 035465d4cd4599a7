namespace GSTCompliance.Domain.Entities.Base;

/// <summary>
/// Base entity class with common audit fields
/// </summary>
public abstract class BaseEntity
{
    /// <summary>
    /// Id, audit stamps and the soft-delete flag are shared by every entity. CreatedBy defaults to
    /// empty, not null.
    /// </summary>
    public Guid Id { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string? UpdatedBy { get; set; }
    /// <summary>
    /// A soft-delete flag. Rows stay stored, so queries must filter on it themselves.
    /// </summary>
    public bool IsDeleted { get; set; }
}

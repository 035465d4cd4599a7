/*
 * Holds one row of an import batch as JSON, both raw and after mapping, together with its row
 * status and errors.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class ImportStagingRow : AuditableEntity
{
    public Guid ImportBatchId { get; set; }
    public virtual ImportBatch ImportBatch { get; set; } = null!;

    public int RowNumber { get; set; }
    public string RawDataJson { get; set; } = "{}";

    /// <summary>
    /// MappedDataJson is nullable yet starts as "{}", like RawDataJson, so an untouched row holds
    /// an empty object rather than null.
    /// </summary>
    public string? MappedDataJson { get; set; } = "{}";

    public ImportRowStatus Status { get; set; } = ImportRowStatus.Pending;
    public string? ValidationSummary { get; set; }

    public virtual ICollection<ImportError> Errors { get; set; } = new List<ImportError>();
}

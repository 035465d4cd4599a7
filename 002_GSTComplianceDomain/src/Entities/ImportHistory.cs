/*
 * Records one import of a file: the company, year and mapping profile it used, the file's name,
 * path, worksheet and hash, and the return section and period it covers. It also holds row counts,
 * status and timing, with batches and errors kept as child collections.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Domain.Entities;

public class ImportHistory : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public Guid? ImportProfileId { get; set; }
    public virtual ImportProfile? ImportProfile { get; set; }

    public ImportType ImportType { get; set; }
    public ImportSourceType SourceType { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? WorksheetName { get; set; }
    public string? FileHash { get; set; }
    public string? ReturnPeriod { get; set; }
    public string? SectionCode { get; set; }
    /// <summary>
    /// A section import starts at version 1 and marked as current. SupersedesImportHistoryId is a
    /// bare Guid with no navigation property beside it.
    /// </summary>
    public int SectionVersion { get; set; } = 1;
    public bool IsCurrentSectionVersion { get; set; } = true;
    public ReturnImportMode ReturnImportMode { get; set; }
    public ReturnMovementType ReturnMovementType { get; set; }
    public ReturnPostingStatus PostingStatus { get; set; } = ReturnPostingStatus.Staged;
    public Guid? SupersedesImportHistoryId { get; set; }

    public DateTime ImportDate { get; set; }
    public string ImportedBy { get; set; } = string.Empty;
    
    /// <summary>
    /// TotalRecords, RecordsImported and RecordsFailed are independent ints, and nothing here keeps
    /// imported plus failed equal to the total.
    /// </summary>
    public int TotalRecords { get; set; }
    public int RecordsImported { get; set; }
    public int RecordsFailed { get; set; }
    public ImportStatus Status { get; set; } = ImportStatus.Draft;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    public virtual ICollection<ImportBatch> Batches { get; set; } = new List<ImportBatch>();
    public virtual ICollection<ImportError> Errors { get; set; } = new List<ImportError>();
}

using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Logical chunking of an import run (e.g. a portal GSTR-2B download becomes one batch, an
    /// Excel upload becomes another) — used to enforce transactional save boundaries and to apply
    /// the right validation pipeline per source type.
    /// </summary>
    public class ImportBatch : AuditableEntity
    {
        /// <summary>
        /// One import history can be split into numbered batches covering StartRowNumber through
        /// EndRowNumber.
        /// </summary>
        public Guid ImportHistoryId { get; set; }
        public virtual ImportHistory ImportHistory { get; set; } = null!;

        public int BatchNumber { get; set; }

        public int StartRowNumber { get; set; }
        public int EndRowNumber { get; set; }

        /// <summary>
        /// RecordsImported plus RecordsFailed is expected to reach TotalRecords once the batch
        /// finishes, for example 95 + 5 = 100.
        /// </summary>
        public int TotalRecords { get; set; }
        public int RecordsImported { get; set; }
        public int RecordsFailed { get; set; }

        /// <summary>
        /// A new batch starts in Draft.
        /// </summary>
        public ImportStatus Status { get; set; } = ImportStatus.Draft;

        public virtual System.Collections.Generic.ICollection<ImportStagingRow> StagingRows { get; set; } = new System.Collections.Generic.List<ImportStagingRow>();
    }
}

using System;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Granular per-row validation outcome. One staging row may produce many errors and warnings.
    /// </summary>
    public class ImportError : AuditableEntity
    {
        /// <summary>
        /// ImportStagingRowId is nullable for errors that apply to the file as a whole; RowNumber
        /// still records the position.
        /// </summary>
        public Guid ImportHistoryId { get; set; }
        public virtual ImportHistory ImportHistory { get; set; } = null!;

        public Guid? ImportStagingRowId { get; set; }
        public virtual ImportStagingRow? ImportStagingRow { get; set; }

        public int RowNumber { get; set; }

        public string? ColumnName { get; set; }
        public string? FieldName { get; set; }
        public string? RawValue { get; set; }

        /// <summary>Stable code (e.g. STAGING_239, STAGING_050) shared with the frontend for translation.</summary>
        public string ErrorCode { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Severity defaults to Error, so a warning has to be set explicitly.
        /// </summary>
        public ImportErrorSeverity Severity { get; set; } = ImportErrorSeverity.Error;
    }
}

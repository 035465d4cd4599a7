namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Type of source document the ITC ledger entry originated from
/// </summary>
public enum SourceDocumentType
{
    /// <summary>
    /// Starts at 1. SystemGenerated marks entries with no outside source.
    /// </summary>
    OriginalImport = 1,
    ImportStagingRow = 2,
    GstPortalRawData = 3,
    ManualEntry = 4,
    SystemGenerated = 5
}

/*
 * Logs one action against an ITC ledger entry for a return period, with the total amount, the four
 * tax-head amounts and optional keys back to the import and staging row behind it.
 */
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

public class ItcClaimHistory : AuditableEntity
{
    public Guid ItcLedgerEntryId { get; set; }
    public virtual ItcLedgerEntry ItcLedgerEntry { get; set; } = null!;
    
    /// <summary>
    /// ActionType is free text, and Amount is stored apart from the four heads, with no sum checked
    /// here.
    /// </summary>
    public string ActionType { get; set; } = string.Empty;
    public string ReturnPeriod { get; set; } = string.Empty;
    public DateTime ActionDate { get; set; }
    public decimal Amount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public string? Reason { get; set; }
    public string? Remarks { get; set; }
    public Guid? SourceImportHistoryId { get; set; }
    public Guid? SourceImportStagingRowId { get; set; }
    public string? SectionCode { get; set; }
}

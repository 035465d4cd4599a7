/*
 * Holds one tax line of a Tally GST transaction. The tax amounts are nullable, so a missing figure
 * stays distinct from zero.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallyGSTTransactionTaxLine : AuditableEntity
{
    public Guid TallyGSTTransactionId { get; set; }
    public decimal? TaxRate { get; set; }
    public decimal? TaxableValue { get; set; }
    public decimal? CGST { get; set; }
    public decimal? SGST { get; set; }
    public decimal? IGST { get; set; }
    public decimal? Cess { get; set; }
    /// <summary>
    /// Both fields default to Unknown explicitly. This matters because the zero member of
    /// TallyTaxClassificationSource is TallyGSTMetadata, and a new line must not claim that source.
    /// </summary>
    public TallyTaxClassificationSource ClassificationSource { get; set; } = TallyTaxClassificationSource.Unknown;
    public TallyGSTClassificationStatus ClassificationStatus { get; set; } = TallyGSTClassificationStatus.Unknown;

    public virtual TallyGSTTransaction? TallyGSTTransaction { get; set; }
}

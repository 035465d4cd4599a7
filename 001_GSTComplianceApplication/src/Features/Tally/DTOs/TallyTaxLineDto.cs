/*
 * Holds one tax line of a Tally voucher as nullable amounts, plus how its GST classification was
 * reached. The class is written out by hand rather than as a positional record, so it can give the
 * two classification values defaults. It still mirrors positional-record behaviour through a
 * matching constructor and Deconstruct.
 */
namespace GSTCompliance.Application.Features.Tally.DTOs;

public sealed record TallyTaxLineDto
{
    /// <summary>
    /// The two classification parameters are optional. A caller that passes only the six amounts
    /// gets ClassificationSource Unknown and ClassificationStatus NotApplicable.
    /// </summary>
    public TallyTaxLineDto(
        decimal? TaxRate,
        decimal? TaxableValue,
        decimal? CGST,
        decimal? SGST,
        decimal? IGST,
        decimal? Cess,
        Domain.Enums.TallyTaxClassificationSource ClassificationSource = Domain.Enums.TallyTaxClassificationSource.Unknown,
        Domain.Enums.TallyGSTClassificationStatus ClassificationStatus = Domain.Enums.TallyGSTClassificationStatus.NotApplicable)
    {
        this.TaxRate = TaxRate;
        this.TaxableValue = TaxableValue;
        this.CGST = CGST;
        this.SGST = SGST;
        this.IGST = IGST;
        this.Cess = Cess;
        this.ClassificationSource = ClassificationSource;
        this.ClassificationStatus = ClassificationStatus;
    }

    /// <summary>
    /// Each amount is nullable, so a missing figure can be told apart from an explicit zero.
    /// </summary>
    public decimal? TaxRate { get; init; }
    public decimal? TaxableValue { get; init; }
    public decimal? CGST { get; init; }
    public decimal? SGST { get; init; }
    public decimal? IGST { get; init; }
    public decimal? Cess { get; init; }
    public Domain.Enums.TallyTaxClassificationSource ClassificationSource { get; init; }
    public Domain.Enums.TallyGSTClassificationStatus ClassificationStatus { get; init; }

    /// <summary>
    /// Returns all eight values in constructor order. Tuple deconstruction and positional patterns
    /// on this type must therefore supply eight variables, including both classification values.
    /// </summary>
    public void Deconstruct(
        out decimal? TaxRate,
        out decimal? TaxableValue,
        out decimal? CGST,
        out decimal? SGST,
        out decimal? IGST,
        out decimal? Cess,
        out Domain.Enums.TallyTaxClassificationSource ClassificationSource,
        out Domain.Enums.TallyGSTClassificationStatus ClassificationStatus)
    {
        TaxRate = this.TaxRate;
        TaxableValue = this.TaxableValue;
        CGST = this.CGST;
        SGST = this.SGST;
        IGST = this.IGST;
        Cess = this.Cess;
        ClassificationSource = this.ClassificationSource;
        ClassificationStatus = this.ClassificationStatus;
    }
}

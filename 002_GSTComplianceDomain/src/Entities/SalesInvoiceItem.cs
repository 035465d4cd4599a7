using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One line of a sales invoice; HSN, unit and rate feed the GSTR-1 HSN summary.
/// </summary>
public class SalesInvoiceItem : AuditableEntity
{
    public Guid SalesInvoiceId { get; set; }
    public virtual SalesInvoice SalesInvoice { get; set; } = null!;

    public int LineNumber { get; set; }
    public string Description { get; set; } = string.Empty;
    public string HSNCode { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal TaxableValue { get; set; }
    /// <summary>
    /// Rate in percent, e.g. 18 for 18%.
    /// </summary>
    public decimal GSTRate { get; set; }
    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
}

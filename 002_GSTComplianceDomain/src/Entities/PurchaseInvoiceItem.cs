using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One line of a purchase invoice. TotalTax is stored as given, not summed here.
/// </summary>
public class PurchaseInvoiceItem : AuditableEntity
{
    public Guid PurchaseInvoiceId { get; set; }
    public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;

    public int LineNumber { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal TaxableValue { get; set; }
    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
    public decimal TotalTax { get; set; }
}

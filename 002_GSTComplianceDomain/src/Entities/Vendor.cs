/*
 * Holds a supplier of one company, identified by GSTIN and PAN, with its name, trade name and
 * state code. It collects the purchase invoices raised against that supplier.
 */
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

public class Vendor : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string PAN { get; set; } = string.Empty;
    public string VendorName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string StateCode { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    public virtual Company? Company { get; set; }
    public virtual ICollection<PurchaseInvoice> PurchaseInvoices { get; set; } = [];
}

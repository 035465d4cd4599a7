using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// A recipient of a company's sales, the sales-side twin of Vendor. Unregistered customers have no
/// GSTIN.
/// </summary>
public class Customer : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public string CustomerName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string? GSTIN { get; set; }
    public string? PAN { get; set; }
    public string? StateCode { get; set; }
    public string? StateName { get; set; }
    public string? Address { get; set; }
    public string? ContactPerson { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }
    public bool IsActive { get; set; } = true;

    public virtual ICollection<SalesInvoice> SalesInvoices { get; set; } = new List<SalesInvoice>();
}

/*
 * Models a sales invoice for a company and a customer. It carries optional links to the import
 * history and staging row it came from, amounts per tax head, a book period, a status and child
 * line items.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Domain.Entities;

public class SalesInvoice : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public Guid CustomerId { get; set; }
    public virtual Customer Customer { get; set; } = null!;

    public Guid? ImportHistoryId { get; set; }
    public virtual ImportHistory? ImportHistory { get; set; }

    public Guid? ImportStagingRowId { get; set; }
    public virtual ImportStagingRow? ImportStagingRow { get; set; }

    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string? InvoiceType { get; set; }
    /// <summary>
    /// SupplyType defaults to B2B and Status to Imported, while PlaceOfSupply and InvoiceType are
    /// optional.
    /// </summary>
    public SalesSupplyType SupplyType { get; set; } = SalesSupplyType.B2B;
    public string? PlaceOfSupply { get; set; }

    public string CustomerGSTIN { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;

    public decimal TaxableValue { get; set; }
    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
    /// <summary>
    /// TotalTax and InvoiceValue are stored as given, not computed from TaxableValue and the heads.
    /// Unlike PurchaseInvoice, there is no separate TotalValue.
    /// </summary>
    public decimal TotalTax { get; set; }
    public decimal InvoiceValue { get; set; }
    public string BookPeriod { get; set; } = string.Empty;
    public SalesInvoiceStatus Status { get; set; } = SalesInvoiceStatus.Imported;
    public bool IsDuplicate { get; set; }
    public string? ValidationSummary { get; set; }

    public virtual ICollection<SalesInvoiceItem> Items { get; set; } = new List<SalesInvoiceItem>();
}

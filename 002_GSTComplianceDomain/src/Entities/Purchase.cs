/*
 * Models a purchase invoice and a processing run over an import, with its per-row errors.
 * PurchaseInvoice carries supplier details, amounts per tax head, three period strings, RCM and
 * customs fields, and optional links back to the import history and staging row. Items, lifecycle
 * events and source references are its child collections. PurchaseProcessingRun belongs to one
 * ImportHistory and counts rows processed, invoices created, duplicates and failures.
 * PurchaseProcessingError records a failed row under its run.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class PurchaseInvoice : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public Guid VendorId { get; set; }
    public virtual Vendor Vendor { get; set; } = null!;

    /// <summary>
    /// Both import keys are nullable, so an invoice that did not come from an import can leave both
    /// empty.
    /// </summary>
    public Guid? ImportHistoryId { get; set; }
    public virtual ImportHistory? ImportHistory { get; set; }

    public Guid? ImportStagingRowId { get; set; }
    public virtual ImportStagingRow? ImportStagingRow { get; set; }

    public string SupplierGSTIN { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string? InvoiceType { get; set; }
    public decimal InvoiceValue { get; set; }
    public decimal TaxableValue { get; set; }
    /// <summary>
    /// CGST, SGST, IGST, Cess, TotalTax and TotalValue are separate stored decimals. Nothing in the
    /// entity derives the totals from the heads.
    /// </summary>
    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalValue { get; set; }
    
    public PurchaseTaxType TaxType { get; set; }
    public string BookPeriod { get; set; } = string.Empty;
    public PurchaseInvoiceStatus Status { get; set; } = PurchaseInvoiceStatus.Imported;
    public bool IsDuplicate { get; set; }
    public string? ValidationSummary { get; set; }
    public SupplyCategory SupplyCategory { get; set; } = SupplyCategory.ForwardCharge;
    /// <summary>
    /// IsRcm, RcmType and SupplyCategory are set independently of one another; their defaults are
    /// false, "N/A" and ForwardCharge.
    /// </summary>
    public bool IsRcm { get; set; }
    public string RcmType { get; set; } = "N/A";
    public DocumentCategory DocumentCategory { get; set; } = DocumentCategory.TaxInvoice;
    public string TaxPeriod { get; set; } = string.Empty;
    public string ReturnPeriod { get; set; } = string.Empty;

    // Customs-specific fields
    public string? PortCode { get; set; }
    public string? BillOfEntryNumber { get; set; }
    public DateTime? BillOfEntryDate { get; set; }

    // Debit note / Credit note parent invoice reference
    public string? ParentInvoiceNumber { get; set; }
    public DateTime? ParentInvoiceDate { get; set; }

    public virtual ICollection<PurchaseInvoiceItem> Items { get; set; } = new List<PurchaseInvoiceItem>();
    public virtual ICollection<InvoiceLifecycleEvent> LifecycleEvents { get; set; } = new List<InvoiceLifecycleEvent>();
    public virtual ICollection<SourceDocumentReference> SourceReferences { get; set; } = new List<SourceDocumentReference>();
}

public class PurchaseProcessingRun : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    /// <summary>
    /// Unlike on the invoice, ImportHistoryId here is a non-nullable Guid, so every run keys to one
    /// import.
    /// </summary>
    public Guid ImportHistoryId { get; set; }
    public virtual ImportHistory ImportHistory { get; set; } = null!;

    public ImportStatus Status { get; set; } = ImportStatus.Draft;
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// The four counters are plain ints, and nothing here checks them against each other or against
    /// the import's record counts.
    /// </summary>
    public int ProcessedRows { get; set; }
    public int CreatedInvoices { get; set; }
    public int DuplicateInvoices { get; set; }
    public int FailedRows { get; set; }
    public string? Summary { get; set; }
    public string FileName { get; set; } = string.Empty;

    public virtual ICollection<PurchaseProcessingError> Errors { get; set; } = new List<PurchaseProcessingError>();
}

public class PurchaseProcessingError : AuditableEntity
{
    public Guid PurchaseProcessingRunId { get; set; }
    public virtual PurchaseProcessingRun PurchaseProcessingRun { get; set; } = null!;

    public Guid? ImportStagingRowId { get; set; }
    public virtual ImportStagingRow? ImportStagingRow { get; set; }

    public int RowNumber { get; set; }
    public string? SupplierGSTIN { get; set; }
    public string? InvoiceNumber { get; set; }
    /// <summary>
    /// InvoiceDate is a string here, unlike the invoice's DateTime, so text that is not a valid
    /// date can still be stored as it was given.
    /// </summary>
    public string? InvoiceDate { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Severity defaults to Error. The staging row key is optional, while RowNumber is always
    /// present.
    /// </summary>
    public ImportErrorSeverity Severity { get; set; } = ImportErrorSeverity.Error;
}

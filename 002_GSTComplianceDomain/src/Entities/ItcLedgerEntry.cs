using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Input tax credit record for one supplier document, with the amounts claimed, reversed and
/// reclaimed and the remaining balance.
/// </summary>
public class ItcLedgerEntry : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    
    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    /// <summary>
    /// Nullable so that credit can exist without a matching purchase invoice in the system.
    /// </summary>
    public Guid? PurchaseInvoiceId { get; set; }
    public virtual PurchaseInvoice? PurchaseInvoice { get; set; }

    public string SupplierGSTIN { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public decimal InvoiceValue { get; set; }
    public decimal TaxableValue { get; set; }
    
    // Tax heads
    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
    /// <summary>
    /// TotalItc is the sum of the four tax heads, stored, not computed.
    /// </summary>
    public decimal TotalItc { get; set; }
    
    public ItcStatus Status { get; set; } = ItcStatus.Available;
    /// <summary>
    /// Why the entry has its Status, as one of the ItcStatusCode constants; null when not recorded.
    /// </summary>
    public string? StatusCode { get; set; }
    /// <summary>
    /// When and by whom Status last changed, and when the entry was last reconciled; null until
    /// the first time.
    /// </summary>
    public DateTime? LastStatusChangedAt { get; set; }
    public Guid? LastStatusChangedBy { get; set; }
    public DateTime? LastReconciledAt { get; set; }
    public ItcEligibility Eligibility { get; set; } = ItcEligibility.Eligible;
    /// <summary>
    /// Flags and reason carried over from the GSTR-2B match; they default to false/null and are
    /// stored as given.
    /// </summary>
    public bool IsIneligibleUnderSection17_5 { get; set; }
    public bool Is17_5Compliant { get; set; }
    public string? Itc2bReason { get; set; }
    public bool IsRecon { get; set; }
    public bool IsReconciled2b { get; set; }
    
    public decimal ClaimedAmount { get; set; }
    public decimal ReversedAmount { get; set; }
    public decimal ReclaimedAmount { get; set; }
    /// <summary>
    /// Stored, not derived. One possible reading: with TotalItc 1000, Claimed 600 and Reversed 100,
    /// the balance would be 400 if it were TotalItc minus ClaimedAmount; the rule is not shown
    /// here.
    /// </summary>
    public decimal BalanceItc { get; set; }
    
    public string? ClaimPeriod { get; set; }
    public string? ReversalPeriod { get; set; }
    /// <summary>
    /// Each period is set only once its matching action has taken place, and is null until then.
    /// </summary>
    public string? ReclaimPeriod { get; set; }
    
    public string ReconciliationStatus { get; set; } = string.Empty;
    public string Gstr2bReturnPeriod { get; set; } = string.Empty;
    public ReconciliationExceptionType ExceptionType { get; set; }
    public string? ReasonCode { get; set; }
    
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Stored separately from ExpiryDate, so it only changes when it is explicitly updated.
    /// </summary>
    public bool IsExpired { get; set; }
    public bool IsRcm { get; set; }
    public SupplyCategory SupplyCategory { get; set; } = SupplyCategory.ForwardCharge;
    public string RcmType { get; set; } = "N/A";
    public DocumentCategory DocumentCategory { get; set; } = DocumentCategory.TaxInvoice;
    public string TaxPeriod { get; set; } = string.Empty;

    // Customs-specific fields
    public string? PortCode { get; set; }
    public string? BillOfEntryNumber { get; set; }
    public DateTime? BillOfEntryDate { get; set; }

    // Debit note / Credit note parent invoice reference
    public string? ParentInvoiceNumber { get; set; }
    public DateTime? ParentInvoiceDate { get; set; }

    public string? Remarks { get; set; }

    public virtual ICollection<ItcClaimHistory> ClaimHistory { get; set; } = new List<ItcClaimHistory>();
}

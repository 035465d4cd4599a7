/*
 * Three record types that attach to a purchase invoice or a return period: a log of lifecycle
 * status moves, a request to reopen a return period along with its review fields, and a pointer
 * back to the source an invoice came from. Each holds a company key and a financial-year key
 * beside its own data. The lifecycle event and the source reference also key to one purchase
 * invoice, while the reopen request does not.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class InvoiceLifecycleEvent : BaseEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public Guid PurchaseInvoiceId { get; set; }
    public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;

    /// <summary>
    /// FromStatus is nullable, so an event can record a move with no prior status. ToStatus is a
    /// non-nullable enum, so it always holds a value, which is its default member if never set.
    /// </summary>
    public InvoiceLifecycleStatus? FromStatus { get; set; }
    public InvoiceLifecycleStatus ToStatus { get; set; }
    public DateTime EffectiveOn { get; set; }
    public string? ReturnPeriod { get; set; }
    public decimal Amount { get; set; }
    public string? ReasonCode { get; set; }
    public string? Remarks { get; set; }
    public string? CorrelationId { get; set; }
}

public class ReturnPeriodReopenRequest : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    public string ReturnPeriod { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime RequestedOn { get; set; }
    public string RequestedBy { get; set; } = string.Empty;
    /// <summary>
    /// Status is free text rather than an enum and starts as "Pending". ReviewedBy, ReviewedOn and
    /// ReviewRemarks stay null unless a review is recorded.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string? ReviewedBy { get; set; }
    public DateTime? ReviewedOn { get; set; }
    public string? ReviewRemarks { get; set; }
}

public class SourceDocumentReference : BaseEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid? FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    public Guid PurchaseInvoiceId { get; set; }
    public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;

    public SourceDocumentType SourceType { get; set; }
    public Guid? SourceEntityId { get; set; }
    public string? SourceFileName { get; set; }
    public string? SourceSheetName { get; set; }
    /// <summary>
    /// Row number, sheet, period and SourceEntityId are all nullable, so a reference can name a
    /// whole file or a single entity without giving a row position.
    /// </summary>
    public int? SourceRowNumber { get; set; }
    public string? SourcePeriod { get; set; }
    public string? ContentHash { get; set; }
}

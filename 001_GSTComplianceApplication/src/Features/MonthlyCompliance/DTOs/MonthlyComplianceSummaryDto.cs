namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

/// <summary>Read-only outward-supply review. No GSTR-1 filing or liability numbers are exposed.</summary>
public sealed record MonthlySalesReviewDto(
    int BooksInvoices,
    decimal BooksSales,
    int PortalInvoices,
    decimal PortalSales,
    int Matched,
    int Missing,
    int Mismatch,
    decimal Exports,
    decimal Sez,
    decimal NilRated,
    decimal Exempt,
    int CreditNotes,
    int DebitNotes);

/// <summary>Read-only inward-supply review. No GSTR-3B, payment, paid ITC, or liability numbers are exposed.</summary>
public sealed record MonthlyPurchaseReviewDto(
    int BooksInvoices,
    decimal BooksPurchase,
    int PortalInvoices,
    decimal PortalPurchase,
    int Matched,
    int MissingInBooks,
    int MissingInPortal,
    int Mismatch,
    decimal ImportItc,
    decimal IsdItc,
    decimal RcmItc,
    decimal BlockedCredit,
    decimal TemporaryReversal,
    decimal PermanentReversal,
    decimal PendingClaim,
    decimal Reclaim);

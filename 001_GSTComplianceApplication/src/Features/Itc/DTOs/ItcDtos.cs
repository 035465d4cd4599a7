/*
 * Immutable record shapes that carry ITC figures to callers: a dashboard tile's detail with its
 * ledger rows, aging buckets, per-supplier totals and expiry alerts. Every property is init-only,
 * and each string and list member starts as an empty value rather than null.
 */
namespace GSTCompliance.Application.Features.Itc.DTOs;

/// <summary>
/// Sealed, unlike the other records here, so it cannot be used as a base record.
/// </summary>
public sealed record ItcDashboardKpiDetailDto
{
    public string TileKey { get; init; } = string.Empty;
    public string Title { get; init; } = "ITC Invoice Details";
    public int InvoiceCount { get; init; }
    public decimal Amount { get; init; }
    public string CalculationBasis { get; init; } = string.Empty;
    /// <summary>
    /// Starts as a shared empty array, so callers can enumerate Rows without a null check.
    /// </summary>
    public IReadOnlyList<ItcLedgerDto> Rows { get; init; } = Array.Empty<ItcLedgerDto>();
}

public record ItcAgingBucketDto
{
    public string BucketName { get; init; } = string.Empty;
    public int MinDays { get; init; }
    public int MaxDays { get; init; }
    public int InvoiceCount { get; init; }
    public decimal TotalItc { get; init; }
    public decimal BalanceItc { get; init; }
    public string RiskLevel { get; init; } = string.Empty;
}

public record ItcVendorAnalysisDto
{
    public string SupplierGSTIN { get; init; } = string.Empty;
    public string SupplierName { get; init; } = string.Empty;
    public int InvoiceCount { get; init; }
    public decimal TotalItc { get; init; }
    public decimal ClaimedAmount { get; init; }
    public decimal ReversedAmount { get; init; }
    public decimal BalanceItc { get; init; }
    public decimal AtRiskAmount { get; init; }
    public string OverallStatus { get; init; } = string.Empty;
}

public record ItcExpiryAlertDto
{
    public Guid LedgerEntryId { get; init; }
    public string SupplierGSTIN { get; init; } = string.Empty;
    public string SupplierName { get; init; } = string.Empty;
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateTime InvoiceDate { get; init; }
    public DateTime ExpiryDate { get; init; }
    /// <summary>
    /// Set by the producer, not computed here from ExpiryDate, so the two values are not kept in
    /// step by this record.
    /// </summary>
    public int DaysRemaining { get; init; }
    public decimal BalanceItc { get; init; }
    public string RiskLevel { get; init; } = string.Empty;
    public string StatusDisplay { get; init; } = string.Empty;
}

namespace GSTCompliance.Application.Features.Itc.DTOs;

/// <summary>
/// Tracker figures for one return period. Each percentage is taken against Total, and is 0 when
/// Total is 0.
/// </summary>
public record ItcSummaryDto
{
    public decimal Total { get; init; }
    public decimal Reconciled { get; init; }
    public decimal ReconciledPercent { get; init; }
    public decimal Reversed { get; init; }
    public decimal ReversalPercent { get; init; }
    public decimal Remaining { get; init; }
    public decimal RemainingPercent { get; init; }
    public decimal MoChecked { get; init; }
    public decimal MoCheckedPercent { get; init; }
    public decimal ClosedChecked { get; init; }
    public decimal ClosedCheckedPercent { get; init; }
    public bool HasReconciliation { get; init; }
}

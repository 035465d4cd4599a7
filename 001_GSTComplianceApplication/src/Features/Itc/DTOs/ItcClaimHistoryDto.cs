namespace GSTCompliance.Application.Features.Itc.DTOs;

/// <summary>
/// One claim, reversal or reclaim movement recorded against an ITC ledger entry. The four head
/// amounts split Amount by tax type.
/// </summary>
public record ItcClaimHistoryDto
{
    public Guid Id { get; init; }
    public Guid ItcLedgerEntryId { get; init; }
    public string ActionType { get; init; } = string.Empty;
    public string ReturnPeriod { get; init; } = string.Empty;
    public DateTime ActionDate { get; init; }
    public decimal Amount { get; init; }
    public decimal CgstAmount { get; init; }
    public decimal SgstAmount { get; init; }
    public decimal IgstAmount { get; init; }
    public decimal CessAmount { get; init; }
    public string? Reason { get; init; }
    public string? Remarks { get; init; }
}

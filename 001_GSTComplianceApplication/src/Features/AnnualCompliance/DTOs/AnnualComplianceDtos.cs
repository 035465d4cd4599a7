/*
 * Immutable positional records carry annual GST compliance data: checklist task status, monthly
 * turnover by source, GSTR-9 section rows and metric comparisons, each comparing row with a
 * variance.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record ChecklistItemDto(string TaskName, bool IsCompleted, string StatusText);
public sealed record TurnoverSummaryRowDto(string Month, decimal BooksTurnover, decimal Gstr1Turnover, decimal Gstr3bTurnover, decimal Gstr9Turnover, decimal Variance);
/// <summary>
/// Callers supply FinalReturn, Variance and Status; the record computes none of them from the other
/// amounts.
/// </summary>
public sealed record Gstr9RowDto(string Part, string SectionName, string Description, decimal Books, decimal Portal, decimal ManualAdjustment, decimal FinalReturn, decimal Variance, int InvoiceCount, string Status);
public sealed record ComparisonRowDto(string Metric, decimal Books, decimal Gstr1, decimal Gstr3b, decimal Gstr9, decimal Variance, string Status, string Remarks);

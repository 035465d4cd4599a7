/*
 * Bundles what a GSTR-3B filing view shows for one company and return period into one immutable
 * positional record: headline decimal figures, score and status text, and read-only lists of table
 * rows, checks, notes, approvals and history. It has no logic of its own, so every value,
 * including derived ones such as net liability, must be computed before it is built.
 */
using GSTCompliance.Application.Common;
using GSTCompliance.Application.Features.Gstr1.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Record equality compares every member, and the list members use their own Equals, which for
/// ordinary lists means by reference. Table31Dto carries both the 3.1 and 3.2 rows, and Table4BDto
/// both the 4B and 4C rows, so only the property tells them apart.
/// </summary>
public record Gstr3bFilingCenterDto(
    string CompanyName,
    string Gstin,
    string ReturnPeriod,
    string FinancialYear,
    decimal BooksOutput,
    decimal PortalOutput,
    decimal BooksItc,
    decimal PortalItc,
    decimal RecommendedItc,
    decimal ManualAdjustments,
    decimal FinalReturnItc,
    decimal NetLiability,
    decimal CashRequired,
    decimal CreditUtilized,
    decimal Variance,
    decimal ComplianceScore,
    decimal RiskScore,
    decimal FilingReadiness,
    string RiskLevelText,
    string ReadinessStatusText,
    IReadOnlyList<FilingChecklistItemDto> Checklist,
    IReadOnlyList<Gstr3bSummarySectionDto> SummaryTable,
    IReadOnlyList<Gstr3bAutoPopulationRowDto> AutoPopulationRows,
    IReadOnlyList<Table31Dto> Table31Rows,
    IReadOnlyList<Table31Dto> Table32Rows,
    IReadOnlyList<Table4ADto> Table4ARows,
    IReadOnlyList<Table4BDto> Table4BRows,
    IReadOnlyList<Table4BDto> Table4CRows,
    IReadOnlyList<Table4DDto> Table4DRows,
    IReadOnlyList<VarianceDto> Variances,
    IReadOnlyList<FilingCenterRecommendationDto> Recommendations,
    IReadOnlyList<ReviewerNoteDto> ReviewerNotes,
    IReadOnlyList<ApprovalWorkflowDto> Approvals,
    IReadOnlyList<FilingHistoryDto> History,
    IReadOnlyList<Gstr3bFigureReferenceDto> FigureReferences,
    Gstr3bRcmVisibilityDto RcmVisibility,
    Gstr3bItcFlowDto ItcFlow);

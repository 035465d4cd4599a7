/*
 * Bundles one GSTR-3B working as an immutable snapshot: company and period details, input tax
 * credit figures from books, portal, recommendation, adjustment, final return and filing, their
 * variance, risk and readiness verdicts, and the table rows, adjustments and reclaims behind them.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Record equality compares list members by reference; Table4C reuses the Table 4B row type.
/// </summary>
public sealed record Gstr3bWorkingDto(
    string CompanyName,
    string Gstin,
    string FinancialYear,
    string ReturnPeriod,
    string DateInterpretation,
    DateTime PreparedOn,
    string PreparedBy,
    Gstr3bWorkingStatus Status,
    decimal BooksItc,
    decimal PortalItc,
    decimal RecommendedItc,
    decimal ManualAdjustmentItc,
    decimal FinalReturnItc,
    decimal FiledItc,
    decimal Variance,
    Gstr3bRiskLevel RiskLevel,
    FilingReadiness FilingReadiness,
    IReadOnlyList<Gstr3bSummarySectionDto> Summary,
    IReadOnlyList<Table31Dto> Table31,
    IReadOnlyList<Table4ADto> Table4A,
    IReadOnlyList<Table4BDto> Table4B,
    IReadOnlyList<Table4BDto> Table4C,
    IReadOnlyList<Table4DDto> Table4D,
    IReadOnlyList<VarianceDto> Variances,
    RecommendationDto Recommendation,
    IReadOnlyList<Gstr3bManualAdjustmentDto> Adjustments,
    IReadOnlyList<Gstr3bReclaimLedgerDto> Reclaims);

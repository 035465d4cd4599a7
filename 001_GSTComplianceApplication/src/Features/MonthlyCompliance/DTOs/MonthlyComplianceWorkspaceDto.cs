/*
 * Immutable records carrying a monthly compliance workspace: a header, steps, tasks and one record
 * per review stage, plus a GSTR-3B working paper.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

/// <summary>
/// Consumers get the collections as read-only lists.
/// </summary>
public sealed record MonthlyComplianceWorkspaceDto(
    MonthlyComplianceHeaderDto Header,
    IReadOnlyList<MonthlyComplianceStepDto> Steps,
    IReadOnlyList<MonthlyComplianceTaskDto> Tasks,
    MonthlyDataCollectionDto DataCollection,
    MonthlyValidationDto Validation,
    MonthlyPurchaseReviewDto PurchaseReview,
    MonthlySalesReviewDto SalesReview,
    MonthlyItcReviewDto ItcReview,
    MonthlyTaxLiabilityReviewDto TaxLiability,
    GSTCompliance.Application.Features.Gstr3b.DTOs.Gstr3bWorkingDto WorkingPaper,
    MonthlyFilingReviewDto FilingReview,
    MonthlyReadyToFileDto ReadyToFile);

/// <summary>
/// Progress, status and financial year are plain strings.
/// </summary>
public sealed record MonthlyComplianceHeaderDto(
    string CompanyName,
    string Gstin,
    string FinancialYear,
    string ReturnPeriod,
    string CurrentProgress,
    string ComplianceStatus,
    string PreparedBy,
    DateTime LastUpdated);

/// <summary>
/// CompletionPercent is an int with no range check here.
/// </summary>
public sealed record MonthlyComplianceStepDto(
    int StepNumber,
    string Name,
    string Purpose,
    string Status,
    int CompletionPercent,
    string Summary);

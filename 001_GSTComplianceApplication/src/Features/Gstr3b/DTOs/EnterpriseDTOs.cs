/*
 * Declares immutable positional records that carry filing data between layers; each has init-only
 * properties and value-based equality, and none holds logic.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

public record FilingChecklistItemDto(
    string TaskName,
    bool IsCompleted,
    string StatusText
);

public record FilingCenterRecommendationDto(
    string Priority,
    string Reason,
    int AffectedInvoicesCount,
    string SuggestedAction,
    decimal EstimatedImpact
);

public record ReviewerNoteDto(
    Guid Id,
    string User,
    DateTime Date,
    string Type,
    string Remarks
);

public record ApprovalWorkflowDto(
    string User,
    string Role,
    DateTime Date,
    string Remarks,
    string Status
);

/// <summary>
/// ReviewedBy, ApprovedBy, ExcelPath and PdfPath are nullable, so consumers must handle records
/// where any of them is unset.
/// </summary>
public record FilingHistoryDto(
    Guid Id,
    string Period,
    string FY,
    string PreparedBy,
    string? ReviewedBy,
    string? ApprovedBy,
    DateTime GeneratedOn,
    string Status,
    string? ExcelPath,
    string? PdfPath
);

/*
 * Immutable records describe GST sync job history entries, structured error details, download
 * outcomes and portal automation requests with credentials and a period range.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.GstSync.DTOs;

public record GstSyncHistoryDto(
    Guid Id,
    Guid GstSyncJobId,
    GstReturnType ReturnType,
    GstSyncJobStatus Status,
    GstSyncProviderType ProviderType,
    string Gstin,
    string FromPeriod,
    string ToPeriod,
    string Period,
    string? FileName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int RecordsDownloaded,
    string? ErrorMessage,
    string? Message
);

public record GstSyncErrorDto(
    string ErrorCode,
    string ErrorMessage,
    string? Details
);

/// <summary>
/// Success and Errors are separate fields, so a caller reads both; RawJson and Message may be null.
/// </summary>
public record GstSyncDownloadResult(
    bool Success,
    int RecordsDownloaded,
    string? RawJson,
    string? Message,
    IReadOnlyList<GstSyncErrorDto> Errors
);

/// <summary>
/// DirectDownloadOnly is optional and is false when the caller omits it.
/// </summary>
public record GstPortalAutomationRequest(
    string Gstin,
    string Username,
    string Password,
    GstReturnType ReturnType,
    string FromPeriod,
    string ToPeriod,
    bool DirectDownloadOnly = false
);

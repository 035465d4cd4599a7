/*
 * Defines value-equal result records for an auto-import run and for allocating a filed ITC claim.
 */
namespace GSTCompliance.Application.Services;

/// <summary>
/// Positional record, compared by value across all three members.
/// </summary>
public record GstAutoImportPipelineResult(bool Success, string Message, int FilesQueued);

/// <summary>
/// Trailing members default to zero, so callers may omit them.
/// </summary>
public sealed record ItcFiledClaimAllocationResult(
    decimal FiledItc,
    decimal PreviouslyAllocated,
    decimal NewlyAllocated,
    decimal Unallocated,
    int InvoiceCount,
    int MissingInBooksCount,
    int DuplicateCount,
    int ManualReviewCount,
    decimal TemporaryReversalPosted = 0m,
    decimal PermanentReversalPosted = 0m,
    decimal ReclaimPosted = 0m,
    int LifecycleUnmatchedRows = 0,
    int ReclaimPendingPriorReversalRows = 0,
    decimal OpeningReversalEvidencePosted = 0m,
    int OpeningReversalEvidenceRows = 0);

/*
 * Immutable records describing a GST sync job: one reports a queued job's state and timestamps,
 * the other carries the parameters for creating one.
 */
using GSTCompliance.Domain.Enums;
namespace GSTCompliance.Application.Features.GstSync.DTOs;
public record GstSyncJobDto(Guid Id, GstReturnType ReturnType, string FromPeriod, string ToPeriod, GstSyncJobStatus Status, GstSyncProviderType ProviderType, DateTime QueuedAt, DateTime? StartedAt, DateTime? CompletedAt, string? StatusMessage);
/// <summary>
/// Credential and financial year may be null; AutoImport is false unless the caller sets it.
/// </summary>
public record CreateGstSyncJobRequest(Guid CompanyId, Guid? CredentialId, Guid? FinancialYearId, GstReturnType ReturnType, string FromPeriod, string ToPeriod, GstSyncProviderType ProviderType, bool AutoImport = false);

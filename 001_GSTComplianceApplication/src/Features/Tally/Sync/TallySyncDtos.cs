/*
 * Immutable records that report on a Tally sync: per-batch counts, retries and timing, a preview
 * of what a sync would find, and staged progress updates.
 */
using System;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Tally.Sync;
public sealed record TallySyncBatchResult(int BatchNumber,DateTime FromDate,DateTime ToDate,TallySyncStatus Status,int Discovered,int Inserted,int Updated,int Skipped,int Failed,int RetryCount,long ResponseBytes,TimeSpan Duration,string Error);
/// <summary>
/// EstimatedDataSize is held as text, unlike the numeric ResponseBytes beside it.
/// </summary>
public sealed record TallySyncPreviewResult(bool CanSync,string SourceCompany,string GSTIN,string GSTEntityName,DateTime FromDate,DateTime ToDate,int TransactionsFound,string EstimatedDataSize,long ResponseBytes,TimeSpan Duration,string Message);
public sealed record TallySyncProgress(string Stage,int CurrentBatch,int TotalBatches,int Percent,string Message);

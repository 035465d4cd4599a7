using System.Text.Json;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Exceptions;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Interfaces.Services;
using GSTCompliance.Domain.Interfaces;
using GSTCompliance.Domain.Models.Gstr2b;
using GSTCompliance.Domain.Models.MachineLearning;
using GSTCompliance.Domain.Models.Reconciliation;
using GSTCompliance.Shared.Models.Reconciliation;
using GSTCompliance.Shared.Requests.ItcTracking;
using GSTCompliance.Shared.Responses.ItcTracking;
using GSTCompliance.Shared.Responses.Reconciliation;
using GSTCompliance.Shared.Enums;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
    public async Task<int> MergeDuplicateLedgerEntriesAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        var allEntries = await _itcLedgerRepository.GetByCompanyAsync(companyId, cancellationToken: cancellationToken);

        // Rows with a blank merge key are never merged. Keys match case-insensitively, and only
        // keys shared by two or more active rows form a group.
        var activeEntries = allEntries
            .Where(x => !x.IsDeleted)
            .ToList()
            .Select(x => new { Entry = x, Key = BuildMergeKey(x) })
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .GroupBy(x => x.Key!, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .ToList();

        var mergedCount = 0;

        foreach (var group in activeEntries)
        {
            var entries = group
                .Select(x => x.Entry)
                .ToList();

            // The kept row is the one with the highest score. Ties prefer a reconciliation date,
            // then a GSTR-2A import link, then an update timestamp, then the shortest remarks.
            var primary = entries
                .OrderByDescending(ComputePrimaryScore)
                .ThenByDescending(x => x.ReconciliationDate.HasValue)
                .ThenByDescending(x => x.Gstr2AImportId.HasValue)
                .ThenByDescending(x => x.UpdatedAt.HasValue)
                .ThenBy(x => x.Remarks?.Length ?? 0)
                .First();

            foreach (var duplicate in entries.Where(x => x.Id != primary.Id))
            {
                MoveMissingLedgerMetadata(primary, duplicate);

                // History and claim details are re-pointed before the duplicate is soft-deleted,
                // so none stay linked to a deleted row.
                var duplicateLinks = _claimHistoryRepository.Query()
                    .Where(h => h.ItcLedgerEntryId == duplicate.Id)
                    .ToList();

                foreach (var link in duplicateLinks)
                {
                    link.ItcLedgerEntryId = primary.Id;
                    link.ItcLedgerEntry = primary;
                    await _claimHistoryRepository.UpdateAsync(link, cancellationToken);
                }

                var duplicateDetails = _claimDetailRepository.Query()
                    .Where(d => d.ItcLedgerEntryId == duplicate.Id)
                    .ToList();

                foreach (var detail in duplicateDetails)
                {
                    detail.ItcLedgerEntryId = primary.Id;
                    detail.ItcLedgerEntry = primary;
                    await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
                }

                duplicate.IsDeleted = true;
                duplicate.Remarks = AppendRemark(
                    duplicate.Remarks,
                    $"Merged into ITC ledger entry {primary.Id:N}.");

                await _itcLedgerRepository.UpdateAsync(duplicate, cancellationToken);
                // This counts removed rows, not groups. A group of three adds 2.
                mergedCount++;
            }

            // This runs only after every duplicate in the group is folded in, so history moved
            // from the duplicates counts toward the kept row's lifecycle.
            RecalculateLedgerLifecycleFromHistory(primary);
            primary.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(primary);
            primary.Status = ItcLedgerAccountingPolicy.ResolveStatus(primary);
            primary.Remarks = AppendRemark(
                primary.Remarks,
                $"Auto-merged {entries.Count - 1} duplicate import/book ledger row(s).");

            await _itcLedgerRepository.UpdateAsync(primary, cancellationToken);
        }

        return mergedCount;
    }
}
